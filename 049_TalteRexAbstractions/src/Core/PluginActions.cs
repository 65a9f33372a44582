/*
 * Holder returned by Plugin(); it declares only an empty constructor.
 */
namespace TalteRex.Abstractions.Core;

public class PluginActions
{
    public PluginActions()
    {
    }
}
