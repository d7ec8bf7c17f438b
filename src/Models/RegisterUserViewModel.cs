namespace IdentityServer.Client.Models
{
    /// <summary>
    /// Sent to and returned by sign-up; the returned one carries the new user's Id.
    /// </summary>
    public class RegisterUserViewModel
    {
        public string? Id { get; set; }
        public string? UserName { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? PhoneNumber { get; set; }
    }
}
