/*
 * Holds the three component type names as string constants: Provider, Plugin and App.
 */
namespace TalteRex.Abstractions.Core;

public static class OBROVIKComponentTypes
{
    public const string Provider = "Provider";
    public const string Plugin = "Plugin";
    public const string App = "App";
}
