/*
 * Declares the administration contract that callers get from dependency injection to manage users,
 * OAuth clients with their secrets and claims, a user's access devices, linked external logins and
 * SAML identity providers on an identity server. Every member is asynchronous. Results come back
 * as the model types in IdentityServer.Client.Models, and operations that return nothing complete
 * as a plain Task. Only the SAML provider members accept a CancellationToken, which defaults to
 * none.
 */
using IdentityModel.Client;
using IdentityServer.Client.Configs;
using IdentityServer.Client.Infrastructures;
using IdentityServer.Client.Models;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.JsonPatch.Operations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace IdentityServer.Client
{
    public interface IIdentityServerClient
    {
        #region User management
        /// <summary>
        /// Users are identified in two ways. ConfirmEmail, CheckUsername, GetUserDetail, both claim
        /// lookups and UnlockUser take a username, while the other user methods take a userId.
        /// </summary>
        Task<RegisterUserViewModel> CreateUser(RegisterUserViewModel model);
        Task UpdateUser(string userId, UserViewModel model);
        Task ChangeUsernameAndEmail(string userId, string username, string emailaddress, bool isEmailConfirm);
        Task ConfirmEmail(string username, bool isConfirm);
        /// <summary>
        /// Phone confirmation defaults to false when isPhoneConfirm is omitted.
        /// </summary>
        Task ChangePhoneNumber(string userId, string phoneNumber, bool isPhoneConfirm = false);
        Task ChangePassword(string userId, string password);
        Task AddUserClaim(string userId, string claimName, string claimValue);
        Task RemoveUserClaim(string userId, string claimName, string claimValue);
        Task<bool> CheckUsername(string username);
        Task<UserViewModel> GetUserDetail(string username);
        /// <summary>
        /// GetUserClaims returns System.Security.Claims.Claim objects while GetListUserClaims
        /// returns ClaimViewModel items, and both are keyed by username.
        /// </summary>
        Task<IEnumerable<Claim>> GetUserClaims(string username);
        Task<List<ClaimViewModel>> GetListUserClaims(string username);
        Task UnlockUser(string username);
        #endregion


        #region Client management
        Task<ResponseClientViewModel> GetClient(string clientId);
        Task<ResponseClientViewModel> AddClient(ClientViewModel model);
        Task<List<ClientSecretModel>> GetClientSecrets(string clientId);
        /// <summary>
        /// The target client is passed as clientId in addition to the ClientId property that
        /// SaveClientSecretModel carries, and the call returns a ClientSecretModel list.
        /// </summary>
        Task<List<ClientSecretModel>> AddClientSecret(SaveClientSecretModel model, string clientId);
        Task<ResponseClientViewModel> EditClient(EditClientViewModel model);
        Task<List<ClaimViewModel>> AddClientClaim(ClaimViewModel model);
        Task<List<ClaimViewModel>> GetClientClaim(string clientId);
        Task DeleteClient(string clientId);
        #endregion

        #region Device management
        Task<bool> IsUserHasAccessDevices(string userId);
        Task<List<UserAccessDevice>> GetUserAccessDevices(string userId);
        Task<UserAccessDevice> GetUserAccessDevice(string userId, string deviceId);
        Task<UserAccessDevice> UserAccessDevicesLogoutByAdmin(string userId, string deviceId);
        #endregion

        #region IdentityProvider
        Task<List<UserLoginViewModel>> GetUserLogins(string userId);
        Task DeleteUserLogins(string userId, UserLoginViewModel model);
        #endregion


        #region SamlIdentityProvider
        Task<SamlIdentityProviderViewModel> CreateSamlIdentityProviderAsync(CreateSamlIdentityProvider model, CancellationToken cancellationToken = default);

        /// <summary>
        /// The id is a string here, while the model's Id property is a Guid.
        /// </summary>
        Task<SamlIdentityProviderViewModel> UpdateSamlIdentityProviderAsync(string id, UpdateSamlIdentityProvider model, CancellationToken cancellationToken = default);

        Task<SamlIdentityProviderViewModel> GetSamlIdentityProviderAsync(string id, CancellationToken cancellationToken = default);
        Task DeleteSamlIdentityProviderAsync(string id, CancellationToken cancellationToken = default);
        #endregion
    }
}
