/*
 * Runs the static Account, Identity, Role and User client calls end to end against the server from
 * the shared fixture. The constructor switches the fixture to static calls before any test body
 * runs. Each test registers a fresh user through Register, so tests never share accounts.
 */
using IdentityServer.Client.Models.RequestModels;
using IdentityServer.Client.Models.ResponseModels;
using IdentityServer.Client.Services;
using Xunit;

namespace IdentityServer.Client.Tests;

[Collection(StandInCollection.Name)]
public class StaticCallsTests
{
    private readonly StandInFixture fixture;

    public StaticCallsTests(StandInFixture fixture)
    {
        this.fixture = fixture;
        fixture.UseStaticCalls();
    }

    /// <summary>
    /// Every user starts with password Pass#1, and roles is passed through as a comma-separated
    /// list. The helper fails the test unless registration succeeded, and returns the generated
    /// name with the id the server assigned.
    /// </summary>
    private static async Task<(string Name, string Id)> Register(string roles = "")
    {
        var name = StandInFixture.NewName();
        var registered = await Account.RegisterAsync(new RegisterViewModel
        {
            UserName = name, Email = $"{name}@example.com", Password = "Pass#1", FirstName = "Sara", Organization = "North"
        }, roles);
        Assert.True(registered.IdentityResult.Succeeded);
        return (name, registered.UserID);
    }

    [Fact]
    public async Task Account_calls()
    {
        var (name, id) = await Register();
        Assert.Equal(id, await Account.CheckEmailAsync($"{name}@example.com", "North"));

        // The server's tokens are base64; one with a plus in it must reach the server unchanged.
        TokenResponseModel tokens;
        // Each login issues new tokens. The loop ends only when a refresh token contains a plus,
        // so it repeats until the server happens to produce one.
        do tokens = await Account.LoginAsync(new LoginRequestModel { Username = name, Password = "Pass#1" });
        while (!tokens.RefreshToken!.Contains('+'));
        // ExpiresIn is compared with DateTime.UtcNow, so it holds a UTC expiry time rather than a
        // duration.
        Assert.True(tokens.ExpiresIn > DateTime.UtcNow);
        var renewed = await Account.RefreshTokenAsync(tokens.RefreshToken!);
        Assert.NotEqual(tokens.AccessToken, renewed.AccessToken);

        // This resets by e-mail only. Refused logins throw, so the login below passes only if
        // Pass#2 took effect.
        await Account.ResetPasswordAsync(new ResetPasswordRequestModel { Email = $"{name}@example.com", Password = "Pass#2" });
        await Account.LoginAsync(new LoginRequestModel { Username = name, Password = "Pass#2" });
        // This resets by user id. The loop below waits for an access token containing a plus, so
        // logout is tested with that character.
        await Account.ResetPasswordAsync(new ResetPasswordRequestModel { UserId = id, Password = "Pass#3" });
        TokenResponseModel latest;
        do latest = await Account.LoginAsync(new LoginRequestModel { Username = name, Password = "Pass#3" });
        while (!latest.AccessToken!.Contains('+'));

        Assert.True(await Account.LogOutAsync(latest.AccessToken!));
        // Logging out again with the same token returns false instead of throwing.
        Assert.False(await Account.LogOutAsync(latest.AccessToken!));
    }

    [Fact]
    public async Task Password_token()
    {
        var (name, _) = await Register();
        TokenResponseModel tokens;
        do tokens = await Identity.GetPWDAccessTokenAsync(name, "Pass#1");
        while (!tokens.RefreshToken!.Contains('+'));
        var renewed = await Identity.ReNewTokenAsync(tokens.RefreshToken!);
        Assert.NotNull(renewed.AccessToken);
        // Renewing issues a new refresh token rather than returning the old one.
        Assert.NotEqual(tokens.RefreshToken, renewed.RefreshToken);
    }

    [Fact]
    public async Task Role_calls()
    {
        var (_, id) = await Register("reader");
        // Worked: the user starts with reader, adding writer and admin gives three roles, and
        // deleting reader and admin leaves only writer.
        Assert.Equal(new[] { "reader" }, await Role.GetRoles(id));
        Assert.True(await Role.AddUserRoles(id, "writer,admin"));
        Assert.True(await Role.DeleteUserRoles(id, "reader,admin"));
        Assert.Equal(new[] { "writer" }, await Role.GetRoles(id));
    }

    [Fact]
    public async Task Own_account()
    {
        var (name, id) = await Register();
        var registered = await User.GetUser(id);
        Assert.Equal((name, "Sara"), (registered.UserName, registered.FirstName));

        Assert.True((await User.UpdateUser(new UpdateUserRequestModel { UserId = id, FirstName = "Sarah", City = "Tabriz" })).Succeeded);
        Assert.True((await User.UpdateEmail(new UpdateEmailRequestModel { UserId = id, Email = $"{name}@example.org" })).Succeeded);
        Assert.True((await User.UpdateUserName(new UpdateUserNameRequestModel { UserId = id, UserName = name + "-new" })).Succeeded);
        Assert.True((await User.UpdatePassword(new UpdatePasswordRequestModel { UserId = id, CurrentPassword = "Pass#1", NewPassword = "Pass#9" })).Succeeded);
        var user = await User.GetUser(id);
        Assert.Equal(("Sarah", "Tabriz", $"{name}@example.org", name + "-new"), (user.FirstName, user.City, user.Email, user.UserName));
        // This throws unless both the new name and the new password are in effect.
        await Account.LoginAsync(new LoginRequestModel { Username = name + "-new", Password = "Pass#9" });

        Assert.True((await User.DeleteAsync(id)).Succeeded);
        // Once the user is deleted, fetching it throws a plain Exception.
        await Assert.ThrowsAsync<Exception>(() => User.GetUser(id));
    }

    [Fact]
    public async Task Static_error_paths()
    {
        var (name, id) = await Register();
        var refused = await Assert.ThrowsAsync<Exception>(() => Account.LoginAsync(new LoginRequestModel { Username = name, Password = "wrong" }));
        // The server's refusal text becomes the exception message.
        Assert.Equal("Invalid username or password.", refused.Message);

        // With UserId set the e-mail is not looked at; without it, the e-mail must name a user.
        await Account.ResetPasswordAsync(new ResetPasswordRequestModel { UserId = id, Email = "nobody@example.com", Password = "Pass#2" });
        // An empty UserId counts as unset, so the unknown e-mail is looked up and the reset
        // throws.
        await Assert.ThrowsAsync<Exception>(() => Account.ResetPasswordAsync(new ResetPasswordRequestModel { UserId = "", Email = "nobody@example.com", Password = "Pass#2" }));

        // The reset above changed the password to Pass#2, so Pass#1 no longer matches. The call
        // returns one PasswordMismatch error instead of throwing.
        var mismatch = await User.UpdatePassword(new UpdatePasswordRequestModel { UserId = id, CurrentPassword = "Pass#1", NewPassword = "Pass#3" });
        Assert.Equal((false, "PasswordMismatch"), (mismatch.Succeeded, mismatch.Errors!.Single().Code));
    }
}
