/*
 * Typed source control contract: webhooks arrive as a raw payload plus string headers, delivery
 * status is reported per connection id, and accounts and repositories come back as lists.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.SourceControl;

public interface ISourceControlProviderPlugin
{
    string GetSite();

    Task<APIResult> HandleWebhook(string payload, Dictionary<string, string> headers);

    /// <summary>
    /// Returns a bare Task, so no APIResult reports the outcome.
    /// </summary>
    Task ReportDelivery(Guid connectionId, string status);

    Task<List<SourceControlAccount>> GetAccounts();

    Task<List<SourceControlRepositoryInfo>> GetRepositories();
}

public enum SourceControlWebhookKind
{
    Ping,
    Ignored,
    Push,
}
