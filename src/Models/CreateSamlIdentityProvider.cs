/*
 * Request body for creating a SAML identity provider; UpdateSamlIdentityProvider and
 * SamlIdentityProviderViewModel extend it.
 */
namespace IdentityServer.Client.Models
{
    public class Properties
    {
        public string? AdditionalProp1 { get; set; }
        public string? AdditionalProp2 { get; set; }
        public string? AdditionalProp3 { get; set; }
    }

    public class CreateSamlIdentityProvider
    {
        /// <summary>
        /// Identifier and LoginUrl are the only non-nullable members; the rest may stay null.
        /// </summary>
        public string Identifier { get; set; }
        public string LoginUrl { get; set; }
        public string? LogoutUrl { get; set; }
        public string? CertificateBase64 { get; set; }
        public string? FederationMetadataUrl { get; set; }
        /// <summary>
        /// Bindings are nullable, so they can be left unset.
        /// </summary>
        public Saml2BindingType? LoginBinding { get; set; }
        public Saml2BindingType? LogoutBinding { get; set; }
        public string? RedirectToUrl { get; set; }
    }
}
