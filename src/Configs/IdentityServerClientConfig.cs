namespace IdentityServer.Client.Configs
{
    /// <summary>
    /// Settings of the admin client: the token authority, the client credentials and the admin API
    /// base address.
    /// </summary>
    public class IdentityServerClientConfig
    {
        public string? Authority { get; set; }
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public string? ApiEndpoint { get; set; }
    }
}
