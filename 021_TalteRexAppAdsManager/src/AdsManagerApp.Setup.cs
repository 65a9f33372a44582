/*
 * Manages a project's Meta campaigns, connection health, conversion events and component setup.
 * Resuming a campaign checks the project, the approver and the campaign, then tests the budget
 * cap, writes an approval row, activates the campaign on Meta and updates and audits the local
 * row, in that order. The connection report starts from the stored settings and returns early when
 * required fields are missing; otherwise it probes each configured Meta asset, and a failed probe
 * becomes an error entry instead of failing the call. Loading the component starts background
 * registration of three recurring jobs, while installation creates and fills the collections named
 * by the definition files.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

using Models = TalteRex.App.AdsManager.Models;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
    #region Campaign lifecycle

    /// <summary>Resume a paused campaign via the approval rail. Resumes organic campaigns too.</summary>
    public Task<APIResult> ResumeCampaign(object? obj) => Run("ResumeCampaign", async () =>
    {
        var input = AdsManagerJson.Read<SetCampaignStatusModel>(obj) ?? new();
        var project = await RequireProject(input.ProjectId);
        await RequireCampaignApprover();

        var campaign = await RequireMetaCampaign(project, input.MetaCampaignId);
        // Only campaigns whose Origin is "OBROVIK" must be in the LAUNCHED state; campaigns from any
        // other origin skip this check whatever their state.
        if (Text(campaign, "Origin") == "OBROVIK" && CampaignState(campaign) != "LAUNCHED")
            throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_NOT_EDITABLE, CampaignState(campaign));

        // The cap check runs only when a cap is configured and the row has a budget; a missing
        // budget or a null daily equivalent lets the resume proceed unchecked.
        var settings = ReadCampaignSettings(project.Id);
        // Budgets are stored in minor units and divided by 100 before conversion, so 5000 becomes
        // 50; with a cap of 40 and a daily equivalent above 40 the call fails, and the cap is
        // shown as "40" ("0.##" drops trailing zeros, so 40.5 shows as "40.5").
        var budgetMinor = AdsManagerJson.Get(campaign, "BudgetMinorUnits");
        if (settings.MaxDailyBudget is decimal cap && budgetMinor != null
            && DailyEquivalent(Text(campaign, "BudgetType"), AdsManagerJson.ToDecimal(budgetMinor) / 100m,
                AdsManagerJson.ToDate(AdsManagerJson.Get(campaign, "StartAt")), AdsManagerJson.ToDate(AdsManagerJson.Get(campaign, "EndAt"))) is decimal effective && effective > cap)
            throw Fail(ErrorCodes.Get().AdsManagerApp().BUDGET_OVER_CAP, cap.ToString("0.##", CultureInfo.InvariantCulture));

        var metaId = Text(campaign, "MetaCampaignId");
        var nowUtc = DateTime.UtcNow;

        // The approval is recorded before Meta is called, with the same user as requester and
        // approver and the status already APPROVED, so the resume is logged even though no
        // separate approval step happens.
        await Insert("OBROVIK_APP_ADS_MANAGER_APPROVALS", new Dictionary<string, object?>
        {
            ["Project"] = project.Id, ["EntityType"] = "CAMPAIGN", ["EntityId"] = RowId(campaign), ["Action"] = "RESUME",
            ["Payload"] = AdsManagerJson.Serialize(new { MetaCampaignId = metaId, BudgetType = Text(campaign, "BudgetType"), BudgetMinorUnits = budgetMinor, Currency = Text(campaign, "Currency") }),
            ["RequestedBy"] = project.UserId, ["ApprovedBy"] = project.UserId, ["ApprovedAt"] = nowUtc, ["Status"] = "APPROVED",
            ["Comment"] = Blank(input.Note)
        }, project.UserId);

        await RequireClient(project).Post(metaId, new Dictionary<string, string> { ["status"] = "ACTIVE" });
        // The local row is updated only after the Meta call returns; if the Post throws, the row
        // keeps its old status.
        await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(campaign), new Dictionary<string, object?>
        {
            ["Status"] = "ACTIVE", ["MetaStatus"] = "ACTIVE"
        });

        // The previous MetaStatus comes from the row read before the update, so the audit records
        // the real transition to ACTIVE.
        await AuditCampaign(project.Id, RowId(campaign), "RESUME", Text(campaign, "MetaStatus"), "ACTIVE", hash: null, actor: project.UserId,
            note: Blank(input.Note));

        return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_RESUMED.GetAPIResult(new Dictionary<string, object?> { ["MetaCampaignId"] = metaId, ["MetaStatus"] = "ACTIVE" });
    });

    /// <summary>Resolve and ownership-check a Meta campaign of the project for a lifecycle action.</summary>
    private async Task<Dictionary<string, object?>> RequireMetaCampaign(ProjectScope project, string? metaCampaignId)
    {
        // A null or whitespace-only id trims to an empty string and is rejected before any query
        // runs.
        var metaId = metaCampaignId?.Trim() ?? "";
        if (metaId.Length == 0)
            throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "MetaCampaignId");

        // The query is limited to the project's own rows, so an id that belongs to another project
        // is reported as not on Meta. If several rows match, the first one is used.
        var campaign = (await Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS",
            new List<DatabaseQuerySearchItem> { InProject(project), Eq("MetaCampaignId", metaId) })).FirstOrDefault();
        if (campaign == null)
            throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_NOT_ON_META, metaId);
        return campaign;
    }

    #endregion

    #region Observability

    /// <summary>Where the project stands with Meta: the configured assets, live-verified, the LLM path, and the sync state.</summary>
    public Task<APIResult> GetConnectionStatus(object? obj) => Run("GetConnectionStatus", async () =>
    {
        var input = AdsManagerJson.Read<ProjectIdModel>(obj) ?? new();
        var project = await RequireProject(input.ProjectId);

        var settings = ReadProjectSettings(project.Id);
        var credentials = BuildCredentials(settings);
        // Missing holds the required Meta fields that the stored settings leave empty; an empty
        // list means the project counts as configured.
        var missing = credentials.Missing(AdsManagerProjectFields.RequiredForMeta);
        var account = (await Query("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", new List<DatabaseQuerySearchItem> { InProject(project) })).FirstOrDefault();

        // This first Usage value is taken before any Meta call; it stays as the only value when
        // the method returns early.
        Dictionary<string, object?> status = new()
        {
            ["Configured"] = missing.Count == 0,
            ["Missing"] = missing,
            ["GraphApiVersion"] = credentials.Version,
            ["Llm"] = LlmStatus(),
            ["ReportRecipients"] = ReportRecipients(project.Id),
            ["LastSyncedAt"] = account == null ? null : AdsManagerJson.ToDate(AdsManagerJson.Get(account, "LastSyncedAt")),
            ["LastSyncError"] = account == null ? null : Text(account, "LastSyncError"),
            ["Usage"] = MetaClient.LastUsage,
            ["CheckedAt"] = DateTime.UtcNow
        };
        // With settings incomplete, no network call is made and the status holds only the local
        // fields.
        if (missing.Count > 0)
            return SuccessCodes.Get().AdsManagerApp().CONNECTION_CHECKED.GetAPIResult(status);

        var client = new MetaClient(_componentContext.Http, credentials, _logger);

        // Each probe goes through Check, so a Meta API error on one asset sets Ok false on that
        // entry while the other probes still run.
        status["Account"] = await Check(async () =>
        {
            var account = await client.Get(credentials.AdAccountId,
                new() { ["fields"] = "name,currency,timezone_name,account_status,amount_spent,spend_cap,disable_reason,business_name" });
            // A missing or non-integer account_status yields 0. Only code 1 counts as Active, and
            // a code that AccountStatuses does not map is shown as its number, so 7 becomes "7".
            var statusCode = account.TryGetProperty("account_status", out var s) && s.TryGetInt32(out var n) ? n : 0;
            return new Dictionary<string, object?>
            {
                ["Id"] = credentials.AdAccountId,
                ["Name"] = AdsManagerJson.Prop(account, "name"),
                ["Business"] = AdsManagerJson.Prop(account, "business_name"),
                ["Currency"] = AdsManagerJson.Prop(account, "currency"),
                ["Timezone"] = AdsManagerJson.Prop(account, "timezone_name"),
                ["Status"] = AccountStatuses.GetValueOrDefault(statusCode, statusCode.ToString()),
                ["Active"] = statusCode == 1,
                ["AmountSpentMinorUnits"] = AdsManagerJson.ToDecimal(AdsManagerJson.Prop(account, "amount_spent")),
                ["SpendCapMinorUnits"] = AdsManagerJson.ToDecimal(AdsManagerJson.Prop(account, "spend_cap"))
            };
        });

        status["Token"] = await Check(async () =>
        {
            var debug = await client.DebugToken();
            // The token fields are read from the nested "data" object when present, otherwise from
            // the top-level response.
            var data = debug.TryGetProperty("data", out var d) ? d : debug;
            var scopes = AdsManagerJson.Array(data, "scopes").Select(scope => scope.GetString() ?? "").ToList();
            // An expires_at of 0, or none at all, means the token never expires; any other value
            // is taken as Unix seconds and converted to a UTC time.
            var expires = data.TryGetProperty("expires_at", out var e) && e.TryGetInt64(out var seconds) ? seconds : 0;
            return new Dictionary<string, object?>
            {
                ["Valid"] = data.TryGetProperty("is_valid", out var valid) && valid.ValueKind == JsonValueKind.True,
                ["Type"] = AdsManagerJson.Prop(data, "type"),
                ["NeverExpires"] = expires == 0,
                ["ExpiresAt"] = expires == 0 ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(expires).UtcDateTime,
                ["Scopes"] = scopes,
                ["MissingScopes"] = RequiredScopes.Where(scope => !scopes.Contains(scope)).ToList()
            };
        });

        // The page, Instagram and pixel probes run only for ids that are set, so their keys are
        // absent from the status when the id is empty.
        if (credentials.PageId.Length > 0)
            status["Page"] = await Check(async () =>
            {
                var page = await client.Get(credentials.PageId, new() { ["fields"] = "name,link" });
                return new Dictionary<string, object?> { ["Id"] = credentials.PageId, ["Name"] = AdsManagerJson.Prop(page, "name"), ["Link"] = AdsManagerJson.Prop(page, "link") };
            });

        if (credentials.IgAccountId.Length > 0)
            status["Instagram"] = await Check(async () =>
            {
                var ig = await client.Get(credentials.IgAccountId, new() { ["fields"] = "username,name" });
                return new Dictionary<string, object?> { ["Id"] = credentials.IgAccountId, ["Username"] = AdsManagerJson.Prop(ig, "username"), ["Name"] = AdsManagerJson.Prop(ig, "name") };
            });

        if (credentials.PixelId.Length > 0)
            status["Pixel"] = await Check(async () =>
            {
                var pixel = await client.Get(credentials.PixelId, new() { ["fields"] = "name,last_fired_time,is_unavailable" });
                var firedAt = AdsManagerJson.ToDate(AdsManagerJson.Prop(pixel, "last_fired_time"));
                return new Dictionary<string, object?>
                {
                    ["Id"] = credentials.PixelId, ["Name"] = AdsManagerJson.Prop(pixel, "name"),
                    ["LastFiredAt"] = firedAt, ["FiredInLast24h"] = firedAt is { } fired && fired > DateTime.UtcNow.AddHours(-24)
                };
            });

        // Usage is read again after the probes and replaces the value captured before any call.
        status["Usage"] = MetaClient.LastUsage;
        return SuccessCodes.Get().AdsManagerApp().CONNECTION_CHECKED.GetAPIResult(status);
    });

    /// <summary>The LLM path the ad-copy agent would use, read straight from the installed provider (never hardcoded model ids).</summary>
    private Dictionary<string, object?> LlmStatus()
    {
        // If the availability check throws, Available stays false; if only the config read throws,
        // Available is true and DefaultPlugin is null.
        var available = false;
        string? defaultPlugin = null;
        try
        {
            available = _componentContext.IsProviderAvailable(TalteRexProviderType.LLM);
            if (available)
                defaultPlugin = _componentContext.Config.GetConfig("OBROVIK_PROVIDER_LLM", "OBROVIK_PROVIDER_LLM_DEFAULT_PLUGIN").ConfigureAwait(false).GetAwaiter().GetResult()?.ToString();
        }
        catch (Exception exception)
        {
            _logger.LogWarning("[AdsManager] Reading the LLM provider state failed: {Message}", exception.Message);
        }
        return new Dictionary<string, object?>
        {
            ["Available"] = available,
            ["DefaultPlugin"] = string.IsNullOrWhiteSpace(defaultPlugin) ? null : defaultPlugin
        };
    }

    /// <summary>
    /// Runs one probe and adds Ok = true to its result. Only MetaApiException is turned into an Ok
    /// = false entry with its display text and an auth flag; any other exception propagates to the
    /// caller.
    /// </summary>
    private static async Task<Dictionary<string, object?>> Check(Func<Task<Dictionary<string, object?>>> check)
    {
        try
        {
            var result = await check();
            result["Ok"] = true;
            return result;
        }
        catch (MetaApiException exception)
        {
            return new Dictionary<string, object?> { ["Ok"] = false, ["Error"] = exception.Display, ["AuthError"] = exception.IsAuthError };
        }
    }

    #endregion

    #region Conversions API

#if false // repeat: the build takes the conversion event from ReadJSONAsync in AdsManagerApp.ConversionEvents.cs
    /// <summary>
    /// Emit one server-side conversion event to the project's pixel dataset. Personal identifiers are SHA256-hashed
    /// before they are sent, so no cleartext identifier leaves the server.
    /// </summary>
    public Task<APIResult> SendConversionEvent(object? obj) => Run("SendConversionEvent", async () =>
    {
        var input = AdsManagerJson.Read<ConversionEventModel>(obj) ?? new();
        var project = await RequireProject(input.ProjectId);
        if (string.IsNullOrWhiteSpace(input.EventName))
            throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "EventName");

        var settings = ReadProjectSettings(project.Id);
        var credentials = BuildCredentials(settings);
        var client = new MetaClient(_componentContext.Http, credentials, _logger);

        // Entries whose value is null are removed, so blank identifiers are left out of the
        // request instead of being sent as nulls.
        var userData = new Dictionary<string, object?>
        {
            ["em"] = HashList(input.Email), ["ph"] = HashList(input.Phone),
            ["fn"] = HashList(input.FirstName), ["ln"] = HashList(input.LastName), ["ct"] = HashList(input.City),
            ["fbc"] = Blank(input.Fbc), ["fbp"] = Blank(input.Fbp), ["client_user_agent"] = Blank(input.UserAgent)
        }.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value);

        var conversion = new Dictionary<string, object?>
        {
            ["event_name"] = input.EventName.Trim(),
            ["event_time"] = new DateTimeOffset(input.OccurredAt is { Kind: DateTimeKind.Unspecified } occurred ? DateTime.SpecifyKind(occurred, DateTimeKind.Utc) : input.OccurredAt ?? DateTime.UtcNow).ToUnixTimeSeconds(),
            ["action_source"] = Blank(input.ActionSource) ?? "website",
            ["user_data"] = userData
        };
        // event_id and event_source_url are added only when non-blank, and their values are
        // trimmed by Blank.
        if (Blank(input.EventId) is { } eventId) conversion["event_id"] = eventId;
        if (Blank(input.EventSourceUrl) is { } url) conversion["event_source_url"] = url;
        // custom_data is sent only when a value is given, and the currency defaults to "USD" when
        // none is supplied.
        if (input.Value is { } value) conversion["custom_data"] = new Dictionary<string, object?> { ["value"] = value, ["currency"] = input.Currency ?? "USD" };

        // When no dataset is given the events go to the project's pixel id, which appears as the
        // path segment before "/events".
        await client.Post($"{input.Dataset ?? credentials.PixelId}/events", new Dictionary<string, object?>
        {
            ["data"] = new[] { conversion },
            ["test_event_code"] = Blank(input.TestEventCode)
        });

        return SuccessCodes.Get().AdsManagerApp().CONVERSION_SENT.GetAPIResult(new Dictionary<string, object?> { ["Dataset"] = input.Dataset ?? credentials.PixelId, ["EventName"] = input.EventName.Trim() });
    });

#endif
    public Task<APIResult> SendConversionEvent(object? obj) => ReadJSONAsync(obj);

    /// <summary>
    /// Turns null, empty or whitespace-only input into null and trims anything else, so " x "
    /// becomes "x".
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>SHA256-hash one already normalized identifier as lowercase hex. Blank → null.</summary>
    private static List<string>? HashList(string? normalized)
        => string.IsNullOrWhiteSpace(normalized) ? null : new() { Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant() };

    #endregion

    #region Component setup / background jobs

    /// <summary>
    /// This code is also the prefix of the three job action names registered below.
    /// </summary>
    public override string GetCode() => "OBROVIK_APP_ADS_MANAGER";

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        // Returns at once, since the registration work runs on a background task.
        StartJobRegistration();
    }

    /// <summary>
    /// Register the recurring sync/publish/report jobs against the background-jobs provider, once per process.
    /// Registration is retried while boot settles (this runs while the component is loading, before providers are
    /// consumable); jobs that never register leave syncs manual.
    /// </summary>
    private void StartJobRegistration()
    {
        // The first call sets the flag to 1 and continues; any later call sees 1 and returns, so
        // the job loop starts only once per flag.
        if (Interlocked.Exchange(ref _jobRegistrationStarted, 1) == 1)
            return;

        // Each job runs its own action with a Mode value that tells the handler which work to do.
        // The schedules fire every two hours, daily at 04:00 and every five minutes.
        var jobs = new[]
        {
            (Name: "OBROVIK_APP_ADS_MANAGER_SYNC_EVERY_2H", Action: GetCode() + "_RUN_SYNC_JOB", Cron: "0 */2 * * *", Mode: "2H"),
            (Name: "OBROVIK_APP_ADS_MANAGER_DAILY_REPORT", Action: GetCode() + "_RUN_DAILY_JOB", Cron: "0 4 * * *", Mode: "DAILY"),
            (Name: "OBROVIK_APP_ADS_MANAGER_PUBLISH_POSTS", Action: GetCode() + "_RUN_PUBLISH_JOB", Cron: "*/5 * * * *", Mode: "PUBLISH")
        };
        // The task is fire-and-forget: nothing awaits it, and its failures only appear in the log.
        _ = Task.Run(async () =>
        {
            var pending = jobs.ToList();
            // There are at most 20 rounds, with a 10-second wait before the first and 30 seconds
            // before each later one, which gives up to 580 seconds of waiting. Jobs that register
            // are dropped from the pending list, so only failed ones are retried.
            for (var attempt = 1; attempt <= 20 && pending.Count > 0; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt == 1 ? 10 : 30));
                // Failures are logged only in the final round, so the expected failures while boot
                // settles stay silent.
                var isLastAttempt = attempt == 20;
                var registered = new List<(string Name, string Action, string Cron, string Mode)>();
                foreach (var job in pending)
                    if (await TryRegisterRecurringJob(job.Name, job.Action, job.Cron, job.Mode, isLastAttempt))
                        registered.Add(job);
                pending.RemoveAll(registered.Contains);
            }
        });
    }

    private async Task<bool> TryRegisterRecurringJob(string jobName, string action, string cron, string mode, bool isLastAttempt)
    {
        try
        {
            var response = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB",
                Data = new RunReccuringBackgoundJobModel
                {
                    JobName = jobName,
                    Cron = cron,
                    ActionRequest = new() { Action = action, Data = new Dictionary<string, object?> { ["Mode"] = mode } }
                }
            });
            // A null response, or one without Success, counts as a failure and leaves the job
            // pending.
            if (response?.Success == true)
            {
                _logger.LogInformation("[AdsManager] Job {Job} registered ({Cron}, UTC)", jobName, cron);
                return true;
            }
            if (isLastAttempt)
                _logger.LogWarning("[AdsManager] Could not register job {Job}: {Message} {Detail}", jobName, response?.Message, response?.AdditionalErrorInformation);
        }
        catch (Exception exception)
        {
            if (isLastAttempt)
                _logger.LogWarning(exception, "[AdsManager] Could not register job {Job}; syncs are manual until the background-jobs provider is installed.", jobName);
        }
        // Reached on every failure path, whether the response was unsuccessful or an exception was
        // thrown.
        return false;
    }

    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?>? user = null)
    {
        try
        {
            // Each phase is requested separately. PRE_INSTALLATION does no work, and any other
            // phase not listed reports the component as installed.
            switch (phase)
            {
                case OBROVIKInstallationPhase.PreInstall:
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();

                case OBROVIKInstallationPhase.Schema:
                    // The definition files are read through the component's own storage, while the
                    // database action runs through the context passed in. The first failing
                    // collection stops the loop and its result is returned, so later collections
                    // are not created.
                    foreach (var file in AdsManagerCollections.DefinitionFiles)
                    {
                        var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file) }
                        });
                        if (!result.Success)
                            return result;
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();

                case OBROVIKInstallationPhase.Data:
                    // Walks the same definition files to insert each collection's information,
                    // again stopping at the first failure.
                    foreach (var file in AdsManagerCollections.DefinitionFiles)
                    {
                        var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file) }
                        });
                        if (!result.Success)
                            return result;
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();

                default:
                    return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
        }
        catch (Exception exception)
        {
            // Any exception in any phase becomes a generic error result carrying the exception
            // message, so Install does not throw.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {exception.Message}");
        }
    }

    #endregion
}
