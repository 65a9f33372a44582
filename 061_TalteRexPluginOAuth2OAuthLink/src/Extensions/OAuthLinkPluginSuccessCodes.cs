/*
 * Defines the extension's success codes, reached through an OAuthLink extension method on
 * SuccessCodes that returns a new holder on each call. The single code follows the same Code,
 * Message and Type pattern as the error codes.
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
