/*
 * Holds the data shapes exchanged for source-control webhooks and accounts. A push event gathers
 * the provider, account, repository, pusher and commits. SourceControlWebhookResult wraps the
 * outcome of reading a webhook as a ping, an ignored delivery with its reason, or a push.
 */
namespace TalteRex.Abstractions.Providers.SourceControl;

public class SourceControlAccount {
    public string Site { get; set; } = "";
    public string Account { get; set; } = "";
    public bool IsActive { get; set; }
    public bool HasSecret { get; set; }
}

public class ReportDeliveryModel {
    public Guid ConnectionId { get; set; }
    public string Site { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>
/// Repository, Pusher and Commits start as empty objects rather than null, while Ref and DeliveryId
/// may stay null.
/// </summary>
public class SourceControlPushEvent {
    public string Provider { get; set; } = "";
    public string Account { get; set; } = "";
    public SourceControlRepository Repository { get; set; } = new();
    public string? Ref { get; set; }
    public SourceControlPusher Pusher { get; set; } = new();
    public List<SourceControlCommit> Commits { get; set; } = new();
    public string? DeliveryId { get; set; }
    public Guid ConnectionId { get; set; }
}

public class SourceControlRepository {
    public string FullName { get; set; } = "";
    public string? Id { get; set; }
    public string? Url { get; set; }
}

public class SourceControlWebhookResult {
    public SourceControlWebhookKind Kind { get; set; }
    public string? Reason { get; set; }
    public SourceControlPushEvent? Push { get; set; }

    /// <summary>
    /// Each factory fills only the member that matches its Kind, so Reason is set just for Ignored
    /// and Push just for Push; a ping carries neither.
    /// </summary>
    public static SourceControlWebhookResult CreatePing() => new() { Kind = SourceControlWebhookKind.Ping };
    public static SourceControlWebhookResult CreateIgnored(string reason) => new() { Kind = SourceControlWebhookKind.Ignored, Reason = reason };
    public static SourceControlWebhookResult CreatePush(SourceControlPushEvent push) => new() { Kind = SourceControlWebhookKind.Push, Push = push };
}
