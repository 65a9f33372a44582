/*
 * Lists client entries to apply, each pairing a client id and a user with scope names. Every
 * string and list starts empty rather than null.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class UpdateServiceClientsOAuthLinkModel
{
    public List<ServiceClientEntryOAuthLinkModel> Items { get; set; } = new List<ServiceClientEntryOAuthLinkModel>();
}

public class ServiceClientEntryOAuthLinkModel
{
    public string ClientId { get; set; } = "";
    public string User { get; set; } = "";
    public List<string> Scopes { get; set; } = new List<string>();
}
