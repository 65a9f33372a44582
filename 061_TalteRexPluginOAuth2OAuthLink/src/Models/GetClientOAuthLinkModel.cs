/*
 * Holds the client id to fetch; it is null when none is given.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class GetClientOAuthLinkModel
{
    public string? ClientId { get; set; } = null;
}
