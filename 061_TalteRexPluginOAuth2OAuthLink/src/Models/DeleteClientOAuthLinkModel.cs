/*
 * Names, by client id, the client to delete; empty by default.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class DeleteClientOAuthLinkModel
{
    public string ClientId { get; set; } = "";
}
