/*
 * Reset-password reply; it adds nothing and reuses every registration reply field.
 */
using Newtonsoft.Json;

namespace IdentityServer.Client.Models.ResponseModels
{
    public class ResetPasswordResponseModel : AccountRegisterResponseModel
    {
    }
}
