/*
 * Token reply returned by the login and refresh calls: access, identity and refresh tokens, with
 * error text, HTTP status and exception fields for failures.
 */
using IdentityModel.Client;
using Newtonsoft.Json;
using System.Net;

namespace IdentityServer.Client.Models.ResponseModels
{
    public class TokenResponseModel
    {
        public string? AccessToken { get; set; }
        public string? IdentityToken { get; set; }
        public string? TokenType { get; set; }
        public string? RefreshToken { get; set; }
        public string? ErrorDescription { get; set; }
        /// <summary>
        /// ExpiresIn is a point in time, not a number of seconds.
        /// </summary>
        public DateTime ExpiresIn { get; set; }
        public Exception? Exception { get; set; }
        public bool IsError { get; set; }
        public string? ErrorType {  get; set; }
        public HttpStatusCode HttpStatusCode { get; set; }
        public string? HttpErrorReason { get; set; }
        public string? Error { get; set; } = null;
    }
}
