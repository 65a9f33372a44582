/*
 * Gives the shared ErrorCodes registry an Authentication() accessor that returns a newly built
 * AuthenticationErrorCodes on every call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication;

public static class AuthenticationErrorCodesExtension
{
    public static AuthenticationErrorCodes Authentication(this ErrorCodes ec)
    {
        return new AuthenticationErrorCodes();
    }
}
