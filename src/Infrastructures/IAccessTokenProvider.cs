/*
 * Supplies a bearer access token; AccessTokenProvider implements it with caching.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IdentityServer.Client.Infrastructures
{
    internal interface IAccessTokenProvider
    {
        Task<string> GetAccessToken(CancellationToken cancellationToken);
    }
}
