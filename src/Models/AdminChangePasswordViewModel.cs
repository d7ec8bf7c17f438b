/*
 * Request body that pairs a user id with a new password; the constructor fills both, and both stay
 * settable.
 */
namespace IdentityServer.Client.Models
{
    public class AdminChangePasswordViewModel
    {
        public AdminChangePasswordViewModel(string userId, string password)
        {
            UserId = userId;
            Password = password;
        }

        public string UserId { get; set; }
        public string Password { get; set; }
    }
}
