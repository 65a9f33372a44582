/*
 * Handles three jobs for paid social-media posts and campaigns: it e-mails people when a post
 * fails to publish, it deletes old post media that nothing uses, and it stores, lists and sends
 * daily campaign reports. RunDailyJob walks every active project through RunDailyFor, which works
 * out yesterday in the ad account's timezone and skips days already sent. It then calls
 * CreateDailyReport, the same method SendDailyReport uses. CreateDailyReport builds the day's
 * metrics outside the shared ReportGate lock, then holds the lock while it finds any stored row,
 * decides who gets the e-mail and updates or inserts the row. PickReport picks one row wherever
 * duplicates exist, both here and in GetReports.
 */
namespace TalteRex.App.AdsManager;

using System.Globalization;
using System.Net;
using System.Text;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using Microsoft.Extensions.Logging;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
	/// <summary>
	/// Tells whoever posted a post and whoever approves that it failed.
	/// </summary>
	private async Task NotifyFailure(ProjectScope project, PostingSettings settings, Dictionary<string, object> row, string reason)
	{
		// A missing or unreadable requester or approver id falls back to Guid.Empty instead of
		// null, so the lookup list always holds two ids.
		var requester = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "RequestedBy")) ?? Guid.Empty;
		var approver = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "ApprovedBy")) ?? Guid.Empty;

		var recipients = (await UsersByIds([requester, approver]))
			.Values
			.Select(user => user["Email"] as string)
			.Where(email => !string.IsNullOrWhiteSpace(email))
			.Select(email => email!)
			.Concat(settings.ApproverEmails)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		// With no address at all the method returns quietly, without logging anything.
		if (recipients.Count == 0)
		{
			return;
		}

		var body = new StringBuilder();
		// Every inserted value is HTML-encoded so that project names, messages or reasons cannot
		// break the markup.
		body.Append($"<p>A post in <b>{WebUtility.HtmlEncode(project.Name)}</b> could not be published.</p>");
		// The message is shortened through Excerpt with a limit of 280 and encoded before newlines
		// become <br>, so the added tags are not escaped.
		body.Append($"<blockquote>{WebUtility.HtmlEncode(Excerpt(Text(row, "Message"), 280)).Replace("\n", "<br>")}</blockquote>");
		body.Append($"<p>Meta's reason: {WebUtility.HtmlEncode(reason)}</p>");
		body.Append("<p>Open Ads Manager → Posts to see it.</p>");

		// A failed send is only logged; the post itself is not touched and no retry happens.
		var sent = await TrySendEmail(recipients, "Post failed to publish — " + project.Name, body.ToString());

		if (!sent)
		{
			_logger.LogWarning("[AdsManager] Failure email for post {Post} was not sent.", RowId(row));
		}
	}

	/// <summary>
	/// Deletes uploaded post media that no live post uses and that has reached the normal media
	/// retention. Library media is the app's own, so it is never deleted here.
	/// </summary>
	private async Task CleanUpMedia()
	{
		try
		{
			// Only posts in these states protect their media; media of published posts, or posts
			// in any other state, can be removed.
			var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DRAFT", "REJECTED", "PENDING_APPROVAL", "SCHEDULED", "PUBLISHING" };
			var postRows = await Query("OBROVIK_APP_ADS_MANAGER_POSTS");
			var inUse = postRows.Where(row => live.Contains(PostState(row))).SelectMany(PostMediaIds).ToHashSet();

			// …and campaign assets too: a campaign's ad copy points at a Meta image, but a
			// post's media row still carries the object we uploaded to make that image.
			const string campaignTable = "OBROVIK_APP_ADS_MANAGER_CAMPAIGNS";
			// Only campaigns whose Origin is OBROVIK are scanned, and cancelled ones are skipped
			// below, so their media can expire.
			var obrovikCampaigns = await Query(campaignTable, [Eq("Origin", "OBROVIK")]);

			foreach (var row in obrovikCampaigns)
			{
				if (CampaignState(row) == "CANCELLED")
				{
					continue;
				}

				// A draft without ads adds nothing, and a MediaId that is not a Guid is ignored.
				foreach (var ad in DraftOf(row).Ads ?? [])
				{
					if (Guid.TryParse(ad.MediaId, out var id))
					{
						inUse.Add(id);
					}
				}
			}

			var cutoff = DateTime.UtcNow - PostRules.MediaRetention;

			var mediaRows = await Query("OBROVIK_APP_ADS_MANAGER_POST_MEDIA");

			foreach (var media in mediaRows)
			{
				// Media is kept if it is in use or younger than the cutoff; a missing or
				// unreadable CreatedOn counts as now, so such a row is never removed.
				if (inUse.Contains(RowId(media)) || (AdsManagerJson.ToDate(AdsManagerJson.Get(media, "CreatedOn")) ?? DateTime.UtcNow) > cutoff)
				{
					continue;
				}

				// The stored object is deleted only for media not from the media library, but the
				// media row itself is deleted either way.
				if (Text(media, "SourceHost") != "media-library")
				{
					await DeleteStoredObject(Text(media, "ObjectKey") ?? "");
				}

				await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel
				{
					Collection = "OBROVIK_APP_ADS_MANAGER_POST_MEDIA",
					Id = RowId(media),
				});
			}
		}
		catch (Exception exception)
		{
			// Clean-up is housekeeping. It must never take down the request that triggered it.
			_logger.LogWarning("[AdsManager] Media clean-up failed: {Message}", exception.Message);
		}
	}

	/// <summary>
	/// The saved daily/weekly/monthly reports of a project, newest period first.
	/// Regenerating a day REPLACES its stored report (see CreateDailyReport), so each
	/// project+period+period-start combination shows up at most once here — a secondary guard
	/// below filters out any stale duplicate a crash could still leave behind.
	/// </summary>
	public Task<APIResult> GetReports(object? obj)
	{
		return Run("GetReports", async () =>
		{
			var request = AdsManagerJson.Read<GetReportsModel>(obj) ?? new GetReportsModel();
			var project = await RequireProject(request.ProjectId, false);
			// Limit defaults to 30 and is clamped to 1–200, so 0 becomes 1 and 500 becomes 200.
			var limit = Math.Clamp(request.Limit ?? 30, 1, 200);

			var filters = new List<DatabaseQuerySearchItem> { InProject(project) };

			if (!string.IsNullOrWhiteSpace(request.Period))
			{
				// The period filter is trimmed and upper-cased, so " weekly " matches rows stored
				// as "WEEKLY".
				filters.Add(Eq("Period", request.Period.Trim().ToUpperInvariant()));
			}

			// Rows are grouped by period and range start and reduced to one each before the limit
			// is applied, so duplicates never use up the limit.
			var rows = (await Query("OBROVIK_APP_ADS_MANAGER_REPORTS", filters))
				.GroupBy(row => (Text(row, "Period"), AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RangeStart"))))
				.Select(PickReport)
				.OrderByDescending(row => AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RangeStart")))
				.ThenByDescending(row => AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn")))
				.Take(limit)
				.Select(row => new Dictionary<string, object?>
				{
					["Id"] = RowId(row),
					["Period"] = Text(row, "Period"),
					["RangeStart"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RangeStart")),
					["RangeEnd"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RangeEnd")),
					["Metrics"] = AdsManagerJson.Get(row, "Metrics"),
					["AiSummary"] = Text(row, "AiSummary"),
					["AiRecommendations"] = AdsManagerJson.Get(row, "AiRecommendations"),
					["SentTo"] = Text(row, "SentTo"),
					["Status"] = Text(row, "Status"),
					["CreatedOn"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn")),
				})
				.ToList();

			return SuccessCodes.Get().AdsManagerApp().REPORTS_LOADED.GetAPIResult(rows);
		});
	}

	/// <summary>
	/// Builds the daily report (by default the previous full day) for one project and e-mails it.
	/// A report that was already sent is stored again with fresh totals but only e-mailed again
	/// when <c>resend</c> is asked for.
	/// </summary>
	public Task<APIResult> SendDailyReport(object? obj)
	{
		return Run("SendDailyReport", async () =>
		{
			var request = AdsManagerJson.Read<SendDailyReportModel>(obj) ?? new SendDailyReportModel();
			var project = await RequireProject(request.ProjectId, false);
			// E-mail is sent unless Email is explicitly false, while resend happens only when
			// Resend is exactly true; a null day means the default previous day.
			var report = await CreateDailyReport(project, ParseDay(request.Day), request.Email is not false, null, project.UserId, request.Resend == true);

			return SuccessCodes.Get().AdsManagerApp().REPORT_CREATED.GetAPIResult(report);
		});
	}

	/// <summary>
	/// The daily entry point for a whole deployment: refreshes and reports on every active
	/// project, each with its own recipients.
	/// </summary>
	public Task<APIResult> RunDailyJob(object? obj)
	{
		return Run("RunDailyJob", async () =>
		{
			var results = new List<object?>();

			foreach (var project in await ActiveProjects())
			{
				try
				{
					results.Add(new { Project = project.Name, Report = await RunDailyFor(project) });
				}
				catch (AdsManagerResultException exception)
				{
					// One broken project must not stop the others.
					_logger.LogWarning("[AdsManager] Daily report of project {Project} failed: {Message}", project.Name, exception.Result.Message);
					// Only AdsManagerResultException is caught here; any other exception ends the
					// whole job.
					results.Add(new { Project = project.Name, Error = exception.Result.Message });
				}
			}

			return SuccessCodes.Get().AdsManagerApp().REPORT_CREATED.GetAPIResult(results);
		});
	}

	private async Task<Dictionary<string, object?>> RunDailyFor(ProjectScope project)
	{
		// A sync failure does not stop the report; its warning is carried into the report's
		// metrics.
		var (_, syncWarning) = await TrySync(project, 3);

		var account = (await Query("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", [InProject(project)])).FirstOrDefault();

		var day = TodayIn(account == null ? null : Text(account, "Timezone")).AddDays(-1); // yesterday, in the ad account's own timezone

		// The day's midnight with DateTimeKind.Utc is the key that stored report rows use as
		// RangeStart.
		var existing = await ReportsOfDay(project, day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));

		// The scheduled run never resends: a SENT row ends it, while stored-but-unsent rows are
		// rebuilt and e-mailed.
		if (existing.Any(IsSent))
		{
			return new Dictionary<string, object?> { ["Skipped"] = true };
		}

		return await CreateDailyReport(project, day, true, syncWarning, null);
	}

	private async Task<Dictionary<string, object?>> CreateDailyReport(ProjectScope project, DateOnly? requestedDay, bool email, string? syncWarning, Guid? userId, bool resend = false)
	{
		// The report's one time reference is the ad account's own timezone: its days are the
		// ones the client sees in Meta, and its DAILY table is the same reality the campaigns
		// report from. A project without a synced account falls back to UTC.
		var account = (await Query("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", [InProject(project)])).FirstOrDefault();
		var timezone = account == null ? null : Text(account, "Timezone");
		// Without an account the currency is blank and the timezone null.
		var currency = account == null ? "" : Text(account, "Currency") ?? "";

		var day = requestedDay ?? TodayIn(timezone).AddDays(-1);
		var previous = day.AddDays(-1);

		// OBROVIK and external campaigns alike: each Meta campaign carries its objective, which
		// its report view is built with.
		var obrovikCampaigns = await Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", [InProject(project)]);
		// Campaign rows are keyed by MetaCampaignId; rows without one are dropped, and for a
		// repeated id the first row wins.
		var campaigns = obrovikCampaigns.Where(row => Text(row, "MetaCampaignId") != null).GroupBy(row => Text(row, "MetaCampaignId")!).ToDictionary(group => group.Key, group => group.First());

		// One insights query spans both days; SameDay then splits it into the report day and the
		// day before.
		var insights = await QueryInsights(project, "campaign", previous, day);
		var rows = insights.Where(row => SameDay(row, day)).ToList();
		var before = insights.Where(row => SameDay(row, previous)).ToList();

		// Every Meta campaign with insights appears, even one unknown locally; its name then comes
		// from the insight row, and its previous-day totals are matched by the same MetaId.
		var allCampaigns = rows.GroupBy(row => Text(row, "MetaId") ?? "").Select(group =>
		{
			var campaign = campaigns.GetValueOrDefault(group.Key);
			var objective = campaign == null ? null : Text(campaign, "Objective");
			var view = Totals.Of(group).ToView(objective);
			view["MetaCampaignId"] = group.Key;
			view["Name"] = (campaign == null ? null : Text(campaign, "Name")) ?? Text(group.First(), "Name");
			view["Objective"] = objective;
			view["Previous"] = Totals.Of(before.Where(row => Text(row, "MetaId") == group.Key)).ToView(objective);
			return view;
		})
		.OrderByDescending(view => (decimal)view["Spend"]!)
		.ToList();

		// The same metrics are serialized into the stored row, rendered into the e-mail and
		// returned to the caller.
		var metrics = new Dictionary<string, object?>
		{
			["Project"] = project.Name,
			["Day"] = MetaClientDay(day),
			["PreviousDay"] = MetaClientDay(previous),
			["Currency"] = currency,
			["Timezone"] = timezone,
			["Totals"] = Totals.Of(rows).ToView(null),
			["PreviousTotals"] = Totals.Of(before).ToView(null),
			["Campaigns"] = allCampaigns,
			["SyncWarning"] = syncWarning,
		};

		var dayUtc = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);

		// The lock covers the whole read–decide–write sequence, so the existence check and the
		// insert cannot interleave with another run.
		await ReportGate.WaitAsync();

		try
		{
			// The existing row is looked up INSIDE the gate: two overlapping runs for the same
			// day must update one row, not insert two.
			var existing = await ReportsOfDay(project, dayUtc);

			var alreadySent = existing.Any(IsSent);

			// A report already sent is e-mailed again only on resend; the e-mail always renders
			// the freshly computed totals.
			List<string> recipients = email && (!alreadySent || resend) ? ReportRecipients(project.Id) : [];

			// Recipients exist only when e-mail is wanted and the day is unsent or a resend is
			// asked for. Without them, an unsent day stays STORED and a sent day stays SENT.
			var status = alreadySent ? "SENT" : "STORED";

			if (recipients.Count > 0)
			{
				var sent = await TrySendEmail(recipients, "Meta ads — " + project.Name + " — daily report " + MetaClientDay(day), RenderDailyEmail(metrics));
				status = sent ? "SENT" : "EMAIL_FAILED";
			}
			else if (email && !alreadySent)
			{
				// NO_RECIPIENTS appears only when an e-mail was wanted for an unsent day but
				// ReportRecipients returned nobody.
				status = "NO_RECIPIENTS";
			}

			// The stored status never drops from SENT. A failed resend is stored as SENT but
			// returned as EMAIL_FAILED.
			var fields = new Dictionary<string, object?>
			{
				["Metrics"] = AdsManagerJson.Serialize(metrics),
				["Status"] = alreadySent ? "SENT" : status,
			};

			if (recipients.Count > 0)
			{
				// SentTo is written only when an e-mail was attempted, so a refresh without e-mail
				// keeps the earlier list.
				fields["SentTo"] = string.Join(", ", recipients);
			}

			Guid id;

			if (existing.Count > 0)
			{
				// Only the row PickReport prefers is updated; any other duplicate rows for the day
				// are left as they are.
				id = RowId(PickReport(existing));
				await Update("OBROVIK_APP_ADS_MANAGER_REPORTS", id, fields);
			}
			else
			{
				fields["Project"] = project.Id;
				fields["Period"] = "DAILY";
				fields["RangeStart"] = dayUtc;
				// A new daily row covers exactly one day, from the day's midnight to the next
				// midnight.
				fields["RangeEnd"] = dayUtc.AddDays(1);
				id = await Insert("OBROVIK_APP_ADS_MANAGER_REPORTS", fields, userId);
			}

			return new Dictionary<string, object?>
			{
				["Id"] = id,
				["Status"] = status,
				["AlreadySent"] = alreadySent && recipients.Count == 0,
				["Metrics"] = metrics,
			};
		}
		finally
		{
			// Releasing in finally keeps the lock from staying taken when a query, e-mail or write
			// throws.
			ReportGate.Release();
		}
	}

	/// <summary>
	/// The stored rows of one project for one day. Several rows can match once a resend or a
	/// re-run raced one; <see cref="PickReport"/> decides which row keeps being shown.
	/// </summary>
	private async Task<List<Dictionary<string, object>>> ReportsOfDay(ProjectScope project, DateTime dayUtc)
	{
		// The database filter covers project and period; the exact RangeStart match is done in
		// memory.
		return (await Query(
			"OBROVIK_APP_ADS_MANAGER_REPORTS",
			[InProject(project), Eq("Period", "DAILY")]))
			.Where(row => AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RangeStart")) == dayUtc)
			.ToList();
	}

	private static bool IsSent(Dictionary<string, object> row)
	{
		// The comparison is case-sensitive, so only the exact "SENT" counts.
		return Text(row, "Status") == "SENT";
	}

	/// <summary>
	/// Report rows are updated in place, yet two overlapping deliveries can still each leave a
	/// row behind for the same day. Preference: SENT over any other status, then newest.
	/// </summary>
	private static Dictionary<string, object> PickReport(IEnumerable<Dictionary<string, object>> rows)
	{
		// True sorts before false when descending, so a SENT row beats a newer STORED row; a row
		// with no CreatedOn sorts last among equals.
		return rows
			.OrderByDescending(IsSent)
			.ThenByDescending(row => AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn")))
			.First();
	}

	private static bool SameDay(Dictionary<string, object> row, DateOnly day)
	{
		var value = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "Day"));
		// Rows without a readable Day never match, and any time of day is ignored.
		return value != null && DateOnly.FromDateTime(value.Value) == day;
	}

	private static string MetaClientDay(DateOnly day)
	{
		// Invariant culture keeps the format the same whatever the server's culture.
		return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
	}
}
