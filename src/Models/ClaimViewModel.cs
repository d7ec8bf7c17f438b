namespace IdentityServer.Client.Models
{
    /// <summary>
    /// A user's or a client's claim. ClientId names the client when the claim is added to one.
    /// </summary>
    public class ClaimViewModel
    {
        public string? Type { get; set; }
        public string? Value { get; set; }
        public string? ClientId { get; set; }
    }
}
