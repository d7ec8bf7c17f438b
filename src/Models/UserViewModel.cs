using System;

namespace IdentityServer.Client.Models
{
    /// <summary>
    /// A user as the admin API shows it. The JSON patches of IdentityServerClient name these members.
    /// </summary>
    public class UserViewModel
    {
        public string? Id { get; set; }
        public string? UserName { get; set; }
        public string? Email { get; set; }
        public bool EmailConfirmed { get; set; }
        public string? PhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public DateTimeOffset? LockoutEnd { get; set; }
        public int AccessFailedCount { get; set; }
    }
}
