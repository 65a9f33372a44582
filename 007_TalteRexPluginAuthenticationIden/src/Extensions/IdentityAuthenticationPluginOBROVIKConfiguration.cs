/*
 * The configuration key names the identity plugin reads, reached through
 * OBROVIKConfiguration.Get().Identity(). The fields hold key names, not values.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Authentication.Identity.Extensions;

public class IdentityAuthenticationPluginOBROVIKConfiguration
{
    public string JwtTokenIssuer = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_JWT_TOKEN_ISSUER";
    public string JwtTokenSecretKey = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_JWT_TOKEN_SECRET_KEY";
    public string DefaultJwtTokenIssuer = "TalteRex";
    /// <summary>Read under the external sign-in provider's code: the plugins allowed to sign users in.</summary>
    public string ExternalAuthProviderPlugins = "OBROVIK_PROVIDER_EXTERNAL_AUTH_PLUGINS";
}

public static class IdentityAuthenticationPluginOBROVIKConfigurationExtension
{
    public static IdentityAuthenticationPluginOBROVIKConfiguration Identity(this OBROVIKConfiguration configuration)
    {
        return new IdentityAuthenticationPluginOBROVIKConfiguration();
    }
}
