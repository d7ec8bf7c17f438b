/*
 * Registration reply: the identity outcome and new user id, plus error fields, some with
 * lower-case names, for failure details.
 */
namespace IdentityServer.Client.Models.ResponseModels
{
    public class AccountRegisterResponseModel
    {
        public IdentityResult IdentityResult { get; set; }
        public string UserID { get; set; }
        public string ErrorCode { get; set; }
        public string Error { get; set; }
        public IDictionary<string, string[]> errors { get; set; }
        public string type { get; set; }
        public string title { get; set; }
        /// <summary>
        /// Stays 200 when the JSON carries no status value.
        /// </summary>
        public int status { get; set; } = 200;
        public string traceId { get; set; }
    }
}
