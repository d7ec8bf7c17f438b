/*
 * Same fields as JWTIdResponse: a JWT id plus error text and code.
 */
namespace IdentityServer.Client.Models.ResponseModels
{
    public class JWTResponseModel
    {
        public string JWTId { get; set; }
        public string ErrorCode { get; set; }
        public string Error { get; set; }
    }
}
