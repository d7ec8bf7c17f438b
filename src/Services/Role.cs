/*
 * Static calls for a user's roles on the identity server: GetRoles reads them by GET, AddUserRoles
 * adds them by POST and DeleteUserRoles removes them by DELETE. Each call builds an account/ URI
 * on IdentityServerFeUrl, passes its parameters in the query and uses a client from the factory
 * set by InitServiceProvider. The reply's ApiResponse envelope is unwrapped to Data, or the call
 * throws a plain Exception with the message.
 */
using IdentityServer.Client.Models;
using Newtonsoft.Json;
using System.Web;

namespace IdentityServer.Client.Services;

public class Role
{
    /// <summary>
    /// Set only through this class's InitServiceProvider; until then every call fails with a null
    /// reference that the catch rewraps.
    /// </summary>
    private static IHttpClientFactory _httpClientFactory;

    internal static void InitServiceProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// A null userId throws in EscapeDataString and surfaces as a plain Exception. A reply that
    /// omits data returns null rather than an empty list.
    /// </summary>
    public static async Task<IEnumerable<string>> GetRoles(string userId)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/GetRoles",
                    Query = $"userId={Uri.EscapeDataString(userId)}"
                };
                var response = await client.GetAsync(builder.Uri);
                if (response.IsSuccessStatusCode)
                {
                    // Success depends only on Errors being absent, not on the list having entries.
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<IEnumerable<string>>>(await response.Content.ReadAsStringAsync());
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
    /// POST with no body. userId and roles go only in the query, escaped, and the roles format is
    /// whatever the server expects.
    /// </summary>
    public static async Task<bool> AddUserRoles(string userId, string roles)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/AddUserRoles",
                    Query = $"userId={Uri.EscapeDataString(userId)}&roles={Uri.EscapeDataString(roles ?? string.Empty)}"
                };
                var response = await client.PostAsync(builder.Uri, null);
                if (response.IsSuccessStatusCode)
                {
                    // The returned bool is the server's Data, and false is returned, not thrown.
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

    /// <summary>
    /// Mirrors AddUserRoles with DELETE and the same query shape, including the empty-value
    /// fallback for null roles.
    /// </summary>
    public static async Task<bool> DeleteUserRoles(string userId, string roles)
    {
        try
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                UriBuilder builder = new(SettingsIdentityClient.IdentityServerFeUrl!)
                {
                    Path = "account/DeleteUserRoles",
                    Query = $"userId={Uri.EscapeDataString(userId)}&roles={Uri.EscapeDataString(roles ?? string.Empty)}"
                };
                var response = await client.DeleteAsync(builder.Uri);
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
            // Only the message survives; the original type and stack trace are lost.
            throw new Exception(err.Message);
        }
    }
}
