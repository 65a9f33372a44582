/*
 * Carries a scope to add as an untyped string-to-object map, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class AddScopeOAuthLinkModel
    {
        public Dictionary<string, object> Data { get; set; } = new();
    }
}
