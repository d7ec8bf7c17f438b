/*
 * Pairs a user id with the new user name to set.
 */
namespace IdentityServer.Client.Models.RequestModels
{
    public class UpdateUserNameRequestModel
    {
        public string? UserId { get; set; }
        public string? UserName { get; set; }
    }
}
