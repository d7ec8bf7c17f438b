/*
 * Pairs a user id with the new email address to set.
 */
namespace IdentityServer.Client.Models.RequestModels
{
    public class UpdateEmailRequestModel
    {
        public string? UserId { get; set; }
        public string? Email { get; set; }
    }
}
