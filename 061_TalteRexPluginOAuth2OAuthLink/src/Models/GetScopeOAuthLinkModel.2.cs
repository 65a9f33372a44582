/*
 * Names one scope to fetch by its Guid Id, which is Guid.Empty until set.
 */
using System;
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class GetScopeOAuthLinkModel
    {
        public Guid Id { get; set; }
    }
}
