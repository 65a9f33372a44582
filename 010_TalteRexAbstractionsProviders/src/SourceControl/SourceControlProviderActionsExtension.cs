/*
 * Exposes the source-control action names from ProviderActions; the receiver is ignored and every
 * call returns a fresh instance, so a change made to one instance never reaches another.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.SourceControl;

public static class SourceControlProviderActionsExtension
{
    public static SourceControlProviderActions SourceControl(this ProviderActions ev)
    {
        return new SourceControlProviderActions();
    }
}
