/*
 * Adds Plugin() to Actions, returning a new PluginActions on each call.
 */
namespace TalteRex.Abstractions.Core;

public static class PluginActionsExtension
{
    public static PluginActions Plugin(this Actions ev)
    {
        return new PluginActions();
    }
}
