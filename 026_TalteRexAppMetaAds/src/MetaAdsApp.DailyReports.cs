/*
 * Runs the daily reporting job for every active project and brings the app's tables up to date
 * when asked. RunDailyJob walks the projects from ActiveProjects. For each one, RunDailyFor syncs,
 * works out the previous day in the ad account's timezone, skips that day if a DAILY report
 * already starts at its UTC midnight, and otherwise hands it to CreateDailyReport.
 * CreateDailyReport reads campaign insights for that day and the day before in one query, builds
 * per-campaign and total views, renders them with RenderDailyEmail, sends them through
 * TrySendEmail and inserts a report row with a status. Separately, EnsureSchema keeps one shared
 * schema task per process, so AddMissingSchema runs once and is restarted only after a failure
 * older than SchemaRetry.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Interfaces;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Linq;

namespace TalteRex.App.MetaAds
{
    public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
    {
        /// <summary>
        /// Each project is handled on its own: a MetaAdsResultException from one project is logged
        /// and recorded as an Error entry, and the loop goes on. Other exception types are not
        /// caught in this loop. The overall result is always REPORT_CREATED, even when every entry
        /// was skipped or failed, so callers must read the per-project entries.
        /// </summary>
        public Task<APIResult> RunDailyJob(object obj) => Run("RunDailyJob", async () =>
        {
            // One anonymous entry per project, carrying either Report or Error, in the order
            // ActiveProjects returned them.
            var results = new List<object>();
            foreach (ProjectScope project in await ActiveProjects())
                try { results.Add(new { Project = project.Name, Report = await RunDailyFor(project) }); }
                catch (MetaAdsResultException error) { _logger.LogWarning("[MetaAds] Daily report of project {Project} failed: {Message}", project.Name, error.Result.Message); results.Add(new { Project = project.Name, Error = error.Result.Message }); }
            return SuccessCodes.Get().MetaAdsApp().REPORT_CREATED.GetAPIResult(results);
        });

        /// <summary>Syncs a project and reports its previous day, unless that day is already reported.</summary>
        private async Task<Dictionary<string, object>> RunDailyFor(ProjectScope project)
        {
            // Only the second tuple item, the warning text, is kept. A failed sync does not stop
            // the report; the warning goes into the metrics and the email.
            string syncWarning = (await TrySync(project, 3)).Item2;

            List<Dictionary<string, object>> accounts = await Query("OBROVIK_APP_META_ADS_AD_ACCOUNTS", [InProject(project)]);
            // The first account row's timezone serves the whole project; with no accounts it is
            // null and TodayIn receives null.
            string timezone = accounts.Select(row => Text(row, "Timezone")).FirstOrDefault();

            // The day is passed to CreateDailyReport explicitly, so the day checked here and the
            // day reported are the same date even if the clock passes midnight between the two
            // steps.
            DateOnly day = TodayIn(timezone).AddDays(-1);
            // The lookup key is the day at UTC midnight, which must match how CreateDailyReport
            // writes RangeStart, whatever the account's timezone.
            DateTime dayUtc = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            // All DAILY reports of the project are loaded and matched in memory; a row whose
            // RangeStart cannot be read never matches.
            List<Dictionary<string, object>> existing = await Query("OBROVIK_APP_META_ADS_REPORTS", [InProject(project), Eq("Period", "DAILY")]);
            if (existing.Any(row => MetaAdsJson.ToDate(MetaAdsJson.Get(row, "RangeStart")) == dayUtc))
                return new Dictionary<string, object> { ["Skipped"] = true };

            // Emails recipients and stores the report without a user id.
            return await CreateDailyReport(project, day, email: true, syncWarning, userId: null);
        }

        /// <summary>Builds, emails and stores the report for one day.</summary>
        private async Task<Dictionary<string, object>> CreateDailyReport(ProjectScope project, DateOnly? requestedDay, bool email, string? syncWarning, Guid? userId)
        {
            // Only the first account row is used; with none, timezone is null and currency is an
            // empty string.
            Dictionary<string, object>? account = (await Query("OBROVIK_APP_META_ADS_AD_ACCOUNTS", [InProject(project)])).FirstOrDefault();
            string timezone = account == null ? null! : Text(account, "Timezone");
            string currency = account == null ? "" : Text(account, "Currency") ?? "";

            // A null requestedDay means yesterday in the account's timezone; previous is always
            // the day before the chosen day.
            DateOnly day = requestedDay ?? TodayIn(timezone).AddDays(-1);
            DateOnly previous = day.AddDays(-1);

            List<Dictionary<string, object>> campaignRows = await Query("OBROVIK_APP_META_ADS_CAMPAIGNS", [InProject(project)]);
            // Campaign rows without a MetaCampaignId are dropped, and when several rows share an
            // id the first one wins, so there is one entry per id.
            Dictionary<string, Dictionary<string, object>> campaigns = campaignRows.Where(row => Text(row, "MetaCampaignId") != null).GroupBy(row => Text(row, "MetaCampaignId")!).ToDictionary(group => group.Key, group => group.First());

            // one campaign read for both days
            List<Dictionary<string, object>> insights = await QueryInsights(project, "campaign", previous, day);
            // The combined rows are split by their Day value; a row whose Day is missing or
            // unreadable falls into neither list.
            List<Dictionary<string, object>> rows = insights.Where(row => SameDay(row, day)).ToList();
            List<Dictionary<string, object>> before = insights.Where(row => SameDay(row, previous)).ToList();

            // Rows of the report day are grouped by MetaId, with missing ids grouped under the
            // empty string. Each group is summed by Totals.Of and shaped by ToView with the
            // campaign's objective. The previous day's rows with the same id are summed into
            // Previous, so a campaign that ran only the day before gives no item. Items are sorted
            // by Spend, highest first, and the cast needs ToView to store Spend as a decimal.
            List<Dictionary<string, object>> items = rows
                .GroupBy(row => Text(row, "MetaId") ?? "")
                .Select(group =>
                {
                    Dictionary<string, object>? campaign = campaigns.GetValueOrDefault(group.Key);
                    string objective = campaign == null ? null! : Text(campaign, "Objective");
                    Dictionary<string, object> view = Totals.Of(group).ToView(objective);
                    view["MetaCampaignId"] = group.Key;
                    // The stored campaign name comes first; the insight row's Name is the fallback
                    // when the campaign is unknown or has no name.
                    view["Name"] = campaign == null ? Text(group.First(), "Name") : (Text(campaign, "Name") ?? Text(group.First(), "Name"));
                    view["Objective"] = objective;
                    view["Previous"] = Totals.Of(before.Where(row => Text(row, "MetaId") == group.Key)).ToView(objective);
                    return view;
                })
                .OrderByDescending(view => (decimal)view["Spend"]!)
                .ToList();

            // This dictionary is both the email's input and, serialized, the stored report, so
            // RenderDailyEmail's casts rely on the keys and types set here. The totals use a null
            // objective.
            Dictionary<string, object> metrics = new()
            {
                ["Project"] = project.Name,
                ["Day"] = MetaClientDay(day),
                ["PreviousDay"] = MetaClientDay(previous),
                ["Currency"] = currency,
                ["Timezone"] = timezone,
                ["Totals"] = Totals.Of(rows).ToView(null),
                ["PreviousTotals"] = Totals.Of(before).ToView(null),
                ["Campaigns"] = items,
                ["SyncWarning"] = syncWarning,
            };

            // With email requested and no recipients the status is NO_RECIPIENTS. A send attempt
            // gives SENT or EMAIL_FAILED. Without email, recipients is empty and the status stays
            // STORED.
            List<string> recipients = email ? ReportRecipients(project.Id) : new List<string>();
            string status = "STORED";
            if (email && recipients.Count == 0)
                status = "NO_RECIPIENTS";
            else if (recipients.Count > 0)
            {
                // The send comes before the insert, and TrySendEmail never throws, so a failed
                // send still leaves a stored report that RunDailyFor will skip on later runs.
                bool sent = await TrySendEmail(recipients, $"Meta ads — {project.Name} — daily report {MetaClientDay(day)}", RenderDailyEmail(metrics));
                status = sent ? "SENT" : "EMAIL_FAILED";
            }

            // the day as UTC midnight, as RunDailyFor looks it up
            DateTime dayStart = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            // RangeEnd is the next UTC midnight. SentTo is a comma-separated list, or null when
            // nobody was addressed. userId is null when the daily job creates the report.
            Guid reportId = await Insert("OBROVIK_APP_META_ADS_REPORTS", new Dictionary<string, object>
            {
                ["Project"] = project.Id,
                ["Period"] = "DAILY",
                ["RangeStart"] = dayStart,
                ["RangeEnd"] = dayStart.AddDays(1),
                ["Metrics"] = MetaAdsJson.Serialize(metrics),
                ["SentTo"] = recipients.Count > 0 ? string.Join(", ", recipients) : null!,
                ["Status"] = status,
            }, userId);
            // Metrics is the same dictionary that was serialized into the stored row.
            return new Dictionary<string, object> { ["Id"] = reportId, ["Status"] = status, ["Metrics"] = metrics };
        }

        /// <summary>Whether an insight row belongs to the given day.</summary>
        private static bool SameDay(Dictionary<string, object> row, DateOnly day) =>
            MetaAdsJson.ToDate(MetaAdsJson.Get(row, "Day")) is { } value && DateOnly.FromDateTime(value) == day;

        /// <summary>
        /// The invariant culture keeps the date in the subject and body as yyyy-MM-dd on any server
        /// culture.
        /// </summary>
        private static string MetaClientDay(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>One email to all recipients. A failed delivery is logged and returned as false, not thrown.</summary>
        private async Task<bool> TrySendEmail(List<string> recipients, string subject, string html)
        {
            // Exceptions from the action become false, so a mail failure never keeps the report
            // row from being inserted.
            try
            {
                // One request carries every recipient, so a single true or false covers them all.
                APIResult sent = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Email().SendEmailAsync,
                    Data = new SendEmailAsyncModel { EmailRequest = new EmailRequest { Subject = subject, Body = html, Receivers = recipients } },
                });
                // A failed action result is logged with its detail and returned as false, the same
                // as a thrown exception.
                if (!sent.Success) _logger.LogWarning("[MetaAds] Report email failed: {Message} {Detail}", sent.Message, sent.AdditionalErrorInformation);
                return sent.Success;
            }
            catch (Exception error) { _logger.LogWarning(error, "[MetaAds] Report email failed"); return false; }
        }

        /// <summary>
        /// Reads back the keys CreateDailyReport put into metrics; the casts throw if their types
        /// change.
        /// </summary>
        private static string RenderDailyEmail(Dictionary<string, object> metrics)
        {
            string currency = metrics["Currency"] as string ?? "";
            Dictionary<string, object?> totals = (Dictionary<string, object?>)metrics["Totals"];
            Dictionary<string, object?> before = (Dictionary<string, object?>)metrics["PreviousTotals"];
            List<Dictionary<string, object>> campaigns = (List<Dictionary<string, object>>)metrics["Campaigns"];

            var html = new System.Text.StringBuilder();
            html.Append("<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#111827\">");
            // Every value that comes from data (project, day, timezone, campaign names, sync
            // warning) goes through Html before it enters the HTML; labels and headers are
            // literals.
            html.Append($"<h2 style=\"margin:0 0 4px\">Meta ads — {Html(metrics["Project"])} — {Html(metrics["Day"])}</h2>");
            html.Append($"<p style=\"margin:0 0 16px;color:#6b7280\">Compared with {Html(metrics["PreviousDay"])} · {Html(metrics["Timezone"])}</p>");

            // The banner appears only when SyncWarning is a string; a stored null fails the
            // pattern and shows nothing.
            if (metrics["SyncWarning"] is string syncWarning)
                html.Append($"<p style=\"padding:8px 12px;background:#fef3c7;border-radius:6px\">The latest sync failed, so these numbers may be incomplete: {Html(syncWarning)}</p>");

            html.Append("<table style=\"border-collapse:collapse;margin-bottom:20px\">");
            // Each summary row shows the report day's total first and the previous day's total in
            // a lighter column.
            foreach ((string label, string now, string then) in new[]
            {
                ("Spend", Money(totals["Spend"], currency), Money(before["Spend"], currency)),
                ("Impressions", Number(totals["Impressions"]), Number(before["Impressions"])),
                ("Link clicks", Number(totals["LinkClicks"]), Number(before["LinkClicks"])),
                ("Link CTR", Percent(totals["Ctr"]), Percent(before["Ctr"])),
                ("Cost per link click", Money(totals["Cpc"], currency), Money(before["Cpc"], currency)),
                ("Landing page views", Number(totals["LandingPageViews"]), Number(before["LandingPageViews"])),
                ("Sign-ups", Number(totals["Registrations"]), Number(before["Registrations"]))})
                html.Append($"<tr><td style=\"padding:4px 16px 4px 0;color:#6b7280\">{label}</td><td style=\"padding:4px 16px 4px 0;font-weight:600\">{now}</td><td style=\"padding:4px 0;color:#9ca3af\">{then}</td></tr>");
            html.Append("</table>");

            // An empty list only means no insight rows for the day; the totals table above is
            // still rendered from the empty sums.
            if (campaigns.Count == 0)
                html.Append("<p>No campaign delivered on this day.</p>");
            else
            {
                html.Append("<table style=\"border-collapse:collapse;width:100%\"><tr>");
                html.Append("<th style=\"padding:6px 10px;border-bottom:2px solid #d1d5db;text-align:left\">Campaign</th>");
                foreach (string header in new[] { "Spend", "Impr.", "Link clicks", "CTR", "Results", "Cost / result" })
                    html.Append($"<th style=\"padding:6px 10px;border-bottom:2px solid #d1d5db;text-align:right;font-weight:600\">{header}</th>");
                html.Append("</tr>");
                // Campaigns come already sorted by Spend, so the email lists the biggest spender
                // first.
                foreach (Dictionary<string, object> view in campaigns)
                {
                    html.Append($"<tr><td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb\">{Html(view["Name"])}</td>");
                    html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Money(view["Spend"], currency)}</td>");
                    html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Number(view["Impressions"])}</td>");
                    html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Number(view["LinkClicks"])}</td>");
                    html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Percent(view["Ctr"])}</td>");
                    // The count is followed by the word from ResultLabel; an unknown or missing
                    // kind adds nothing after the number.
                    html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Number(view["Results"])} {Html(ResultLabel(view["ResultKind"] as string))}</td>");
                    html.Append($"<td style=\"padding:6px 10px;border-bottom:1px solid #e5e7eb;text-align:right\">{Money(view["CostPerResult"], currency)}</td></tr>");
                }
                html.Append("</table>");
            }
            html.Append("<p style=\"margin-top:20px;color:#9ca3af;font-size:12px\">Meta revises recent numbers for up to 3 days; tomorrow's sync updates them.</p></div>");
            return html.ToString();
        }

        /// <summary>
        /// Maps a result kind to the plural word shown after the result count; any other value,
        /// null included, gives an empty string.
        /// </summary>
        private static string ResultLabel(string? kind) => kind switch
        {
            "REGISTRATION" => "sign-ups",
            "PURCHASE" => "purchases",
            "LEAD" => "leads",
            "LANDING_PAGE_VIEW" => "page views",
            "LINK_CLICK" => "link clicks",
            _ => ""
        };

        // =========================================================================
        // The app's tables added after install: missing tables are created from their definition files, and the
        // older tables are given their Project column. Each step is result-checked, and a failed attempt is
        // retried after SchemaRetry instead of being answered from memory on every request.
        // =========================================================================
        private static readonly object SchemaLock = new();

        /// <summary>A failed check is retried after this, not answered from memory on every request.</summary>
        private static readonly TimeSpan SchemaRetry = TimeSpan.FromMinutes(10);

        /// <summary>How long a request waits for the schema check to finish.</summary>
        private static readonly TimeSpan SchemaWait = TimeSpan.FromSeconds(10);

        /// <summary>The tables that are given a Project column.</summary>
        private static readonly string[] ProjectScopedCollections =
        [
            "OBROVIK_APP_META_ADS_AD_ACCOUNTS",
            "OBROVIK_APP_META_ADS_CAMPAIGNS",
            "OBROVIK_APP_META_ADS_INSIGHTS",
            "OBROVIK_APP_META_ADS_REPORTS",
            "OBROVIK_APP_META_ADS_AUDIT_LOG",
        ];

        /// <summary>Runs the schema check once, and again when a failed attempt is older than SchemaRetry.</summary>
        private Task<bool> EnsureSchema()
        {
            // The lock makes check-and-replace one step, so concurrent callers share one running
            // task instead of starting AddMissingSchema twice; callers await the task outside the
            // lock.
            lock (SchemaLock)
            {
                // A running or successful task is always reused; only a completed false result
                // older than SchemaRetry is replaced. For example, a failure recorded at 10:00 is
                // handed back as-is at 10:05, and the first call after 10:10 starts a new attempt.
                var failedAndOld = _schemaEnsured is { IsCompleted: true, Result: false } && DateTime.UtcNow - _schemaTriedAt > SchemaRetry;
                if (_schemaEnsured == null || failedAndOld)
                {
                    // The time is stamped before the attempt starts, so the retry window counts
                    // from its start.
                    _schemaTriedAt = DateTime.UtcNow;
                    _schemaEnsured = AddMissingSchema();
                }
                return _schemaEnsured;
            }
        }

        /// <summary>
        /// Every listed table is tried and each failure is logged, but the Project columns are
        /// added only when all tables exist. The column is a foreign key to
        /// OBROVIK_APP_META_ADS_PROJECTS, which the first loop creates. Thrown errors are caught into
        /// false, so the cached task never faults.
        /// </summary>
        private async Task<bool> AddMissingSchema()
        {
            bool ok = true;
            try
            {
                foreach (string collection in new[] { "OBROVIK_APP_META_ADS_PROJECTS", "OBROVIK_APP_META_ADS_PROJECT_USERS", "OBROVIK_APP_META_ADS_PROJECT_INVITES", "OBROVIK_APP_META_ADS_POST_MEDIA", "OBROVIK_APP_META_ADS_POSTS" })
                {
                    APIResult result = await CreateCollectionIfMissing(collection);
                    if (!result.Success) { _logger.LogWarning("[MetaAds] Could not create {Collection}: {Message} {Detail}", collection, result.Message, result.AdditionalErrorInformation); ok = false; }
                }
                if (!ok) return false;

                // A column failure is logged and makes the result false, but the loop goes on with
                // the remaining tables.
                foreach (string collection in ProjectScopedCollections)
                {
                    APIResult result = await AddProjectColumnIfMissing(collection);
                    if (!result.Success) { _logger.LogWarning("[MetaAds] Could not add {Collection}.Project: {Message} {Detail}", collection, result.Message, result.AdditionalErrorInformation); ok = false; }
                }
            }
            catch (Exception error) { _logger.LogWarning(error, "[MetaAds] Updating the schema failed"); return false; }
            return ok;
        }

        /// <summary>The success result of a schema step that has nothing left to do.</summary>
        private static APIResult Done() => SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();

        private async Task<APIResult> CreateCollectionIfMissing(string collection)
        {
            // Probes the table by asking for one record; a success or NO_DATA_FOUND both prove the
            // table exists.
            APIResult exists = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = collection, Parameters = new(), SelectSettings = new TalteRex.Abstractions.Core.SelectSettings { PageSize = 1 } },
            });
            if (exists.Success || exists.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code) return Done();

            // only reached when the table could not be read, so the definition file is not read on every request
            CollectionDefinition definition = _componentContext.Storage.ReadFileFromInstallation($"{collection}.json");
            APIResult created = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition },
            });
            // A create that fails only because the table exists goes on, so the definition is
            // still registered by InsertCollectionInformation; any other failure goes back to
            // AddMissingSchema to be logged.
            if (!created.Success && !AlreadyExists(created)) return created;

            APIResult inserted = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().InsertCollectionInformation,
                Data = new InsertCollectionInformationModel { CollectionDefinition = definition },
            });
            // A duplicate registration counts as done, which keeps the step repeatable after an
            // attempt that stopped halfway.
            return inserted.Success || AlreadyExists(inserted) ? Done() : inserted;
        }

        private async Task<APIResult> AddProjectColumnIfMissing(string collection)
        {
            // Project is optional and not unique, and it refers to OBROVIK_APP_META_ADS_PROJECTS.Id,
            // so it can be added to tables that already hold rows without a project.
            APIResult added = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().AddAttribute,
                Data = new AddAttributeModel
                {
                    Collection = collection,
                    AttributeInfo = new AttributeInfo
                    {
                        Name = "Project",
                        Datatype = AttributeDataType.UniqueIdentifier,
                        IsRequired = false,
                        IsUnique = false,
                        IsForeignKey = true,
                        ForeignCollection = "OBROVIK_APP_META_ADS_PROJECTS",
                        ForeignName = "Id",
                    },
                },
            });
            // Either the provider's attribute-exists code or AlreadyExists counts as done, so this
            // runs safely on every retry.
            if (!added.Success && (added.ErrorCode == ErrorCodes.Get().Database().ATTRIBUTE_ALREADY_EXISTS.Code || AlreadyExists(added))) return Done();
            return added;
        }

        /// <summary>Whether a failed step only found the table or column already there: by the message, by the codes 42P07 (table exists) and 42701 (column exists), or by the provider's error code.</summary>
        private static bool AlreadyExists(APIResult result) =>
            (result.AdditionalErrorInformation ?? "").Contains("already exists", StringComparison.OrdinalIgnoreCase)
            || (result.AdditionalErrorInformation ?? "").Contains("42P07", StringComparison.Ordinal)
            || (result.AdditionalErrorInformation ?? "").Contains("42701", StringComparison.Ordinal)
            || result.ErrorCode == ErrorCodes.Get().Database().COLLECTION_ALREADY_EXISTS.Code;

        /// <summary>
        /// Ordinal comparison: an action name must match one of these two in exact case.
        /// </summary>
        private static readonly HashSet<string> ProposableActions = new(StringComparer.Ordinal) { "SYNC_NOW", "SEND_DAILY_REPORT" };

        private static readonly string[] RequiredScopes = ["ads_management", "ads_read", "business_management", "pages_read_engagement", "pages_show_list", "instagram_basic"];
        /// <summary>
        /// Maps numeric account status codes to their names; a code not listed has no entry.
        /// </summary>
        private static readonly Dictionary<int, string> AccountStatuses = new()
        {
            [1] = "ACTIVE", [2] = "DISABLED", [3] = "UNSETTLED", [7] = "PENDING_RISK_REVIEW", [8] = "PENDING_SETTLEMENT", [9] = "IN_GRACE_PERIOD", [100] = "PENDING_CLOSURE", [101] = "CLOSED", [201] = "ANY_ACTIVE", [202] = "ANY_CLOSED",
        };

        /// <summary>
        /// Static with a count of one, so at most one holder at a time across all instances of the
        /// app.
        /// </summary>
        private static readonly SemaphoreSlim SyncLock = new(1, 1);
        private static readonly string[] PostingScopes = ["pages_manage_posts", "pages_read_engagement", "pages_show_list", "instagram_basic", "instagram_content_publish", "business_management", "ads_read"];
        /// <summary>
        /// Also static with a count of one, independent of SyncLock, so holding one never blocks
        /// the other.
        /// </summary>
        private static readonly SemaphoreSlim PublishGate = new(1, 1);
        /// <summary>
        /// Four delays of increasing length, from five minutes to one hour.
        /// </summary>
        private static readonly TimeSpan[] RetryDelays = [TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)];
    }
}
