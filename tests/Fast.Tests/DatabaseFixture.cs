using System.Net.Http.Json;
using System.Reflection;
using Fast.Database.Models;
using Fast.Logic;
using Fast.Shared;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Fast.Tests;

/// <summary>
/// A fresh PostgreSQL database for the whole test run, made by the program's own schema routine,
/// and the program itself on it through WebApplicationFactory. Dropped at the end.
/// </summary>
public class DatabaseFixture : IDisposable
{
    public string ConnectionString { get; }
    public WebApplicationFactory<Fast.Web.Program> Factory { get; }
    private readonly string databaseName = "fast_test_" + Guid.NewGuid().ToString("N")[..12];

    public DatabaseFixture()
    {
        var builder = new NpgsqlConnectionStringBuilder(Settings("ConnectionStrings:Default")) { Database = databaseName };
        ConnectionString = builder.ConnectionString;
        Environment.SetEnvironmentVariable("ConnectionStrings__Default", ConnectionString);
        Environment.SetEnvironmentVariable("CacheRefreshSeconds", "0");
        ProgramShared.ConnectionString = ConnectionString;
        ProgramShared.EncryptionKey = Settings("EncryptionKey");
        ProgramShared.AuthCache = new AuthCache(TimeSpan.Zero);
        using (var db = ProgramShared.CreateContext())
            db.EnsureSchema();
        Factory = new WebApplicationFactory<Fast.Web.Program>();
    }

    public static string Settings(string key)
    {
        var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(RepoRoot, "appsettings.json")));
        var element = json.RootElement;
        foreach (var part in key.Split(':'))
            element = element.GetProperty(part);
        return element.ToString();
    }

    public static string RepoRoot
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Fast.csproj")))
                dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    public MyDbContext Db() => ProgramShared.CreateContext();

    /// <summary>
    /// Empties every table of the model but the seed rows, so each test starts from the same state.
    /// </summary>
    public void Reset()
    {
        using var db = Db();
        var tables = db.Model.GetEntityTypes().Select(x => x.GetTableName()).Where(x => x != null).Distinct();
        db.Database.ExecuteSqlRaw("TRUNCATE " + string.Join(", ", tables.Select(x => "\"" + x + "\"")) + " RESTART IDENTITY CASCADE");
        using var reader = new StreamReader(typeof(MyDbContext).Assembly.GetManifestResourceStream(
            typeof(MyDbContext).Assembly.GetManifestResourceNames().Single(x => x.EndsWith("900_seed.sql")))!);
        db.Database.ExecuteSqlRaw(reader.ReadToEnd());
        // The screen and lockout caches load afresh on next use, as on a first call (concurrent callers wait for it).
        foreach (var cache in new[] { typeof(ScreenCache), typeof(LockoutCache) })
            cache.GetField("LastCacheRefresh", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);
    }

    public void Dispose()
    {
        Factory.Dispose();
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(ConnectionString) { Database = "postgres" }.ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{databaseName}\" WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }
}

[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}
