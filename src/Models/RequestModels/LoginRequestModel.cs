/*
 * Username and password pair sent to log a user in.
 */
namespace IdentityServer.Client.Models.RequestModels
{
    public class LoginRequestModel
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
    }
}
