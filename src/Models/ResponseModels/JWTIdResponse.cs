/*
 * Carries a JWT id or, on failure, an error text and code.
 */
namespace IdentityServer.Client.Models.ResponseModels
{
    public class JWTIdResponse
    {
        public string JWTId { get; set; }
        public string Error { get; set; }
        public string ErrorCode { get; set; }
    }
}
