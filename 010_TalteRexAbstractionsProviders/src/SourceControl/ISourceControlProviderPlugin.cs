/*
 * Per-site source-control plugin. Webhooks arrive as raw payload text with their headers, accounts
 * and repositories come back as plain lists, and delivery reports return no result.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.SourceControl
{
    public interface ISourceControlProviderPlugin
    {
        string GetSite();
        Task<APIResult> HandleWebhook(string payload, Dictionary<string, string> headers);
        Task ReportDelivery(Guid connectionId, string status);
        Task<List<SourceControlAccount>> GetAccounts();
        Task<List<SourceControlRepositoryInfo>> GetRepositories();
    }
}
