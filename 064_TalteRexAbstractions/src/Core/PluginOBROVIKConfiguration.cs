/*
 * Gives OBROVIKConfiguration a Plugin() accessor that ignores its receiver and returns a new,
 * empty PluginOBROVIKConfiguration on each call.
 */
using TalteRex.Abstractions;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Core;

public class PluginOBROVIKConfiguration
{
    public PluginOBROVIKConfiguration() { }
}

// Extension method for OBROVIKConfiguration to get Plugin configuration
public static class PluginOBROVIKConfigurationExtension
{
    public static PluginOBROVIKConfiguration Plugin(this OBROVIKConfiguration ev)
    {
        return new PluginOBROVIKConfiguration();
    }
}
