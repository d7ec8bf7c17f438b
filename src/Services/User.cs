/*
 * Static calls to read, update and delete a user account on the identity server. GetUser and
 * DeleteAsync pass userId in the query, while the four update methods PUT their request model as
 * JSON to account/Update*. Every update and delete returns the server's IdentityResult. Each call
 * needs InitServiceProvider and SettingsIdentityClient.LoadSettings first and reduces every
 * failure to a plain Exception with only the message.
 */
using IdentityModel.Client;
using IdentityServer.Client.Models;
using IdentityServer.Client.Models.RequestModels;
using IdentityServer.Client.Models.ResponseModels;
using Newtonsoft.Json;
using System.Text;
using static System.Net.WebRequestMethods;

namespace IdentityServer.Client.Services;
public class User
{
    /// <summary>
    /// Kept apart from the other service classes' fields; it must be set through this class's own
    /// InitServiceProvider.
    /// </summary>
    private static IHttpClientFactory _httpClientFactory;
    internal static void InitServiceProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Returns the profile from Data. A reply without Errors but also without data yields null, not
    /// an exception.
    /// </summary>
    public static async Task<UserResponseModel> GetUser(string userId)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                // userId is escaped, so a value like a/b becomes a%2Fb and stays a single query
                // value; a null userId throws and is rewrapped.
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/GetUser",
                    Query = $"userId={Uri.EscapeDataString(userId)}"
                };
                var response = await client.GetAsync(builder.Uri);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<UserResponseModel>>(await response.Content.ReadAsStringAsync());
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
    /// There are two layers of failure here. Errors in the envelope throws, but a 2xx envelope
    /// without Errors returns the IdentityResult even when Succeeded is false, so callers must
    /// check Succeeded themselves.
    /// </summary>
    public static async Task<IdentityResult> UpdateUser(UpdateUserRequestModel requestModel)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/UpdateUser"
                };
                // Default Newtonsoft settings write null properties as null, so unset fields are
                // still sent in the body.
                var content = new StringContent(JsonConvert.SerializeObject(requestModel), Encoding.UTF8, "application/json");

                // Sent with PUT; a non-2xx status becomes a message such as "Error: BadRequest".
                var response = await client.PutAsync(builder.Uri, content);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<IdentityResult>>(await response.Content.ReadAsStringAsync());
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
    /// Same flow as UpdateUser, differing only in path and request model. A failed change comes
    /// back in IdentityResult.Errors, not as an exception.
    /// </summary>
    public static async Task<IdentityResult> UpdateEmail(UpdateEmailRequestModel requestModel)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/UpdateEmail"
                };
                var content = new StringContent(JsonConvert.SerializeObject(requestModel), Encoding.UTF8, "application/json");

                var response = await client.PutAsync(builder.Uri, content);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<IdentityResult>>(await response.Content.ReadAsStringAsync());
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
    /// Same flow as UpdateUser, differing only in path and request model.
    /// </summary>
    public static async Task<IdentityResult> UpdateUserName(UpdateUserNameRequestModel requestModel)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/UpdateUserName"
                };
                var content = new StringContent(JsonConvert.SerializeObject(requestModel), Encoding.UTF8, "application/json");

                var response = await client.PutAsync(builder.Uri, content);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<IdentityResult>>(await response.Content.ReadAsStringAsync());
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
    /// Same flow as UpdateUser. The whole request model, password fields included, goes in the JSON
    /// body, not the query.
    /// </summary>
    public static async Task<IdentityResult> UpdatePassword(UpdatePasswordRequestModel requestModel)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/UpdatePassword"
                };

                var content = new StringContent(JsonConvert.SerializeObject(requestModel), Encoding.UTF8, "application/json");
                var response = await client.PutAsync(builder.Uri, content);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<IdentityResult>>(await response.Content.ReadAsStringAsync());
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
    /// DELETE with userId in the query. The server's IdentityResult is returned as is, so Succeeded
    /// false is not turned into an exception.
    /// </summary>
    public static async Task<IdentityResult> DeleteAsync(string userId)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/Delete",
                    Query = $"userId={Uri.EscapeDataString(userId)}"
                };

                // A non-2xx status becomes a message such as "Error: NotFound".
                var response = await client.DeleteAsync(builder.Uri);
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<IdentityResult>>(await response.Content.ReadAsStringAsync());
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
            // Only the message survives; the original type, stack trace and inner exception are
            // lost.
            throw new Exception(err.Message);
        }
    }
}
