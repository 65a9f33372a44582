/*
 * Extends the base code settings. The organization id stays null until set, and the action
 * selection starts as an empty string.
 */
using TalteRex.Abstractions.Providers.OAuth2;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Models;

/// <summary>
/// OAuthLink authorization-code settings that also carry the organization and the action selection.
/// </summary>
public class OAuthLinkCodeConfig : OAuth2CodeConfig
{
    public Guid? OrganizationId { get; set; }

    public string ActionSelection { get; set; } = "";
}
