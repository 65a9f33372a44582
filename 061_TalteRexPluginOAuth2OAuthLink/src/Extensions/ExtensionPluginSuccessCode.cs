/*
 * Declares the entitlement-verified success code and exposes it through SuccessCodes.OAuthLink(),
 * which builds a new OAuthLinkPluginSuccessCodes on every call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Extensions;

public class OAuthLinkPluginSuccessCodes
{
    public readonly SuccessCode ENTITLEMENT_VERIFIED = new()
    {
        Code = "ENTITLEMENT_VERIFIED",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_ENTITLEMENT_VERIFIED",
        AdditionalSuccessInformation = null,
        Type = "OAuthLink"
    };
}
public static class OAuthLinkPluginSuccessCodeExtension
{
    public static OAuthLinkPluginSuccessCodes OAuthLink(this SuccessCodes sc)
    {
        return new OAuthLinkPluginSuccessCodes();
    }
}
