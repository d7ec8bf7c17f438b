// Stand-in for the identity server that IdentityServer.Client calls, a host this machine lacks.
// It is written from the library's calls alone: it serves only the paths the library builds, keeps
// its data in memory and computes every answer from the requests it got. Users with access devices
// and external logins, which nothing in the library creates, come from the data file in its settings.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IdentityServer.Client.Models;
using IdentityServer.Client.Models.RequestModels;
using IdentityServer.Client.Models.ResponseModels;
using Microsoft.AspNetCore.JsonPatch.SystemTextJson;

namespace IdentityServer.StandIn;

public class StoredUser
{
    public UserViewModel Account { get; set; } = new();
    public string? Password { get; set; }
    public UserResponseModel Profile { get; set; } = new();
    public List<string> Roles { get; set; } = new();
    public List<ClaimViewModel> Claims { get; set; } = new();
    public List<UserAccessDevice> Devices { get; set; } = new();
    public List<UserLoginViewModel> Logins { get; set; } = new();
}

public class StoredClient
{
    public ResponseClientViewModel Client { get; set; } = new();
    public List<ClientSecretModel> Secrets { get; set; } = new();
    public List<ClaimViewModel> Claims { get; set; } = new();
}

public static class StandInServer
{
    /// <summary>
    /// Settings (section "StandIn"): ClientId and ClientSecret of the one admin client it accepts,
    /// DataFile with the users it starts with, relative to the content root.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var settings = app.Configuration.GetSection("StandIn");
        var dataFile = settings["DataFile"];
        var users = dataFile == null ? new List<StoredUser>()
            : JsonSerializer.Deserialize<List<StoredUser>>(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, dataFile)), JsonSerializerOptions.Web)!;
        var clients = new List<StoredClient>();
        var providers = new Dictionary<Guid, SamlIdentityProviderViewModel>();
        var adminTokens = new HashSet<string>();
        var accessTokens = new Dictionary<string, StoredUser>();
        var refreshTokens = new Dictionary<string, StoredUser>();
        var lastId = 0;
        var gate = new SemaphoreSlim(1);

        StoredUser? Find(string? key) => users.FirstOrDefault(u => u.Account.Id == key || u.Account.UserName == key);
        StoredClient? FindClient(string clientId) => clients.FirstOrDefault(c => c.Client.ClientId == clientId);
        IResult WithUser(string id, Func<StoredUser, IResult> answer) => Find(id) is { } user ? answer(user) : Results.NotFound();
        IResult WithClient(string clientId, Func<StoredClient, IResult> answer) => FindClient(clientId) is { } client ? answer(client) : Results.NotFound();
        bool NameTaken(string? userName) => users.Any(u => u.Account.UserName == userName);
        ClientSecretModel NewSecret(string? description, string? value, DateTime? expiration, string? type) =>
            new() { Id = ++lastId, Description = description, Value = value, Expiration = expiration, Type = type, Created = DateTime.UtcNow };
        StoredUser? Register(string? userName, string? email, string? password, string? phoneNumber)
        {
            if (NameTaken(userName)) return null;
            var user = new StoredUser { Account = new UserViewModel { Id = Guid.NewGuid().ToString(), UserName = userName, Email = email, PhoneNumber = phoneNumber }, Password = password };
            users.Add(user);
            return user;
        }
        TokenResponseModel IssueTokens(StoredUser user)
        {
            var tokens = new TokenResponseModel { AccessToken = NewToken(), RefreshToken = NewToken(), TokenType = "Bearer", ExpiresIn = DateTime.UtcNow.AddHours(1) };
            accessTokens[tokens.AccessToken] = user;
            refreshTokens[tokens.RefreshToken] = user;
            return tokens;
        }

        // One request at a time, so the in-memory lists need no locks of their own.
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var path = context.Request.Path;
                var open = path.StartsWithSegments("/connect") || path.StartsWithSegments("/account");
                if (!open && !(AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var header)
                    && header.Scheme == "Bearer" && adminTokens.Contains(header.Parameter ?? "")))
                {
                    // The stub answers 401 with no WWW-Authenticate header, whereas a bearer-token
                    // server under RFC 6750 names the Bearer scheme in that header.
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next();
            }
            finally { gate.Release(); }
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials")
                return Results.BadRequest(new { error = "unsupported_grant_type" });
            // The client id and secret come form-encoded in a Basic Authorization header.
            var credentials = AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header) && header.Scheme == "Basic"
                ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':').Select(WebUtility.UrlDecode).ToArray()
                : Array.Empty<string?>();
            if (credentials.Length != 2 || credentials[0] != settings["ClientId"] || credentials[1] != settings["ClientSecret"])
                return Results.BadRequest(new { error = "invalid_client" });
            var token = NewToken();
            adminTokens.Add(token);
            // Tokens issued by the stub stay valid until the process ends: expires_in says 3600,
            // but nothing ever removes a token from adminTokens. A real token server stops
            // accepting a token once its lifetime is over.
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        #region admin users
        app.MapPost("/sign-up", (RegisterUserViewModel model) =>
        {
            var user = Register(model.UserName, model.Email, model.Password, model.PhoneNumber);
            if (user == null) return Results.Conflict(model);
            model.Id = user.Account.Id;
            model.Password = null;
            return Results.Ok(model);
        });
        app.MapGet("/sign-up/check-username/{username}", (string username) => NameTaken(username));
        app.MapGet("/admin/users/{id}", (string id) => WithUser(id, user => Results.Ok(user.Account)));
        app.MapPut("/admin/users/{id}", (string id, UserViewModel model) => WithUser(id, user =>
        {
            model.Id = user.Account.Id;
            user.Account = model;
            return Results.NoContent();
        }));
        // The library sends its patches as application/json, which the patch document's own binding refuses.
        app.MapPatch("/admin/users/{id}", async (string id, HttpRequest request) =>
        {
            var patch = await request.ReadFromJsonAsync<JsonPatchDocument<UserViewModel>>();
            return WithUser(id, user =>
            {
                patch!.ApplyTo(user.Account);
                return Results.NoContent();
            });
        });
        app.MapPut("/admin/users/{id}/password", (string id, AdminChangePasswordViewModel model) => WithUser(id, user =>
        {
            user.Password = model.Password;
            return Results.NoContent();
        }));
        app.MapGet("/admin/users/{id}/claims", (string id) => WithUser(id, user => Results.Ok(user.Claims)));
        app.MapPost("/admin/users/{id}/claims", (string id, ClaimViewModel claim) => WithUser(id, user =>
        {
            user.Claims.Add(claim);
            return Results.Ok(user.Claims);
        }));
        app.MapDelete("/admin/users/{id}/claims/{type}", (string id, string type, string? value) => WithUser(id, user =>
        {
            user.Claims.RemoveAll(c => c.Type == type && c.Value == value);
            return Results.NoContent();
        }));
        app.MapGet("/admin/users/{id}/accessdevices", (string id) => WithUser(id, user => Results.Ok(user.Devices)));
        app.MapGet("/admin/users/{id}/accessdevices/any", (string id) => WithUser(id, user => Results.Ok(user.Devices.Any())));
        app.MapGet("/admin/users/{id}/accessdevice/{deviceId}", (string id, string deviceId) => WithUser(id, user =>
            user.Devices.FirstOrDefault(d => d.DeviceId == deviceId) is { } device ? Results.Ok(device) : Results.NotFound()));
        app.MapPut("/admin/users/{id}/logout/{deviceId}", (string id, string deviceId) => WithUser(id, user =>
        {
            if (user.Devices.FirstOrDefault(d => d.DeviceId == deviceId) is not { } device) return Results.NotFound();
            device.IsActive = false;
            device.IsLogoutByAdmin = true;
            device.DateModified = DateTime.UtcNow;
            return Results.Ok(device);
        }));
        app.MapGet("/admin/users/{id}/logins", (string id) => WithUser(id, user => Results.Ok(user.Logins)));
        app.MapDelete("/admin/users/{id}/logins", (string id, string loginProvider, string providerKey) => WithUser(id, user =>
            user.Logins.RemoveAll(l => l.LoginProvider == loginProvider && l.ProviderKey == providerKey) > 0 ? Results.NoContent() : Results.NotFound()));
        #endregion

        #region clients
        app.MapPost("/clients", (ResponseClientViewModel model) =>
        {
            if (FindClient(model.ClientId!) != null) return Results.Conflict($"Client '{model.ClientId}' already exists.");
            model.Id = ++lastId;
            clients.Add(new StoredClient
            {
                Client = model,
                Secrets = model.ClientSecrets.Select(s => NewSecret(s.Description, s.Value, s.Expiration, s.Type)).ToList()
            });
            return Results.Ok(model);
        });
        app.MapGet("/clients/{clientId}", (string clientId) => WithClient(clientId, client => Results.Ok(client.Client)));
        app.MapPut("/clients/{clientId}", (string clientId, ResponseClientViewModel model) => WithClient(clientId, client =>
        {
            model.Id = client.Client.Id;
            client.Client = model;
            return Results.NoContent();
        }));
        app.MapDelete("/clients/{clientId}", (string clientId) => WithClient(clientId, client =>
        {
            clients.Remove(client);
            return Results.NoContent();
        }));
        app.MapGet("/clients/{clientId}/secrets", (string clientId) => WithClient(clientId, client => Results.Ok(client.Secrets)));
        app.MapPost("/clients/{clientId}/secrets", (string clientId, SaveClientSecretModel secret) => WithClient(clientId, client =>
        {
            client.Secrets.Add(NewSecret(secret.Description, secret.Value, secret.Expiration, secret.Type));
            return Results.Ok(client.Secrets);
        }));
        app.MapGet("/clients/{clientId}/claims", (string clientId) => WithClient(clientId, client => Results.Ok(client.Claims)));
        app.MapPost("/clients/{clientId}/claims", (string clientId, ClaimViewModel claim) => WithClient(clientId, client =>
        {
            client.Claims.Add(claim);
            return Results.Ok(client.Claims);
        }));
        #endregion

        #region SAML identity providers
        app.MapPost("/saml/provider", (SamlIdentityProviderViewModel model, HttpRequest request) =>
        {
            model.Id = Guid.NewGuid();
            var address = $"{request.Scheme}://{request.Host}/saml/{model.Id}";
            model.SamlSignOnUrl = address + "/signon";
            model.SamlReplyUrl = address + "/acs";
            providers[model.Id] = model;
            return Results.Ok(model);
        });
        app.MapGet("/saml/provider/{id}", (Guid id) => providers.TryGetValue(id, out var provider) ? Results.Ok(provider) : Results.NotFound());
        app.MapPut("/saml/provider/{id}", (Guid id, SamlIdentityProviderViewModel model) =>
        {
            if (!providers.TryGetValue(id, out var provider)) return Results.NotFound();
            model.Id = id;
            model.SamlSignOnUrl = provider.SamlSignOnUrl;
            model.SamlReplyUrl = provider.SamlReplyUrl;
            providers[id] = model;
            return Results.NoContent();
        });
        app.MapDelete("/saml/provider/{id}", (Guid id) => providers.Remove(id) ? Results.Ok() : Results.NotFound());
        #endregion

        #region account (answered in the ApiResponse envelope)
        IResult ForUser(string? id, Func<StoredUser, IResult> answer) => Find(id) is { } user ? answer(user) : Refused("User not found.");

        app.MapPost("/account/register", (RegisterViewModel model, string? roles) =>
        {
            var user = Register(model.UserName, model.Email, model.Password, model.Mobile);
            if (user == null)
                return Data(new AccountRegisterResponseModel { IdentityResult = DuplicateUserName(model.UserName) });
            user.Profile = new UserResponseModel { FirstName = model.FirstName, LastName = model.LastName, Organization = model.Organization, Mobile = model.Mobile };
            user.Roles.AddRange(Split(roles));
            return Data(new AccountRegisterResponseModel { IdentityResult = Succeeded(), UserID = user.Account.Id! });
        });
        app.MapPost("/account/Login", (LoginRequestModel model) =>
            users.FirstOrDefault(u => u.Account.UserName == model.Username && u.Password == model.Password) is { } user
                ? Data(IssueTokens(user)) : Refused("Invalid username or password."));
        app.MapGet("/account/RefreshToken", (string refreshToken) =>
            refreshTokens.Remove(refreshToken, out var user) ? Data(IssueTokens(user)) : Refused("Invalid refresh token."));
        app.MapGet("/account/CheckEmail", (string? email, string? organization) =>
            Data(users.FirstOrDefault(u => u.Account.Email == email && (u.Profile.Organization ?? "") == (organization ?? ""))?.Account.Id));
        IResult ResetPassword(StoredUser user, string? password)
        {
            user.Password = password;
            return Data(new ResetPasswordResponseModel { IdentityResult = Succeeded(), UserID = user.Account.Id! });
        }
        app.MapPost("/account/ResetPassword", (ResetPasswordRequestModel model) =>
            users.FirstOrDefault(u => u.Account.Email == model.Email) is { } user ? ResetPassword(user, model.Password) : Refused("User not found."));
        app.MapPost("/account/ResetPasswordById", (ResetPasswordRequestModel model) => ForUser(model.UserId, user => ResetPassword(user, model.Password)));
        app.MapGet("/account/Logout", (string token) => Data(accessTokens.Remove(token)));

        app.MapGet("/account/GetRoles", (string userId) => ForUser(userId, user => Data(user.Roles)));
        app.MapPost("/account/AddUserRoles", (string userId, string roles) => ForUser(userId, user =>
        {
            user.Roles.AddRange(Split(roles).Except(user.Roles));
            return Data(true);
        }));
        app.MapDelete("/account/DeleteUserRoles", (string userId, string roles) => ForUser(userId, user =>
        {
            user.Roles.RemoveAll(Split(roles).Contains);
            return Data(true);
        }));

        app.MapGet("/account/GetUser", (string userId) => ForUser(userId, user =>
        {
            user.Profile.UserId = user.Account.Id!;
            user.Profile.UserName = user.Account.UserName!;
            user.Profile.Email = user.Account.Email!;
            return Data(user.Profile);
        }));
        // The profile fields of UpdateUserRequestModel are those of UserResponseModel.
        app.MapPut("/account/UpdateUser", (UserResponseModel model) => ForUser(model.UserId, user =>
        {
            user.Profile = model;
            return Data(Succeeded());
        }));
        app.MapPut("/account/UpdateEmail", (UpdateEmailRequestModel model) => ForUser(model.UserId, user =>
        {
            user.Account.Email = model.Email;
            return Data(Succeeded());
        }));
        app.MapPut("/account/UpdateUserName", (UpdateUserNameRequestModel model) => ForUser(model.UserId, user =>
        {
            if (model.UserName != user.Account.UserName && NameTaken(model.UserName))
                return Data(DuplicateUserName(model.UserName));
            user.Account.UserName = model.UserName;
            return Data(Succeeded());
        }));
        app.MapPut("/account/UpdatePassword", (UpdatePasswordRequestModel model) => ForUser(model.UserId, user =>
        {
            if (user.Password != model.CurrentPassword) return Data(Failed("PasswordMismatch", "Incorrect password."));
            user.Password = model.NewPassword;
            return Data(Succeeded());
        }));
        app.MapDelete("/account/Delete", (string userId) =>
            Find(userId) is { } user && users.Remove(user) ? Data(Succeeded()) : Data(Failed("UserNotFound", $"User '{userId}' not found.")));
        #endregion

        return app;
    }

    // Tokens are base64, so they can hold plus, slash and equals signs.
    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static string[] Split(string? roles) => (roles ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static IdentityResult Succeeded() => new() { Succeeded = true };

    private static IdentityResult Failed(string code, string description) =>
        new() { Succeeded = false, Errors = new[] { new IdentityError { Code = code, Description = description } } };

    private static IdentityResult DuplicateUserName(string? userName) => Failed("DuplicateUserName", $"Username '{userName}' is already taken.");

    private static IResult Data<T>(T data) => Results.Ok(new ApiResponse<T>(data));

    private static IResult Refused(string message) => Results.Ok(new ApiResponse<object?>(null)
    {
        Errors = new Dictionary<string, List<Error>> { ["request"] = new() { new Error { Key = message } } },
        Message = message
    });
}
