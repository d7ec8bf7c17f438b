/*
 * User profile returned as the Data of the GetUser call. Id, user name and email are non-nullable
 * strings, and the other text fields are optional.
 */
namespace IdentityServer.Client.Models.ResponseModels
{
    public class UserResponseModel
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? MiddleName { get; set; }
        public string? Organization { get; set; }
        /// <summary>
        /// Stored as a raw byte; no mapping to named values is defined here.
        /// </summary>
        public byte Gender { get; set; }
        public string? Passport { get; set; }
        public string? City { get; set; }
        public string? Address { get; set; }
        public string? SignupIp { get; set; }
        public string? ReferralUrl { get; set; }
        /// <summary>
        /// Non-nullable, so a reply without a date leaves DateTime.MinValue.
        /// </summary>
        public DateTime Dob { get; set; }
        public int CountryId { get; set; }
        public string? Zip { get; set; }
        public string? Phone { get; set; }
        public string? Mobile { get; set; }
        /// <summary>
        /// Nullable flags keep an unset preference apart from an explicit false.
        /// </summary>
        public bool? ReceiveCalls { get; set; }
        public bool? SendMails { get; set; }
        public bool? ReciveNews { get; set; }
        public bool? ReciveSms { get; set; }
    }
}
