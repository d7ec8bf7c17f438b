/*
 * Writes a base appsettings.json and an appsettings.Staging.json override into the test output
 * folder, then selects Staging through ASPNETCORE_ENVIRONMENT. It checks that
 * SettingsIdentityClient.LoadSettings merges the files key by key, and that IdentityConfigs
 * reports the same value. It then expects loading to throw when the override holds a blank server
 * URL. The finally block clears the variable and deletes the override, so later loads see only the
 * base file.
 */
using RennoVik.SSO.Identity.Client;
using Xunit;

namespace IdentityServer.Client.Tests;

[Collection(StandInCollection.Name)]
public class SettingsTests
{
    [Fact]
    public void Settings_with_environment_override()
    {
        var folder = AppContext.BaseDirectory;
        var environmentFile = Path.Combine(folder, "appsettings.Staging.json");
        File.WriteAllText(Path.Combine(folder, "appsettings.json"),
            """{ "Identity": { "IdentityServerUrl": "http://127.0.0.1:7001", "IdentityServerFeUrl": "http://127.0.0.1:7002" } }""");
        File.WriteAllText(environmentFile, """{ "Identity": { "IdentityServerFeUrl": "http://127.0.0.1:7003" } }""");
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Staging");
        try
        {
            SettingsIdentityClient.LoadSettings();
            // The base gives 7001 and 7002, and Staging overrides only the front-end URL, so the
            // result is 7001 and 7003.
            Assert.Equal(("http://127.0.0.1:7001", "http://127.0.0.1:7003"), (SettingsIdentityClient.IdentityServerUrl, SettingsIdentityClient.IdentityServerFeUrl));
            Assert.Equal("http://127.0.0.1:7003", new IdentityConfigs().IdentityServerFeUrl);

            File.WriteAllText(environmentFile, """{ "Identity": { "IdentityServerUrl": " " } }""");
            Assert.Throws<Exception>(SettingsIdentityClient.LoadSettings);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", null);
            File.Delete(environmentFile);
        }
    }
}
