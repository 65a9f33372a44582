/*
 * Gives ProviderOBROVIKConfiguration an OAuth2() extension that returns a new holder of three
 * configuration key strings on every call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.OAuth2.Extensions;

public class OAuth2ProviderOBROVIKConfiguration
{
    /// <summary>
    /// These are mutable instance fields, so an edit stays on one instance; the next OAuth2() call
    /// starts from defaults.
    /// </summary>
    public string OAuth2ProviderDefaultPlugin = "OBROVIK_PROVIDER_OAUTH2_DEFAULT_PLUGIN";
    public string OAuth2ProviderDisplayName = "OBROVIK_PROVIDER_OAUTH2_DISPLAY_NAME";
    public string OAuth2ProviderLogo = "OBROVIK_PROVIDER_OAUTH2_LOGO";

}

public static class OAuth2ProviderOBROVIKConfigurationExtension
{
    public static OAuth2ProviderOBROVIKConfiguration OAuth2(this ProviderOBROVIKConfiguration ev)
    {
        return new OAuth2ProviderOBROVIKConfiguration();
    }
}
