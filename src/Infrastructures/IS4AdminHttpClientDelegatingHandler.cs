/*
 * Every request through this handler first awaits IAccessTokenProvider for a token, passing on the
 * request's cancellation token, and only then goes on down the pipeline; whether a token is cached
 * or fetched anew is left to the provider.
 */
using IdentityModel.Client;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace IdentityServer.Client.Infrastructures
{
    /// <summary>
    /// Puts the client-credentials token on every request of the "IS4Admin" client as
    /// Authorization: Bearer.
    /// </summary>
    internal class IS4AdminHttpClientDelegatingHandler : DelegatingHandler
    {
        private readonly IAccessTokenProvider accessTokenProvider;

        public IS4AdminHttpClientDelegatingHandler(IAccessTokenProvider accessTokenProvider)
        {
            this.accessTokenProvider = accessTokenProvider;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // SetBearerToken overwrites any Authorization header already on the request.
            request.SetBearerToken(await accessTokenProvider.GetAccessToken(cancellationToken));
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
