/*
 * External login linked to a user, as listed and deleted by IIdentityServerClient.
 */
namespace IdentityServer.Client.Models
{
    public class UserLoginViewModel
    {
        public string LoginProvider { get; set; }
        public string ProviderDisplayName { get; set;} 
        public string ProviderKey { get; set; }
    }
}
