/*
 * Holds the two key names under which the external auth provider stores its default plugin and
 * plugin list.
 */
namespace TalteRex.Provider.External.Auth.Extensions
{
    public class ExternalAuthProviderOBROVIKConfiguration
    {
        public string ExternalAuthProviderDefaultPlugin = $"OBROVIK_PROVIDER_EXTERNAL_AUTH_DEFAULT_PLUGIN";
        public string ExternalAuthProviderPlugins = $"OBROVIK_PROVIDER_EXTERNAL_AUTH_PLUGINS";
    }
}
