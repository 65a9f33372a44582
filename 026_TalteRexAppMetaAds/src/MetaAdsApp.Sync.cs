/*
 * Mirrors one project's Meta ad account, campaigns and daily insights into local tables, and reads
 * them back as campaign lists and campaign detail. SyncNow and RunSyncJob both go through Sync,
 * which holds SyncLock for a whole pull and runs SyncAccount first, because its timezone sets the
 * insight window and its currency is copied onto campaigns. SyncCampaigns and SyncInsights then
 * write campaign rows and per-day insight rows. The reads query those tables and fold insight rows
 * into totals with Totals.Of, so they only show what the last sync stored.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.MetaAds.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds;

/// <summary>
/// Read/sync surface of the Meta Ads app. Reads serve a project's mirrored campaigns and insights;
/// sync pulls them from Meta on demand or via the scheduled job.
/// </summary>
public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
{
    #region Sync
    /// <summary>
    /// Pulls the ad account, every campaign and the last N days (account timezone) of
    /// campaign and ad insights for one project. Failures are raised to the caller.
    /// </summary>
    public async Task<APIResult> SyncNow(object? obj)
    {
        return await Run(nameof(SyncNow), async () =>
        {
            var input = MetaAdsJson.Read<SyncNowModel>(obj) ?? new SyncNowModel();
            var project = await RequireProject(input.ProjectId, false);
            // A missing Days gives 3, 0 or less gives 1 and anything above 30 gives 30.
            int days = Math.Clamp(input.Days ?? 3, 1, 30);
            var summary = await Sync(RequireClient(project), project, days);
            return SuccessCodes.Get().MetaAdsApp().SYNC_COMPLETED.GetAPIResult(summary);
        });
    }

    /// <summary>
    /// The scheduled entry point: syncs the last 2 days for every active project, skipping —
    /// not stopping on — a project whose sync fails.
    /// </summary>
    public async Task<APIResult> RunSyncJob(object? obj)
    {
        return await Run(nameof(RunSyncJob), async () =>
        {
            var summaries = new List<SyncSummary>();
            // Only MetaAdsResultException and MetaApiException are swallowed by TrySync; any other
            // exception escapes the loop and ends the whole job.
            foreach (var project in await ActiveProjects())
            {
                // The error text is discarded here; a skipped project just leaves no entry in the
                // returned list.
                var (summary, _) = await TrySync(project, 2);
                if (summary != null)
                    summaries.Add(summary);
            }
            return SuccessCodes.Get().MetaAdsApp().SYNC_COMPLETED.GetAPIResult(summaries);
        });
    }

    /// <summary>Syncs one project, skipping — not stopping on — a Meta connection failure.</summary>
    private async Task<(SyncSummary? Summary, string? Error)> TrySync(ProjectScope project, int days)
    {
        try
        {
            // RequireClient is called inside the try, so if it fails with either caught exception
            // type, this project is skipped the same way.
            return (await Sync(RequireClient(project), project, days), null);
        }
        catch (MetaAdsResultException ex)
        {
            // With Message "X" and AdditionalErrorInformation "Y" the warning is "X: Y"; blank
            // extra information leaves just "X".
            var warning = ex.Result.Message
                          + (string.IsNullOrWhiteSpace(ex.Result.AdditionalErrorInformation)
                              ? ""
                              : ": " + ex.Result.AdditionalErrorInformation);
            _logger.LogWarning("[MetaAds] Sync of project {Project} skipped: {Warning}", project.Name, warning);
            return (null, warning);
        }
        catch (MetaApiException ex)
        {
            _logger.LogWarning("[MetaAds] Sync of project {Project} failed: {Message}", project.Name, ex.Display);
            return (null, ex.Display);
        }
    }

    /// <summary>
    /// One account's pull: the account row, every campaign, the scope window's insights.
    /// </summary>
    private async Task<SyncSummary> Sync(MetaClient client, ProjectScope project, int days)
    {
        // A zero timeout means a second concurrent sync is refused straight away rather than
        // queued. The throw sits before the try, so the finally's Release only runs when the lock
        // was actually taken.
        if (!await SyncLock.WaitAsync(0))
            throw Fail(ErrorCodes.Get().MetaAdsApp().SYNC_IN_PROGRESS);
        AccountInfo? account = null;
        try
        {
            // Resolves the account before anything else because the insight window depends on its
            // timezone and campaigns copy its currency.
            account = await SyncAccount(client, project);

            // The window is inclusive and counted in account-local days: with today as the 10th
            // and days = 3, since is the 8th, so the 8th, 9th and 10th are pulled.
            var until = TodayIn(account.Timezone);
            var since = until.AddDays(-(days - 1));
            int campaigns = await SyncCampaigns(client, project, account);
            // The returned row count adds campaign-level and ad-level insight rows together.
            int rows = await SyncInsights(client, project, "campaign", since, until)
                       + await SyncInsights(client, project, "ad", since, until);
            // One timestamp is shared by the account row and the summary so the two report the
            // same sync time.
            var now = DateTime.UtcNow;
            // A successful pull clears any error left by an earlier failed sync.
            await Update("OBROVIK_APP_META_ADS_AD_ACCOUNTS", account.RowId, new Dictionary<string, object?>
            {
                [nameof(MetaAdsMirrorFields.LastSyncedAt)] = now,
                [nameof(MetaAdsMirrorFields.LastSyncError)] = null
            });
            return new SyncSummary
            {
                Account = account.Name,
                Since = MetaClient.Day(since),
                Until = MetaClient.Day(until),
                Campaigns = campaigns,
                InsightRows = rows,
                SyncedAt = now
            };
        }
        catch (MetaApiException ex) when (account != null)
        {
            // The filter skips recording when the account fetch itself failed, since there is no
            // row to write to. The rethrow keeps the original Meta error as the one the caller
            // sees.
            await TryRecordSyncError(account.RowId, ex.Display);
            throw;
        }
        finally
        {
            SyncLock.Release();
        }
    }

    /// <summary>Best-effort persistence of a sync failure; the original error is what surfaces.</summary>
    private async Task TryRecordSyncError(Guid accountRowId, string message)
    {
        try
        {
            await Update("OBROVIK_APP_META_ADS_AD_ACCOUNTS", accountRowId,
                new Dictionary<string, object?> { [nameof(MetaAdsMirrorFields.LastSyncError)] = message });
        }
        catch (Exception ex)
        {
            // A failure to store the error is only logged, so it never replaces the exception
            // being rethrown.
            _logger.LogWarning("[MetaAds] Could not record the sync error: {Message}", ex.Message);
        }
    }

    /// <summary>Writes the ad account row and returns the resolved scope.</summary>
    private async Task<AccountInfo> SyncAccount(MetaClient client, ProjectScope project)
    {
        var accountId = client.Credentials.AdAccountId;
        var fetched = await client.Get(accountId, new Dictionary<string, string?>
        {
            ["fields"] = "name,currency,timezone_name,account_status"
        });
        var data = new Dictionary<string, object?>
        {
            [nameof(MetaAdsMirrorFields.Project)] = project.Id,
            [nameof(MetaAdsMirrorFields.MetaAccountId)] = accountId,
            [nameof(MetaAdsMirrorFields.Name)] = fetched.Prop("name"),
            [nameof(MetaAdsMirrorFields.Currency)] = fetched.Prop("currency"),
            [nameof(MetaAdsMirrorFields.Timezone)] = fetched.Prop("timezone_name"),
            [nameof(MetaAdsMirrorFields.Status)] = fetched.TryGetProperty("account_status", out var status)
                ? status.ToString()
                : null
        };
        // Upsert key is project plus Meta account id: the first matching row is updated, otherwise
        // a new row is inserted.
        var existing = (await Query("OBROVIK_APP_META_ADS_AD_ACCOUNTS",
            [InProject(project), Eq(nameof(MetaAdsMirrorFields.MetaAccountId), accountId)])).FirstOrDefault();
        Guid rowId;
        if (existing == null)
        {
            rowId = await Insert("OBROVIK_APP_META_ADS_AD_ACCOUNTS", data);
        }
        else
        {
            rowId = RowId(existing);
            await Update("OBROVIK_APP_META_ADS_AD_ACCOUNTS", rowId, data);
        }
        // Fallbacks keep later steps working on sparse data: the name falls back to the account
        // id, and a missing timezone becomes "UTC" so TodayIn still gets a zone.
        return new AccountInfo
        {
            RowId = rowId,
            MetaAccountId = accountId,
            Name = data[nameof(MetaAdsMirrorFields.Name)] as string ?? accountId,
            Currency = data[nameof(MetaAdsMirrorFields.Currency)] as string ?? "",
            Timezone = data[nameof(MetaAdsMirrorFields.Timezone)] as string ?? "UTC"
        };
    }

    /// <summary>Upserts every campaign of the ad account by Meta id; returns how many came from Meta.</summary>
    private async Task<int> SyncCampaigns(MetaClient client, ProjectScope project, AccountInfo account)
    {
        var remote = await client.GetAll($"{account.MetaAccountId}/campaigns",
            new Dictionary<string, string?> { ["fields"] = CampaignFields, ["limit"] = "100" });
        // Local rows without a Meta campaign id are ignored. When several share an id, the first
        // one is the one that gets updated.
        var existing = (await Query("OBROVIK_APP_META_ADS_CAMPAIGNS", [InProject(project)]))
            .Where(row => Text(row, nameof(MetaAdsMirrorFields.MetaCampaignId)) != null)
            .GroupBy(row => Text(row, nameof(MetaAdsMirrorFields.MetaCampaignId))!)
            .ToDictionary(group => group.Key, group => group.First());
        // Campaigns that no longer come back from Meta are left in the table untouched; nothing is
        // deleted here.
        foreach (var campaign in remote)
        {
            var id = campaign.Prop("id");
            // Entries without an id are skipped but still counted in the returned remote.Count.
            if (id == null)
                continue;
            var dailyBudget = campaign.Prop("daily_budget");
            var lifetimeBudget = campaign.Prop("lifetime_budget");
            var effective = campaign.Prop("effective_status");
            var data = new Dictionary<string, object?>
            {
                [nameof(MetaAdsMirrorFields.MetaStatus)] = effective,
                [nameof(MetaAdsMirrorFields.LastSyncedAt)] = DateTime.UtcNow
            };
            if (existing.TryGetValue(id, out var row))
            {
                // Rows whose Origin is "OBROVIK" only get MetaStatus and LastSyncedAt refreshed;
                // their name, budget, dates and other settings are never overwritten from Meta.
                if (Text(row, nameof(MetaAdsMirrorFields.Origin)) != "OBROVIK")
                    AddImportedFields(data, campaign, dailyBudget, lifetimeBudget, account.Currency);
                await Update("OBROVIK_APP_META_ADS_CAMPAIGNS", RowId(row), data);
            }
            else
            {
                // New rows come only from Meta, so they are tagged "IMPORTED" and receive the full
                // set of Meta-owned fields.
                data[nameof(MetaAdsMirrorFields.Project)] = project.Id;
                data[nameof(MetaAdsMirrorFields.MetaCampaignId)] = id;
                data[nameof(MetaAdsMirrorFields.Origin)] = "IMPORTED";
                AddImportedFields(data, campaign, dailyBudget, lifetimeBudget, account.Currency);
                await Insert("OBROVIK_APP_META_ADS_CAMPAIGNS", data);
            }
        }
        return remote.Count;
    }

    /// <summary>Sets the Meta-owned fields of a campaign from its Graph representation.</summary>
    private static void AddImportedFields(Dictionary<string, object?> data, JsonElement campaign,
        string? dailyBudget, string? lifetimeBudget, string currency)
    {
        data[nameof(MetaAdsMirrorFields.Name)] = campaign.Prop("name");
        data[nameof(MetaAdsMirrorFields.Objective)] = campaign.Prop("objective");
        data[nameof(MetaAdsMirrorFields.Status)] = campaign.Prop("status");
        // When both budgets are present, the daily one wins for both the type and the amount. A
        // campaign with neither budget gets null in both fields.
        data[nameof(MetaAdsMirrorFields.BudgetType)] = dailyBudget != null ? "DAILY"
            : lifetimeBudget != null ? "LIFETIME" : null;
        data[nameof(MetaAdsMirrorFields.BudgetMinorUnits)] = dailyBudget != null ? dailyBudget.ToDecimal()
            : lifetimeBudget != null ? lifetimeBudget.ToDecimal() : null;
        // The currency comes from the account, not from the campaign, so it labels the minor-unit
        // budget amount.
        data[nameof(MetaAdsMirrorFields.Currency)] = currency;
        data[nameof(MetaAdsMirrorFields.StartAt)] = campaign.Prop("start_time").ToDate();
        data[nameof(MetaAdsMirrorFields.EndAt)] = campaign.Prop("stop_time").ToDate();
    }
    #endregion
    #region Reads

    /// <summary>Campaign list of a project: identity, settings and config fields plus aggregated totals.</summary>
    public async Task<APIResult> GetCampaigns(object? obj)
    {
        return await Run(nameof(GetCampaigns), async () =>
        {
            var input = MetaAdsJson.Read<GetCampaignsModel>(obj) ?? new GetCampaignsModel();
            var project = await RequireProject(input.ProjectId, false);
            var since = ParseDay(input.Since);
            var until = ParseDay(input.Until);
            var campaigns = await Query("OBROVIK_APP_META_ADS_CAMPAIGNS", [InProject(project)]);
            var insights = await QueryInsights(project, "campaign", since, until, null);
            // Insight rows are grouped per campaign Meta id. A row without an id falls into the ""
            // group, which no campaign matches unless its own id is also missing.
            var totals = insights
                .GroupBy(row => Text(row, nameof(MetaAdsMirrorFields.MetaId)) ?? "")
                .ToDictionary(group => group.Key, group => Totals.Of(group));
            // Currency, timezone and sync status come from the project's first account row. With
            // no account row they are all null.
            var account = (await Query("OBROVIK_APP_META_ADS_AD_ACCOUNTS", [InProject(project)])).FirstOrDefault();
            var result = campaigns
                .Select(campaign =>
                {
                    var metaId = Text(campaign, nameof(MetaAdsMirrorFields.MetaCampaignId)) ?? "";
                    // A campaign with no insights in the window gets an empty Totals, so it still
                    // appears with zero figures.
                    var total = totals.GetValueOrDefault(metaId) ?? new Totals();
                    return CampaignView(campaign, total);
                })
                // running campaigns first, then by spend
                .OrderByDescending(view => string.Equals(view[nameof(MetaAdsMirrorFields.MetaStatus)] as string,
                    "ACTIVE", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(view => (decimal)view["Spend"]!)
                .ToList();
            return SuccessCodes.Get().MetaAdsApp().CAMPAIGNS_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Campaigns"] = result,
                [nameof(MetaAdsMirrorFields.Currency)] = account == null ? null : Text(account, nameof(MetaAdsMirrorFields.Currency)),
                [nameof(MetaAdsMirrorFields.Timezone)] = account == null ? null : Text(account, nameof(MetaAdsMirrorFields.Timezone)),
                [nameof(MetaAdsMirrorFields.LastSyncedAt)] = account == null ? null : MetaAdsJson.Get(account, nameof(MetaAdsMirrorFields.LastSyncedAt)),
                [nameof(MetaAdsMirrorFields.LastSyncError)] = account == null ? null : Text(account, nameof(MetaAdsMirrorFields.LastSyncError))
            });
        });
    }

    /// <summary>Campaign config plus its daily totals and per-ad totals over the scoped window.</summary>
    public async Task<APIResult> GetCampaignDetail(object? obj)
    {
        return await Run(nameof(GetCampaignDetail), async () =>
        {
            var input = MetaAdsJson.Read<GetCampaignDetailModel>(obj) ?? new GetCampaignDetailModel();
            var project = await RequireProject(input.ProjectId, false);
            var metaId = input.MetaCampaignId?.Trim() ?? "";
            // The id is trimmed first, so whitespace-only input counts as missing.
            if (metaId.Length == 0)
                throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, nameof(GetCampaignDetailModel.MetaCampaignId));
            var campaigns = await Query("OBROVIK_APP_META_ADS_CAMPAIGNS",
                [InProject(project), Eq(nameof(MetaAdsMirrorFields.MetaCampaignId), metaId)]);
            var campaign = campaigns.FirstOrDefault()
                           ?? throw Fail(ErrorCodes.Get().MetaAdsApp().NOT_FOUND, metaId);
            var since = ParseDay(input.Since);
            var until = ParseDay(input.Until);
            // Daily rows are sorted by day, so the Daily list comes out in date order.
            var daily = (await QueryInsights(project, "campaign", since, until, metaId))
                .OrderBy(row => MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.Day)).ToDate()).ToList();
            // The campaign's header totals are summed from the same daily rows that are listed, so
            // the header and the daily figures always agree.
            var sum = Totals.Of(daily);
            // Ad-level rows are fetched with the same campaign id and window, then folded into one
            // total per ad.
            var ads = (await QueryInsights(project, "ad", since, until, metaId))
                .GroupBy(row => Text(row, nameof(MetaAdsMirrorFields.MetaId)) ?? "")
                .Select(group =>
                {
                    // Ad views use the campaign's objective, because ad insight rows carry none of
                    // their own.
                    var view = Totals.Of(group).ToView(Text(campaign, nameof(MetaAdsMirrorFields.Objective)));
                    view[nameof(MetaAdsMirrorFields.MetaAdId)] = group.Key;
                    // The ad name is the last non-null name in the group's row order, and stays
                    // null if no row has one.
                    view[nameof(MetaAdsMirrorFields.Name)] = group
                        .Select(row => Text(row, nameof(MetaAdsMirrorFields.Name))).LastOrDefault(name => name != null);
                    return view;
                })
                .OrderByDescending(view => (decimal)view["Spend"]!).ToList();
            var result = new Dictionary<string, object?>
            {
                ["Campaign"] = CampaignView(campaign, sum),
                ["Daily"] = daily.Select(row => new Dictionary<string, object?>
                {
                    [nameof(MetaAdsMirrorFields.Day)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.Day)).ToDate()
                        ?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    [nameof(MetaAdsMirrorFields.Spend)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.Spend)).ToDecimal(),
                    [nameof(MetaAdsMirrorFields.Impressions)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.Impressions)).ToLong(),
                    [nameof(MetaAdsMirrorFields.Reach)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.Reach)).ToLong(),
                    [nameof(MetaAdsMirrorFields.Clicks)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.Clicks)).ToLong(),
                    [nameof(MetaAdsMirrorFields.LinkClicks)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.LinkClicks)).ToLong(),
                    [nameof(MetaAdsMirrorFields.LandingPageViews)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.LandingPageViews)).ToLong(),
                    [nameof(MetaAdsMirrorFields.Registrations)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.Registrations)).ToLong(),
                    [nameof(MetaAdsMirrorFields.Leads)] = MetaAdsJson.Get(row, nameof(MetaAdsMirrorFields.Leads)).ToLong()
                }).ToList(),
                ["Ads"] = ads
            };
            // Only an explicit true adds the live detail; null or false returns stored data only.
            if (input.IncludeLive == true)
                await AddLiveDetail(result, project, metaId, since, until);
            return SuccessCodes.Get().MetaAdsApp().CAMPAIGN_LOADED.GetAPIResult(result);
        });
    }
    #endregion
}
