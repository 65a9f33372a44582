/*
 * Validates, stores and presents a project's ad campaign drafts. A draft is normalised, checked
 * against the project's settings and its media, and saved as one serialised column with filterable
 * columns beside it. CreateCampaignDraft runs that path, then reads the row back and builds the
 * same view that lists use. CheckCampaign collects every problem as a sentence instead of stopping
 * at the first, and ThrowIfProblems turns a non-empty list into one failure. The content hash lets
 * a view compare the current draft with the hash stored on the row. Audit writes and approver
 * emails are best-effort, so their failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, Interfaces.IAdsManagerApp
{
    /// <summary>
    /// Hashes the draft together with its currency, so the same draft in a different currency gets
    /// a different hash. The result is 64 lowercase hex characters from SHA-256 over
    /// System.Text.Json output, so renaming or reordering a property on the draft type changes
    /// every stored hash.
    /// </summary>
    private static string CampaignHash(CampaignDraftSpec draft, string currency)
    {
        // The anonymous object fixes the order as Draft then Currency. A null currency becomes
        // empty, so the two hash the same.
        byte[] copy = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Draft = draft,
            Currency = currency ?? "",
        });
        return Convert.ToHexString(SHA256.HashData(copy)).ToLowerInvariant();
    }

    /// <summary>
    /// Recomputes the hash from a stored row. The draft is normalised first, as CreateCampaignDraft
    /// does before saving, so a row and the draft it came from produce the same hash.
    /// </summary>
    private static string CampaignHash(IDictionary<string, object?> row) =>
        CampaignHash(NormalizeDraft(DraftOf(row)), Text(row, "Currency"));

    // Meta takes budgets in whole minor units.
    private static long? MinorUnits(decimal? budget) =>
        budget is null ? null : (long)Math.Round(budget.Value * 100m, MidpointRounding.AwayFromZero);

    // Adset budgets are per day, while a lifetime budget is the total over the run. A lifetime
    // campaign with an end time is spread over the days from its start (or now) to the end, at least a day.
    private static decimal DailyEquivalent(string budgetType, decimal budget,
        DateTime? startAt, DateTime? endAt)
    {
        // Daily budgets, unrecognised budget types and lifetime budgets with no end pass through
        // unchanged.
        if (!string.Equals(budgetType, "LIFETIME", StringComparison.OrdinalIgnoreCase)
            || endAt is null)
        {
            return budget;
        }

        // With no start, the span is counted from now, so a lifetime budget's daily figure rises
        // as the end gets closer.
        DateTime from = startAt ?? DateTime.UtcNow;
        // Partial days round up. An end 3.5 days after the start counts as 4 days, so a lifetime
        // budget of 1000 gives 250 a day. An end already past gives a negative span, and the
        // one-day floor returns the whole budget.
        double days = Math.Max(1d, Math.Ceiling((endAt.Value - from).TotalDays));
        // Math.Round on a decimal rounds half to even, unlike MinorUnits, so 0.125 becomes 0.12.
        return Math.Round(budget / (decimal)days, 2);
    }

    private async Task<string?> AccountCurrency(ProjectScope project)
    {
        // Reads every ad account row in the project.
        List<Dictionary<string, object?>> entries = await Query(
            "OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS",
            new List<DatabaseQuerySearchItem> { InProject(project) });
        // Takes the first non-blank currency in the order the query returns rows. Returns null
        // when there is none, which CheckCampaign reports as needing a sync.
        return entries.Select(row => Text(row, "Currency")).FirstOrDefault(currency => !string.IsNullOrWhiteSpace(currency));
    }

    // The draft is one column, the denormalised fields beside it are what the list filters on.
    private static Dictionary<string, object?> DraftColumns(CampaignDraftSpec draft, string? currency) =>
        new()
        {
            ["Draft"] = AdsManagerJson.Serialize(draft),
            ["Name"] = draft.Name,
            ["Objective"] = draft.Objective,
            ["BudgetType"] = draft.BudgetType,
            ["BudgetMinorUnits"] = (decimal?)MinorUnits(draft.Budget),
            ["Currency"] = currency,
            ["StartAt"] = DraftTime(draft.StartAt),
            ["EndAt"] = DraftTime(draft.EndAt),
        };

    // Each problem is a plain sentence for the user, not one of Meta's codes.
    private List<string> CheckCampaign(CampaignDraftSpec draft, CampaignSettings settings,
        string? currency, Dictionary<Guid, Dictionary<string, object?>> media, DateTime now)
    {
        // Problems accumulate so the user sees all of them at once. An empty list means the draft
        // passes.
        var problems = new List<string>();

        // A null objective becomes empty, so the set lookups below always get a string.
        string objective = draft.Objective ?? "";

        // Only a null name counts as missing. The limit counts UTF-16 characters.
        if (draft.Name is null) { problems.Add("Give the campaign a name"); }
        else if (draft.Name.Length > CampaignRules.NameMax) { problems.Add("The name is longer than 200 characters"); }

        if (!CampaignObjectives.All.Contains(objective)) { problems.Add("Choose what the campaign is for"); }

        if (settings.PageId.Length == 0) { problems.Add("The project has no Facebook Page id; ads run from a Page"); }

        // The Pixel id and conversion event are required only for objectives that UsesPixel
        // reports true for.
        if (CampaignObjectives.UsesPixel(objective))
        {
            if (settings.PixelId.Length == 0) { problems.Add("Leads and Sales campaigns optimise for a Pixel event; add the project's Pixel id"); }
            if (!CampaignObjectives.ConversionEvents.Contains(draft.ConversionEvent ?? ""))
            {
                problems.Add("Choose the website event to optimise for");
            }
        }

        if (currency is null) { problems.Add("Sync the project once so the ad account currency is known"); }

        // These comparisons are exact and uppercase, while DailyEquivalent ignores case. A null
        // type fails here.
        if (draft.BudgetType is not ("DAILY" or "LIFETIME")) { problems.Add("The budget must be daily or lifetime"); }
        // The pattern 'is not > 0' also catches a null budget, so a missing budget, zero and
        // negative values all give this one message.
        if (draft.Budget is not > 0) { problems.Add("Set a budget above zero"); }

        // A time the client sent that cannot be read is not the same as one that was not sent.
        DateTime? startAt = DraftTime(draft.StartAt);
        DateTime? endAt = DraftTime(draft.EndAt);
        // A time that was sent but could not be parsed is reported separately from a missing one.
        if (draft.StartAt is not null && startAt is null) { problems.Add("The start time can't be read"); }
        if (draft.EndAt is not null && endAt is null) { problems.Add("The end time can't be read"); }
        // Only the exact "LIFETIME" string needs an end time.
        if (draft.BudgetType == "LIFETIME" && endAt is null) { problems.Add("A lifetime budget needs an end time"); }
        // The end is compared with the start, or with now when there is no start. An end equal to
        // the start is refused.
        if (endAt is not null && endAt <= (startAt ?? now))
        {
            problems.Add("The end time must be after the start");
        }

        // This check is independent of the one above, so an end before the start and within the
        // hour gives both messages.
        if (endAt is not null && endAt <= now.AddHours(1d))
        {
            problems.Add("The end time must be at least an hour away");
        }

        // A budget above the project's daily cap is refused.
        if (draft.Budget is > 0 && settings.MaxDailyBudget is decimal cap)
        {
            // Budget.Value is safe here because the guard above proved it positive. For example,
            // with a cap of 50, a lifetime budget of 1000 over 10 days is 100 a day and is
            // refused.
            decimal daily = DailyEquivalent(draft.BudgetType ?? "", draft.Budget.Value, startAt, endAt);
            if (daily > cap)
            {
                // The "0.##" format drops trailing zeros: 100 prints as "100" and 12.5 as "12.5".
                // A null currency leaves a blank in the sentence.
                problems.Add($"The budget works out at {daily.ToString("0.##", CultureInfo.InvariantCulture)} {currency} a day, above this project's cap of {cap.ToString("0.##", CultureInfo.InvariantCulture)}");
            }
        }

        // A null list is treated as empty, so it gets the "at least one" message.
        List<string> countries = draft.Countries ?? new List<string>();
        if (countries.Count == 0) { problems.Add("Choose at least one country"); }
        if (countries.Count > CampaignRules.MaxCountries) { problems.Add("Choose at most 25 countries"); }
        // Each code must be exactly two uppercase ASCII letters, so "pk" or "PAK" is refused.
        if (countries.Any(country => country.Length != 2 || !country.All(char.IsAsciiLetterUpper)))
        {
            problems.Add("Countries are two-letter codes, e.g. PK or AE");
        }

        // Missing ages default to the full range, so a draft without ages passes.
        int ageMin = draft.AgeMin ?? 18;
        int ageMax = draft.AgeMax ?? 65;
        if (ageMin < CampaignRules.MinAge || ageMax > CampaignRules.MaxAge || ageMin > ageMax)
        {
            problems.Add("Ages run from 18 to 65, youngest first");
        }

        // Gender must be one of three exact uppercase values. A null gender fails.
        if (draft.Gender is not ("ALL" or "MALE" or "FEMALE")) { problems.Add("Gender is all, men or women"); }

        // The Instagram account id matters only when Instagram is among the platforms.
        if ((draft.Platforms ?? new List<string>()).Contains("INSTAGRAM") && settings.IgAccountId.Length == 0)
        {
            problems.Add("Instagram placements need the project's Instagram account id");
        }

        List<CampaignDraftAd> ads = draft.Ads ?? new List<CampaignDraftAd>();
        if (ads.Count == 0) { problems.Add("Add at least one ad"); }
        if (ads.Count > CampaignRules.MaxAds) { problems.Add("A campaign has at most 5 ads"); }

        for (int index = 0; index < ads.Count; index++)
        {
            CampaignDraftAd ad = ads[index];
            // Ads are numbered from 1 in messages, so the first ad is "Ad 1".
            string where = $"Ad {index + 1}";

            // The id must parse and also be among the media read for this project. An id from
            // another project is not in the dictionary, so it gets the same message as no media.
            if (!Guid.TryParse(ad.MediaId, out Guid mediaId) || !media.ContainsKey(mediaId))
            {
                problems.Add($"{where}: add an image or a video");
            }

            // Only a null primary text is missing. The headline and description below are
            // optional.
            if (ad.PrimaryText is null) { problems.Add($"{where}: write the primary text"); }
            else if (ad.PrimaryText.Length > CampaignRules.PrimaryTextMax) { problems.Add($"{where}: the primary text is longer than 2200 characters"); }

            // A null headline passes, because a null length compared with 255 is false.
            if (ad.Headline?.Length > CampaignRules.HeadlineMax) { problems.Add($"{where}: the headline is longer than 255 characters"); }
            if (ad.Description?.Length > CampaignRules.DescriptionMax) { problems.Add($"{where}: the description is longer than 255 characters"); }
            if (!CampaignRules.CallsToAction.Contains(ad.CallToAction ?? "")) { problems.Add($"{where}: choose a button"); }

            // Only an absolute https address passes. An http or relative link fails, and so does a
            // null one, because TryCreate returns false.
            if (!Uri.TryCreate(ad.LinkUrl, UriKind.Absolute, out Uri? link) || link.Scheme != Uri.UriSchemeHttps)
            {
                problems.Add($"{where}: the link must be a full https address");
            }

            // The tags are appended to the link as given, so a space or a missing = is refused.
            if (ad.UrlTags is not null && (ad.UrlTags.Contains(' ') || !ad.UrlTags.Contains('=')))
            {
                problems.Add($"{where}: URL parameters look like utm_source=facebook&utm_campaign=name");
            }
        }

        return problems;
    }

    // The draft's media, read for the project in one round-trip and keyed by id.
    private async Task<Dictionary<Guid, Dictionary<string, object?>>> DraftMedia(ProjectScope project, CampaignDraftSpec draft)
    {
        // Unparseable ids map to Guid.Empty and are dropped. Duplicates are removed, so an image
        // used by two ads is read once.
        var ids = (draft.Ads ?? new List<CampaignDraftAd>())
            .Select(ad => Guid.TryParse(ad.MediaId, out Guid id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        // Media ids not found in the project are simply absent from the result. CheckCampaign then
        // reports the ads that use them.
        return (await MediaRows(project, ids)).ToDictionary(RowId);
    }

    private async Task<List<string>> CheckCampaignRow(ProjectScope project, Dictionary<string, object?> row, CampaignSettings settings)
    {
        CampaignDraftSpec draft = NormalizeDraft(DraftOf(row));
        // Checks a stored row with the currency saved on it, not the account's current currency,
        // and against the current UTC time.
        return CheckCampaign(draft, settings, Text(row, "Currency"), await DraftMedia(project, draft), DateTime.UtcNow);
    }

    private static void ThrowIfProblems(List<string> problems)
    {
        if (problems.Count > 0)
        {
            // All problems are joined with "; " into one error message.
            throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_NOT_VALID, string.Join("; ", problems));
        }
    }

    // Records a campaign state change in the audit log; a failed write is logged and does not stop the caller.
    private async Task AuditCampaign(Guid projectId, Guid campaignId, string action, string? before, string? after,
        string? hash, Guid actor, string? note = null)
    {
        try
        {
            // An empty actor id is recorded as SYSTEM, and no user is passed to the insert. The
            // states are wrapped in small JSON objects, and the hash, request source and note
            // travel with the after state.
            await Insert("OBROVIK_APP_ADS_MANAGER_AUDIT_LOG", new Dictionary<string, object?>
            {
                ["Project"] = projectId,
                ["Actor"] = actor == Guid.Empty ? "SYSTEM" : actor.ToString(),
                ["Action"] = action,
                ["Entity"] = "CAMPAIGN",
                ["EntityId"] = campaignId.ToString(),
                ["Before"] = AdsManagerJson.Serialize(new { State = before }),
                ["After"] = AdsManagerJson.Serialize(new { State = after, ContentHash = hash, Source = RequestSource(), Note = note }),
            }, actor == Guid.Empty ? null : actor);
        }
        catch (Exception exception)
        {
            // Only the exception message is logged.
            _logger.LogError("[AdsManager] Audit of {Action} on campaign {Campaign} failed: {Message}",
                action, campaignId, exception.Message);
        }
    }

    private async Task NotifyCampaignApprovers(ProjectScope project, CampaignSettings settings,
        Dictionary<string, object?> row, string? note)
    {
        // The caller can rely on a project with no approvers never causing a send attempt.
        if (settings.ApproverEmails.Count == 0)
        {
            // Nothing to send to.
            return;
        }

        CampaignDraftSpec draft = NormalizeDraft(DraftOf(row));
        // The requester's name comes from the current user on the project scope, not from the
        // row's RequestedBy column.
        Dictionary<Guid, Dictionary<string, object?>> users = await UsersByIds(new[] { project.UserId });
        string who = DisplayName(users.GetValueOrDefault(project.UserId)) ?? "Someone";
        // The "#,0.##" format groups thousands, so 12500 reads "12,500". A null budget leaves the
        // amount blank.
        string budget = $"{draft.Budget?.ToString("#,0.##", CultureInfo.InvariantCulture)} {Text(row, "Currency")} {(draft.BudgetType == "LIFETIME" ? "in total" : "a day")}";

        // Every user-supplied value is HTML-encoded before it goes into the email body.
        var body = new StringBuilder();
        body.Append($"<p>{WebUtility.HtmlEncode(who)} asked for approval of the campaign <b>{WebUtility.HtmlEncode(draft.Name ?? "")}</b> in <b>{WebUtility.HtmlEncode(project.Name)}</b>.</p>");
        body.Append($"<p>Budget: {WebUtility.HtmlEncode(budget)}<br>Countries: {WebUtility.HtmlEncode(string.Join(", ", draft.Countries ?? new List<string>()))}<br>Ads: {draft.Ads?.Count ?? 0}</p>");
        if (!string.IsNullOrWhiteSpace(note))
        {
            body.Append($"<p>Note: {WebUtility.HtmlEncode(note)}</p>");
        }

        // The review link is added only when AppLink returns one.
        string? link = AppLink("approvals");
        if (link is not null)
        {
            body.Append($"<p><a href=\"{WebUtility.HtmlEncode(link)}\">Review it in Ads Manager</a></p>");
        }

        // A failed send is only logged, and the approval request itself still stands.
        bool sent = await TrySendEmail(settings.ApproverEmails, $"Campaign waiting for approval — {project.Name}", body.ToString());
        if (!sent)
        {
            _logger.LogWarning("[AdsManager] Approval request email for campaign {Campaign} was not sent.", RowId(row));
        }
    }

    private async Task<Dictionary<string, object?>> CampaignDraftView(
        ProjectScope project,
        Dictionary<string, object?> row,
        CampaignSettings settings,
        // Lists pass the users they already read, so each row does not read them again.
        Dictionary<Guid, Dictionary<string, object?>>? users = null,
        bool withMedia = false)
    {
        // Media are read per row, so a list builds one media query for each draft.
        CampaignDraftSpec draft = NormalizeDraft(DraftOf(row));
        Dictionary<Guid, Dictionary<string, object?>> media = await DraftMedia(project, draft);
        Guid? requestedBy = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "RequestedBy"));
        Guid? approvedBy = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "ApprovedBy"));
        Guid? rejectedBy = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "RejectedBy"));
        // Users are read only when the caller did not pass them. Null ids are dropped first.
        users ??= await UsersByIds(new[] { requestedBy, approvedBy, rejectedBy }.Where(id => id is not null).Select(id => id!.Value));

        string state = CampaignState(row);
        decimal? budget = draft.Budget;
        // ContentHash is computed now, while RequestedHash is the one stored on the row; when they
        // differ, the draft has changed since the hash was stored. Problems are rechecked against
        // the current time, so a draft that was valid when saved can later show one, such as an
        // end less than an hour away.
        var view = new Dictionary<string, object?>
        {
            ["Id"] = RowId(row),
            ["State"] = state,
            ["Name"] = draft.Name,
            ["Objective"] = draft.Objective,
            ["BudgetType"] = draft.BudgetType,
            ["Budget"] = budget,
            ["DailyBudget"] = budget is null ? null : DailyEquivalent(draft.BudgetType ?? "", budget.Value, DraftTime(draft.StartAt), DraftTime(draft.EndAt)),
            ["Currency"] = Text(row, "Currency"),
            ["Draft"] = draft,
            ["ContentHash"] = CampaignHash(row),
            ["RequestedHash"] = Text(row, "ContentHash"),
            ["Problems"] = CheckCampaign(draft, settings, Text(row, "Currency"), media, DateTime.UtcNow),
            ["RequestedBy"] = requestedBy,
            ["RequestedByName"] = Name(requestedBy, users),
            ["RequestedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RequestedAt")),
            ["RequestNote"] = Text(row, "RequestNote"),
            ["ApprovedByName"] = Name(approvedBy, users),
            ["ApprovedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "ApprovedAt")),
            ["RejectedByName"] = Name(rejectedBy, users),
            ["RejectedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RejectedAt")),
            ["RejectionReason"] = Text(row, "RejectionReason"),
            ["FailureReason"] = Text(row, "FailureReason"),
            ["LaunchAttempts"] = AdsManagerJson.ToInt(AdsManagerJson.Get(row, "LaunchAttempts")),
            ["NextAttemptAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "NextAttemptAt")),
            ["LaunchedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "LaunchedAt")),
            ["MetaCampaignId"] = Text(row, "MetaCampaignId"),
            ["MetaStatus"] = Text(row, "MetaStatus"),
            ["CreatedOn"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn")),
            ["CreatedBy"] = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "CreatedBy")),
        };

        // Media views with links are built only when the caller asks. CreateCampaignDraft asks,
        // and the callers passing shared users need not.
        if (withMedia)
        {
            view["Media"] = await MediaViewsWithLinks(media.Values.ToList());
        }

        return view;
    }

    private async Task<Dictionary<string, object?>> CampaignContext(ProjectScope project, CampaignSettings settings)
    {
        // The two policy checks and the currency read run one after another while the dictionary
        // is built. MaxAds must match the five-ad limit in CheckCampaign.
        return new Dictionary<string, object?>
        {
            ["CanDraft"] = await IsPolicyAllowed(DraftCampaignsAction),
            ["CanApprove"] = await IsPolicyAllowed(ApproveCampaignsAction),
            ["UserId"] = project.UserId,
            ["AllowSelfApproval"] = settings.AllowSelfApproval,
            ["Currency"] = await AccountCurrency(project),
            ["MaxDailyBudget"] = settings.MaxDailyBudget,
            ["HasPage"] = settings.PageId.Length > 0,
            ["HasInstagram"] = settings.IgAccountId.Length > 0,
            ["HasPixel"] = settings.PixelId.Length > 0,
            ["Objectives"] = CampaignObjectives.All,
            ["ConversionEvents"] = CampaignObjectives.ConversionEvents,
            ["CallsToAction"] = CampaignRules.CallsToAction,
            ["MaxAds"] = 5,
        };
    }

    /// <summary>Save a new campaign draft for a project.</summary>
    public Task<APIResult> CreateCampaignDraft(object obj)
    {
        return Run(nameof(CreateCampaignDraft), async () =>
        {
            // A body that reads as null becomes an empty model, so it still goes through the
            // project check.
            var input = AdsManagerJson.Read<SaveCampaignDraftModel>(obj) ?? new SaveCampaignDraftModel();
            ProjectScope project = await RequireProject(input.ProjectId);
            // The project is resolved before the drafting policy is checked.
            await RequireCampaignDrafter();

            // The draft is normalised but not validated, so an incomplete draft still saves. Its
            // problems appear in the returned view.
            CampaignDraftSpec draft = NormalizeDraft(input.Draft);
            await CheckDraftMediaIds(project, draft);

            // The account currency at save time is stored on the row. Later checks and hashes use
            // this stored value.
            Dictionary<string, object?> columns = DraftColumns(draft, await AccountCurrency(project));
            columns["Project"] = project.Id;
            columns["Origin"] = "OBROVIK";
            columns["State"] = "DRAFT";
            Guid id = await Insert("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", columns, project.UserId);

            // A new draft has no prior state, so the before state is null.
            await AuditCampaign(project.Id, id, "CREATE_DRAFT", null, "DRAFT", null, project.UserId);

            // Reading the row back means the view shows what was actually stored, including
            // columns the insert filled in.
            Dictionary<string, object?> campaign = await RequireCampaignDraft(project, id.ToString());
            return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_DRAFT_SAVED.GetAPIResult(
                await CampaignDraftView(project, campaign, ReadCampaignSettings(project.Id), withMedia: true));
        });
    }
}
