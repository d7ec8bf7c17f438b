/*
 * Secret entry inside ClientViewModel.ClientSecrets; unlike ClientSecretModel, Expiration cannot
 * be null.
 */
using System;

namespace IdentityServer.Client.Models
{
    public class ClientSecret
    {
        public string? Description { get; set; }
        public string? Value { get; set; }
        public DateTime Expiration { get; set; }
        public string? Type { get; set; }
    }
}
