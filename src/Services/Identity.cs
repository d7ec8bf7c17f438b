/*
 * Static token helpers that call the same account endpoints as Account. GetPWDAccessTokenAsync
 * posts a username and password to account/Login, and ReNewTokenAsync sends a refresh token to
 * account/RefreshToken by GET. Both need this class's InitServiceProvider and
 * SettingsIdentityClient.LoadSettings to have run first. Both reduce every failure to a plain
 * Exception holding only the original message.
 */
using IdentityModel.Client;
using IdentityServer.Client.Models;
using IdentityServer.Client.Models.RequestModels;
using IdentityServer.Client.Models.ResponseModels;
using Newtonsoft.Json;
using System.Text;

namespace IdentityServer.Client.Services;

public class Identity
{
    /// <summary>
    /// Kept apart from Account's field; it must be set through this class's own
    /// InitServiceProvider, or every call fails.
    /// </summary>
    private static IHttpClientFactory _httpClientFactory;

    internal static void InitServiceProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// ایجاد توکن جدید از رمز عبور
    /// </summary>
    /// <param name="Username">شماره همراه</param>
    /// <param name="Password">رمز عبور</param>
    public static async Task<TokenResponseModel> GetPWDAccessTokenAsync(string Username, string Password)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/Login"
                };

                // The two arguments are wrapped into a LoginRequestModel, so the body matches what
                // Account.LoginAsync sends for the same values.
                var loginRequest = new LoginRequestModel()
                {
                    Username = Username,
                    Password = Password
                };
                var content = new StringContent(JsonConvert.SerializeObject(loginRequest), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(builder.Uri, content);
                if (response.IsSuccessStatusCode)
                {
                    // Success checks only that Errors is absent. TokenResponseModel.IsError is not
                    // examined, so a token reply marked IsError is still returned to the caller.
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
    /// Behaves like Account.RefreshTokenAsync. A null refreshToken fails inside EscapeDataString
    /// and surfaces as a plain Exception.
    /// </summary>
    public static async Task<TokenResponseModel> ReNewTokenAsync(string refreshToken)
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
            // Only the message survives; the original type and stack trace are lost.
            throw new Exception(err.Message);
        }
    }
}
