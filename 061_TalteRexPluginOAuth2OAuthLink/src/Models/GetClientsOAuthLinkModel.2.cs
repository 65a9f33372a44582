/*
 * Carries client list query input: SelectSettings starts as a new instance and FilterText as an
 * empty string.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Plugin.OAuth2.OAuthLink.Models
{
    public class GetClientsOAuthLinkModel
    {
        public SelectSettings SelectSettings { get; set; } = new();
        public string FilterText { get; set; } = "";
    }
}
