/*
 * Names a client to delete by ClientId, which defaults to an empty string rather than null.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class DeleteClientOAuthLinkModel
    {
        public string ClientId { get; set; } = "";
    }
}
