// Example of the library's use: the host's part of a web app, then a user registered, logged in,
// read back and given a claim. Usage: Example <username>
using IdentityServer.Client;
using IdentityServer.Client.Models.RequestModels;
using IdentityServer.Client.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Exactly one argument, the user name, is accepted; anything else prints the usage and exits with
// 1.
if (args.Length != 1)
{
    Console.WriteLine("usage: Example <username>");
    return 1;
}
var userName = args[0];
// One password serves both the registration and the later login, so the two stay in step.
const string password = "Example#2026";

// appsettings.json is read from the folder of the built program, not from the working directory.
var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
using var services = new ServiceCollection().AddIdentityServerClient(configuration).BuildServiceProvider();
// LoadSettings runs before the static Account calls below; the admin client is resolved from the
// container instead.
SettingsIdentityClient.LoadSettings();

var registered = await Account.RegisterAsync(new RegisterViewModel { UserName = userName, Email = $"{userName}@example.com", Password = password }, "member");
Console.WriteLine($"registered: {userName}, id {registered.UserID}, succeeded {registered.IdentityResult.Succeeded}");
// Stops with 1 when registration fails, such as for a name already taken, so no login is tried.
if (!registered.IdentityResult.Succeeded)
    return 1;

var tokens = await Account.LoginAsync(new LoginRequestModel { Username = userName, Password = password });
Console.WriteLine($"token: {tokens.AccessToken}, expires {tokens.ExpiresIn:u}");

using var scope = services.CreateScope();
var client = scope.ServiceProvider.GetRequiredService<IIdentityServerClient>();
var user = await client.GetUserDetail(userName);
Console.WriteLine($"user: {user.UserName}, id {user.Id}, email {user.Email}");

// The claim is added by the user's id and read back by user name.
await client.AddUserClaim(user.Id!, "department", "sales");
foreach (var claim in await client.GetListUserClaims(userName))
    Console.WriteLine($"claim: {claim.Type} = {claim.Value}");
return 0;
