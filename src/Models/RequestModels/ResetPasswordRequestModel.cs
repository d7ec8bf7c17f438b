namespace IdentityServer.Client.Models.RequestModels
{
    /// <summary>
    /// With UserId set the password is reset by id; without it, the user is found by Email.
    /// </summary>
    public class ResetPasswordRequestModel
    {
        public string? UserId { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
    }
}
