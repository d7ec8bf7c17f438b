/*
 * Shapes for client management. ClientSecretModel comes back from the secret calls and
 * SaveClientSecretModel is sent to AddClientSecret. ClientViewModel becomes EditClientViewModel
 * and ResponseClientViewModel by adding the server Id.
 */
using System;

namespace IdentityServer.Client.Models
{
    public class ClientSecretModel
    {
        public int Id { get; set; }
        public string? Description { get; set; }
        public string? Value { get; set; }
        public DateTime? Expiration { get; set; }
        public string? Type { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Hash defaults to 0 when not supplied. In SaveClientSecretModel it is nullable but still
        /// starts at 0.
        /// </summary>
        public int Hash { get; set; } = 0;
    }

    public class SaveClientSecretModel
    {
        public string? Description { get; set; }
        public string? Value { get; set; }
        public DateTime? Expiration { get; set; }
        public string? Type { get; set; }
        public string? ClientId { get; set; }
        public int? Hash { get; set; } = 0;
    }


    public class ClientViewModel
    {
        public string? ClientId { get; set; }
        public string? ClientName { get; set; }
        /// <summary>
        /// Lists start empty rather than null, so a new model can be filled with Add directly.
        /// </summary>
        public List<ClientSecret> ClientSecrets { get; set; } = new List<ClientSecret>();
        public List<string> AllowedGrantTypes { get; set; } = new List<string>();
        public List<string> AllowedScopes { get; set; } = new List<string>();
    }

    /// <summary>
    /// A stored client, with the Id the server gave it.
    /// </summary>
    public class EditClientViewModel : ClientViewModel
    {
        public int Id { get; set; }
    }

    public class ResponseClientViewModel : EditClientViewModel
    {
    }

}
