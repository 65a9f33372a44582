/*
 * Lets ProviderOBROVIKConfiguration chains call OAuth2() to reach the default-plugin key. Each
 * call ignores its receiver and returns a new instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.OAuth2.Extensions;

public class OAuth2ProviderOBROVIKConfiguration
{
    public string OAuth2ProviderDefaultPlugin = "OBROVIK_PROVIDER_OAUTH2_DEFAULT_PLUGIN";
}

public static class OAuth2ProviderOBROVIKConfigurationExtension
{
    public static OAuth2ProviderOBROVIKConfiguration OAuth2(this ProviderOBROVIKConfiguration ev)
    {
        return new OAuth2ProviderOBROVIKConfiguration();
    }
}
