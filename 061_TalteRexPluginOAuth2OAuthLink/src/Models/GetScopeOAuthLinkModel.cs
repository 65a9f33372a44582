/*
 * Identifies the single scope record to fetch by its Guid id.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class GetScopeOAuthLinkModel
{
    public Guid Id { get; set; }
}
