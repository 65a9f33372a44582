/*
 * Exposes the extension's action names through an extension method on PluginActions; each call
 * returns a new holder of the action strings.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Extensions;

public class OAuthLinkPluginActions
{
    public string GetOpenIdConfiguration = "OBROVIK_PROVIDER_OAUTH2_GET_OPENID_CONFIGURATION";
}

public static class OAuthLinkPluginActionsExtension
{
    public static OAuthLinkPluginActions OAuthLink(this PluginActions ev)
    {
        return new OAuthLinkPluginActions();
    }
}
