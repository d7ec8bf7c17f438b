/*
 * The create fields plus the provider's Guid Id and an active flag.
 */
using System;
namespace IdentityServer.Client.Models
{
    public class UpdateSamlIdentityProvider : CreateSamlIdentityProvider
    {
        public Guid Id { get; set; }
        public bool IsActive { get; set; }
    }
}
