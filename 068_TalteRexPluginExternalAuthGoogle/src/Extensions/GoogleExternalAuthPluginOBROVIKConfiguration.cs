/*
 * The configuration key names the Google sign-in plugin reads and writes, reached through
 * OBROVIKConfiguration.Get().Google(). The fields hold key names, not values.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.External.Auth.Google.Extensions;

public class GoogleExternalAuthPluginOBROVIKConfiguration
{
    public string ClientId = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_CLIENT_ID";
    public string ClientSecret = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_CLIENT_SECRET";
    public string RedirectUri = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_REDIRECT_URI";
    public string DefaultSignupRole = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_DEFAULT_SIGNUP_ROLE";
}

public static class GoogleExternalAuthPluginOBROVIKConfigurationExtension
{
    public static GoogleExternalAuthPluginOBROVIKConfiguration Google(this OBROVIKConfiguration configuration)
    {
        return new GoogleExternalAuthPluginOBROVIKConfiguration();
    }
}
