/*
 * Provides a media-specific configuration object through a Media() extension on
 * ProviderOBROVIKConfiguration, and a GetProviderPlugin helper that picks a plugin from an
 * IComponentContext.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Media.Extensions
{
    public class MediaProviderOBROVIKConfiguration
    {
        /// <summary>
        /// This is a public mutable field, not a constant; every Media() call returns a new object
        /// that starts with this value.
        /// </summary>
        public string MediaProviderDefaultPlugin = "OBROVIK_PROVIDER_MEDIA_DEFAULT_PLUGIN";
    }

    public static class MediaProviderOBROVIKConfigurationExtension
    {
        public static MediaProviderOBROVIKConfiguration Media(this ProviderOBROVIKConfiguration _) => new MediaProviderOBROVIKConfiguration();
    }

    public static class MediaComponentContextExtension
    {
        /// <summary>
        /// The provider's default plugin, or its first plugin when no default resolves.
        /// </summary>
        public static dynamic GetProviderPlugin(this IComponentContext componentContext)
            => componentContext.GetProviderDefaultPlugin() ?? componentContext.GetProviderPlugins().First();
    }
}
