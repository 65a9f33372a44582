/*
 * Defines the action name for fetching the OpenID configuration. PluginActions.OAuthLink() returns
 * a new holder on every call.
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
