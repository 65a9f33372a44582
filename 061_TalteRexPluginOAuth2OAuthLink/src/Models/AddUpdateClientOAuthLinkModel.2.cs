/*
 * Carries client fields for an add or update; ClientId may be null, and the other three strings
 * default to empty.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class AddUpdateClientOAuthLinkModel
    {
        public string? ClientId { get; set; }
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string RedirectUrls { get; set; } = "";
    }
}
