/*
 * Reports a live campaign's results and ad review status from Meta, reads stored insight rows,
 * shapes campaign rows for display, and launches approved campaign drafts in the background.
 * StartLaunchesSoon starts RunLaunches off the request. RunLaunches holds LaunchGate so only one
 * run works at a time, and walks every active project through LaunchDue. LaunchDue picks the
 * campaigns that are due and hands each one to LaunchOne. LaunchOne checks approval against the
 * content hash, then builds the campaign, ad set, creatives and ads on Meta. Each piece that
 * already has a recorded Meta id is reused, so a later attempt picks up where an earlier one
 * stopped.
 */
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using System.Globalization;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using TalteRex.App.AdsManager.Interfaces;

namespace TalteRex.App.AdsManager
{
    public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
    {
        // ─── Route: live detail (breakdowns + ad review) ─────────────────────────────

        private async Task AddLiveDetail(Dictionary<string, object?> result, ProjectScope project, string metaCampaignId, DateOnly? since, DateOnly? until)
        {
            // Any Meta or result error becomes a LiveError entry instead of failing the whole
            // request. Breakdowns already stored in result before the failure stay there.
            try
            {
                MetaClient client = this.RequireClient(project);
                // The project's first ad account row supplies the timezone. With no account, or no
                // Timezone on it, the range is worked out in UTC.
                var account = (await Query("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", new() { InProject(project) })).FirstOrDefault();
                DateOnly range_until = until ?? TodayIn(account is null ? null : Text(account, "Timezone"));
                // The default range is 30 days counting both ends: an until of day 30 gives a
                // since of day 1.
                DateOnly range_since = since ?? range_until.AddDays(-29);
                // Meta's insights endpoint takes the range as a JSON object string with since and
                // until, so the range is serialized rather than sent as two parameters.
                string range = JsonSerializer.Serialize(new { since = MetaClient.Day(range_since), until = MetaClient.Day(range_until) });

                // One call per breakdown.
                async Task<List<Dictionary<string, object?>>> Breakdown(string by)
                {
                    // Reads at most ten pages of up to 500 rows per breakdown, so a breakdown
                    // returns no more than 5000 rows.
                    List<JsonElement> rows = await client.GetAll(metaCampaignId + "/insights", new Dictionary<string, string>
                    {
                        ["level"] = "campaign",
                        ["breakdowns"] = by,
                        ["time_range"] = range,
                        ["fields"] = InsightFields,
                        ["limit"] = "500",
                    }, maxPages: 10);
                    return rows.Select((element) => (Dictionary<string, object?>)AdsManagerJson.ToClr(element)!).ToList();
                }

                // The three breakdowns are awaited one after another. If one throws, the ones
                // after it are never requested.
                result["ByCountry"] = await Breakdown("country");
                // Placement is broken down by two keys at once, so each row holds one platform and
                // position pair.
                result["ByPlacement"] = await Breakdown("publisher_platform,platform_position");
                result["ByAge"] = await Breakdown("age");

                List<JsonElement> ads = await client.GetAll(metaCampaignId + "/ads", new Dictionary<string, string>
                {
                    ["fields"] = "id,name,effective_status,configured_status,ad_review_feedback",
                    ["limit"] = "100",
                });
                // ad_review_feedback is only read when Meta includes it on the ad. Otherwise
                // ReviewFeedback is null.
                result["AdReview"] = ads.Select((ad) => new Dictionary<string, object?>
                {
                    ["MetaAdId"] = AdsManagerJson.Prop(ad, "id"),
                    ["Name"] = AdsManagerJson.Prop(ad, "name"),
                    ["EffectiveStatus"] = AdsManagerJson.Prop(ad, "effective_status"),
                    ["ConfiguredStatus"] = AdsManagerJson.Prop(ad, "configured_status"),
                    ["ReviewFeedback"] = ad.TryGetProperty("ad_review_feedback", out var feedback) ? AdsManagerJson.ToClr(feedback) : null,
                }).ToList();
            }
            catch (MetaApiException error)
            {
                result["LiveError"] = error.Display;
            }
            catch (AdsManagerResultException liveFailure)
            {
                result["LiveError"] = liveFailure.Result.Message;
            }
        }

        // ─── Shared queries ──────────────────────────────────────────────────────────

        private Task<List<Dictionary<string, object?>>> QueryInsights(ProjectScope project, string level, DateOnly? since, DateOnly? until, string? metaCampaignId = null)
        {
            // Every query is limited to the project and one insight level.
            List<DatabaseQuerySearchItem> items = new() { InProject(project), Eq("Level", level) };
            if (since is not null)
            {
                // Widened by a day on each side.
                items.Add(Cmp("Day", AttributeCondition.GreaterThan, since.Value.AddDays(-1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)));
            }
            // An until of day 20 matches rows up to midnight UTC at the start of day 21. Together
            // with the widened since, callers can get rows just outside the range they asked for.
            if (until is not null) items.Add(Cmp("Day", AttributeCondition.LessThan, until.Value.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)));
            // When no campaign id is given, rows for every campaign at that level come back.
            if (metaCampaignId is not null) items.Add(Eq("MetaCampaignId", metaCampaignId));
            return Query("OBROVIK_APP_ADS_MANAGER_INSIGHTS", items);
        }

        /// <summary>
        /// Starts from the totals' view, which uses the objective, then writes the campaign fields
        /// over it. A key that ToView also sets ends up with the campaign's value.
        /// </summary>
        private static Dictionary<string, object?> CampaignView(Dictionary<string, object?> campaign, Totals sum)
        {
            var view = sum.ToView(Text(campaign, "Objective"));
            view["Id"] = RowId(campaign);
            view["MetaCampaignId"] = Text(campaign, "MetaCampaignId");
            view["Name"] = Text(campaign, "Name");
            view["Objective"] = Text(campaign, "Objective");
            view["Status"] = Text(campaign, "Status");
            view["MetaStatus"] = Text(campaign, "MetaStatus");
            view["Origin"] = Text(campaign, "Origin");
            view["State"] = Text(campaign, "State");
            view["BudgetType"] = Text(campaign, "BudgetType");
            // A missing budget stays null instead of being converted to zero.
            view["BudgetMinorUnits"] = AdsManagerJson.Get(campaign, "BudgetMinorUnits") is null ? null : (object?)AdsManagerJson.ToDecimal(AdsManagerJson.Get(campaign, "BudgetMinorUnits"));
            view["Currency"] = Text(campaign, "Currency");
            view["StartAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(campaign, "StartAt"));
            view["EndAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(campaign, "EndAt"));
            view["LastSyncedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(campaign, "LastSyncedAt"));
            return view;
        }

        /// <summary>
        /// Only an exact yyyy-MM-dd value, after trimming, parses. Null, blank, or a value with a
        /// time part gives null.
        /// </summary>
        private static DateOnly? ParseDay(string? value) => DateOnly.TryParseExact(value?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;

        private static DateOnly TodayIn(string? timezone) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone(timezone)));

        /// <summary>
        /// Returns UTC for a blank timezone id.
        /// </summary>
        private static TimeZoneInfo Zone(string? timezone)
        {
            if (!string.IsNullOrWhiteSpace(timezone))
            {
                // An unknown or malformed zone id throws inside FindSystemTimeZoneById. That error
                // is swallowed and the code falls through to UTC.
                try { return TimeZoneInfo.FindSystemTimeZoneById(timezone); } catch (Exception) { }
            }
            return TimeZoneInfo.Utc;
        }

        // ─── Launch engine ───────────────────────────────────────────────────────────

        // Runs campaigns waiting to launch off the request path, fire-and-forget.
        // A run that overlaps another one skips.
        private void StartLaunchesSoon()
        {
            // Suppressing flow stops the background task from carrying the request's
            // ExecutionContext and its AsyncLocal values. The task is discarded, so failures
            // surface only through the log call below.
            using (ExecutionContext.SuppressFlow()) _ = Task.Run(async () =>
            {
                try { await RunLaunches(); }
                catch (Exception error) { _logger.LogError(error, "[AdsManager] Launching campaigns failed"); }
            });
        }

        private async Task<Dictionary<string, int>> RunLaunches()
        {
            // The keys match the bucket strings LaunchOne returns, which LaunchDue uses to index
            // this dictionary.
            var counts = new Dictionary<string, int> { ["Launched"] = 0, ["Waiting"] = 0, ["Failed"] = 0 };
            // WaitAsync(0) returns false at once when another run holds the gate. An overlapping
            // call then returns all-zero counts without waiting.
            if (!await LaunchGate.WaitAsync(0)) return counts;
            try
            {
                foreach (var project in await ActiveProjects())
                {
                    // One project's failure is logged and the loop moves on to the next project.
                    try { await LaunchDue(project, counts); }
                    catch (Exception error) { _logger.LogError(error, "[AdsManager] Launching for project {Project} failed", project.Name); }
                }
            }
            finally { LaunchGate.Release(); }
            return counts;
        }

        private async Task LaunchDue(ProjectScope project, Dictionary<string, int> counts)
        {
            // One timestamp is used for the whole due check, so every row is compared against the
            // same instant.
            var now = DateTime.UtcNow;
            // Only campaigns whose Origin is OBROVIK are considered for launch.
            var campaigns = await Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", new() { InProject(project), Eq("Origin", "OBROVIK") });
            // LAUNCHING rows are included so that a launch left mid-way or set to retry is picked
            // up again. A row with no NextAttemptAt counts as due right away.
            var due = campaigns
                .Where(row => { var s = CampaignState(row); return s is "LAUNCH_QUEUED" or "LAUNCHING"; })
                .Where(row => (AdsManagerJson.ToDate(AdsManagerJson.Get(row, "NextAttemptAt")) ?? now) <= now)
                .ToList();
            foreach (var campaign in due)
            {
                // Re-read: the state may have changed since the list was read.
                var current = (await Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", new() { InProject(project), Eq("Id", RowId(campaign)) })).FirstOrDefault();
                // A row that is gone, or has moved to another state since the list was read, is
                // skipped and counted nowhere.
                if (current is not null && (CampaignState(current) is "LAUNCH_QUEUED" or "LAUNCHING"))
                {
                    counts[await LaunchOne(project, current)]++;
                }
            }
        }

        // Launches one campaign, retries transient failures and rolls it back otherwise.
        // Returns the bucket: Launched | Waiting | Failed.
        private async Task<string> LaunchOne(ProjectScope project, Dictionary<string, object?> row)
        {
            // client stays null until RequireClient succeeds. A failure before that point hands
            // null to RollBackLaunch.
            var campaignRowId = RowId(row);
            var before = CampaignState(row);
            MetaClient? client = null;
            try
            {
                // Approval is checked on every attempt, including retries. A draft edited after
                // approval fails here and is rolled back.
                await RequireLaunchApproval(project, row);
                // Only the first attempt moves the row to LAUNCHING and writes the start audit.
                // Later attempts find it already LAUNCHING.
                if (before == "LAUNCH_QUEUED")
                {
                    await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", campaignRowId, new Dictionary<string, object?> { ["State"] = "LAUNCHING" });
                    await AuditCampaign(project.Id, campaignRowId, "LAUNCH_START", before, "LAUNCHING", Text(row, "ContentHash"), Guid.Empty, null);
                }
                client = RequireClient(project);
                CampaignSettings settings = ReadCampaignSettings(project.Id);
                CampaignDraftSpec draft = NormalizeDraft(DraftOf(row));
                DateTime now = DateTime.UtcNow;
                DateTime? start = DraftTime(draft.StartAt), end = DraftTime(draft.EndAt);
                // With an end time 20 minutes from now, the check fails because the end is within
                // the 30-minute margin.
                if (end is not null && end <= now.AddMinutes(30))
                {
                    throw new MetaApiException("The campaign's end time has passed or is too close; edit it and ask for approval again");
                }

                // Reusing a recorded Meta id at each step keeps a retry from creating a second
                // campaign, ad set, creative or ad.
                string metaCampaignId = Text(row, "MetaCampaignId") ?? await CreateMetaCampaign(client, row, draft);
                var adSet = await EnsureAdSetRow(project, campaignRowId, draft);
                string metaAdSetId = Text(adSet, "MetaAdSetId") ?? await CreateMetaAdSet(client, settings, adSet, metaCampaignId, draft, start, end, now);
                var media = await DraftMedia(project, draft);

                // A draft with no ads still gets its campaign activated, with no ads under it.
                var ads = draft.Ads ?? new();
                for (var index = 0; index < ads.Count; index++)
                {
                    // Ad rows are matched by their index in the draft, so reordering ads between
                    // attempts would pair rows with different ads.
                    var adRow = await EnsureAdRow(project, campaignRowId, RowId(adSet), index, ads[index]);
                    // Ads already created on Meta are skipped, so a retry only builds the ones
                    // still missing.
                    if (Text(adRow, "MetaAdId") is not null) continue;

                    // A MediaId that is not a valid GUID makes Guid.Parse throw FormatException.
                    // That error is not transient, so the launch is rolled back.
                    var item = media.GetValueOrDefault(Guid.Parse(ads[index].MediaId)) ?? throw Fail(ErrorCodes.Get().AdsManagerApp().MEDIA_NOT_FOUND, ads[index].MediaId);

                    string metaCreativeId = Text(adRow, "MetaCreativeId") ?? await CreateMetaCreative(client, settings, adRow, draft, ads[index], item);
                    await CreateMetaAd(client, adRow, metaAdSetId, metaCreativeId, ads[index], index);
                }
                // The campaign was created PAUSED and is only switched to ACTIVE after every ad
                // exists.
                await client.Post(metaCampaignId, new() { ["status"] = "ACTIVE" });
                // Clears the retry time and failure reason. LaunchAttempts is left as it is.
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", campaignRowId, new Dictionary<string, object?>
                {
                    ["State"] = "LAUNCHED",
                    ["Status"] = "ACTIVE",
                    ["MetaStatus"] = "ACTIVE",
                    ["LaunchedAt"] = DateTime.UtcNow,
                    ["NextAttemptAt"] = null,
                    ["FailureReason"] = null,
                });
                await AuditCampaign(project.Id, campaignRowId, "LAUNCH", "LAUNCHING", "LAUNCHED", Text(row, "ContentHash"), Guid.Empty, "Meta campaign " + metaCampaignId);
                _logger.LogInformation("[AdsManager] Campaign {Campaign} launched as {MetaCampaign}", campaignRowId, metaCampaignId);
                return "Launched";
            }
            catch (LaunchWaitException waiting)
            {
                // Waiting for media does not increase LaunchAttempts, so time spent waiting never
                // counts toward the retry limit.
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", campaignRowId, new Dictionary<string, object?>
                {
                    ["NextAttemptAt"] = DateTime.UtcNow + CampaignRules.VideoPollDelay,
                    ["FailureReason"] = waiting.Message,
                });
                return "Waiting";
            }
            catch (Exception error) when (IsTransientLaunchError(error) && AdsManagerJson.ToInt(AdsManagerJson.Get(row, "LaunchAttempts")) + 1 < 4)
            {
                int attempts = AdsManagerJson.ToInt(AdsManagerJson.Get(row, "LaunchAttempts")) + 1;
                // attempts starts at 1, so the first retry uses the first delay. Any attempts
                // beyond the table's length reuse its last entry.
                TimeSpan delay = LaunchRetryDelays[Math.Min(attempts - 1, LaunchRetryDelays.Length - 1)];
                // A longer wait from Meta takes priority: a 5-minute delay with 30 regain-access
                // minutes becomes 30 minutes.
                if (error is MetaApiException metaRefusal && metaRefusal.RegainAccessMinutes > 0) delay = TimeSpan.FromMinutes(Math.Max(delay.TotalMinutes, metaRefusal.RegainAccessMinutes));
                string reason = LaunchErrorText(error);
                _logger.LogWarning("[AdsManager] Launch of campaign {Campaign} will be retried (attempt {Attempt}): {Reason}", campaignRowId, attempts, reason);
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", campaignRowId, new Dictionary<string, object?>
                {
                    ["LaunchAttempts"] = attempts,
                    ["NextAttemptAt"] = DateTime.UtcNow + delay,
                    ["FailureReason"] = "Retrying: " + reason,
                });
                return "Waiting";
            }
            catch (Exception error)
            {
                string reason = LaunchErrorText(error);
                _logger.LogWarning("[AdsManager] Launch of campaign {Campaign} failed; rolling back: {Reason}", campaignRowId, reason);
                // Rollback receives whatever client was built, possibly null, along with the
                // readable reason.
                await RollBackLaunch(project, campaignRowId, client, reason);
                return "Failed";
            }
        }

        // Transient: Meta throttling, Meta server errors or Meta unreachable.
        // Anything else is permanent.
        private static bool IsTransientLaunchError(Exception e) => e is MetaApiException meta
            ? meta.IsTransient || meta.IsRateLimit || meta.HttpStatus >= 500 || meta.Code is 1 or 2
            : e is HttpRequestException or TaskCanceledException;

        /// <summary>
        /// Turns each error kind into the text stored in FailureReason and written to the log.
        /// </summary>
        private static string LaunchErrorText(Exception e) => e switch
        {
            MetaApiException meta => meta.Display,
            AdsManagerResultException failure => (failure.Result.Message + " " + failure.Result.AdditionalErrorInformation).Trim(),
            HttpRequestException or TaskCanceledException => "Meta could not be reached",
            _ => e.Message,
        };

        /// <summary>
        /// Launching needs two things. The row's current hash must still equal its stored
        /// ContentHash. There must also be an APPROVED LAUNCH approval whose IdempotencyKey is that
        /// same hash, compared without regard to case.
        /// </summary>
        private async Task RequireLaunchApproval(ProjectScope project, Dictionary<string, object?> row)
        {
            string requested = Text(row, "ContentHash") ?? "";
            // A missing or empty ContentHash fails the same way as a changed one.
            if (requested.Length == 0 || CampaignHash(row) != requested) throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_CONTENT_CHANGED, "");

            var approvals = await Query("OBROVIK_APP_ADS_MANAGER_APPROVALS", new()
            {
                InProject(project),
                Eq("EntityType", "CAMPAIGN"),
                Eq("EntityId", RowId(row)),
                Eq("Action", "LAUNCH"),
            });
            if (!approvals.Any((approval) => Text(approval, "Status") == "APPROVED"
                && string.Equals(Text(approval, "IdempotencyKey"), requested, StringComparison.OrdinalIgnoreCase)))
            {
                throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_APPROVE_NOT_ALLOWED, "No approval record for this version");
            }
        }

        /// <summary>
        /// The offset is written as literal text, so callers must pass a UTC time. The Kind of the
        /// DateTime is not checked.
        /// </summary>
        private static string MetaTime(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'+0000'", CultureInfo.InvariantCulture);

        // ─── Build (launch) ──────────────────────────────────────────────────────────

        private async Task<string> CreateMetaCampaign(MetaClient client, Dictionary<string, object?> row, CampaignDraftSpec draft)
        {
            // A retried launch may find the campaign already on Meta, created by an
            // earlier attempt that failed before its id was recorded.
            if (AdsManagerJson.ToInt(AdsManagerJson.Get(row, "LaunchAttempts")) > 0
                && await FindUnrecordedCampaign(client, row, draft) is { } found)
            {
                // Adopts the campaign found on Meta and records its id, so later steps and retries
                // reuse it.
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), new Dictionary<string, object?> { ["MetaCampaignId"] = found });
                return found;
            }

            // A budget that yields no minor units is sent as 0.
            string minor = (MinorUnits(draft.Budget) ?? 0).ToString(CultureInfo.InvariantCulture);
            var body = new Dictionary<string, string>
            {
                ["name"] = draft.Name,
                ["objective"] = draft.Objective,
                ["status"] = "PAUSED",
                ["buying_type"] = "AUCTION",
                ["special_ad_categories"] = "[]",
                ["bid_strategy"] = "LOWEST_COST_WITHOUT_CAP"
            };
            // Any BudgetType other than LIFETIME is sent as a daily budget.
            string budgetKey = draft.BudgetType == "LIFETIME" ? "lifetime_budget" : "daily_budget";
            body[budgetKey] = minor;

            JsonElement result = await client.PostOnce(client.Credentials.AdAccountId + "/campaigns", body);
            // A response without an id is raised as a MetaApiException, so IsTransientLaunchError
            // decides whether it is retried.
            string id = AdsManagerJson.Prop(result, "id") ?? throw new MetaApiException("Meta created no campaign id");
            // The row is marked PAUSED to match how Meta created the campaign. It becomes ACTIVE
            // only when LaunchOne finishes.
            await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), new Dictionary<string, object?> { ["MetaCampaignId"] = id, ["MetaStatus"] = "PAUSED", ["Status"] = "PAUSED" });
            return id;
        }

        // Matches only a PAUSED campaign with the draft's exact name, created since
        // the approval (or within the last day when none is recorded).
        private async Task<string?> FindUnrecordedCampaign(MetaClient client, Dictionary<string, object?> row, CampaignDraftSpec draft)
        {
            // The search window starts at the approval time. When no approval time is recorded, it
            // starts one day back.
            DateTime since = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "ApprovedAt")) ?? DateTime.UtcNow.AddDays(-1);
            // Asks Meta only for campaigns with the draft's exact name, reading at most two pages
            // of 25.
            var campaigns = await client.GetAll(client.Credentials.AdAccountId + "/campaigns", new Dictionary<string, string>
            {
                ["fields"] = "id,name,status,created_time",
                ["filtering"] = JsonSerializer.Serialize(new[] { new { field = "name", @operator = "EQUAL", value = draft.Name } }),
                ["limit"] = "25",
            }, maxPages: 2);

            return campaigns
                .Where((campaign) => AdsManagerJson.Prop(campaign, "status") == "PAUSED" && AdsManagerJson.ToDate(AdsManagerJson.Prop(campaign, "created_time")) >= since.AddMinutes(-1))
                .Select((campaign) => AdsManagerJson.Prop(campaign, "id"))
                .FirstOrDefault((id) => id is not null);
        }

        /// <summary>
        /// Keeps one ad set row per campaign and returns the existing one, so retries do not insert
        /// duplicates.
        /// </summary>
        private async Task<Dictionary<string, object?>> EnsureAdSetRow(ProjectScope project, Guid campaignRowId, CampaignDraftSpec draft)
        {
            var existing = (await Query("OBROVIK_APP_ADS_MANAGER_AD_SETS", new() { InProject(project), Eq("CampaignId", campaignRowId) })).FirstOrDefault();
            if (existing is not null) return existing;

            Guid id = await Insert("OBROVIK_APP_ADS_MANAGER_AD_SETS", new Dictionary<string, object?>
            {
                ["Project"] = project.Id,
                ["CampaignId"] = campaignRowId,
                ["Name"] = AdSetName(draft),
                ["Countries"] = AdsManagerJson.Serialize(draft.Countries ?? new List<string>()),
                ["AgeMin"] = draft.AgeMin,
                ["AgeMax"] = draft.AgeMax,
                ["Placements"] = AdsManagerJson.Serialize(draft.Platforms ?? new List<string>()),
                ["OptimizationGoal"] = CampaignObjectives.OptimizationGoal(draft.Objective ?? ""),
            });
            // Reads the inserted row back by id, so the caller gets the stored columns, including
            // ones filled on insert.
            return (await Query("OBROVIK_APP_ADS_MANAGER_AD_SETS", new() { Eq("Id", id) })).First();
        }
    }
}
