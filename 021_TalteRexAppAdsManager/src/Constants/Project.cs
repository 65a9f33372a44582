/*
 * Names the configuration keys of an ads project and builds the secret-store keys for them.
 * AdsManagerProjectFields lists each field, marks the two whose values are secrets, and names the
 * subset required before a live platform call. AdsManagerProjectSecret turns a project id into the
 * key under which that project's secrets are kept. AdsManagerLegacyKeys maps the older
 * deployment-wide keys onto the same field names for a fallback read, and AdsManagerInvites fixes
 * how long an invite stays valid.
 */
namespace TalteRex.App.AdsManager.Constants;

/// <summary>
/// Field names for the per-project configuration stored on Systems App
/// <c>Project.Fields</c>.
///
/// A workspace can host several AdsManager projects, one per client, each with
/// its own Meta ad account and its own tokens. The links that used to live on
/// <c>Systems App User.Fields</c> are per-*workspace*, which is the wrong
/// scope for that, so they are per-project now and every call resolves the
/// project from the frontend rather than from the caller.
///
/// Secrets are also names only: the values go through the Systems App secret
/// API under <c>OBROVIK_APP_ADS_MANAGER_PROJECT_&lt;ProjectId&gt;</c>, never
/// through the workspace's own data store.
/// </summary>
public static class AdsManagerProjectFields
{
    // Columns of the project row.
    public const string Id = "Id";
    public const string Name = "Name";
    public const string Description = "Description";
    public const string IsActive = "IsActive";

    /// <summary>
    /// Each constant's value equals its own name and is the key under which the setting sits in
    /// Project.Fields, so renaming a value leaves data already stored under the old key behind.
    /// </summary>
    public const string AppId = "AppId";
    public const string AppSecret = "AppSecret";
    public const string SystemUserToken = "SystemUserToken";
    /// <summary>
    /// AdAccountId, together with AppId and the two secrets, makes up RequiredForMeta; PageId and
    /// IgAccountId are not in that list.
    /// </summary>
    public const string AdAccountId = "AdAccountId";
    public const string PageId = "PageId";
    public const string IgAccountId = "IgAccountId";
    public const string PixelId = "PixelId";
    public const string GraphApiVersion = "GraphApiVersion";
    public const string ReportRecipients = "ReportRecipients";
    /// <summary>Comma-separated e-mails notified when a post awaits approval.</summary>
    public const string ApproverEmails = "ApproverEmails";
    /// <summary>Cap on posts scheduled within one day. Blank or 0 = unlimited.</summary>
    public const string MaxPostsPerDay = "MaxPostsPerDay";
    /// <summary>Comma-separated publishing targets the project may post to. Default: page, instagram.</summary>
    public const string AllowedTargets = "AllowedTargets";
    /// <summary>Quiet-hours window, e.g. "22:00-07:00" — no posts scheduled inside it.</summary>
    public const string QuietHours = "QuietHours";
    /// <summary>
    /// This field has no legacy key in AdsManagerLegacyKeys, like the other settings declared after
    /// ReportRecipients.
    /// </summary>
    public const string PostingTimezone = "PostingTimezone";
    /// <summary>True to skip approval when the author is an approver. Off = two-person rule.</summary>
    public const string AllowSelfApproval = "AllowSelfApproval";
    /// <summary>Maximum total daily budget across campaigns the app may create. Blank = no cap.</summary>
    public const string MaxDailyBudget = "MaxDailyBudget";

    /// <summary>Project.Fields entries rejected by <c>Systems App Project</c> field validation.</summary>
    public static readonly System.Collections.Generic.HashSet<string> Secrets =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            AppSecret,
            SystemUserToken,
        };

    /// <summary>Every field documented by the Project-tab settings contract.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> All = new[]
    {
        AppId,
        AppSecret,
        SystemUserToken,
        AdAccountId,
        PageId,
        IgAccountId,
        PixelId,
        GraphApiVersion,
        ReportRecipients,
        ApproverEmails,
        MaxPostsPerDay,
        AllowedTargets,
        QuietHours,
        PostingTimezone,
        AllowSelfApproval,
        MaxDailyBudget,
    };

    /// <summary>Fields a project must carry before a live Meta call is attempted.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> RequiredForMeta = new[]
    {
        AppId,
        AppSecret,
        SystemUserToken,
        AdAccountId,
    };
}

public static class AdsManagerFields
{
    public const string Organization = "Organization";
}

public static class AdsManagerMemberFields
{
    public const string Project = "Project";
    public const string User = "User";
}

public static class AdsManagerInvites
{
    /// <summary>
    /// Seven days. As a TimeSpan it can be added directly to an invite's issue time to get its
    /// expiry.
    /// </summary>
    public static readonly System.TimeSpan Lifetime = System.TimeSpan.FromDays(7);
}

/// <summary>
/// Key builder only. A project secret is reachable through the Systems App
/// reveal endpoint by holding the deployment secret key, which is therefore no
/// different from <c>SecretsLegacyKeys</c>: readable by logic and never
/// returned in plain text to a person.
/// </summary>
public static class AdsManagerProjectSecret
{
    /// <summary>
    /// The prefix and the formatting in KeyFor together decide where a project's secrets are found,
    /// so changing either makes existing secrets unreachable under the new key.
    /// </summary>
    public const string KeyPrefix = "OBROVIK_APP_ADS_MANAGER_PROJECT_";

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, and these are upper-cased. The same project
    /// therefore always maps to the same key, whatever form its Guid was written in.
    /// </summary>
    public static string KeyFor(System.Guid projectId)
        => KeyPrefix + projectId.ToString("N").ToUpperInvariant();
}

/// <summary>
/// The old single-project best-connection keys. They are read once, as a
/// fallback, and are never a place to write back to.
/// </summary>
public static class AdsManagerLegacyKeys
{
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so a key spelled in lower case is not
    /// found. Only nine fields have a legacy key; settings such as MaxPostsPerDay or QuietHours
    /// have none.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> ToField =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["OBROVIK_APP_ADS_MANAGER_META_APP_ID"]              = AdsManagerProjectFields.AppId,
            ["OBROVIK_APP_ADS_MANAGER_META_APP_SECRET"]          = AdsManagerProjectFields.AppSecret,
            ["OBROVIK_APP_ADS_MANAGER_META_SYSTEM_USER_TOKEN"]   = AdsManagerProjectFields.SystemUserToken,
            ["OBROVIK_APP_ADS_MANAGER_META_AD_ACCOUNT_ID"]       = AdsManagerProjectFields.AdAccountId,
            ["OBROVIK_APP_ADS_MANAGER_META_PAGE_ID"]             = AdsManagerProjectFields.PageId,
            ["OBROVIK_APP_ADS_MANAGER_META_IG_ACCOUNT_ID"]       = AdsManagerProjectFields.IgAccountId,
            ["OBROVIK_APP_ADS_MANAGER_META_PIXEL_ID"]            = AdsManagerProjectFields.PixelId,
            ["OBROVIK_APP_ADS_MANAGER_GRAPH_API_VERSION"]        = AdsManagerProjectFields.GraphApiVersion,
            ["OBROVIK_APP_ADS_MANAGER_REPORT_RECIPIENTS"]        = AdsManagerProjectFields.ReportRecipients,
        };

    /// <summary>
    /// Names the legacy keys whose fields are exactly the two in AdsManagerProjectFields.Secrets,
    /// kept as a separate set so a legacy key can be checked directly without a lookup through
    /// ToField.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> Secrets =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "OBROVIK_APP_ADS_MANAGER_META_APP_SECRET",
            "OBROVIK_APP_ADS_MANAGER_META_SYSTEM_USER_TOKEN",
        };
}
