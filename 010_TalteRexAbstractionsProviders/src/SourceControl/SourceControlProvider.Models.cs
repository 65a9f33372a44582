/*
 * Defines the data passed to and returned from a source-control provider: the inbound webhook
 * request, account and repository listings, a delivery report and the push event. Reading a
 * webhook yields a SourceControlWebhookResult whose Kind says which of its other fields is filled.
 * Ping carries nothing, Ignored carries a Reason, and Push carries a SourceControlPushEvent with
 * its repository, pusher and commits. Strings default to empty and nested objects and lists to new
 * instances, so a freshly built model has no nulls except in members typed as nullable.
 */
namespace TalteRex.Abstractions.Providers.SourceControl;

/// <summary>
/// Input for reading a webhook for one site. The default Headers dictionary ignores case, so a
/// lookup matches however the sender capitalises a name, but a dictionary assigned through the
/// setter brings its own comparer.
/// </summary>
public class ReadWebhookModel
{
    /// <summary>Workspace's logical site name/identifier.</summary>
    public string Site { get; set; } = "";

    /// <summary>
    /// The webhook body, held as text; it stays empty when not set.
    /// </summary>
    public string Payload { get; set; } = "";

    /// <summary>
    /// Inbound HTTP headers, case-insensitive lookup.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>One configured source-control account on a site — not the secret.</summary>
public class SourceControlAccount
{
    /// <summary>Workspace's logical site name/identifier.</summary>
    public string Site { get; set; } = "";

    public string Account { get; set; } = "";

    /// <summary>
    /// False unless set, so an account built without this value counts as inactive.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// This flag is the only trace of the secret the model carries.
    /// </summary>
    public bool HasSecret { get; set; }
}

/// <summary>
/// One repository returned by a listing, scoped by the Site and Account it was read under.
/// </summary>
public class SourceControlRepositoryInfo
{
    /// <summary>Workspace's logical site name/identifier.</summary>
    public string Site { get; set; } = "";

    public string Account { get; set; } = "";

    /// <summary>Provider-native repository name.</summary>
    public string FullName { get; set; } = "";

    /// <summary>Provider-native repository id, when the provider exposes one.</summary>
    public string? Id { get; set; }

    public bool Private { get; set; }

    /// <summary>Provider-reported repository URL, when present.</summary>
    public string? Url { get; set; }
}

/// <summary>
/// Reports the outcome of a delivery for a connection on a site; Status is a free string, and
/// nothing here limits it to the two documented values.
/// </summary>
public class ReportDeliveryModel
{
    public Guid ConnectionId { get; set; }

    /// <summary>Workspace's logical site name/identifier.</summary>
    public string Site { get; set; } = "";

    /// <summary>delivered | failed</summary>
    public string Status { get; set; } = "";
}

/// <summary>
/// A push as the workspace receives it, tying the provider name and its delivery id to the
/// ConnectionId and account that received it.
/// </summary>
public class SourceControlPushEvent
{
    public string Provider { get; set; } = "";

    /// <summary>
    /// May be null when no delivery id is given.
    /// </summary>
    public string? DeliveryId { get; set; }

    public Guid ConnectionId { get; set; }

    public string Account { get; set; } = "";

    /// <summary>
    /// Repository and Pusher start as empty objects and are null only if a caller sets them to
    /// null.
    /// </summary>
    public SourceControlRepository Repository { get; set; } = new();

    public string? Ref { get; set; }

    public SourceControlPusher Pusher { get; set; } = new();

    /// <summary>
    /// Starts empty, so a push with no commits holds an empty list rather than null.
    /// </summary>
    public List<SourceControlCommit> Commits { get; set; } = new();
}

/// <summary>
/// Identity of the pushed repository; FullName defaults to empty text, while Id and Url may be
/// null.
/// </summary>
public class SourceControlRepository
{
    public string FullName { get; set; } = "";

    public string? Id { get; set; }

    public string? Url { get; set; }
}

/// <summary>Shape of the provider's pusher object.</summary>
public class SourceControlPusher
{
    public string? Name { get; set; }

    public string? Email { get; set; }

    public string? Login { get; set; }

    public string? Id { get; set; }
}

/// <summary>
/// One commit in a push; ShortSha is set on its own and is not derived from Sha here.
/// </summary>
public class SourceControlCommit
{
    public string Sha { get; set; } = "";

    public string ShortSha { get; set; } = "";

    public string Message { get; set; } = "";

    public SourceControlCommitAuthor Author { get; set; } = new();

    public string? Url { get; set; }

    /// <summary>
    /// The timestamp is kept as text and is not parsed into a date.
    /// </summary>
    public string? Timestamp { get; set; }

    /// <summary>
    /// Defaults to true, so a commit built without this value counts as distinct.
    /// </summary>
    public bool Distinct { get; set; } = true;
}

/// <summary>
/// Author of a commit; every field is optional.
/// </summary>
public class SourceControlCommitAuthor
{
    public string? Name { get; set; }

    public string? Email { get; set; }

    public string? Username { get; set; }

    public string? ProfileUrl { get; set; }
}

/// <summary>
/// Outcome of reading a webhook. Build it through the factory methods so that Kind and the matching
/// payload field agree.
/// </summary>
public class SourceControlWebhookResult
{
    /// <summary>
    /// Tells a reader which of Reason and Push to look at.
    /// </summary>
    public SourceControlWebhookKind Kind { get; set; }

    public string? Reason { get; set; }

    public SourceControlPushEvent? Push { get; set; }

    /// <summary>
    /// A ping result, with both Reason and Push left null.
    /// </summary>
    public static SourceControlWebhookResult CreatePing()
    {
        return new SourceControlWebhookResult { Kind = SourceControlWebhookKind.Ping };
    }

    /// <summary>
    /// An ignored result; the reason is stored exactly as given, and Push stays null.
    /// </summary>
    public static SourceControlWebhookResult CreateIgnored(string reason)
    {
        return new SourceControlWebhookResult { Kind = SourceControlWebhookKind.Ignored, Reason = reason };
    }

    /// <summary>
    /// A push result wrapping the given event; Reason stays null.
    /// </summary>
    public static SourceControlWebhookResult CreatePush(SourceControlPushEvent push)
    {
        return new SourceControlWebhookResult { Kind = SourceControlWebhookKind.Push, Push = push };
    }
}
