/*
 * Carries a scope record's Guid id and the field values to write to it.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class UpdateScopeOAuthLinkModel
{
    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>{};
    public Guid Id { get; set; }
}
