/*
 * Carries settings to update as an untyped string-to-object map, which starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class UpdateSettingsOAuthLinkModel
    {
        public Dictionary<string, object> Data { get; set; } = new();
    }
}
