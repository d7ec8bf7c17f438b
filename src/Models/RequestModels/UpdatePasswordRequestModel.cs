/*
 * Password change for one user, carrying the current password along with the new one.
 */
namespace IdentityServer.Client.Models.RequestModels
{
    public class UpdatePasswordRequestModel
    {
        public string? UserId { get; set; }
        public string? CurrentPassword { get; set; }
        public string? NewPassword { get; set; }
    }
}
