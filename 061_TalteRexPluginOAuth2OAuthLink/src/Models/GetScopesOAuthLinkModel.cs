/*
 * Holds select settings and a filter text for listing scopes, both non-null by default.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

public class GetScopesOAuthLinkModel
{
    public SelectSettings SelectSettings { get; set; } = new SelectSettings();
    public string FilterText { get; set; } = "";
}
