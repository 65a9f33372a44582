/*
 * Holds the configuration key names and default values for the extension, handed out as a new
 * object by an extension method on PluginOBROVIKConfiguration.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Extensions;

public class OAuthLinkPluginOBROVIKConfiguration
{
    /// <summary>
    /// These two names are the keys under which the JWT helper reads and writes the issuer and the
    /// signing secret.
    /// </summary>
    public string JwtTokenIssuer = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_JWT_TOKEN_ISSUER";
    public string JwtTokenSecretKey = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_JWT_TOKEN_SECRET_KEY";
    public string ServiceClients = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_SERVICE_CLIENTS";
    public string DefaultJwtTokenSecretKey = "KEY__SECRET__KEY";
    /// <summary>
    /// Written to configuration by the JWT helper when no issuer is stored.
    /// </summary>
    public string DefaultJwtTokenIssuer = "TalteRex";
}

public static class OAuthLinkPluginOBROVIKConfigurationExtension
{
    public static OAuthLinkPluginOBROVIKConfiguration OAuthlinkPlugin(this PluginOBROVIKConfiguration ev)
    {
        return new OAuthLinkPluginOBROVIKConfiguration();
    }
}
