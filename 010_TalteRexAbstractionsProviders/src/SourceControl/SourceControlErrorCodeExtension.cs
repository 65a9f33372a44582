/*
 * Makes the source-control error codes reachable from ErrorCodes; the receiver is never read, and
 * each call builds a new SourceControlErrorCodes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.SourceControl;

public static class SourceControlErrorCodeExtension
{
    public static SourceControlErrorCodes SourceControl(this ErrorCodes ec)
    {
        return new SourceControlErrorCodes();
    }
}
