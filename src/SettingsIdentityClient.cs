/*
 * Loads the identity server URLs from appsettings.json, overlaid by the optional environment file,
 * into static properties. The service classes read these properties for every request URI, so
 * LoadSettings must run before any call. A missing Identity section or key throws from
 * GetRequiredSection, and a blank value throws afterward.
 */
using Microsoft.Extensions.Configuration;

namespace IdentityServer.Client;

public class SettingsIdentityClient
{
    public static string? IdentityServerUrl { get; private set; }
    public static string? IdentityServerFeUrl { get; private set; }
    public static void LoadSettings()
    {
        // Later sources override earlier ones, so keys in appsettings.{environment}.json win over
        // appsettings.json.
        var configuration = new ConfigurationBuilder()
           .AddJsonFile($"appsettings.json", optional: false, reloadOnChange: true)
           .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")}.json", optional: true)
           .Build();

        IdentityServerUrl = configuration.GetRequiredSection("Identity").GetRequiredSection("IdentityServerUrl").Value!;
        IdentityServerFeUrl = configuration.GetRequiredSection("Identity").GetRequiredSection("IdentityServerFeUrl").Value!;
        if (string.IsNullOrWhiteSpace(IdentityServerUrl))
        {
            throw new Exception("IdentityServerUrl cannot be null or empty.");
        }
        if (string.IsNullOrWhiteSpace(IdentityServerFeUrl))
        {
            throw new Exception("IdentityServerFeUrl cannot be null or empty.");
        }
    }
}
