/*
 * Emails a daily HTML comparison of ad metrics and makes sure the module's collections and columns
 * exist. The report path takes a prepared metrics dictionary, renders it to encoded HTML with the
 * small formatting helpers, and sends it through the email provider action without throwing.
 * Schema work runs through EnsureSchema, which shares one task per process in _schemaEnsured. That
 * task first creates the base collections, then adds the Project foreign key and the extra
 * columns. It treats "already exists" replies as success and starts a new attempt only after a
 * failed one has aged past SchemaRetry.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
    /// <summary>
    /// Ordinal comparison makes membership case-sensitive, so "sync_now" is not a match.
    /// </summary>
    private static readonly HashSet<string> ProposableActions = new(StringComparer.Ordinal)
    {
        "SYNC_NOW",
        "SEND_DAILY_REPORT"
    };

    private static readonly string[] RequiredScopes =
    {
        "ads_management", "ads_read", "business_management", "pages_read_engagement", "pages_show_list", "instagram_basic"
    };

    /// <summary>
    /// Maps numeric account status codes to their names; a code not in the table has no entry, so
    /// lookups must allow for a miss.
    /// </summary>
    private static readonly Dictionary<int, string> AccountStatuses = new()
    {
        [1] = "ACTIVE", [2] = "DISABLED", [3] = "UNSETTLED", [7] = "PENDING_RISK_REVIEW",
        [8] = "PENDING_SETTLEMENT", [9] = "IN_GRACE_PERIOD", [100] = "PENDING_CLOSURE",
        [101] = "CLOSED", [201] = "ANY_ACTIVE", [202] = "ANY_CLOSED"
    };

    private sealed class ProjectScope
    {
        public Guid Id { get; init; }
        public Guid UserId { get; init; }
        public string Name { get; init; } = "";
        public bool IsActive { get; init; } = true;
    }

    private sealed class CampaignSettings
    {
        public decimal? MaxDailyBudget { get; init; }
        public string PageId { get; init; } = "";
        public string IgAccountId { get; init; } = "";
        public string PixelId { get; init; } = "";
        public bool AllowSelfApproval { get; init; }
        public List<string> ApproverEmails { get; init; } = new();
    }

    /// <summary>
    /// Carries a failed APIResult through an exception, with the result's message as the exception
    /// message, so a catch can hand back the original result.
    /// </summary>
    private sealed class AdsManagerResultException : Exception
    {
        public APIResult Result { get; }

        public AdsManagerResultException(APIResult result) : base(result.Message)
        {
            Result = result;
        }
    }

    public sealed class SyncSummary
    {
        public string Account { get; init; } = "";
        public string Since { get; init; } = "";
        public string Until { get; init; } = "";
        public int Campaigns { get; init; }
        public int InsightRows { get; init; }
        public DateTime SyncedAt { get; init; }
    }

    private sealed partial class Totals
    {
        public decimal Spend;
        public long Impressions;
        public long Clicks;
        public long LinkClicks;
        public long LandingPageViews;
        public long Leads;
        public long Registrations;
        public long Purchases;
        public decimal PurchaseValue;
        public DateTime? FirstDay;
        public DateTime? LastDay;
    }

    /// <summary>
    /// Static, so one holder at a time across every instance in the process; the same holds for
    /// ReportGate, LaunchGate, FolderLock and PublishGate.
    /// </summary>
    private static readonly SemaphoreSlim SyncLock = new(1, 1);

    // ===================================================================
    // Daily email report.
    // ===================================================================

    private static readonly SemaphoreSlim ReportGate = new(1, 1);

    private sealed class AccountInfo
    {
        public Guid RowId { get; init; }
        public string MetaAccountId { get; init; } = "";
        public string Name { get; init; } = "";
        public string Currency { get; init; } = "";
        /// <summary>
        /// Defaults to "UTC" when no time zone is set.
        /// </summary>
        public string Timezone { get; init; } = "UTC";
    }

    /// <summary>
    /// Never throws. A provider failure or an exception is logged as a warning and turned into
    /// false, so callers only need to check the return value.
    /// </summary>
    private async Task<bool> TrySendEmail(List<string> recipients, string subject, string html)
    {
        try
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Email().SendEmailAsync,
                Data = new SendEmailAsyncModel { EmailRequest = new EmailRequest { Subject = subject, Body = html, Receivers = recipients } }
            });

            if (!result.Success)
                _logger.LogWarning("[AdsManager] Report email failed: {Message} {Detail}", result.Message, result.AdditionalErrorInformation);

            return result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AdsManager] Report email failed");
            return false;
        }
    }

    /// <summary>
    /// Expects the keys Currency, Totals, PreviousTotals, Campaigns, Project, Day, PreviousDay,
    /// Timezone and SyncWarning. A missing key throws KeyNotFoundException and a value of the wrong
    /// type throws InvalidCastException. Every value from the data passes through H for HTML
    /// encoding; only the fixed labels and headings are written raw.
    /// </summary>
    private static string RenderDailyEmail(Dictionary<string, object> metrics)
    {
        var currency = metrics["Currency"] as string ?? "";
        var totals = (Dictionary<string, object>)metrics["Totals"];
        var previousTotals = (Dictionary<string, object>)metrics["PreviousTotals"];
        var campaigns = (List<Dictionary<string, object>>)metrics["Campaigns"];

        var html = new System.Text.StringBuilder();
        html.Append("<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#111827\">");
        html.Append($"<h2 style=\"margin:0 0 4px\">Meta ads — {H(metrics["Project"])} — {H(metrics["Day"])}</h2>");
        html.Append($"<p style=\"margin:0 0 16px;color:#6b7280\">Compared with {H(metrics["PreviousDay"])} · {H(metrics["Timezone"])}</p>");

        // The key must exist, but a null or non-string value skips the warning banner.
        if (metrics["SyncWarning"] is string warning)
            html.Append($"<p style=\"padding:8px 12px;background:#fef3c7;border-radius:6px\">The latest sync failed, so these numbers may be incomplete: {H(warning)}</p>");

        html.Append("<table style=\"border-collapse:collapse;margin-bottom:20px\">");
        // Each row shows the label, the current value and the previous day's value. Totals and
        // PreviousTotals must both hold Spend, Impressions, LinkClicks, Ctr, Cpc, LandingPageViews
        // and Registrations; a null value renders as an em dash.
        foreach (var (label, now, before) in new (string, string, string)[]
        {
            ("Spend", Money(totals["Spend"], currency), Money(previousTotals["Spend"], currency)),
            ("Impressions", Int(totals["Impressions"]), Int(previousTotals["Impressions"])),
            ("Link clicks", Int(totals["LinkClicks"]), Int(previousTotals["LinkClicks"])),
            ("Link CTR", Pct(totals["Ctr"]), Pct(previousTotals["Ctr"])),
            ("Cost per link click", Money(totals["Cpc"], currency), Money(previousTotals["Cpc"], currency)),
            ("Landing page views", Int(totals["LandingPageViews"]), Int(previousTotals["LandingPageViews"])),
            ("Sign-ups", Int(totals["Registrations"]), Int(previousTotals["Registrations"]))
        })
        {
            html.Append($"<tr><td style=\"padding:4px 16px 4px 0;color:#6b7280\">{label}</td><td style=\"padding:4px 16px 4px 0;font-weight:600\">{now}</td><td style=\"padding:4px 0;color:#9ca3af\">{before}</td></tr>");
        }
        html.Append("</table>");

        // An empty campaign list replaces the whole per-campaign table with a single sentence.
        if (campaigns.Count == 0)
        {
            html.Append("<p>No campaign delivered on this day.</p>");
        }
        else
        {
            html.Append("<table style=\"border-collapse:collapse;width:100%\"><tr>");
            html.Append("<th style=\"padding:6px 10px;border-bottom:2px solid #d1d5db;text-align:left\">Campaign</th>");
            foreach (var heading in new[] { "Spend", "Impr.", "Link clicks", "CTR", "Results", "Cost / result" })
                html.Append($"<th style=\"padding:6px 10px;border-bottom:2px solid #d1d5db;text-align:right;font-weight:600\">{heading}</th>");
            html.Append("</tr>");

            foreach (var campaign in campaigns)
            {
                html.Append($"<tr><td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb\">{H(campaign["Name"])}</td>");
                html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Money(campaign["Spend"], currency)}</td>");
                html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Int(campaign["Impressions"])}</td>");
                html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Int(campaign["LinkClicks"])}</td>");
                html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Pct(campaign["Ctr"])}</td>");
                // An unknown or null ResultKind gives an empty label, so the cell shows only the
                // number.
                html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Int(campaign["Results"])} {H(ResultLabel(campaign["ResultKind"] as string))}</td>");
                html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Money(campaign["CostPerResult"], currency)}</td></tr>");
            }
            html.Append("</table>");
        }

        html.Append("<p style=\"margin-top:20px;color:#9ca3af;font-size:12px\">Meta revises recent numbers for up to 3 days; tomorrow's sync updates them.</p></div>");
        return html.ToString();
    }

    /// <summary>
    /// Turns null into an empty string before encoding, so it never returns null; characters such
    /// as &lt; and &amp; become entities.
    /// </summary>
    internal static string H(object? value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
    /// <summary>
    /// Example: 1234.5 with currency "EUR" gives "EUR 1,234.50". Invariant culture keeps the comma
    /// grouping and the dot decimal point whatever the server locale is.
    /// </summary>
    private static string Money(object? value, string currency) => value == null ? "—" : $"{currency} {Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("N2", CultureInfo.InvariantCulture)}";
    /// <summary>
    /// N0 rounds rather than truncates, so 12.6 shows as "13" and 12345 shows as "12,345".
    /// </summary>
    internal static string Int(object? value) => value == null ? "—" : Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// The value is taken as already being a percentage: 3.456 gives "3.46%", while a fraction such
    /// as 0.0345 would show as "0.03%".
    /// </summary>
    internal static string Pct(object? value) => value == null ? "—" : $"{Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture)}%";

    private static string ResultLabel(string? kind) => kind switch
    {
        "REGISTRATION" => "sign-ups",
        "PURCHASE" => "purchases",
        "LEAD" => "leads",
        "LINK_CLICK" => "link clicks",
        "LANDING_PAGE_VIEW" => "page views",
        _ => ""
    };

    /// <summary>
    /// Both ends are inclusive, and the time of day is dropped before comparing. A row whose Day is
    /// missing or cannot be read as a date is always excluded.
    /// </summary>
    internal static bool InRange(Dictionary<string, object?> row, DateOnly from, DateOnly to)
    {
        var day = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "Day"));
        return day != null && DateOnly.FromDateTime(day.Value) >= from && DateOnly.FromDateTime(day.Value) <= to;
    }

    /// <summary>
    /// Returns null whenever Blank returns null; otherwise it returns that value upper-cased with
    /// invariant rules.
    /// </summary>
    internal static string? UpperOrNull(string? value) => Blank(value)?.ToUpperInvariant();

    /// <summary>
    /// Searches from the offset and returns an index into the whole span, not the slice. Example:
    /// with from 2 and a match at slice position 3, it returns 5. A from beyond the data length
    /// makes Slice throw.
    /// </summary>
    internal static int IndexOfAscii(ReadOnlySpan<byte> data, string name, int from)
    {
        // Encoding.ASCII writes any non-ASCII character as '?', so such a name searches for
        // question marks.
        ReadOnlySpan<byte> needle = Encoding.ASCII.GetBytes(name);
        var index = data.Slice(from).IndexOf(needle);
        return index >= 0 ? from + index : -1;
    }

    /// <summary>
    /// Falls back from the publish time to CreatedOn and then to DateTime.MinValue, so a row with
    /// neither value sorts first in ascending order.
    /// </summary>
    internal static DateTime PublishOrCreatedTime(Dictionary<string, object?> row) =>
        PublishAtOf(row) ?? AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn")) ?? DateTime.MinValue;

    // ===================================================================
    // Schema provisioning.
    // ===================================================================

    // One provisioning per process, retried after a delay if it failed.
    private static readonly object SchemaLock = new();
    /// <summary>
    /// Minimum wait after a failed provisioning before EnsureSchema starts a new attempt.
    /// </summary>
    private static readonly TimeSpan SchemaRetry = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SchemaWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The lock makes the check-and-start step atomic, so concurrent callers share one task instead
    /// of each starting their own. A task that is running or has succeeded is always reused.
    /// Example: an attempt fails at minute 0; a call at minute 5 gets the same false result, and a
    /// call at minute 11 starts a new attempt.
    /// </summary>
    private Task<bool> EnsureSchema()
    {
        lock (SchemaLock)
        {
            var running = _schemaEnsured;
            // Reading Result is safe here only because the pattern checks IsCompleted first.
            var failed = running is { IsCompleted: true, Result: false };
            if (_schemaEnsured == null || (failed && DateTime.UtcNow - _schemaTriedAt > SchemaRetry))
            {
                _schemaTriedAt = DateTime.UtcNow;
                _schemaEnsured = AddMissingSchema();
            }
            return _schemaEnsured;
        }
    }

    // Collections whose records are owned by a project.
    private static readonly string[] ProjectScopedCollections =
    {
        "OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", "OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "OBROVIK_APP_ADS_MANAGER_INSIGHTS",
        "OBROVIK_APP_ADS_MANAGER_REPORTS", "OBROVIK_APP_ADS_MANAGER_AUDIT_LOG", "OBROVIK_APP_ADS_MANAGER_AD_SETS",
        "OBROVIK_APP_ADS_MANAGER_ADS", "OBROVIK_APP_ADS_MANAGER_APPROVALS"
    };

    /// <summary>
    /// Each entry is added as an optional, non-unique column without a foreign key.
    /// </summary>
    private static readonly (string Collection, string Column, AttributeDataType Type)[] AddedColumns =
    {
        ("OBROVIK_APP_ADS_MANAGER_POSTS", "TextOverrides", AttributeDataType.Json),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "State", AttributeDataType.LongText),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "Draft", AttributeDataType.Json),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "ContentHash", AttributeDataType.LongText),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "RequestedBy", AttributeDataType.UniqueIdentifier),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "RequestedAt", AttributeDataType.DateTime),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "RequestNote", AttributeDataType.LongText),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "ApprovedBy", AttributeDataType.UniqueIdentifier),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "ApprovedAt", AttributeDataType.DateTime),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "RejectedBy", AttributeDataType.UniqueIdentifier),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "RejectedAt", AttributeDataType.DateTime),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "RejectionReason", AttributeDataType.LongText),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "LaunchedAt", AttributeDataType.DateTime),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "LaunchAttempts", AttributeDataType.Integer),
        ("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "NextAttemptAt", AttributeDataType.DateTime),
        ("OBROVIK_APP_ADS_MANAGER_ADS", "Ordinal", AttributeDataType.Integer),
        ("OBROVIK_APP_ADS_MANAGER_ADS", "MetaImageHash", AttributeDataType.LongText),
        ("OBROVIK_APP_ADS_MANAGER_ADS", "MetaVideoId", AttributeDataType.LongText)
    };

    /// <summary>
    /// Order matters. The project collection must exist before any Project foreign key can point at
    /// it, so a failed collection creation returns before any column work. Later failures are
    /// logged but the loops go on, so one bad column does not block the others; the overall result
    /// is then false, and EnsureSchema can retry once the delay has passed.
    /// </summary>
    private async Task<bool> AddMissingSchema()
    {
        var ok = true;
        try
        {
            foreach (var collection in new[] { "OBROVIK_APP_ADS_MANAGER_PROJECTS", "OBROVIK_APP_ADS_MANAGER_PROJECT_USERS",
                "OBROVIK_APP_ADS_MANAGER_PROJECT_INVITES", "OBROVIK_APP_ADS_MANAGER_POST_MEDIA", "OBROVIK_APP_ADS_MANAGER_POSTS" })
            {
                var created = await CreateCollectionIfMissing(collection);
                if (!created.Success)
                {
                    _logger.LogWarning("[AdsManager] Could not create {Collection}: {Message} {Detail}", collection, created.Message, created.AdditionalErrorInformation);
                    ok = false;
                }
            }

            if (!ok) return false;

            foreach (var collection in ProjectScopedCollections)
            {
                var owned = await AddProjectColumnIfMissing(collection);
                if (!owned.Success)
                {
                    _logger.LogWarning("[AdsManager] Could not add {Collection}.Project: {Message} {Detail}", collection, owned.Message, owned.AdditionalErrorInformation);
                    ok = false;
                }
            }

            foreach (var (collection, column, type) in AddedColumns)
            {
                var added = await AddColumnIfMissing(collection, new AttributeInfo
                {
                    Name = column, Datatype = type, IsRequired = false, IsUnique = false, IsForeignKey = false
                });
                if (!added.Success)
                {
                    _logger.LogWarning("[AdsManager] Could not add {Collection}.{Column}: {Message} {Detail}", collection, column, added.Message, added.AdditionalErrorInformation);
                    ok = false;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AdsManager] Updating the schema failed");
            return false;
        }
        return ok;
    }

    /// <summary>
    /// A shared success result that the "if missing" helpers return when the item already exists or
    /// has just been created.
    /// </summary>
    private static APIResult Done() => CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult();

    private async Task<APIResult> CreateCollectionIfMissing(string collection)
    {
        // Reading at most one record only checks that the collection exists. NO_DATA_FOUND means
        // it exists but is empty, so it counts as present too.
        var probe = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel { Collection = collection, Parameters = new(), SelectSettings = new SelectSettings { PageSize = 1 } }
        });
        if (probe.Success || probe.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code) return Done();

        // The definition comes from a file in the installation named after the collection plus
        // ".json".
        var definition = _componentContext.Storage.ReadFileFromInstallation(collection + ".json");

        var created = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
            Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition! }
        });
        // An "already exists" reply can follow a race with another creator, so it is treated as
        // success; any other failure is passed back as is.
        if (!created.Success && !AlreadyExists(created)) return created;

        // Creating the collection and recording its information are separate actions; both must
        // succeed, or report that the item already exists, before Done is returned.
        var registered = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
            Data = new InsertCollectionInformationModel { CollectionDefinition = definition! }
        });
        return registered.Success || AlreadyExists(registered) ? Done() : registered;
    }

    /// <summary>
    /// Adds an optional Guid Project column that is a foreign key to the Id of the project
    /// collection.
    /// </summary>
    private Task<APIResult> AddProjectColumnIfMissing(string collection) =>
        AddColumnIfMissing(collection, new AttributeInfo
        {
            Name = "Project",
            Datatype = AttributeDataType.UniqueIdentifier,
            IsRequired = false,
            IsUnique = false,
            IsForeignKey = true,
            ForeignCollection = "OBROVIK_APP_ADS_MANAGER_PROJECTS",
            ForeignName = "Id"
        });

    private async Task<APIResult> AddColumnIfMissing(string collection, AttributeInfo attribute)
    {
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().AddAttribute,
            Data = new AddAttributeModel { Collection = collection, AttributeInfo = attribute }
        });
        // Either the specific attribute code or the general already-exists check turns a repeat
        // add into success, so running the whole schema pass again does nothing harmful.
        if (!result.Success && (result.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_ALREADY_EXISTS.Code || AlreadyExists(result)))
            return Done();
        return result;
    }

    /// <summary>
    /// The text match ignores case. Since AdditionalErrorInformation may be null, each check falls
    /// back to an empty string.
    /// </summary>
    private static bool AlreadyExists(APIResult result) =>
        (result.AdditionalErrorInformation ?? "").Contains("already exists", StringComparison.OrdinalIgnoreCase) ||
        (result.AdditionalErrorInformation ?? "").Contains("42P07", StringComparison.Ordinal) || // duplicate_table
        (result.AdditionalErrorInformation ?? "").Contains("42701", StringComparison.Ordinal) || // duplicate_column
        result.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_ALREADY_EXISTS.Code;

    // One launch at a time across all callers.
    private static readonly SemaphoreSlim LaunchGate = new(1, 1);

    /// <summary>
    /// Four waits that grow from two to thirty minutes.
    /// </summary>
    private static readonly TimeSpan[] LaunchRetryDelays = { TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30) };

    // ===================================================================
    // Project ownership and invites.
    // ===================================================================

    private static readonly SemaphoreSlim FolderLock = new(1, 1);

    /// <summary>
    /// Holds a single collection name.
    /// </summary>
    private static readonly string[] OrganizationCollections =
    {
        "OBROVIK_APP_ADS_MANAGER_PROJECTS"
    };

    // ===================================================================
    // Post publishing & scheduling.
    // ===================================================================

    private static readonly TimeSpan[] RetryDelays = { TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1) };

    private static readonly SemaphoreSlim PublishGate = new(1, 1);

    private static readonly string[] PostingScopes =
    {
        "pages_manage_posts", "pages_read_engagement", "pages_show_list",
        "instagram_basic", "instagram_content_publish", "business_management", "ads_read"
    };
}
