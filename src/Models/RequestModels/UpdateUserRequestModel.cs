/*
 * One request carries a user's whole profile, keyed by UserId. The strings and flags may be null,
 * while Gender, Dob and CountryId are value types that hold 0 or DateTime.MinValue when not set.
 */
namespace IdentityServer.Client.Models.RequestModels
{
    /// <summary>
    /// The profile fields of UserResponseModel. UserName and Email have calls of their own.
    /// </summary>
    public class UpdateUserRequestModel
    {
        public string? UserId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? MiddleName { get; set; }
        public string? Organization { get; set; }
        public byte Gender { get; set; }
        public string? Passport { get; set; }
        public string? City { get; set; }
        public string? Address { get; set; }
        public string? SignupIp { get; set; }
        public string? ReferralUrl { get; set; }
        public DateTime Dob { get; set; }
        public int CountryId { get; set; }
        public string? Zip { get; set; }
        public string? Phone { get; set; }
        public string? Mobile { get; set; }
        /// <summary>
        /// Nullable flags let a request tell "not given" apart from false.
        /// </summary>
        public bool? ReceiveCalls { get; set; }
        public bool? SendMails { get; set; }
        public bool? ReciveNews { get; set; }
        public bool? ReciveSms { get; set; }
    }
}
