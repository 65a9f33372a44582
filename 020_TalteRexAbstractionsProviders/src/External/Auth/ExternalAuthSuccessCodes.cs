/*
 * Adds an empty success code group, returned as a new instance on each ExternalAuth() call on
 * SuccessCodes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.External.Auth;

public class ExternalAuthSuccessCodes
{
}

public static class ExternalAuthSuccessCodeExtension
{
    public static ExternalAuthSuccessCodes ExternalAuth(this SuccessCodes sc)
    {
        return new ExternalAuthSuccessCodes();
    }
}
