/*
 * Obtains an OAuth client-credentials access token from the configured authority's /connect/token
 * endpoint and keeps the last response in memory. It returns the cached token until ten minutes
 * before its lifetime ends. The dependency injection setup registers it as a singleton, so all
 * callers share one cache. A failed or error response is turned into UnauthorizedAccessException.
 */
using Microsoft.Extensions.Logging;
using IdentityServer.Client.Configs;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Extensions.Options;

namespace IdentityServer.Client.Infrastructures
{
    internal class AccessTokenProvider : IAccessTokenProvider
    {
        private readonly ILogger<AccessTokenProvider> logger;
        private readonly HttpClient httpClient;

        private readonly IdentityServerClientConfig clientConfig;

        private TokenResponse TokenResponse;

        /// <summary>
        /// Starts at the construction time, so the first call always requests a token.
        /// </summary>
        private DateTime dateExpired = DateTime.Now;

        public AccessTokenProvider(
            IHttpClientFactory clientFactory,
            IOptions<IdentityServerClientConfig> clientConfigOptions,
            ILogger<AccessTokenProvider> logger)
        {
            // This is the unnamed default client, so token requests bypass the IS4Admin handler
            // chain.
            httpClient = clientFactory.CreateClient();
            clientConfig = clientConfigOptions.Value;

            this.logger = logger;
        }

        public async Task<string> GetAccessToken(CancellationToken cancellationToken)
        {
            if (DateTime.Now < dateExpired && TokenResponse != null)
            {
                return TokenResponse.AccessToken;
            }

            var tokenRequest = new ClientCredentialsTokenRequest
            {
                Address = clientConfig.Authority + "/connect/token",

                ClientId = clientConfig.ClientId,
                ClientSecret = clientConfig.ClientSecret
            };

            try
            {
                TokenResponse = await httpClient.RequestClientCredentialsTokenAsync(tokenRequest, cancellationToken);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged here. The earlier response is dropped, and the null
                // response then becomes UnauthorizedAccessException below.
                logger.LogError(ex, "GetAccessToken failed");
                TokenResponse = null;
            }

            if (TokenResponse == null)
                throw new System.UnauthorizedAccessException("GetAccessToken failed");

            if (TokenResponse.IsError)
                throw new System.UnauthorizedAccessException(TokenResponse.Error + ":" + TokenResponse.ErrorDescription);


            // Example: an ExpiresIn of 3600 keeps the token for 3000 seconds. With an ExpiresIn of
            // 600 or less the expiry is already past, so every call fetches a new token.
            dateExpired = DateTime.Now.AddSeconds(TokenResponse.ExpiresIn - 600);



            return TokenResponse.AccessToken;
        }
    }
}
