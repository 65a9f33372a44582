/*
 * Builds the detail view of one stored campaign: it looks up the campaign by its Meta id within
 * the project, reads campaign-level and ad-level insight rows for the same optional day range, and
 * returns the campaign with totals, a day-ordered daily series and per-ad totals sorted by spend.
 * When the caller asks for it, live detail is added to the same result. TrySync wraps Sync so that
 * a failed refresh becomes a logged warning string instead of an exception.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp
{
    public async Task<APIResult> GetCampaignDetail(object? obj)
    {
        return await Run(
            "GetCampaignDetail",
            async () =>
            {
                // If the input cannot be read, an empty model is used instead, so the request
                // fails at the MetaCampaignId check below rather than with a null reference.
                var input = AdsManagerJson.Read<Models.GetCampaignDetailModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);

                // A null or whitespace-only id trims to empty and is rejected as missing.
                var metaId = input.MetaCampaignId?.Trim() ?? "";
                if (metaId.Length == 0)
                {
                    throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).REQUIRED_FIELD_MISSING, "MetaCampaignId");
                }

                var campaigns = await Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS",
                [
                    InProject(project),
                    Eq("MetaCampaignId", metaId),
                ]);
                // If several stored rows share this Meta id in the project, only the first is
                // used.
                var campaign = campaigns.FirstOrDefault() ?? throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).NOT_FOUND, metaId);

                var since = ParseDay(input.Since);
                var until = ParseDay(input.Until);

                // Both insight queries get the same since/until bounds, so the daily series and
                // the per-ad totals cover the same days.
                var campaignRows = await QueryInsights(project, "campaign", since, until, metaId);
                // Sorting by the parsed day makes the series chronological whatever the storage
                // order; rows whose day does not parse give a null date, and those sort first.
                var daily = campaignRows.OrderBy(row => AdsManagerJson.ToDate(AdsManagerJson.Get(row, "Day"))).ToList();
                var sum = Totals.Of(daily);

                var adRows = await QueryInsights(project, "ad", since, until, metaId);
                // Ad rows without a MetaId all fall into one group keyed by the empty string.
                var ads = adRows
                    .GroupBy(row => Text(row, "MetaId") ?? "")
                    .Select(group =>
                    {
                        var view = Totals.Of(group).ToView(Text(campaign, "Objective"));
                        view["MetaAdId"] = group.Key;
                        // Takes the last non-null ad name in the order the query returned the
                        // rows; the result is null if no row has a name.
                        view["Name"] = group.Select(row => Text(row, "Name")).LastOrDefault(name => name != null);
                        return view;
                    })
                    .OrderByDescending(view => (decimal)view["Spend"]!)
                    .ToList();

                var result = new Dictionary<string, object?>
                {
                    ["Campaign"] = CampaignView(campaign, sum),
                    ["Daily"] = daily.Select(row => new Dictionary<string, object?>
                    {
                        ["Day"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "Day"))?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        ["Spend"] = AdsManagerJson.ToDecimal(AdsManagerJson.Get(row, "Spend")),
                        ["Impressions"] = AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Impressions")),
                        ["Reach"] = AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Reach")),
                        ["Clicks"] = AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Clicks")),
                        ["LinkClicks"] = AdsManagerJson.ToLong(AdsManagerJson.Get(row, "LinkClicks")),
                        ["LandingPageViews"] = AdsManagerJson.ToLong(AdsManagerJson.Get(row, "LandingPageViews")),
                        ["Registrations"] = AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Registrations")),
                        ["Leads"] = AdsManagerJson.ToLong(AdsManagerJson.Get(row, "Leads")),
                    }).ToList(),
                    ["Ads"] = ads,
                };

                // IncludeLive is nullable, so only an explicit true adds live detail; null or
                // false returns stored data only.
                if (input.IncludeLive == true)
                {
                    await AddLiveDetail(result, project, metaId, since, until);
                }

                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_LOADED.GetAPIResult(result);
            });
    }

    /// <summary>
    /// Runs a sync without throwing on sync failures: a failure (Meta unreachable or mispaired, or a sync already running) just yields a
    /// warning, so reading the locally stored history still works.
    /// </summary>
    private async Task<(SyncSummary? Sync, string? Warning)> TrySync(ProjectScope project, int days)
    {
        try
        {
            var summary = await Sync(RequireClient(project), project, days);
            return (summary, null);
        }
        catch (AdsManagerResultException ex)
        {
            // For example, Message "X" with AdditionalErrorInformation "Y" gives the warning "X:
            // Y"; blank extra information leaves just "X".
            var warning = ex.Result.Message + (string.IsNullOrWhiteSpace(ex.Result.AdditionalErrorInformation) ? "" : ": " + ex.Result.AdditionalErrorInformation);
            _logger.LogWarning("[AdsManager] Sync of project {Project} skipped: {Warning}", project.Name, warning);
            return (null, warning);
        }
        catch (Meta.MetaApiException ex)
        {
            // Meta API failures use their Display text both in the log and as the warning; any
            // other exception type still propagates to the caller.
            _logger.LogWarning("[AdsManager] Sync of project {Project} failed: {Message}", project.Name, ex.Display);
            return (null, ex.Display);
        }
    }
}
