/*
 * Static client for the account endpoints: register, login, refresh, email check, password reset
 * and logout. Every method builds its URI from SettingsIdentityClient.IdentityServerFeUrl, so
 * LoadSettings must run first. Each method then sends one request through a client made by the
 * shared factory and unwraps an ApiResponse<T> envelope. A non-2xx status, a reply with Errors, or
 * any other failure ends in a plain Exception carrying only the message.
 */
using IdentityModel;
using IdentityModel.Client;
using IdentityServer.Client.Models;
using IdentityServer.Client.Models.RequestModels;
using IdentityServer.Client.Models.ResponseModels;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;

namespace IdentityServer.Client.Services;
/// <summary>
/// Static entry points for account calls. InitServiceProvider, which AddIdentityServerClient calls,
/// must run first; otherwise _httpClientFactory is null and every call fails.
/// </summary>
public class Account
{
    /// <summary>
    /// One field serves all methods; a later InitServiceProvider call replaces it for every method
    /// at once.
    /// </summary>
    private static IHttpClientFactory _httpClientFactory;

    internal static void InitServiceProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Posts the model as JSON and passes roles, escaped, in the query string.
    /// </summary>
    public static async Task<AccountRegisterResponseModel> RegisterAsync(RegisterViewModel model, string roles)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                // Only RegisterAsync adds this Accept header. It sits on this client instance
                // alone and is discarded with it.
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
                // Setting Path replaces any path in the configured base, so a base ending in /app/
                // still yields /account/register.
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/register",
                    Query = $"roles={Uri.EscapeDataString(roles ?? string.Empty)}",
                };

                // Serialized with default Newtonsoft settings, so property names keep their C#
                // casing and null properties are written as null.
                var content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(builder.Uri, content);
                // Only a 2xx reply is parsed. Any other status becomes a message such as "Error:
                // NotFound" for 404.
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<AccountRegisterResponseModel>>(await response.Content.ReadAsStringAsync());
                    // Success only means Errors was absent. A reply that carries Errors throws
                    // with the server's Message, which may be null.
                    if (apiResponse.Success)
                        return apiResponse.Data;
                    throw new Exception(apiResponse.Message!);
                }
                else
                    throw new Exception($"Error: {response.StatusCode}");
            }
        }
        catch (Exception err)
        {
            // Rewrapping keeps only the text. The original exception type, stack trace and inner
            // exception are dropped, so callers only ever see System.Exception.
            throw new Exception(err.Message);
        }
    }

    /// <summary>
    /// Same flow as RegisterAsync, but with no Accept header and no query.
    /// Identity.GetPWDAccessTokenAsync posts to this same path.
    /// </summary>
    public static async Task<TokenResponseModel> LoginAsync(LoginRequestModel model)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/Login"
                };

                var content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(builder.Uri, content);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<TokenResponseModel>>(await response.Content.ReadAsStringAsync());
                    if (apiResponse.Success)
                        return apiResponse.Data;
                    throw new Exception(apiResponse.Message!);
                }
                else
                    throw new Exception($"Error: {response.StatusCode}");
            }
        }
        catch (Exception err)
        {
            throw new Exception(err.Message);
        }
    }

    /// <summary>
    /// The refresh token travels in the query of a GET. A null token fails in EscapeDataString and
    /// reaches the caller as a plain Exception.
    /// </summary>
    public static async Task<TokenResponseModel> RefreshTokenAsync(string refreshToken)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/RefreshToken",
                    Query = $"refreshToken={Uri.EscapeDataString(refreshToken)}",
                };

                var response = await client.GetAsync(builder.Uri);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<TokenResponseModel>>(await response.Content.ReadAsStringAsync());
                    if (apiResponse.Success)
                        return apiResponse.Data;
                    throw new Exception(apiResponse.Message!);
                }
                else
                    throw new Exception($"Error: {response.StatusCode}");
            }
        }
        catch (Exception err)
        {
            throw new Exception(err.Message);
        }
    }

    /// <summary>
    /// A null email or organization is sent as an empty value.
    /// </summary>
    public static async Task<string> CheckEmailAsync(string email, string organization)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                // Each value is escaped separately, so a+b&c becomes a%2Bb%26c and the plus and
                // ampersand are not read as a space or a separator.
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/CheckEmail",
                    Query = $"email={Uri.EscapeDataString(email ?? string.Empty)}&organization={Uri.EscapeDataString(organization ?? string.Empty)}"
                };

                var response = await client.GetAsync(builder.Uri);
                if (response.IsSuccessStatusCode)
                {
                    // The payload is a bare string whose meaning is left to the caller.
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<string>>(await response.Content.ReadAsStringAsync());
                    if (apiResponse.Success)
                        return apiResponse.Data;
                    throw new Exception(apiResponse.Message!);
                }
                else
                    throw new Exception($"Error: {response.StatusCode}");
            }
        }
        catch (Exception err)
        {
            throw new Exception(err.Message);
        }
    }

    public static async Task<ResetPasswordResponseModel> ResetPasswordAsync(ResetPasswordRequestModel requestModel)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!);
                // A non-empty UserId picks ResetPasswordById, while null or empty falls back to
                // ResetPassword. Either way the whole model is posted as the body. A null
                // requestModel throws here and is rewrapped by the catch.
                if (!string.IsNullOrEmpty(requestModel.UserId))
                { builder.Path = "account/ResetPasswordById"; }
                else
                { builder.Path = "account/ResetPassword"; }

                var content = new StringContent(JsonConvert.SerializeObject(requestModel), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(builder.Uri, content);

                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<ResetPasswordResponseModel>>(await response.Content.ReadAsStringAsync());
                    if (apiResponse.Success)
                        return apiResponse.Data;
                    throw new Exception(apiResponse.Message!);
                }
                else
                    throw new Exception($"Error: {response.StatusCode}");
            }
        }
        catch (Exception err)
        {
            throw new Exception(err.Message);
        }
    }

    /// <summary>
    /// The server's boolean Data is returned as is, so false comes back as a value, not as an
    /// exception.
    /// </summary>
    public static async Task<bool> LogOutAsync(string token)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/Logout",
                    Query = $"token={Uri.EscapeDataString(token)}",
                };

                // GET with the token escaped into the query; a null token fails in
                // EscapeDataString.
                var response = await client.GetAsync(builder.Uri);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<bool>>(await response.Content.ReadAsStringAsync());
                    if (apiResponse.Success)
                        return apiResponse.Data;
                    throw new Exception(apiResponse.Message!);
                }
                else
                    throw new Exception($"Error: {response.StatusCode}");
            }
        }
        catch (Exception err)
        {
            throw new Exception(err.Message);
        }
    }

}
