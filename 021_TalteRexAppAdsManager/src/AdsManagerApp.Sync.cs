/*
 * Refreshes a project's ad account, its campaigns and its campaign- and ad-level daily insights
 * from Meta into the local tables, allowing only one sync at a time through SyncLock. Sync stores
 * the account first because its row id, timezone and currency feed every later step. The timezone
 * fixes the day window, the currency is copied onto imported campaigns, and the row id receives
 * the final timestamp or the error. Stored rows are matched by Meta id, and for insights also by
 * day, so a rerun updates rows instead of duplicating them. A Meta failure after the account is
 * stored is recorded on the account row and then rethrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Meta;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp
{
    private async Task<SyncSummary> Sync(MetaClient client, ProjectScope project, int days)
    {
        // WaitAsync(0) does not wait: if another sync holds the lock, this one fails at once with
        // SYNC_IN_PROGRESS. Because that throw comes before the try, Release is never called for a
        // lock that was not taken.
        if (!await SyncLock.WaitAsync(0))
        {
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).SYNC_IN_PROGRESS, "");
        }

        // Declared outside the try so the catch filter can tell whether the account row exists
        // yet.
        AccountInfo? account = null;
        try
        {
            account = await SyncAccount(client, project);

            var until = TodayIn(account.Timezone);
            // The window is inclusive at both ends: with days = 7 and until on the 10th, since is
            // the 4th, giving seven days; with days = 1, since equals until.
            var since = until.AddDays(-(days - 1));

            var campaignCount = await SyncCampaigns(client, project, account);
            var insightRows = await SyncInsights(client, project, "campaign", since, until);
            // The returned count adds the rows fetched for both levels, including any later
            // skipped for lacking an id or a day.
            insightRows += await SyncInsights(client, project, "ad", since, until);

            var syncedAt = DateTime.UtcNow;
            // Only a sync that gets through every step stamps LastSyncedAt and clears any earlier
            // LastSyncError.
            await Update("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", account.RowId, new()
            {
                ["LastSyncedAt"] = syncedAt,
                ["LastSyncError"] = null,
            });

            return new SyncSummary
            {
                Account = account.Name,
                Since = MetaClient.Day(since),
                Until = MetaClient.Day(until),
                Campaigns = campaignCount,
                InsightRows = insightRows,
                SyncedAt = syncedAt,
            };
        }
        catch (Meta.MetaApiException ex) when (account != null)
        {
            await TryRecordSyncError(account.RowId, ex.Display);
            throw;
        }
        finally
        {
            // Runs on success and on every failure after the lock was taken, so a failed sync
            // never leaves the lock held.
            SyncLock.Release();
        }
    }

    private async Task TryRecordSyncError(Guid accountRowId, string message)
    {
        // A failure while recording is only logged, so the caller still receives the original Meta
        // exception rethrown by Sync.
        try
        {
            await Update("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", accountRowId, new() { ["LastSyncError"] = message });
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[AdsManager] Could not record the sync error: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Refreshes the cached ad-account record (currency, timezone, status) and persists it, returning the stored row.
    /// </summary>
    private async Task<AccountInfo> SyncAccount(MetaClient client, ProjectScope project)
    {
        var accountId = client.Credentials.AdAccountId;
        var remote = await client.Get(accountId, new Dictionary<string, string?>
        {
            ["fields"] = "name,currency,timezone_name,account_status",
        });

        var data = new Dictionary<string, object?>
        {
            ["Project"] = project.Id,
            ["MetaAccountId"] = accountId,
            ["Name"] = AdsManagerJson.Prop(remote, "name"),
            ["Currency"] = AdsManagerJson.Prop(remote, "currency"),
            ["Timezone"] = AdsManagerJson.Prop(remote, "timezone_name"),
            ["Status"] = remote.TryGetProperty("account_status", out var status) ? status.ToString() : null,
        };

        // The account row is matched by project and Meta account id; if there are duplicates, the
        // first one is updated.
        var existing = (await Query("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS",
        [
            InProject(project),
            Eq("MetaAccountId", accountId),
        ])).FirstOrDefault();

        Guid rowId;
        if (existing == null)
        {
            rowId = await Insert("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", data);
        }
        else
        {
            rowId = RowId(existing);
            await Update("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", rowId, data);
        }

        // These fallbacks mean later steps always get values: the name falls back to the account
        // id, the currency to empty, and the timezone to "UTC" for TodayIn.
        return new AccountInfo
        {
            RowId = rowId,
            MetaAccountId = accountId,
            Name = data["Name"] as string ?? accountId,
            Currency = data["Currency"] as string ?? "",
            Timezone = data["Timezone"] as string ?? "UTC",
        };
    }

    // ---- campaigns ----

    private async Task<int> SyncCampaigns(MetaClient client, ProjectScope project, AccountInfo account)
    {
        var accountId = account.MetaAccountId;
        var remote = await client.GetAll(accountId + "/campaigns", new Dictionary<string, string?>
        {
            ["fields"] = CampaignFields,
            ["limit"] = "100",
        });

        // Stored campaigns are indexed by Meta id; rows without one are ignored, and for duplicate
        // ids the first row is updated.
        var existing = (await Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", [InProject(project)]))
            .Where(row => Text(row, "MetaCampaignId") != null)
            .GroupBy(row => Text(row, "MetaCampaignId")!)
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var campaign in remote)
        {
            var metaId = AdsManagerJson.Prop(campaign, "id");
            // A campaign without an id is skipped but is still counted in the returned total.
            if (metaId == null)
            {
                continue;
            }

            var dailyBudget = AdsManagerJson.Prop(campaign, "daily_budget");
            var lifetimeBudget = AdsManagerJson.Prop(campaign, "lifetime_budget");

            // Every campaign, whatever its origin, gets its effective status and a fresh
            // LastSyncedAt.
            var live = new Dictionary<string, object?>
            {
                ["MetaStatus"] = AdsManagerJson.Prop(campaign, "effective_status"),
                ["LastSyncedAt"] = DateTime.UtcNow,
            };

            if (existing.TryGetValue(metaId, out var row))
            {
                // OBROVIK campaigns own their own budget and lifecycle: only refresh the live status for those.
                if (Text(row, "Origin") != "OBROVIK")
                {
                    AddImportedFields(live, campaign, dailyBudget, lifetimeBudget, account.Currency);
                }
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), live);
                continue;
            }

            // Campaigns not yet stored are inserted as IMPORTED, so a later sync refreshes all of
            // their fields.
            live["Project"] = project.Id;
            live["MetaCampaignId"] = metaId;
            live["Origin"] = "IMPORTED";
            AddImportedFields(live, campaign, dailyBudget, lifetimeBudget, account.Currency);
            await Insert("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", live);
        }

        // Returns the number of campaigns Meta returned, not the number written.
        return remote.Count;
    }

    private static void AddImportedFields(Dictionary<string, object?> data, JsonElement campaign, string? dailyBudget, string? lifetimeBudget, string currency)
    {
        data["Name"] = AdsManagerJson.Prop(campaign, "name");
        data["Objective"] = AdsManagerJson.Prop(campaign, "objective");
        data["Status"] = AdsManagerJson.Prop(campaign, "status");
        // A daily budget takes precedence: if both are present, the campaign is DAILY with the
        // daily amount; if neither is, BudgetType and BudgetMinorUnits are both null.
        data["BudgetType"] = dailyBudget != null ? "DAILY" : (lifetimeBudget != null ? "LIFETIME" : null);
        data["BudgetMinorUnits"] = dailyBudget != null
            ? AdsManagerJson.ToDecimal(dailyBudget)
            : (lifetimeBudget != null ? AdsManagerJson.ToDecimal(lifetimeBudget) : (decimal?)null);
        // The account currency is copied onto the campaign so the budget amount can be read
        // without the account row.
        data["Currency"] = currency;
        data["StartAt"] = AdsManagerJson.ToDate(AdsManagerJson.Prop(campaign, "start_time"));
        data["EndAt"] = AdsManagerJson.ToDate(AdsManagerJson.Prop(campaign, "stop_time"));
    }

    // ---- insights ----

    /// <summary>
    /// Fetches day-by-day insights from Meta and upserts them, so re-fetched days overwrite the previously stored numbers.
    /// </summary>
    private async Task<int> SyncInsights(MetaClient client, ProjectScope project, string level, DateOnly since, DateOnly until)
    {
        // time_increment "1" makes Meta return one row per id per day across the inclusive
        // since/until range.
        var remote = await client.GetAll(client.Credentials.AdAccountId + "/insights", new Dictionary<string, string?>
        {
            ["level"] = level,
            ["time_range"] = JsonSerializer.Serialize(new { since = MetaClient.Day(since), until = MetaClient.Day(until) }),
            ["time_increment"] = "1",
            ["fields"] = InsightFields,
            ["limit"] = "500",
        });

        // Existing rows for this level and range are indexed by MetaId|day; when a key is
        // duplicated, the first row id is the one updated.
        var existing = (await QueryInsights(project, level, since, until))
            .GroupBy(row => Key(Text(row, "MetaId"), AdsManagerJson.ToDate(AdsManagerJson.Get(row, "Day"))))
            .ToDictionary(group => group.Key, group => RowId(group.First()));

        var fetchedAt = DateTime.UtcNow;
        foreach (var row in remote)
        {
            // The id column depends on the level: ad_id for "ad", campaign_id otherwise;
            // MetaCampaignId is stored at both levels.
            var metaId = AdsManagerJson.Prop(row, level == "ad" ? "ad_id" : "campaign_id");
            var day = ParseDay(AdsManagerJson.Prop(row, "date_start"));
            // Rows without an id or with a date_start that does not parse are skipped, though they
            // are still counted in the return value.
            if (metaId == null || day == null)
            {
                continue;
            }

            // The day is stored as midnight UTC, and Key formats it as yyyy-MM-dd, so fetched and
            // stored rows for the same day produce the same key.
            var dayDate = day.Value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            var actions = AdsManagerJson.Array(row, "actions");
            var actionValues = AdsManagerJson.Array(row, "action_values");

            var data = new Dictionary<string, object?>
            {
                ["Project"] = project.Id,
                ["Level"] = level,
                ["MetaId"] = metaId,
                ["MetaCampaignId"] = AdsManagerJson.Prop(row, "campaign_id"),
                ["Name"] = AdsManagerJson.Prop(row, level == "ad" ? "ad_name" : "campaign_name"),
                ["Day"] = dayDate,
                ["Spend"] = AdsManagerJson.ToDecimal(AdsManagerJson.Prop(row, "spend")),
                ["Impressions"] = AdsManagerJson.ToLong(AdsManagerJson.Prop(row, "impressions")),
                ["Reach"] = AdsManagerJson.ToLong(AdsManagerJson.Prop(row, "reach")),
                ["Clicks"] = AdsManagerJson.ToLong(AdsManagerJson.Prop(row, "clicks")),
                ["Ctr"] = AdsManagerJson.ToDecimal(AdsManagerJson.Prop(row, "ctr")),
                ["Cpc"] = AdsManagerJson.ToDecimal(AdsManagerJson.Prop(row, "cpc")),
                ["Cpm"] = AdsManagerJson.ToDecimal(AdsManagerJson.Prop(row, "cpm")),
                ["LinkClicks"] = AdsManagerJson.ToLong(AdsManagerJson.Prop(row, "inline_link_clicks")),
                ["LandingPageViews"] = SumActions(actions, MetaActionTypes.LandingPageView),
                ["Leads"] = SumActions(actions, MetaActionTypes.Lead),
                ["Registrations"] = SumActions(actions, MetaActionTypes.Registration),
                ["Purchases"] = SumActions(actions, MetaActionTypes.Purchase),
                ["PurchaseValue"] = SumActionValues(actionValues, MetaActionTypes.Purchase),
                ["Actions"] = row.TryGetProperty("actions", out var raw) ? raw.GetRawText() : null,
                ["FetchedAt"] = fetchedAt,
            };

            // An existing id and day pair is overwritten with the new numbers; anything else
            // becomes a new row.
            if (existing.TryGetValue(Key(metaId, dayDate), out var rowId))
            {
                await Update("OBROVIK_APP_ADS_MANAGER_INSIGHTS", rowId, data);
            }
            else
            {
                await Insert("OBROVIK_APP_ADS_MANAGER_INSIGHTS", data);
            }
        }

        return remote.Count;
    }

    /// <summary>
    /// Builds the match key, for example "42|" followed by the day as yyyy-MM-dd; a null id or day
    /// leaves that side empty.
    /// </summary>
    private static string Key(string? metaId, DateTime? day) => $"{metaId}|{day:yyyy-MM-dd}";

    /// <summary>
    /// The same conversion can be reported under several action types, so take the largest value instead of adding them up.
    /// </summary>
    private static long SumActions(List<JsonElement> actions, string[] types) =>
        actions.Where(action => types.Contains(AdsManagerJson.Prop(action, "action_type"), StringComparer.OrdinalIgnoreCase))
            .Select(action => AdsManagerJson.ToLong(AdsManagerJson.Prop(action, "value")))
            .DefaultIfEmpty(0)
            .Max();

    /// <summary>
    /// Follows the same largest-not-sum rule as SumActions, but for money: a purchase value of 80
    /// reported under two matching types gives 80, not 160, and no matching entry gives 0.
    /// </summary>
    private static decimal SumActionValues(List<JsonElement> values, string[] types) =>
        values.Where(action => types.Contains(AdsManagerJson.Prop(action, "action_type"), StringComparer.OrdinalIgnoreCase))
            .Select(action => AdsManagerJson.ToDecimal(AdsManagerJson.Prop(action, "value")))
            .DefaultIfEmpty(0)
            .Max();
}
