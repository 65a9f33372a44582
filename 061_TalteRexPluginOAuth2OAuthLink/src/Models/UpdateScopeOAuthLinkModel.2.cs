/*
 * Pairs the Guid of a scope to update with an untyped string-to-object map of its data, which
 * starts empty.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class UpdateScopeOAuthLinkModel
    {
        public Guid Id { get; set; }
        public Dictionary<string, object> Data { get; set; } = new();
    }
}
