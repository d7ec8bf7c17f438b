/*
 * Data shapes for the identity server's JSON replies. ApiResponse is an envelope whose Success
 * depends only on Errors, and ApiResponse<TData> adds the typed payload. Error, IdentityResult and
 * TokenRevocationModel hold failure and outcome details. The service classes deserialize each
 * reply into ApiResponse<T>, then return Data or throw with Message.
 */
using Newtonsoft.Json;
using System.Net;

namespace IdentityServer.Client.Models;

public class ApiResponse
{
    public Dictionary<string, List<Error>> Errors { get; set; }
    /// <summary>
    /// Any Errors dictionary, even an empty one, makes Success false; only a reply with no Errors
    /// value counts as success.
    /// </summary>
    public bool Success => Errors == null;
    public int Respcode { get; set; }
    public HttpStatusCode Status { get; set; }
    public string? Message { get; set; }
}

public class ApiResponse<TData> : ApiResponse
{
    public static ApiResponse<T> FromValue<T>(T data) => new ApiResponse<T>(data);
    public TData Data { get; set; }
    public ApiResponse(TData data)
    {
        Data = data;
    }
}

public class Error
{
    public IDictionary<string, string> Params { get; set; } = new Dictionary<string, string>();

    public class Param
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
    /// <summary>
    /// some localizes key that define in application, for example 'Error_DuplicateSport'
    /// </summary>
    public string Key { get; set; }
}
public class IdentityError
{
    public string? Code { get; set; }
    public string? Description { get; set; }
}
public class IdentityResult
{
    public bool Succeeded { get; set; }
    public IEnumerable<IdentityError>? Errors { get; set; }
}
public class TokenRevocationModel
{
    public IdentityModel.Client.TokenRevocationResponse tokenRevocationResponse { get; set; }
    public string ErrorCode { get; set; }
    public string Error { get; set; }
}
