/*
 * Holds a new scope's field values as a name-to-value dictionary.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class AddScopeOAuthLinkModel
{
    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>{};
}
