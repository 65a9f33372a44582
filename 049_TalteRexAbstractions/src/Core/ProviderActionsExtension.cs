/*
 * Adds Provider() to Actions, returning a new ProviderActions on each call.
 */
namespace TalteRex.Abstractions.Core;

public static class ProviderActionsExtension
{
    public static ProviderActions Provider(this Actions ev)
    {
        return new ProviderActions();
    }
}
