/*
 * Client fields for adding or updating; ClientId stays null unless one is supplied.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class AddUpdateClientOAuthLinkModel
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string RedirectUrls { get; set; } = "";
    public string? ClientId { get; set; } = null;
}
