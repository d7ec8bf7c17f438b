using IdentityServer.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IdentityServer.Client.Tests;

/// <summary>
/// Starts the stand-in identity server on a free port of 127.0.0.1 for all tests, which run one
/// at a time: the settings of the static calls are process-wide.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public const string ClientId = "test-admin";
    public const string ClientSecret = "test-secret";
    /// <summary>The user with access devices and an external login in standin-data.json.</summary>
    public const string DeviceOwnerId = "b5d3c0de-0001-4000-8000-000000000001";

    private WebApplication? server;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        server = StandInServer.Build(new[] { "--urls=http://127.0.0.1:0", $"--StandIn:ClientId={ClientId}",
            $"--StandIn:ClientSecret={ClientSecret}", "--StandIn:DataFile=standin-data.json" });
        await server.StartAsync();
        Url = server.Urls.First();
    }

    public async Task DisposeAsync() => await server!.DisposeAsync();

    public IIdentityServerClient AdminClient(IServiceCollection services, string clientSecret = ClientSecret) =>
        services.AddIdentityServerClient(Url, ClientId, clientSecret, Url)
            .BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IIdentityServerClient>();

    public IIdentityServerClient AdminClient() => AdminClient(new ServiceCollection());

    /// <summary>
    /// What a web app does before the static calls: its appsettings.json names the server, it adds
    /// the client and loads the settings.
    /// </summary>
    public void UseStaticCalls()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            $$"""{ "Identity": { "IdentityServerUrl": "{{Url}}", "IdentityServerFeUrl": "{{Url}}" } }""");
        new ServiceCollection().AddIdentityServerClient(Url, ClientId, ClientSecret, Url);
        SettingsIdentityClient.LoadSettings();
    }

    public static string NewName() => "user-" + Guid.NewGuid().ToString("N")[..12];
}

[CollectionDefinition(Name)]
public class StandInCollection : ICollectionFixture<StandInFixture>
{
    public const string Name = "stand-in";
}
