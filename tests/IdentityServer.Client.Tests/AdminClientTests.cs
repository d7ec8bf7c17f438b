/*
 * Runs the admin client, IIdentityServerClient, against the server at fixture.Url; each test
 * builds its client from the shared fixture. The xUnit collection shares one fixture, so every
 * test sees the same server state, and the tests make fresh user names and client ids.
 * Access_devices and External_logins instead change the preloaded DeviceOwnerId user, so each can
 * pass only once per server. Two tests add DelegatingHandlers to every HttpClient through
 * ConfigureHttpClientDefaults: one records request paths, and the other rewrites or fails token
 * responses.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using IdentityServer.Client.Models;
using IdentityServer.Client.Models.RequestModels;
using IdentityServer.Client.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IdentityServer.Client.Tests;

[Collection(StandInCollection.Name)]
public class AdminClientTests
{
    private readonly StandInFixture fixture;

    public AdminClientTests(StandInFixture fixture) => this.fixture = fixture;

    [Fact]
    public async Task AddIdentityServerClient_by_arguments()
    {
        var client = fixture.AdminClient();
        var name = StandInFixture.NewName();
        await client.CreateUser(new RegisterUserViewModel { UserName = name, Password = "Pass#1" });
        // CheckUsername gives true when a name is in use, so a name just created must read true.
        Assert.True(await client.CheckUsername(name));
    }

    [Fact]
    public async Task AddIdentityServerClient_from_configuration()
    {
        // Authority and ApiEndpoint both point at the one server, which answers both the token
        // endpoint and the admin routes.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["IdentityServerClient:Authority"] = fixture.Url,
            ["IdentityServerClient:ClientId"] = StandInFixture.ClientId,
            ["IdentityServerClient:ClientSecret"] = StandInFixture.ClientSecret,
            ["IdentityServerClient:ApiEndpoint"] = fixture.Url,
        }).Build();
        // Resolved from a scope of a fresh container built only from configuration, apart from the
        // fixture's client.
        var client = new ServiceCollection().AddIdentityServerClient(configuration)
            .BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IIdentityServerClient>();
        var name = StandInFixture.NewName();
        await client.CreateUser(new RegisterUserViewModel { UserName = name, Password = "Pass#1" });
        Assert.True(await client.CheckUsername(name));
    }

    [Fact]
    public async Task Token_is_fetched_once_and_reused()
    {
        var paths = new ConcurrentQueue<string>();
        var services = new ServiceCollection();
        services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new PathRecorder(paths)));
        var client = fixture.AdminClient(services);

        await client.CheckUsername("first");
        await client.CheckUsername("second");

        // The token request appears after the first path because the recorder sees the request
        // before the bearer handler fetches a token for it. The second call reuses that token, so
        // there is no second /connect/token.
        Assert.Equal(new[] { "/sign-up/check-username/first", "/connect/token", "/sign-up/check-username/second" }, paths);
    }

    [Fact]
    public async Task Expired_token_is_not_reused_when_the_token_request_fails()
    {
        var services = new ServiceCollection();
        services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new ShortLivedTokenThenFailure()));
        var client = fixture.AdminClient(services);

        // The first call succeeds with the token whose lifetime the handler rewrote. The second
        // call must ask for a new one, and that request times out.
        await client.CheckUsername("first");

        // The client must report the failed token request as UnauthorizedAccessException rather
        // than send the expired token.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.CheckUsername("second"));
    }

    [Fact]
    public async Task User_management()
    {
        var client = fixture.AdminClient();
        var name = StandInFixture.NewName();
        var created = await client.CreateUser(new RegisterUserViewModel { UserName = name, Email = $"{name}@example.com", Password = "Pass#1" });
        var id = created.Id!;
        // Creating the same user name a second time must make CreateUser throw
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.CreateUser(new RegisterUserViewModel { UserName = name, Password = "Pass#1" }));

        var newName = name + "-renamed";
        await client.ChangeUsernameAndEmail(id, newName, $"{newName}@example.com", false);
        // The calls mix the id and the user name as the key for the same user.
        await client.ConfirmEmail(newName, true);
        await client.ChangePhoneNumber(id, "+98 912 000 0000", true);
        // Sets a lockout and five failed attempts so that UnlockUser has something to clear; the
        // assertion below expects LockoutEnd null and AccessFailedCount 0.
        await client.UpdateUser(id, new UserViewModel
        {
            UserName = newName, Email = $"{newName}@example.com", EmailConfirmed = true, PhoneNumber = "+98 912 000 0000",
            PhoneNumberConfirmed = true, LockoutEnd = DateTimeOffset.UtcNow.AddDays(1), AccessFailedCount = 5
        });
        await client.UnlockUser(newName);
        var user = await client.GetUserDetail(newName);
        Assert.Equal((id, $"{newName}@example.com", true, "+98 912 000 0000", true, null, 0),
            (user.Id, user.Email, user.EmailConfirmed, user.PhoneNumber, user.PhoneNumberConfirmed, user.LockoutEnd, user.AccessFailedCount));
        // After the rename the old name is free again.
        Assert.False(await client.CheckUsername(name));

        await client.AddUserClaim(id, "department", "sales");
        // A value with a space, an ampersand and an equals sign checks that it survives the query
        // string that carries it on removal.
        await client.AddUserClaim(id, "note", "a b&c=d");
        Assert.Equal(new[] { "department:sales", "note:a b&c=d" }, (await client.GetUserClaims(newName)).Select(c => $"{c.Type}:{c.Value}"));
        await client.RemoveUserClaim(id, "note", "a b&c=d");
        Assert.Equal("sales", Assert.Single(await client.GetListUserClaims(newName)).Value);

        await client.ChangePassword(id, "Changed#2");
        // UseStaticCalls comes before the static Account.LoginAsync call; logging in with the new
        // password shows that ChangePassword took effect.
        fixture.UseStaticCalls();
        Assert.NotNull((await Account.LoginAsync(new LoginRequestModel { Username = newName, Password = "Changed#2" })).AccessToken);
    }

    [Fact]
    public async Task Client_management()
    {
        var client = fixture.AdminClient();
        var clientId = "client-" + Guid.NewGuid().ToString("N");
        var added = await client.AddClient(new ClientViewModel
        {
            ClientId = clientId, ClientName = "Orders", ClientSecrets = { new ClientSecret { Value = "first", Type = "SharedSecret" } },
            AllowedGrantTypes = { "client_credentials" }, AllowedScopes = { "orders" }
        });
        // The server assigns the Id, so a positive value shows the client was stored.
        Assert.True(added.Id > 0);

        var secrets = await client.AddClientSecret(new SaveClientSecretModel { Value = "second", Type = "SharedSecret" }, clientId);
        // Secrets come back in the order added: the first from AddClient, the second from
        // AddClientSecret.
        Assert.Equal(new[] { "first", "second" }, secrets.Select(s => s.Value));
        Assert.Equal(secrets.Select(s => s.Id), (await client.GetClientSecrets(clientId)).Select(s => s.Id));

        // EditClient sends the whole client, so the scopes are replaced rather than merged, as the
        // next assertions expect.
        var edited = await client.EditClient(new EditClientViewModel { Id = added.Id, ClientId = clientId, ClientName = "Orders v2", AllowedScopes = { "orders", "billing" } });
        Assert.Equal((added.Id, "Orders v2"), (edited.Id, edited.ClientName));
        Assert.Equal(new[] { "orders", "billing" }, edited.AllowedScopes);
        Assert.Equal("Orders v2", (await client.GetClient(clientId)).ClientName);

        var claims = await client.AddClientClaim(new ClaimViewModel { ClientId = clientId, Type = "tenant", Value = "north" });
        Assert.Equal("north", Assert.Single(claims).Value);
        Assert.Equal("tenant", Assert.Single(await client.GetClientClaim(clientId)).Type);

        await client.DeleteClient(clientId);
        // A deleted client reads as null instead of throwing.
        Assert.Null(await client.GetClient(clientId));
    }

    [Fact]
    public async Task Access_devices()
    {
        var client = fixture.AdminClient();
        Assert.True(await client.IsUserHasAccessDevices(StandInFixture.DeviceOwnerId));
        Assert.Equal(new[] { "phone-1", "laptop-1" }, (await client.GetUserAccessDevices(StandInFixture.DeviceOwnerId)).Select(d => d.DeviceId));
        Assert.True((await client.GetUserAccessDevice(StandInFixture.DeviceOwnerId, "laptop-1")).IsActive);

        // The returned device must already show the logout: inactive and flagged as done by an
        // admin.
        var loggedOut = await client.UserAccessDevicesLogoutByAdmin(StandInFixture.DeviceOwnerId, "laptop-1");

        Assert.Equal(("laptop-1", false, true), (loggedOut.DeviceId, loggedOut.IsActive, loggedOut.IsLogoutByAdmin));
        Assert.False((await client.GetUserAccessDevice(StandInFixture.DeviceOwnerId, "laptop-1")).IsActive);
    }

    [Fact]
    public async Task External_logins()
    {
        var client = fixture.AdminClient();
        var login = Assert.Single(await client.GetUserLogins(StandInFixture.DeviceOwnerId));
        Assert.Equal(("Saml2", "owner-key-1"), (login.LoginProvider, login.ProviderKey));

        // The whole login is passed in, and the server matches it by provider and key.
        await client.DeleteUserLogins(StandInFixture.DeviceOwnerId, login);

        Assert.Empty(await client.GetUserLogins(StandInFixture.DeviceOwnerId));
    }

    [Fact]
    public async Task Saml_identity_providers()
    {
        var client = fixture.AdminClient();
        var created = await client.CreateSamlIdentityProviderAsync(new CreateSamlIdentityProvider
        {
            Identifier = "partner", LoginUrl = "https://partner.test/login", LoginBinding = Saml2BindingType.HttpPost
        });
        var id = created.Id.ToString();
        // The server builds the sign-on address from its own scheme, host and the new id, so it
        // begins with fixture.Url.
        Assert.StartsWith($"{fixture.Url}/saml/{id}", created.SamlSignOnUrl);

        var updated = await client.UpdateSamlIdentityProviderAsync(id, new UpdateSamlIdentityProvider
        {
            Id = created.Id, Identifier = "partner", LoginUrl = "https://partner.test/sso", LoginBinding = Saml2BindingType.HttpRedirect, IsActive = true
        });
        // The update replaces the provider's settings but keeps the sign-on address the server
        // made at creation.
        Assert.Equal(("https://partner.test/sso", Saml2BindingType.HttpRedirect, true, created.SamlSignOnUrl),
            (updated.LoginUrl, updated.LoginBinding, updated.IsActive, updated.SamlSignOnUrl));
        Assert.Equal("https://partner.test/sso", (await client.GetSamlIdentityProviderAsync(id)).LoginUrl);

        await client.DeleteSamlIdentityProviderAsync(id);
        Assert.Null(await client.GetSamlIdentityProviderAsync(id));
    }

    [Fact]
    public async Task Admin_error_paths()
    {
        // With the wrong secret the token request is refused, and the admin call must surface that
        // as UnauthorizedAccessException.
        var refused = fixture.AdminClient(new ServiceCollection(), "wrong-secret");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => refused.CheckUsername("anyone"));

        var client = fixture.AdminClient();
        // An unknown user gives null and an empty claim list rather than an exception.
        Assert.Null(await client.GetUserDetail("no-such-user"));
        Assert.Empty(await client.GetListUserClaims("no-such-user"));

        var clientId = "client-" + Guid.NewGuid().ToString("N");
        await client.AddClient(new ClientViewModel { ClientId = clientId });
        var conflict = await Assert.ThrowsAsync<HttpRequestException>(() => client.AddClient(new ClientViewModel { ClientId = clientId }));
        // The exception message begins with the status name, here Conflict.
        Assert.StartsWith("Conflict: ", conflict.Message);
    }

    /// <summary>
    /// Gives the first token an ExpiresIn of 600 s, so it is expired at once, and times every later
    /// token request out.
    /// </summary>
    private sealed class ShortLivedTokenThenFailure : DelegatingHandler
    {
        /// <summary>
        /// The count lives on the handler instance, so the test relies on the same pooled handler
        /// serving both of its calls.
        /// </summary>
        private int tokenRequests;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only token requests are touched; all other requests pass straight through.
            if (request.RequestUri!.AbsolutePath != "/connect/token")
                return await base.SendAsync(request, cancellationToken);
            if (++tokenRequests > 1)
                throw new TaskCanceledException("The request timed out.", new TimeoutException());
            var response = await base.SendAsync(request, cancellationToken);
            var token = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            // The body is rebuilt because expires_in is read from the JSON; the new content keeps
            // the application/json type.
            token["expires_in"] = 600;
            response.Content = new StringContent(token.ToJsonString(), Encoding.UTF8, "application/json");
            return response;
        }
    }

    /// <summary>
    /// Records each request's path, in order, into the shared queue. A ConcurrentQueue is used
    /// because the handlers of different named clients all add to it.
    /// </summary>
    private sealed class PathRecorder(ConcurrentQueue<string> paths) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            paths.Enqueue(request.RequestUri!.AbsolutePath);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
