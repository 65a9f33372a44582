/*
 * Names one client to fetch by ClientId, which may be null.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class GetClientOAuthLinkModel
    {
        public string? ClientId { get; set; }
    }
}
