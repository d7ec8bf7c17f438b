/*
 * Result of the SAML provider calls: the update fields plus sign-on and reply URLs.
 */
namespace IdentityServer.Client.Models
{
    public class SamlIdentityProviderViewModel : UpdateSamlIdentityProvider
    {
        public string SamlSignOnUrl { get; set; }
        public string SamlReplyUrl { get; set; }
    }
}
