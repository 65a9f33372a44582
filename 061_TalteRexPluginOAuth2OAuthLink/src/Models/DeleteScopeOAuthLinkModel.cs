/*
 * Identifies the scope record to delete by its Guid id.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class DeleteScopeOAuthLinkModel
{
    public Guid Id { get; set; }
}
