/*
 * SAML 2.0 bindings selectable for provider login and logout messages.
 */
namespace IdentityServer.Client.Models
{
    public enum Saml2BindingType
    {
        HttpRedirect = 1,
        HttpPost = 2,
        Artifact = 4
    }
}
