/*
 * Names a scope to delete by its Guid Id, which is Guid.Empty until set.
 */
using System;
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class DeleteScopeOAuthLinkModel
    {
        public Guid Id { get; set; }
    }
}
