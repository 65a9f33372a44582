/*
 * Nested helper types for the ads manager app. Totals folds performance rows into sums and a day
 * range, then picks which metric counts as a result for a campaign objective and renders a view
 * with derived rates. PostingSettings answers connection, quiet-hours and local-day questions in
 * one configured time zone. PostCheck gathers general and per-target validation issues and reports
 * whether only media issues remain. Two message-only exception types carry launch-wait and
 * transient publish failures.
 */
using System.Security.Cryptography;
using TalteRex.Abstractions.Core;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
    private sealed partial class Totals
    {
        public static Totals Of(IEnumerable<Dictionary<string, object>> rows)
        {
            // Every row adds to the sums, but only rows with a parsable Day widen the day range;
            // an empty sequence returns this fresh instance untouched.
            var t = new Totals();
            foreach (var row in rows)
            {
                t.Spend += AdsManagerJson.ToDecimal(AdsManagerJson.Get(row, "Spend"));
                t.Impressions += AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Impressions"));
                t.Clicks += AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Clicks"));
                t.LinkClicks += AdsManagerJson.ToLong(AdsManagerJson.Get(row, "LinkClicks"));
                t.LandingPageViews += AdsManagerJson.ToLong(AdsManagerJson.Get(row, "LandingPageViews"));
                t.Leads += AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Leads"));
                t.Registrations += AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Registrations"));
                t.Purchases += AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Purchases"));
                t.PurchaseValue += AdsManagerJson.ToDecimal(AdsManagerJson.Get(row, "PurchaseValue"));
                var day = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "Day"));
                if (day is { } d)
                {
                    // The null test must come first, because a lifted comparison against a null
                    // FirstDay is false, so without it the first day would never be recorded.
                    t.FirstDay = t.FirstDay is null || d < t.FirstDay ? d : t.FirstDay;
                    t.LastDay = t.LastDay is null || d > t.LastDay ? d : t.LastDay;
                }
            }
            return t;
        }

        /// <summary>
        /// The objective is uppercased and matched by substring, and the SALES or CONVERSIONS arm
        /// is tried before LEAD; a null objective becomes empty and takes the default arm. For
        /// example, a sales objective with 0 purchases and 5 registrations yields ("REGISTRATION",
        /// 5).
        /// </summary>
        public (string Kind, long Results) Result(string objective) => (objective?.ToUpperInvariant() ?? "") switch
        {
            var upper when upper.Contains("SALES") || upper.Contains("CONVERSIONS") => Purchases > 0 ? ("PURCHASE", Purchases) : ("REGISTRATION", Registrations),
            var upper when upper.Contains("LEAD") => Registrations > 0 ? ("REGISTRATION", Registrations) : ("LEAD", Leads),
            _ => LandingPageViews > 0 ? ("LANDING_PAGE_VIEW", LandingPageViews) : ("LINK_CLICK", LinkClicks)
        };

        public Dictionary<string, object> ToView(string objective)
        {
            // Rates are computed from the unrounded Spend and become null rather than dividing
            // when their denominator is zero. Example: Spend 12.50, Impressions 4000 and
            // LinkClicks 5 give Cpc 2.50, Cpm 3.125 rounded to 3.12, and Ctr 0.125 rounded to
            // 0.12, since decimal Math.Round rounds halves to even.
            var (kind, results) = Result(objective);
            return new Dictionary<string, object?>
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
                // CTR is a percentage of impressions: 0.31 means 0.31 percent, not 31.
                ["Ctr"] = Impressions > 0 ? Math.Round((decimal)LinkClicks / Impressions * 100, 2) : null,
                ["Cpc"] = LinkClicks > 0 ? Math.Round(Spend / LinkClicks, 2) : null,
                ["Cpm"] = Impressions > 0 ? Math.Round(Spend / Impressions * 1000, 2) : null,
                ["ResultKind"] = kind,
                ["Results"] = results,
                ["CostPerResult"] = results > 0 ? Math.Round(Spend / results, 2) : null,
                ["FirstDay"] = FirstDay?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["LastDay"] = LastDay?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }

    private sealed class LaunchWaitException(string message) : Exception(message);

    private sealed class MediaInfo
    {
        public string Kind { get; init; } = "";
        public string Format { get; init; } = "";
        public string MimeType { get; init; } = "";
        public int? Width { get; init; }
        public int? Height { get; init; }
        public long SizeBytes { get; init; }
    }

    private sealed class PostingSettings
    {
        public string PageId { get; init; } = "";
        public string IgAccountId { get; init; } = "";
        public TimeZoneInfo TimeZone { get; init; } = TimeZoneInfo.Utc;
        public string TimeZoneName { get; init; } = "UTC";
        /// <summary>
        /// ToList gives each instance its own list, so editing one settings object's targets leaves
        /// the shared PostTargets.All alone.
        /// </summary>
        public List<string> AllowedTargets { get; init; } = PostTargets.All.ToList();
        public int? MaxPostsPerDay { get; init; }
        public TimeOnly? QuietStart { get; init; }
        public TimeOnly? QuietEnd { get; init; }
        public List<string> ApproverEmails { get; init; } = new();
        public bool AllowSelfApproval { get; init; }

        /// <summary>
        /// Any target other than exactly "PAGE" (ordinal, case-sensitive) is judged by IgAccountId.
        /// </summary>
        public bool IsConnected(string target) => target == "PAGE" ? PageId.Length > 0 : IgAccountId.Length > 0;

        // Wraps midnight when start > end (21:00–07:00 means 21:00–midnight plus midnight–07:00).
        public bool InQuietHours(DateTime utc)
        {
            // Equal start and end mean no quiet window at all, not a full day.
            if (QuietStart is null || QuietEnd is null || QuietStart == QuietEnd) return false;
            // ConvertTimeFromUtc rejects a DateTime whose Kind is Local, so callers must pass UTC
            // or unspecified times.
            var local = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZone));
            // For 21:00–07:00, a local 23:30 passes the OR branch. The end is exclusive, so 07:00
            // itself is not quiet.
            return QuietStart < QuietEnd
                ? local >= QuietStart && local < QuietEnd
                : local >= QuietStart || local < QuietEnd;
        }

        /// <summary>
        /// 23:30 UTC in a zone two hours ahead lands on the next local date.
        /// </summary>
        public DateOnly LocalDay(DateTime utc)
            => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZone));
    }

    private sealed class PostCheck
    {
        public bool Valid => General.Count == 0 && ByTarget.Values.All(list => list.Count == 0);

        /// <summary>
        /// This is also true when there are no issues at all. Any general issue or a disallowed
        /// target makes it false.
        /// </summary>
        public bool MediaOnly => General.Count == 0 && !TargetNotAllowed && ByTarget.Values.All(list => list.All(issue => issue.StartsWith("Media:", StringComparison.Ordinal)));

        public List<string> General { get; } = new();
        public Dictionary<string, List<string>> ByTarget { get; } = new();
        public bool TargetNotAllowed { get; set; }

        public List<string> Target(string target)
        {
            // Entries are created on first access, so merely asking for a target adds an empty
            // list, which Valid still treats as issue-free.
            if (!ByTarget.TryGetValue(target, out var list)) ByTarget[target] = list = new();
            return list;
        }

        /// <summary>
        /// General issues come first, then each per-target issue prefixed with its target key, in
        /// dictionary enumeration order.
        /// </summary>
        public string Summary() => string.Join("; ", General.Concat(ByTarget.SelectMany(pair => pair.Value.Select(issue => pair.Key + ": " + issue))));
    }

    private sealed class TransientPublishException(string message) : Exception(message);
}
