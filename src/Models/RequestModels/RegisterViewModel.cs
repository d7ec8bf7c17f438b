/*
 * Sign-up data for a new account: login fields plus optional profile fields, each of which may be
 * null.
 */
namespace IdentityServer.Client.Models.RequestModels
{
    public class RegisterViewModel
    {
        public string? UserName { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Organization { get; set; }
        public string? Mobile { get; set; }
    }
}
