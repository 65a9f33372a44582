/*
 * Part of the ads app class that turns insight rows into report figures and checks planned posts
 * against a page's rules. Totals.Of sums the rows, Result picks the metric that counts for the
 * campaign objective, and ToView derives rates from the summed parts. The Html, Money, Number and
 * Percent helpers turn such values into encoded text, showing an em dash for null. PostingSettings
 * holds a page's resolved limits, and PostCheck gathers general and per-target issues, from which
 * Valid, MediaOnly and Summary are read. The two exception types carry a ready answer or a
 * retryable failure back up to the caller.
 */
using System.Globalization;
using System.Net;
using System.Text;
using TalteRex.Abstractions.Core;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Interfaces;

namespace TalteRex.App.MetaAds;

/// <summary>
/// Meta Ads Manager — connect Facebook ad accounts and pull campaign &amp; insight
/// reports through the Marketing API.
/// </summary>
public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
{
    #region Formatting helpers

    /// <summary>Position of the ASCII text <paramref name="name"/> in <paramref name="data"/> at or after <paramref name="from"/>, or -1.</summary>
    internal static int IndexOfAscii(ReadOnlySpan<byte> data, string name, int from)
    {
        // The name is encoded as ASCII on every call, so any non-ASCII character becomes '?'.
        // Slice throws when from is greater than data.Length.
        var needle = Encoding.ASCII.GetBytes(name);
        // IndexOf on the slice gives a position relative to from, so from is added back. For
        // example, from = 10 with a match 3 bytes into the slice returns 13.
        var index = data.Slice(from).IndexOf(needle);
        return index >= 0 ? from + index : -1;
    }

    /// <summary>A trimmed setting value, or an empty string when it is missing.</summary>
    private static string Setting(string field, IReadOnlyDictionary<string, string> settings)
        => settings.GetValueOrDefault(field)?.Trim() ?? "";

    /// <summary>The publish time of a row, falling back to its creation time.</summary>
    internal static DateTime SortTimeOf(Dictionary<string, object?> row)
        => PublishAtOf(row) ?? MetaAdsJson.ToDate(MetaAdsJson.Get(row, "CreatedOn")) ?? DateTime.MinValue;

    /// <summary>
    /// Invariant culture makes numbers and dates render the same on any server culture. The text is
    /// HTML-encoded so it can be placed straight into markup.
    /// </summary>
    internal static string Html(object? value)
        => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

    /// <summary>
    /// Shows the currency code, a space, then two decimals with thousands separators. For example,
    /// 1234.5 with "EUR" gives "EUR 1,234.50". Convert.ToDecimal throws on a value that is not
    /// numeric.
    /// </summary>
    private static string Money(object? value, string currency)
        => value != null
            ? currency + " " + Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("N2", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>
    /// N0 rounds to a whole number with separators, so 1234567.6 gives "1,234,568".
    /// </summary>
    internal static string Number(object? value)
        => value != null
            ? Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("N0", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>
    /// The value is expected already in percent units, as ToView's Ctr is, so 1.234 gives "1.23%".
    /// There is no thousands separator.
    /// </summary>
    internal static string Percent(object? value)
        => value != null
            ? Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture) + "%"
            : "—";

    #endregion

    #region Project (scope) helpers

    /// <summary>A <c>Project</c> row reduced to what this app needs.</summary>
    private sealed class ProjectScope
    {
        /// <summary>
        /// Id, owner and display name of the project. IsActive defaults to true, so a scope built
        /// without setting it counts as active.
        /// </summary>
        public Guid Id { get; init; }
        public Guid UserId { get; init; }
        public string Name { get; init; } = "";
        public bool IsActive { get; init; } = true;
    }

    /// <summary>
    /// Carries a ready-made <see cref="APIResult"/> (failed auth, rejected
    /// scope, …) out of a helper so every action can answer with exactly what
    /// a direct check would have returned.
    /// </summary>
    private sealed class MetaAdsResultException : Exception
    {
        public APIResult Result { get; }

        /// <summary>
        /// The exception message is taken from the result, so logging the exception shows the same
        /// text the caller gets back.
        /// </summary>
        public MetaAdsResultException(APIResult result) : base(result.Message)
        {
            Result = result;
        }
    }

    #endregion

    #region Accounts & reports

    /// <summary>One addressable ad account: our row id (for browsing) and Meta's stable id (for API calls).</summary>
    private sealed class AccountInfo
    {
        public Guid RowId { get; init; }
        /// <summary>
        /// Meta's account id, kept apart from RowId because API calls need Meta's id and browsing
        /// needs the row id. Timezone falls back to "UTC" when it is not set.
        /// </summary>
        public string MetaAccountId { get; init; } = "";
        public string Name { get; init; } = "";
        public string Currency { get; init; } = "";
        public string Timezone { get; init; } = "UTC";
    }

    /// <summary>What a successful metadata sync imported.</summary>
    public sealed class SyncSummary
    {
        public string Account { get; init; } = "";
        public int Campaigns { get; init; }
        public int InsightRows { get; init; }
        /// <summary>
        /// Since and Until are kept as strings, exactly as they were used for the sync window.
        /// </summary>
        public string Since { get; init; } = "";
        public string Until { get; init; } = "";
        public DateTime SyncedAt { get; init; }
    }

    /// <summary>
    /// Running totals for one campaign or the whole account report.
    ///
    /// Rates are derived from the summed components: an average of per-row
    /// percentages would weight a day with 3 impressions the same as one with
    /// half a million. <c>LinkClicks</c> is the basis for both CTR and CPC.
    /// </summary>
    private sealed class Totals
    {
        /// <summary>
        /// Money sums are decimal to avoid binary rounding, and counts are long so large impression
        /// totals cannot overflow an int.
        /// </summary>
        public decimal Spend, PurchaseValue;
        public long Impressions, Clicks, LinkClicks, LandingPageViews, Leads, Registrations, Purchases;
        /// <summary>
        /// FirstDay and LastDay stay null until a row with a readable Day value is seen.
        /// </summary>
        public DateTime? FirstDay, LastDay;

        /// <summary>Aggregates rows of any shape that carries insight columns.</summary>
        public static Totals Of(IEnumerable<Dictionary<string, object?>> rows)
        {
            // Empty input gives zero totals with null days. A row without a readable Day still
            // adds to the sums but does not widen the date range.
            var totals = new Totals();
            foreach (var r in rows)
            {
                totals.Spend += MetaAdsJson.ToDecimal(MetaAdsJson.Get(r, "Spend"));
                totals.Impressions += MetaAdsJson.ToLong(MetaAdsJson.Get(r, "Impressions"));
                totals.Clicks += MetaAdsJson.ToLong(MetaAdsJson.Get(r, "Clicks"));
                totals.LinkClicks += MetaAdsJson.ToLong(MetaAdsJson.Get(r, "LinkClicks"));
                totals.LandingPageViews += MetaAdsJson.ToLong(MetaAdsJson.Get(r, "LandingPageViews"));
                totals.Leads += MetaAdsJson.ToLong(MetaAdsJson.Get(r, "Leads"));
                totals.Registrations += MetaAdsJson.ToLong(MetaAdsJson.Get(r, "Registrations"));
                totals.Purchases += MetaAdsJson.ToLong(MetaAdsJson.Get(r, "Purchases"));
                totals.PurchaseValue += MetaAdsJson.ToDecimal(MetaAdsJson.Get(r, "PurchaseValue"));
                if (MetaAdsJson.ToDate(MetaAdsJson.Get(r, "Day")) is { } day)
                {
                    // The date range does not depend on row order. Rows for the 3rd, 1st and 5th
                    // give FirstDay = 1st and LastDay = 5th.
                    totals.FirstDay = totals.FirstDay is null || day < totals.FirstDay ? day : totals.FirstDay;
                    totals.LastDay = totals.LastDay is null || day > totals.LastDay ? day : totals.LastDay;
                }
            }
            return totals;
        }

        /// <summary>
        /// The metric an objective actually counts: purchases (falling back to
        /// registrations) for sales and conversion objectives, registrations
        /// (falling back to leads) for lead objectives, and landing page views
        /// (falling back to link clicks) for everything else.
        /// </summary>
        public (string Kind, long Count) Result(string? objective)
        {
            // A null objective becomes "" and so falls through to the link-click branch. Matching
            // is case-insensitive substring matching, so "OUTCOME_SALES" matches SALES and
            // "OUTCOME_LEADS" matches LEAD.
            var goal = objective?.ToUpperInvariant() ?? "";
            // SALES and CONVERSIONS are tested before LEAD, so an objective containing both words
            // counts purchases.
            if (goal.Contains("SALES") || goal.Contains("CONVERSIONS"))
            {
                // The fallback is taken even when registrations are also zero, which yields
                // ("REGISTRATION", 0).
                return Purchases > 0L
                    ? ("PURCHASE", Purchases)
                    : ("REGISTRATION", Registrations);
            }
            if (goal.Contains("LEAD"))
            {
                return Registrations > 0L
                    ? ("REGISTRATION", Registrations)
                    : ("LEAD", Leads);
            }
            // With 0 landing page views and 42 link clicks this returns ("LINK_CLICK", 42).
            return LandingPageViews > 0L
                ? ("LANDING_PAGE_VIEW", LandingPageViews)
                : ("LINK_CLICK", LinkClicks);
        }

        /// <remarks>
        /// <c>Ctr</c>, <c>Cpc</c>, <c>Cpm</c> and <c>CostPerResult</c> are null
        /// when their divisor is zero.
        /// </remarks>
        public Dictionary<string, object?> ToView(string? objective)
        {
            // The chosen count is also the divisor for CostPerResult, so a 0 result count gives a
            // null cost.
            var (kind, count) = Result(objective);
            // Example: spend 150, 50,000 impressions and 600 link clicks give Ctr 1.2, Cpc 0.25
            // and Cpm 3. Math.Round uses banker's rounding here, so a midpoint rounds to the even
            // cent. Days are written as yyyy-MM-dd in invariant culture.
            return new()
            {
                ["Spend"] = Math.Round(Spend, 2),
                ["Impressions"] = Impressions,
                ["Clicks"] = Clicks,
                ["LinkClicks"] = LinkClicks,
                ["LandingPageViews"] = LandingPageViews,
                ["Leads"] = Leads,
                ["Registrations"] = Registrations,
                ["Purchases"] = Purchases,
                ["PurchaseValue"] = Math.Round(PurchaseValue, 2),
                ["Ctr"] = Impressions > 0 ? Math.Round(LinkClicks / (decimal)Impressions * 100m, 2) : null,
                ["Cpc"] = LinkClicks > 0 ? Math.Round(Spend / LinkClicks, 2) : null,
                ["Cpm"] = Impressions > 0 ? Math.Round(Spend / Impressions * 1000m, 2) : null,
                ["ResultKind"] = kind,
                ["Results"] = count,
                ["CostPerResult"] = count > 0 ? Math.Round(Spend / count, 2) : null,
                ["FirstDay"] = FirstDay?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["LastDay"] = LastDay?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
        }
    }

    #endregion

    #region Media

    /// <summary>What a media URL turned out to be.</summary>
    private sealed class MediaInfo
    {
        public string Kind { get; init; } = "";
        public string Format { get; init; } = "";
        public string MimeType { get; init; } = "";
        /// <summary>
        /// Width and Height are nullable, so an unknown size stays distinct from zero.
        /// </summary>
        public int? Width { get; init; }
        public int? Height { get; init; }
        public long SizeBytes { get; init; }
    }

    #endregion

    #region Posting settings & rules

    /// <summary>
    /// The resolved publishing rules.
    ///
    /// Every limit is optional and simply unset by default, so an empty
    /// section in the page settings allows any assigned target, anytime,
    /// as often as needed.
    /// </summary>
    private sealed class PostingSettings
    {
        public string PageId { get; init; } = "";
        public string IgAccountId { get; init; } = "";
        public TimeZoneInfo TimeZone { get; init; } = TimeZoneInfo.Utc;
        public string TimeZoneName { get; init; } = "UTC";
        /// <summary>
        /// ToList gives each instance its own copy, so changing one settings object's targets never
        /// touches PostTargets.All or another instance.
        /// </summary>
        public List<string> AllowedTargets { get; init; } = PostTargets.All.ToList();
        /// <summary>
        /// Null means no daily limit.
        /// </summary>
        public int? MaxPostsPerDay { get; init; }
        public TimeOnly? QuietStart { get; init; }
        public TimeOnly? QuietEnd { get; init; }
        /// <summary>
        /// Whether an <b>admin</b> may approve their own submissions. Off by default.
        /// </summary>
        public bool AllowSelfApproval { get; init; }
        public List<string> ApproverEmails { get; init; } = new();

        /// <summary>
        /// Only "PAGE" is checked against PageId. Every other target string is checked against
        /// IgAccountId.
        /// </summary>
        public bool IsConnected(string target) => target == "PAGE" ? PageId.Length > 0 : IgAccountId.Length > 0;

        /// <summary>
        /// Inside the page's quiet hours right now?
        ///
        /// Treated as <c>[start, end)</c>. A window that wraps midnight
        /// (<c>start &gt; end</c>) ends on the <i>next</i> morning, so both
        /// tests are needed. <c>start == end</c> counts as no quiet hours.
        /// </summary>
        public bool InQuietHours(DateTime utc)
        {
            // A missing bound, or equal bounds, means no quiet hours at all.
            if (QuietStart is null || QuietEnd is null || QuietStart == QuietEnd)
            {
                return false;
            }

            // The argument must be UTC or unspecified kind, because ConvertTimeFromUtc throws for
            // a Local DateTime. The result is the wall-clock time in the page's zone.
            var now = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZone));
            // For 22:00–06:00, 23:30 matches the first test, 05:00 matches the second, and 12:00
            // matches neither. For 13:00–14:00, exactly 14:00 is outside because the end is
            // exclusive.
            return QuietStart < QuietEnd
                ? now >= QuietStart && now < QuietEnd
                : now >= QuietStart || now < QuietEnd;
        }

        /// <summary>
        /// The calendar day in the page's zone. For example, 23:30 UTC in a UTC+2 zone is already
        /// the next day.
        /// </summary>
        public DateOnly LocalDay(DateTime utc) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZone));
    }

    /// <summary>Outcome of pre-flight validation before anything reaches Meta.</summary>
    private sealed class PostCheck
    {
        /// <summary>
        /// General holds issues that apply to no single target, and ByTarget holds issues keyed by
        /// target name.
        /// </summary>
        public List<string> General { get; } = new();
        public Dictionary<string, List<string>> ByTarget { get; } = new();

        /// <summary>
        /// Set when validation failed because the target is not allowed by the
        /// page's settings.
        /// </summary>
        public bool TargetNotAllowed { get; set; }

        /// <summary>True when there are no general issues, no disallowed target,
        /// and every per-target issue is a media issue.</summary>
        public bool MediaOnly
            => General.Count == 0 && !TargetNotAllowed
               && ByTarget.Values.All(list => list.All(issue => issue.StartsWith("Media:", StringComparison.Ordinal)));

        /// <summary>
        /// Valid reads only the issue lists, so empty lists created through Target do not count
        /// against it. MediaOnly, by contrast, is also true when there are no issues at all.
        /// </summary>
        public bool Valid => General.Count == 0 && ByTarget.Values.All(list => list.Count == 0);

        /// <summary>
        /// Get-or-create, so callers can add issues directly. The call alone leaves an empty list
        /// registered for that target.
        /// </summary>
        public List<string> Target(string target)
        {
            if (!ByTarget.TryGetValue(target, out var list))
            {
                list = new();
                ByTarget[target] = list;
            }
            return list;
        }

        /// <summary>
        /// General issues come first, then each target issue as "TARGET: issue", all joined with ";
        /// ". With no issues this gives "".
        /// </summary>
        public string Summary()
            => string.Join("; ", General.Concat(ByTarget.SelectMany(pair => pair.Value.Select(issue => $"{pair.Key}: {issue}"))));
    }

    /// <summary>Thrown for failures that are worth retrying.</summary>
    private sealed class TransientPublishException : Exception
    {
        /// <summary>
        /// Carries only a message and no inner exception.
        /// </summary>
        public TransientPublishException(string message) : base(message)
        {
        }
    }

    #endregion
}
