/*
 * The Google sign-in plugin's success codes, reached through SuccessCodes.Get().GoogleExternalAuth().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.External.Auth.Google.Extensions;

public class GoogleExternalAuthPluginSuccessCodes
{
    /// <summary>
    /// The one success code in this class, typed ExternalAuth; its Message carries the same plugin
    /// prefix as the error codes.
    /// </summary>
    public readonly SuccessCode REDIRECT_URL_CREATED = new()
    {
        Code = "REDIRECT_URL_CREATED",
        Message = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_REDIRECT_URL_CREATED",
        Type = "ExternalAuth"
    };
}

public static class GoogleExternalAuthPluginSuccessCodeExtension
{
    /// <summary>
    /// A new instance per call, as with the error codes.
    /// </summary>
    public static GoogleExternalAuthPluginSuccessCodes GoogleExternalAuth(this SuccessCodes sc)
    {
        return new GoogleExternalAuthPluginSuccessCodes();
    }
}
