using System.Reflection;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

public partial class MyDbContext : DbContext
{
    public MyDbContext(DbContextOptions<MyDbContext> options) : base(options)
    {
    }

    public virtual DbSet<AppSetting> AppSettings { get; set; }
    public virtual DbSet<AppUser> AppUsers { get; set; }
    public virtual DbSet<Favorite> Favorites { get; set; }
    public virtual DbSet<Screen> Screens { get; set; }
    public virtual DbSet<SecurityAction> SecurityActions { get; set; }
    public virtual DbSet<SecurityGroup> SecurityGroups { get; set; }
    public virtual DbSet<SecurityGroupPermission> SecurityGroupPermissions { get; set; }
    public virtual DbSet<SecurityUserGroup> SecurityUserGroups { get; set; }
    public virtual DbSet<UserScreenSort> UserScreenSorts { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasPostgresExtension("citext");
    }

    /// <summary>
    /// Creates the model's tables on a database that has none, then runs the SQL files of the Sql
    /// folder (views, functions and the rows the code needs) in the order of their names.
    /// Returns false when the database already had tables.
    /// </summary>
    public bool EnsureSchema()
    {
        if (!Database.EnsureCreated())
            return false;
        var assembly = typeof(MyDbContext).Assembly;
        foreach (var name in assembly.GetManifestResourceNames().Where(x => x.EndsWith(".sql")).Order())
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            Database.ExecuteSqlRaw(reader.ReadToEnd().Replace("{", "{{").Replace("}", "}}"));
        }
        return true;
    }
}
