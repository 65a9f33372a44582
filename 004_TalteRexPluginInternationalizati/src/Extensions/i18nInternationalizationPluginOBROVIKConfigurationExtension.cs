/*
 * Lets callers reach this add-on's settings from the host's plugin configuration through an
 * extension method.
 */
namespace TalteRex.Plugin.Internationalization.i18n.Extensions;
using TalteRex.Abstractions.Core;

public class i18nInternationalizationPluginOBROVIKConfiguration
{

    public i18nInternationalizationPluginOBROVIKConfiguration()
    {

    }
}

public static class i18nInternationalizationPluginOBROVIKConfigurationExtension
{
    /// <summary>
    /// The pluginCollections argument is never read, and each call returns a new, separate settings
    /// instance.
    /// </summary>
    public static i18nInternationalizationPluginOBROVIKConfiguration i18n(this PluginOBROVIKConfiguration pluginCollections)
    {
        return new i18nInternationalizationPluginOBROVIKConfiguration();
    }
}
