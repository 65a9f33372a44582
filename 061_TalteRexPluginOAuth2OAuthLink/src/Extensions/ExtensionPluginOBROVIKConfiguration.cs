/*
 * Holds the key names under which the JWT helper reads and stores the issuer and secret, along
 * with default values. PluginOBROVIKConfiguration.OAuthlinkPlugin() returns a new instance on every
 * call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Extensions;

public class OAuthLinkPluginOBROVIKConfiguration
{
    public string JwtTokenIssuer = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_JWT_TOKEN_ISSUER";
    public string JwtTokenSecretKey = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_JWT_TOKEN_SECRET_KEY";
    public string DefaultJwtTokenSecretKey = "KEY__SECRET__KEY";
    public string DefaultJwtTokenIssuer = "TalteRex";
}
public static class OAuthLinkPluginOBROVIKConfigurationExtension
{
    public static OAuthLinkPluginOBROVIKConfiguration OAuthlinkPlugin(this PluginOBROVIKConfiguration ev)
    {
        return new OAuthLinkPluginOBROVIKConfiguration();
    }
}
