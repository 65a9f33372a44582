/*
 * Adds an empty error code group, returned as a new instance on each ExternalAuth() call on
 * ErrorCodes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.External.Auth;

public class ExternalAuthErrorCodes
{
}

public static class ExternalAuthErrorCodesExtension
{
    public static ExternalAuthErrorCodes ExternalAuth(this ErrorCodes ec)
    {
        return new ExternalAuthErrorCodes();
    }
}
