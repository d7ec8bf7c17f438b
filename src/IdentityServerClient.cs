/*
 * Wraps an HTTP admin API for users, clients, access devices, external logins and SAML identity
 * providers. Most public methods build an absolute URI from clientConfig.ApiEndpoint with
 * URL-encoded path segments, serialize any body with Newtonsoft JObject or JArray, send it through
 * a named client from the factory, and pass the response to the HandleResponse family. Those
 * helpers throw HttpRequestException for any failing status except 404, and turn 204 or 404 into
 * null or an empty list. Partial user edits send JSON Patch documents built from "add" operations
 * on UserViewModel. EditClient and UpdateSamlIdentityProviderAsync follow their write with a GET,
 * so they return the state the server reports afterwards.
 */
using IdentityServer.Client.Configs;
using IdentityServer.Client.Models;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IdentityServer.Client;
internal class IdentityServerClient : IIdentityServerClient
{
    private readonly IdentityServerClientConfig clientConfig;
    private readonly IHttpClientFactory clientFactory;
    /// <summary>
    /// Each read of this property asks the factory for a client under the name "IS4Admin", so
    /// whatever the factory holds for that name applies; every method here reads it once per
    /// request and sends absolute URIs.
    /// </summary>
    private HttpClient HttpClient => clientFactory.CreateClient("IS4Admin");
    #region constructor
    public IdentityServerClient(IHttpClientFactory clientFactory, IOptions<IdentityServerClientConfig> clientConfigOptions)
    {
        this.clientFactory = clientFactory;
        // IOptions.Value is read once here, so the endpoint stays fixed for this instance's
        // lifetime.
        clientConfig = clientConfigOptions.Value;
    }
    #endregion

    #region Private Method
    /// <summary>
    /// Throws for every non-success status except 404, putting the status name and raw body in the
    /// message; for example, a 500 with body "oops" throws "InternalServerError: oops". A 404
    /// returns quietly, so callers must decide for themselves what not-found means.
    /// </summary>
    private async Task HandleResponse(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode && !response.StatusCode.Equals(HttpStatusCode.NotFound))
        {
            string message = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"{response.StatusCode}: {message}");
        }
    }

    /// <summary>
    /// Yields null for 204 or 404 and otherwise parses the body as a JSON object. A 200 with an
    /// empty or non-object body makes JObject.Parse throw rather than return null.
    /// </summary>
    private async Task<T?> HandleResponse<T>(HttpResponseMessage response) where T : class
    {
        await HandleResponse(response);
        if (IsNoContentOrNotFound(response)) return null;
        return await ReadAsAsync<T>(response);
    }

    /// <summary>
    /// Returns an empty list for 204 or 404. Any other error status throws HttpRequestException.
    /// Otherwise the body must be a JSON array, or JArray.Parse throws.
    /// </summary>
    private async Task<List<T>> HandleListResponse<T>(HttpResponseMessage response) where T : class
    {
        await HandleResponse(response);
        if (IsNoContentOrNotFound(response)) return new List<T>();
        return await ReadAsListAsync<T>(response);
    }

    /// <summary>
    /// The content is disposed after reading; the caller's using on the response disposes it again,
    /// which has no further effect.
    /// </summary>
    private async Task<List<T>> ReadAsListAsync<T>(HttpResponseMessage response) where T : class
    {
        using var content = response.Content;
        var json = await content.ReadAsStringAsync();
        var result = JArray.Parse(json).ToObject<List<T>>();
        return result!;
    }

    /// <summary>
    /// Same as ReadAsListAsync but for a single object; a JSON array or literal body throws from
    /// JObject.Parse.
    /// </summary>
    private async Task<T> ReadAsAsync<T>(HttpResponseMessage response) where T : class
    {
        using var content = response.Content;
        var json = await content.ReadAsStringAsync();
        var result = JObject.Parse(json).ToObject<T>();
        return result!;
    }

    /// <summary>
    /// True for 204 or 404; a 404 is never a success status, so the second clause reduces to the
    /// status check.
    /// </summary>
    private bool IsNoContentOrNotFound(HttpResponseMessage response)
    {
        return response.StatusCode == HttpStatusCode.NoContent ||
          (!response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.NotFound);
    }
    #endregion

    #region USERS

    /// <summary>
    /// Sends an anonymous object, so its property names reach the server as written here under
    /// default serializer settings. The user id appears both in the path and as SubjectId in the
    /// body.
    /// </summary>
    public async Task AddUserClaim(string userId, string claimName, string claimValue)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(userId)}/claims");

        var claimAddInfo = new
        {
            SubjectId = userId,
            Type = claimName,
            Value = claimValue
        };
        request.Content = new StringContent(JObject.FromObject(claimAddInfo).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }

    /// <summary>
    /// Replaces the password with a full PUT of the view model; 404 completes without error, so a
    /// missing user is not reported.
    /// </summary>
    public async Task ChangePassword(string userId, string password)
    {
        using var request = new HttpRequestMessage(new HttpMethod("Put"), clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(userId)}/password");

        var model = new AdminChangePasswordViewModel(userId, password);
        request.Content = new StringContent(JObject.FromObject(model).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }

    /// <summary>
    /// Builds a JSON Patch array of two "add" operations; "add" on an existing property replaces
    /// its value, so both fields are set in one request. When isPhoneConfirm is omitted, the number
    /// is stored as unconfirmed.
    /// </summary>
    public async Task ChangePhoneNumber(string userId, string phoneNumber, bool isPhoneConfirm = false)
    {
        var patchInfo = new JsonPatchDocument<UserViewModel>();
        patchInfo.Add(x => x.PhoneNumber, phoneNumber);
        patchInfo.Add(x => x.PhoneNumberConfirmed, isPhoneConfirm);

        using var request = new HttpRequestMessage(new HttpMethod("Patch"), clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(userId)}");
        request.Content = new StringContent(JArray.FromObject(patchInfo).ToString(), Encoding.UTF8, "application/json");

        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }

    /// <summary>
    /// All three fields go in one patch, so the server receives them as one request rather than as
    /// separate calls.
    /// </summary>
    public async Task ChangeUsernameAndEmail(string userId, string username, string emailaddress, bool isEmailConfirm)
    {
        var patchInfo = new JsonPatchDocument<UserViewModel>();
        patchInfo.Add(x => x.Email, emailaddress);
        patchInfo.Add(x => x.UserName, username);
        patchInfo.Add(x => x.EmailConfirmed, isEmailConfirm);

        using var request = new HttpRequestMessage(new HttpMethod("Patch"), clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(userId)}");
        request.Content = new StringContent(JArray.FromObject(patchInfo).ToString(), Encoding.UTF8, "application/json");

        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }

    /// <summary>
    /// Reads the raw body and compares it lower-cased to "true": a body of True gives true, while a
    /// quoted "\"true\"" or any other text gives false. A 404 passes HandleResponse, and its body
    /// is compared the same way.
    /// </summary>
    public async Task<bool> CheckUsername(string username)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, clientConfig.ApiEndpoint + "/sign-up/check-username/" + WebUtility.UrlEncode(username));
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
        using var content = response.Content;
        var json = await content.ReadAsStringAsync();
        return json.ToLower() == "true";

    }

    /// <summary>
    /// The argument is placed in the same user path segment the other methods fill with a user id;
    /// only EmailConfirmed is patched.
    /// </summary>
    public async Task ConfirmEmail(string username, bool isConfirm)
    {
        var patchInfo = new JsonPatchDocument<UserViewModel>();
        patchInfo.Add(x => x.EmailConfirmed, isConfirm);

        using var request = new HttpRequestMessage(new HttpMethod("Patch"), clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(username)}");
        request.Content = new StringContent(JArray.FromObject(patchInfo).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }

    /// <summary>
    /// An error status other than 404 throws HttpRequestException. Otherwise the response body is
    /// parsed as a JSON object, so a body that is not a JSON object throws from JObject.Parse.
    /// </summary>
    public async Task<RegisterUserViewModel?> CreateUser(RegisterUserViewModel model)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, clientConfig.ApiEndpoint + "/sign-up");
        request.Content = new StringContent(JObject.FromObject(model).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
        using var content = response.Content;
        var json = await content.ReadAsStringAsync();
        var result = JObject.Parse(json).ToObject<RegisterUserViewModel>();
        return result;
    }

    /// <summary>
    /// Select is deferred, so the HTTP call happens now but the Claim objects are built only when
    /// the result is enumerated. A claim with a null Type or Value then throws
    /// ArgumentNullException from the Claim constructor at that point.
    /// </summary>
    public async Task<IEnumerable<Claim>> GetUserClaims(string username)
    {
        var claims = await GetListUserClaims(username);
        return claims.Select(it => new Claim(it.Type!, it.Value!));
    }

    /// <summary>
    /// Returns an empty list when the user is missing (404) or the server answers 204.
    /// </summary>
    public async Task<List<ClaimViewModel>> GetListUserClaims(string username)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(username)}/claims");
        using var response = await HttpClient.SendAsync(request);
        return await HandleListResponse<ClaimViewModel>(response);
    }

    public async Task<UserViewModel?> GetUserDetail(string username)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(username)}");
        using var response = await HttpClient.SendAsync(request);
        return await HandleResponse<UserViewModel>(response);
    }

    /// <summary>
    /// The claim name goes in the path and the value in the query, each URL-encoded; for example, a
    /// value of "a b" is sent as value=a+b.
    /// </summary>
    public async Task RemoveUserClaim(string userId, string claimName, string claimValue)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"{clientConfig.ApiEndpoint}/admin/users/{WebUtility.UrlEncode(userId)}/claims/{WebUtility.UrlEncode(claimName)}?value={WebUtility.UrlEncode(claimValue)}");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }

    /// <summary>
    /// Patching LockoutEnd to null and AccessFailedCount to 0 clears both the active lockout and
    /// the failure counter that leads to it.
    /// </summary>
    public async Task UnlockUser(string username)
    {
        var patchInfo = new JsonPatchDocument<UserViewModel>();
        patchInfo.Add(x => x.LockoutEnd, null);
        patchInfo.Add(x => x.AccessFailedCount, 0);

        using var request = new HttpRequestMessage(new HttpMethod("Patch"), clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(username)}");
        request.Content = new StringContent(JArray.FromObject(patchInfo).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }

    /// <summary>
    /// PUT sends the whole model, so fields left unset in it are serialized with their defaults and
    /// sent as well.
    /// </summary>
    public async Task UpdateUser(string userId, UserViewModel model)
    {
        using var request = new HttpRequestMessage(new HttpMethod("Put"), clientConfig.ApiEndpoint + $"/admin/users/{WebUtility.UrlEncode(userId)}");
        request.Content = new StringContent(JObject.FromObject(model).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }
    #endregion

    #region CLIENT
    /// <summary>
    /// Returns null when the client does not exist (404) or the server replies 204.
    /// </summary>
    public async Task<ResponseClientViewModel?> GetClient(string clientId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{clientConfig.ApiEndpoint}/clients/{WebUtility.UrlEncode(clientId)}");
        using var response = await HttpClient.SendAsync(request);

        return await HandleResponse<ResponseClientViewModel>(response);
    }

    /// <summary>
    /// The server's response body is returned as the created client; a 204 or 404 returns null
    /// instead.
    /// </summary>
    public async Task<ResponseClientViewModel?> AddClient(ClientViewModel model)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{clientConfig.ApiEndpoint}/clients");
        request.Content = new StringContent(JObject.FromObject(model).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);

        return await HandleResponse<ResponseClientViewModel>(response);
    }


    /// <summary>
    /// Two round trips: the PUT result is only checked for errors, then GetClient fetches the
    /// stored client. If the client is gone by the second call, the method returns null even though
    /// the PUT did not throw.
    /// </summary>
    public async Task<ResponseClientViewModel?> EditClient(EditClientViewModel model)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, clientConfig.ApiEndpoint + $"/clients/{WebUtility.UrlEncode(model.ClientId)}");
        request.Content = new StringContent(JObject.FromObject(model).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
        return await GetClient(model.ClientId);
    }

    /// <summary>
    /// Deleting a client that does not exist (404) completes without error.
    /// </summary>
    public async Task DeleteClient(string clientId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, clientConfig.ApiEndpoint + $"/clients/{WebUtility.UrlEncode(clientId)}");
        using var response = await HttpClient.SendAsync(request);
        await HandleResponse(response);
    }

    public async Task<List<ClientSecretModel>> GetClientSecrets(string clientId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, clientConfig.ApiEndpoint + $"/clients/{WebUtility.UrlEncode(clientId)}/secrets");
        using var response = await HttpClient.SendAsync(request);
        return await HandleListResponse<ClientSecretModel>(response);
    }

    /// <summary>
    /// Expects the server to answer with a JSON array of secrets, returned as the new list; a 204
    /// or 404 yields an empty list.
    /// </summary>
    public async Task<List<ClientSecretModel>> AddClientSecret(SaveClientSecretModel model, string clientId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, clientConfig.ApiEndpoint + $"/clients/{WebUtility.UrlEncode(clientId)}/secrets");
        request.Content = new StringContent(JObject.FromObject(model).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        return await HandleListResponse<ClientSecretModel>(response);
    }

    /// <summary>
    /// The client id is taken from the model itself, and the whole model is also sent as the body.
    /// </summary>
    public async Task<List<ClaimViewModel>> AddClientClaim(ClaimViewModel model)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, clientConfig.ApiEndpoint + $"/clients/{WebUtility.UrlEncode(model.ClientId)}/claims");
        request.Content = new StringContent(JObject.FromObject(model).ToString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.SendAsync(request);
        return await HandleListResponse<ClaimViewModel>(response);
    }

    public async Task<List<ClaimViewModel>> GetClientClaim(string clientId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, clientConfig.ApiEndpoint + $"/clients/{WebUtility.UrlEncode(clientId)}/claims");
        using var response = await HttpClient.SendAsync(request);
        return await HandleListResponse<ClaimViewModel>(response);
    }
    #endregion

    #region User AccessDevice
    /// <summary>
    /// A user with no devices and an unknown user both come back as an empty list.
    /// </summary>
    public async Task<List<UserAccessDevice>> GetUserAccessDevices(string userId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{clientConfig.ApiEndpoint}/admin/users/{WebUtility.UrlEncode(userId)}/accessdevices");
        using var response = await HttpClient.SendAsync(request);

        return await HandleListResponse<UserAccessDevice>(response);
    }

    /// <summary>
    /// The single-device path uses "accessdevice" while the list path uses "accessdevices"; null on
    /// 204 or 404.
    /// </summary>
    public async Task<UserAccessDevice?> GetUserAccessDevice(string userId, string deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{clientConfig.ApiEndpoint}/admin/users/{WebUtility.UrlEncode(userId)}/accessdevice/{WebUtility.UrlEncode(deviceId)}");
        using var response = await HttpClient.SendAsync(request);

        return await HandleResponse<UserAccessDevice>(response);
    }

    /// <summary>
    /// Does not use HandleResponse: any non-success status, including a server error, returns false
    /// instead of throwing. A success body is compared to "True" ignoring case, so "true" and
    /// "TRUE" both give true.
    /// </summary>
    public async Task<bool> IsUserHasAccessDevices(string userId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{clientConfig.ApiEndpoint}/admin/users/{WebUtility.UrlEncode(userId)}/accessdevices/any");
        using var response = await HttpClient.SendAsync(request);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadAsStringAsync();
            return result!.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// A PUT without a body; the returned device is parsed from the response, or null on 204 or
    /// 404.
    /// </summary>
    public async Task<UserAccessDevice?> UserAccessDevicesLogoutByAdmin(string userId, string deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{clientConfig.ApiEndpoint}/admin/users/{WebUtility.UrlEncode(userId)}/logout/{WebUtility.UrlEncode(deviceId)}");
        using var response = await HttpClient.SendAsync(request);

        return await HandleResponse<UserAccessDevice>(response);
    }
    #endregion

    #region User Logins
    public async Task<List<UserLoginViewModel>> GetUserLogins(string userId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{clientConfig.ApiEndpoint}/admin/users/{WebUtility.UrlEncode(userId)}/logins");
        using var response = await HttpClient.SendAsync(request);

        return await HandleListResponse<UserLoginViewModel>(response);
    }

    /// <summary>
    /// Only LoginProvider and ProviderKey from the model are sent, as encoded query parameters; the
    /// request has no body.
    /// </summary>
    public async Task DeleteUserLogins(string userId, UserLoginViewModel model)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"{clientConfig.ApiEndpoint}/admin/users/{WebUtility.UrlEncode(userId)}/logins?loginProvider={WebUtility.UrlEncode(model.LoginProvider)}&providerKey={WebUtility.UrlEncode(model.ProviderKey)}");
        using var response = await HttpClient.SendAsync(request);

        await HandleResponse(response);
    }
    #endregion

    #region SAML Identity Provider
    /// <summary>
    /// The model must serialize to a JSON object; JObject.FromObject throws for a primitive or a
    /// collection.
    /// </summary>
    private static StringContent CreateJsonStringContent<T>(T model)
    {
        return new StringContent(JObject.FromObject(model!).ToString(), Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Uses the default completion option, so the body is buffered before HandleResponse reads it;
    /// a 204 or 404 returns null.
    /// </summary>
    public async Task<SamlIdentityProviderViewModel?> CreateSamlIdentityProviderAsync(CreateSamlIdentityProvider model, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{clientConfig.ApiEndpoint}/saml/provider")
        {
            Content = CreateJsonStringContent(model)
        };
        using var response = await HttpClient.SendAsync(request, cancellationToken);
        return await HandleResponse<SamlIdentityProviderViewModel>(response);
    }

    /// <summary>
    /// A 204 makes this method issue a GET and return the provider as stored. Any other success
    /// returns null without reading the body, an error other than 404 throws, and 404 returns null.
    /// ResponseHeadersRead lets the status be checked before any body is buffered.
    /// </summary>
    public async Task<SamlIdentityProviderViewModel?> UpdateSamlIdentityProviderAsync(string id, UpdateSamlIdentityProvider model, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{clientConfig.ApiEndpoint}/saml/provider/{WebUtility.UrlEncode(id)}")
        {
            Content = CreateJsonStringContent(model)
        };
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if(response.StatusCode == HttpStatusCode.NoContent)
        {
            return await GetSamlIdentityProviderAsync(id, cancellationToken);
        }
        await HandleResponse(response);
        return null;
    }

    /// <summary>
    /// The cancellation token covers the send and the headers only; ReadAsAsync reads the body
    /// without it.
    /// </summary>
    public async Task<SamlIdentityProviderViewModel?> GetSamlIdentityProviderAsync(string id, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{clientConfig.ApiEndpoint}/saml/provider/{WebUtility.UrlEncode(id)}");
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        return await HandleResponse<SamlIdentityProviderViewModel>(response);
    }

    /// <summary>
    /// Any success or a 404 completes quietly; the body is not read.
    /// </summary>
    public async Task DeleteSamlIdentityProviderAsync(string id, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"{clientConfig.ApiEndpoint}/saml/provider/{WebUtility.UrlEncode(id)}");
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await HandleResponse(response);
    }
    #endregion
}
