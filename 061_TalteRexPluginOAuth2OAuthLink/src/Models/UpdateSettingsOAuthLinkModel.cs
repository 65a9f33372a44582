/*
 * Holds the plugin settings to update as a name-to-value dictionary.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class UpdateSettingsOAuthLinkModel
{
    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>{};
}
