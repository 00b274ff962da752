using System.Net;
using Fast.Database.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Fast.Shared;

/// <summary>
/// Process-wide settings and services that static code, controllers and jobs share. The start
/// sets them from the configuration.
/// </summary>
public static class ProgramShared
{
    public static string ConnectionString { get; set; } = "";
    public static bool IsAuthenticationEnabled { get; set; }
    public static bool UseLocalFiles { get; set; } = true;
    /// <summary>The "EncryptionKey" setting, Encryption's default key.</summary>
    public static string EncryptionKey { get; set; } = "";
    /// <summary>The "FileService" settings section that every new FileServiceConfig reads.</summary>
    public static IConfiguration? FileServiceSettings { get; set; }
    public static AuthCache AuthCache { get; set; } = new AuthCache(TimeSpan.FromMinutes(5));

    public static void ConfigureContext(DbContextOptionsBuilder options)
    {
        options.UseNpgsql(ConnectionString);
    }

    /// <summary>
    /// A new context, which the caller disposes. With useTracking false the context only reads:
    /// entities it loads are not tracked.
    /// </summary>
    public static MyDbContext CreateContext(bool useTracking = true)
    {
        var options = new DbContextOptionsBuilder<MyDbContext>();
        ConfigureContext(options);
        if (!useTracking)
            options.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
        return new MyDbContext(options.Options);
    }

    public static void WriteMessage(string message)
    {
        Serilog.Log.Information(message);
    }

    /// <summary>
    /// The registrable root of the host ("app.example.com" gives ".example.com") so a cookie is
    /// shared by its subdomains; null for localhost, an IP address or a one-part name, where the
    /// cookie stays host-only.
    /// </summary>
    public static string? GetRootDomain(HostString host)
    {
        var parts = host.Host.Split('.');
        if (parts.Length < 2 || IPAddress.TryParse(host.Host, out _))
            return null;
        return "." + string.Join(".", parts.TakeLast(2));
    }
}
