/*
 * Connects each project to its Meta ad account and serves sync and campaign-listing actions, with
 * every public action wrapped by Run, which waits briefly for schema setup and turns any exception
 * into an API result. Each project's keys live as one JSON secret, read synchronously, trimmed and
 * turned into MetaCredentials, then checked before a MetaClient is built. Database work goes
 * through component actions: Query treats "no data" as an empty set, Insert drops null values and
 * Update skips empty changes. SyncNow and the scheduled RunSyncJob feed Sync, GetCampaigns joins
 * stored campaigns with spend totals from stored insights, and UnInstall removes data and then
 * collections in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
    /// <summary>
    /// A missing component context fails construction at once; the accessor and logger are taken as
    /// given. Fields are assigned before StartJobRegistration runs, so that call already has the
    /// context and logger.
    /// </summary>
    public AdsManagerApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<AdsManagerApp> logger)
    {
        this._componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in AdsManagerApp");
        this._contextAccessor = contextAccessor;
        this._logger = logger;
        // The Graph address stays Meta's unless OBROVIK_APP_ADS_MANAGER_GRAPH_URL names another.
        MetaClient.GraphUrl = componentContext.Environment.GetEnv("OBROVIK_APP_ADS_MANAGER_GRAPH_URL") is { Length: > 0 } graphUrl ? graphUrl : AdsManagerDefaults.GraphBaseUrl;

        this.StartJobRegistration();
    }

    /// <summary>
    /// Blocks on the async secret read. Any failure, including malformed JSON, is logged as a
    /// warning and yields an empty dictionary, so callers see "not configured" rather than an
    /// exception.
    /// </summary>
    private Dictionary<string, string> ReadProjectSettings(Guid projectId)
    {
        try
        {
            string? raw = this._componentContext.Config.GetSecret(this.GetCode(), AdsManagerProjectSecret.KeyFor(projectId)).ConfigureAwait(false).GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(raw)) { return new Dictionary<string, string>(); }

            // Blank values are dropped and the rest trimmed, with case-sensitive keys; for example
            // {"AppId":" 123 ","PageId":""} becomes {"AppId":"123"}. A JSON null deserializes to
            // null and falls through to an empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(raw, AdsManagerJson.Options)
                ?.Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value.Trim(), StringComparer.Ordinal)
                ?? new Dictionary<string, string>();
        }
        catch (Exception exception)
        {
            this._logger.LogWarning("[AdsManager] Reading the keys of project {Project} failed: {Message}", projectId, exception.Message);
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// The whole settings dictionary replaces the stored secret; a false result from SetSecret is
    /// raised as SAVE_FAILED naming the Meta keys.
    /// </summary>
    private void WriteProjectSettings(Guid projectId, Dictionary<string, string> settings)
    {
        if (!this._componentContext.Config.SetSecret(this.GetCode(), AdsManagerProjectSecret.KeyFor(projectId), AdsManagerJson.Serialize(settings))
                .ConfigureAwait(false).GetAwaiter().GetResult())
        {
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).SAVE_FAILED, "Meta keys");
        }
    }

    /// <summary>
    /// Writes an empty string, which ReadProjectSettings reads back as no settings; the result of
    /// SetSecret is not checked here.
    /// </summary>
    private void ClearProjectSettings(Guid projectId) =>
        this._componentContext.Config.SetSecret(this.GetCode(), AdsManagerProjectSecret.KeyFor(projectId), "")
            .ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>
    /// Absent fields become empty strings, so Missing can report them by name instead of failing on
    /// null.
    /// </summary>
    private static MetaCredentials BuildCredentials(IReadOnlyDictionary<string, string> settings)
    {
        string Read(string field) => settings.GetValueOrDefault(field)?.Trim() ?? "";

        // An empty version falls back to "v26.0", a bare number gains the prefix ("25.0" becomes
        // "v25.0"), and "v24.0" is kept as is.
        string version = Read("GraphApiVersion");
        return new MetaCredentials
        {
            AppId = Read("AppId"),
            AppSecret = Read("AppSecret"),
            Token = Read("SystemUserToken"),
            AdAccountId = MetaCredentials.NormalizeAdAccountId(Read("AdAccountId")),
            PageId = Read("PageId"),
            IgAccountId = Read("IgAccountId"),
            PixelId = Read("PixelId"),
            Version = string.IsNullOrWhiteSpace(version) ? "v26.0" : version.StartsWith('v') ? version : "v" + version,
        };
    }

    /// <summary>
    /// The secret is read again on every call, so a key change takes effect on the next request
    /// without a restart.
    /// </summary>
    private MetaClient RequireClient(ProjectScope project)
    {
        MetaCredentials credentials = BuildCredentials(this.ReadProjectSettings(project.Id));
        List<string> missing = credentials.Missing(AdsManagerProjectFields.RequiredForMeta);
        // The error detail is the comma-joined list of required fields still empty, for example
        // "AppId,SystemUserToken".
        if (missing.Count > 0) { throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).NOT_CONFIGURED, string.Join(",", missing)); }

        return new MetaClient(this._componentContext.Http, credentials, this._logger);
    }

    private List<string> ReportRecipients(Guid projectId) =>
        (this.ReadProjectSettings(projectId).GetValueOrDefault("ReportRecipients") ?? "")
            .Split(new[] { ',', ';', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(address => address.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Every project-scoped query filters on the Project column through Eq, so the match is
    /// case-insensitive.
    /// </summary>
    private static DatabaseQuerySearchItem InProject(ProjectScope project) => Eq("Project", project.Id);

    /// <summary>
    /// Returns rather than throws, so callers write "throw Fail(...)"; Run hands the carried result
    /// back unchanged.
    /// </summary>
    private static AdsManagerResultException Fail(ErrorCode code, string additional = "") => new(code.GetAPIResult(additional));

    /// <summary>
    /// Catch order matters: the specific result-carrying and Meta exceptions must come before the
    /// general ones, or their error codes would be lost to GENERIC.
    /// </summary>
    private async Task<APIResult> Run(string action, Func<Task<APIResult>> body)
    {
        try
        {
            Task<bool> schema = this.EnsureSchema();
            // The wait is bounded by SchemaWait and the body runs whether or not schema setup has
            // finished; WhenAny does not rethrow a faulted schema task.
            if (!schema.IsCompleted) { await Task.WhenAny(schema, Task.Delay(SchemaWait)); }

            return await body();
        }
        catch (AdsManagerResultException ex) { return ex.Result; }
        catch (MetaApiException ex) { return (ex.IsAuthError ? AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).META_AUTH_FAILED : ex.IsRateLimit ? AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).META_RATE_LIMITED : AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).META_ERROR).GetAPIResult(ex.Display); }
        catch (TalteRexException ex) { return ex.GetAPIResult(); }
        catch (Exception exception)
        {
            this._logger.LogError(exception, "[AdsManager] {Action} failed", action);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"{action} failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Asks the authentication provider for the id of the current HTTP user, passing an empty
    /// principal when there is no request context.
    /// </summary>
    private async Task<Guid> RequireUser()
    {
        try
        {
            APIResult result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUserId,
                Data = new GetUserIdModel { User = this._contextAccessor?.HttpContext?.User ?? new() }
            });
            // Only a successful result holding a non-empty Guid counts; anything else, including a
            // thrown exception swallowed below, ends in NOT_SIGNED_IN.
            if (result.Success && result.Data is Guid userId && userId != Guid.Empty) { return userId; }
        }
        catch {}

        throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).NOT_SIGNED_IN);
    }

    /// <summary>
    /// A failed action is thrown as AdsManagerResultException, so Run returns the provider's own
    /// error result to the caller.
    /// </summary>
    private async Task<APIResult> Db(string action, object data)
    {
        APIResult result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest { Action = action, Data = data });
        if (!result.Success) { throw new AdsManagerResultException(result); }

        return result;
    }

    private static DatabaseQuerySearchItem Eq(string name, object? value) => new() { Name = name, Value = value, CaseSensitive = false };

    private static DatabaseQuerySearchItem Cmp(string name, AttributeCondition condition, object? value) => new() { Name = name, Condition = condition, Value = value, CaseSensitive = false };

    // A query that matches nothing answers "no data found", which is just an empty set here.
    private async Task<List<Dictionary<string, dynamic?>>> Query(string collection, List<DatabaseQuerySearchItem>? conditions = null, SelectSettings? select = null)
    {
        APIResult result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
            Data = new GetRecordsModel
            {
                Collection = collection,
                Parameters = conditions ?? new(),
                SelectSettings = select ?? new()
            }
        });

        // Only the NO_DATA_FOUND code is treated as empty; any other failure is thrown with the
        // provider's result.
        bool noData = !result.Success && result.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code;
        if (noData) { return new List<Dictionary<string, dynamic?>>(); }
        if (!result.Success) { throw new AdsManagerResultException(result); }

        // Each row is normalized against JsonColumns.All before being returned.
        return AdsManagerJson.Rows(result.Data).Select(row => AdsManagerJson.Normalize(row, JsonColumns.All)).ToList();
    }

    /// <summary>
    /// Null values are removed before the insert, so those columns are left out of the new record
    /// instead of being sent as null.
    /// </summary>
    private async Task<Guid> Insert(string collection, Dictionary<string, dynamic?> data, Guid? userId = null)
    {
        APIResult result = await this.Db(DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord, new InsertRecordModel
        {
            Collection = collection,
            Data = data.Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value),
            UserId = userId
        });

        // A response without an inserted id is treated as a failed save naming the collection.
        return AdsManagerJson.InsertedId(result.Data) ?? throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).SAVE_FAILED, collection);
    }

    private async Task Update(string collection, Guid id, Dictionary<string, dynamic?> data)
    {
        // An empty change set skips the database call entirely; null values, unlike in Insert, are
        // passed through.
        if (data.Count == 0) { return; }

        await this.Db(DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordById, new UpdateRecordByIdModel
        {
            Collection = collection,
            Id = id,
            Data = data.ToDictionary(pair => pair.Key, pair => pair.Value)
        });
    }

    /// <summary>
    /// A missing or unparsable Id gives Guid.Empty rather than throwing.
    /// </summary>
    private static Guid RowId(IDictionary<string, dynamic?> row) => AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "Id")) ?? Guid.Empty;

    private static string? Text(IDictionary<string, dynamic?> row, string column) => AdsManagerJson.ToText(AdsManagerJson.Get(row, column));

    public Task<APIResult> SyncNow(object obj) => this.Run("SyncNow", async () =>
    {
        SyncNowModel input = AdsManagerJson.Read<SyncNowModel>(obj) ?? new();
        ProjectScope project = await this.RequireProject(input.ProjectId, false);

        // Defaults to 3 days and is held to 1 through 30, so 0 becomes 1 and 45 becomes 30.
        int days = Math.Clamp(input.Days ?? 3, 1, 30);
        SyncSummary summary = await this.Sync(this.RequireClient(project), project, days);
        return AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).SYNC_COMPLETED.GetAPIResult(summary);
    });

    public Task<APIResult> RunSyncJob(object obj) => this.Run("RunSyncJob", async () =>
    {
        List<SyncSummary> summaries = new();
        // Each active project is synced over 2 days; a null summary from TrySync is left out and
        // the loop carries on with the next project, and the tuple's second item is not used.
        foreach (ProjectScope project in await this.ActiveProjects())
        {
            SyncSummary? summary = (await this.TrySync(project, 2)).Item1;
            if (summary != null) { summaries.Add(summary); }
        }

        return AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).SYNC_COMPLETED.GetAPIResult(summaries);
    });

    public Task<APIResult> GetCampaigns(object obj) => this.Run("GetCampaigns", async () =>
    {
        GetCampaignsModel input = AdsManagerJson.Read<GetCampaignsModel>(obj) ?? new();
        ProjectScope project = await this.RequireProject(input.ProjectId, false);
        DateOnly? since = ParseDay(input.Since);
        DateOnly? until = ParseDay(input.Until);

        // Campaign rows without a Meta campaign id are skipped, since they cannot be matched to
        // insights.
        List<Dictionary<string, dynamic?>> campaigns = (await this.Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", [InProject(project)])).Where(campaign => Text(campaign, "MetaCampaignId") != null).ToList();
        List<Dictionary<string, dynamic?>> insights = await this.QueryInsights(project, "campaign", since, until);
        // Campaign-level insights in the optional date range are summed per Meta id; rows lacking
        // one are grouped under the empty key.
        Dictionary<string, Totals> totals = insights.GroupBy(row => Text(row, "MetaId") ?? "").ToDictionary(group => group.Key, group => Totals.Of(group));
        List<Dictionary<string, dynamic?>> accounts = await this.Query("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", [InProject(project)]);
        // Only the first ad-account row of the project supplies currency, time zone and sync
        // status.
        Dictionary<string, dynamic?>? account = accounts.FirstOrDefault();

        // A campaign with no insights gets empty Totals; the list puts ACTIVE campaigns first,
        // then orders by spend, highest first.
        List<Dictionary<string, dynamic?>> result = campaigns
            .Select(campaign =>
            {
                string metaId = Text(campaign, "MetaCampaignId") ?? "";
                Totals used = totals.GetValueOrDefault(metaId) ?? new();
                return CampaignView(campaign, used);
            })
            .OrderByDescending(view => string.Equals(view["MetaStatus"] as string, "ACTIVE", StringComparison.OrdinalIgnoreCase)).ThenByDescending(view => (decimal)view["Spend"]!)
            .ToList();

        // When the project has no ad-account row, the account fields are returned as null.
        return AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).CAMPAIGNS_LOADED.GetAPIResult(new Dictionary<string, dynamic?>
        {
            ["Campaigns"] = result,
            ["Currency"] = account == null ? null : Text(account, "Currency"),
            ["Timezone"] = account == null ? null : Text(account, "Timezone"),
            ["LastSyncedAt"] = account == null ? null : AdsManagerJson.Get(account, "LastSyncedAt"),
            ["LastSyncError"] = account == null ? null : Text(account, "LastSyncError"),
        });
    });

    /// <summary>
    /// Uses the componentContext passed in, not the stored one. PreUnInstall only acknowledges, and
    /// phases other than the three handled report COMPONENT_UNINSTALLED.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_UN_INSTALLED
                    .GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.Data)
            {
                // Collections are handled in UninstallOrder and the first failure is returned at
                // once, leaving collections already cleared as they are.
                foreach (string collection in AdsManagerCollections.UninstallOrder)
                {
                    APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel
                        {
                            Code = this.GetCode(),
                            CollectionName = collection
                        }
                    });
                    if (!result.Success) { return result; }
                }
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_UN_INSTALLED
                    .GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                // Collections are deleted in the same order as their data, again stopping at the
                // first failed result.
                foreach (string collection in AdsManagerCollections.UninstallOrder)
                {
                    APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteCollection,
                        Data = new DeleteCollectionModel
                        {
                            Collection = collection
                        }
                    });
                    if (!result.Success) { return result; }
                }
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_UN_INSTALLED
                    .GetAPIResult();
            }

            return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED
                .GetAPIResult();
        }
        catch (Exception exception)
        {
            // Any exception during uninstall becomes a GENERIC result rather than propagating to
            // the host.
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Plugin call failed: " + exception.Message);
        }
    }
}
