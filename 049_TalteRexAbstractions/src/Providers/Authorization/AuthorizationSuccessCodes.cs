/*
 * Defines the single authorization success code, DATA_LOADED, and reaches it from SuccessCodes
 * through an extension that returns a new instance on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authorization
{
    public class AuthorizationSuccessCodes
    {
        public readonly SuccessCode DATA_LOADED = new() { Code = "DATA_LOADED", Message = "OBROVIK_PROVIDER_AUTHORIZATION_DATA_LOADED", Type = "Policy" };
    }

    public static class AuthorizationSuccessCodeExtension
    {
        public static AuthorizationSuccessCodes Authorization(this SuccessCodes sc)
        {
            return new AuthorizationSuccessCodes();
        }
    }
}
