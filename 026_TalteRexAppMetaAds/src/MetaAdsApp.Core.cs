/*
 * Links a workspace project to a Meta advertising account. Each project's keys live as one JSON
 * map in the secret store and are read again on every request to build credentials and a client.
 * Public actions run through Run, which waits briefly for the schema and turns every thrown error
 * into an APIResult. Database work goes through the action bus; Db, Query and Insert raise a
 * failed provider result as MetaAdsResultException, so Run can return that result as it was. Load
 * registers three recurring jobs whose requests come back to this component with a Mode value.
 * Install and UnInstall work in phases and stop at the first failing collection.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Interfaces;
using TalteRex.App.AdsManager.Meta;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds
{
    public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
    {
        /// <summary>
        /// Whether any LLM plugin is configured on the platform, and which one
        /// is the default.
        /// </summary>
        private Dictionary<string, object?> LlmStatus()
        {
            // Available can stay true while DefaultPlugin is null. That happens when the provider
            // check succeeds but the config read then throws.
            var available = false;
            string? defaultPlugin = null;
            try
            {
                available = _componentContext.IsProviderAvailable(TalteRexProviderType.LLM);
                if (available)
                {
                    // The config read blocks on the async call. A whitespace-only value is
                    // reported as null below.
                    defaultPlugin = _componentContext.Config
                        .GetConfig("OBROVIK_PROVIDER_LLM", "OBROVIK_PROVIDER_LLM_DEFAULT_PLUGIN")
                        .ConfigureAwait(false).GetAwaiter().GetResult()?.ToString();
                }
            }
            catch (Exception error)
            {
                _logger.LogWarning("[MetaAds] Reading the LLM provider state failed: {Message}", error.Message);
            }
            return new Dictionary<string, object?>
            {
                ["Available"] = available,
                ["DefaultPlugin"] = string.IsNullOrWhiteSpace(defaultPlugin) ? null : defaultPlugin,
            };
        }

        /// <summary>
        /// Runs a health probe and marks its result as passed; an error from
        /// Meta becomes a failed entry instead of a throw.
        /// </summary>
        private static async Task<Dictionary<string, object?>> Check(Func<Task<Dictionary<string, object?>>> check)
        {
            // The probe's own dictionary is changed and returned, so Ok is added to it. Only
            // MetaApiException is caught; any other exception reaches the caller.
            try
            {
                var info = await check();
                info["Ok"] = true;
                return info;
            }
            catch (MetaApiException error)
            {
                return new Dictionary<string, object?>
                {
                    ["Ok"] = false,
                    ["Error"] = error.Display,
                    ["AuthError"] = error.IsAuthError,
                };
            }
        }

        public Task<APIResult> SendConversionEvent(object obj) => Run(nameof(SendConversionEvent), async () =>
        {
            // The steps run in order: the project scope, then the client, then the lead. A project
            // with missing keys is therefore reported as NOT_CONFIGURED before the lead is looked
            // up.
            var body = MetaAdsJson.Read<MetaAdsAppSendConversionEventModel>(obj) ?? new();
            var project = await ResolveProject(body.Project);
            var client = RequireClient(project);

            var row = await RequireLead(body.LeadId, project.Id);
            // At least one of the two Meta identifiers must be non-blank. A lead with only blank
            // click and browser ids is rejected with the LEAD_NOT_FOUND code.
            if (string.IsNullOrWhiteSpace(Text(row, "FbClickId")) && string.IsNullOrWhiteSpace(Text(row, "FbBrowserId")))
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).LEAD_NOT_FOUND, "no Meta click or browser id was saved for the lead");
            }

            return new APIResult { Success = true, Data = new MetaAdsAppConversionEventResultModel { Result = await PushLeadEvent(client, row, body.EventName) } };
        });

        /// <summary>
        /// Turns blank input into null and trims the rest. For example, "  x " gives "x", and "   "
        /// gives null.
        /// </summary>
        private static string? Blank(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Returns null for blank input, so the field can be left out. Otherwise it returns a
        /// one-element list holding the lowercase hex SHA-256 of the UTF-8 bytes: always 64
        /// characters, whatever the input length.
        /// </summary>
        private static List<string>? HashList(string? normalized)
        {
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }
            return new List<string> { Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant() };
        }

        /// <summary>
        /// This code prefixes the job action names and keys the secret store, so changing it
        /// orphans stored project keys.
        /// </summary>
        public override string GetCode() => "OBROVIK_APP_META_ADS";

        /// <summary>
        /// Status is set first, so the component counts as loaded even if every job registration
        /// below fails.
        /// </summary>
        public override void Load()
        {
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
            // Standard five-field cron: at minute 0 of every second hour. The two jobs below run
            // daily at 04:00 and every five minutes. Each job calls back into this component, with
            // Mode telling the handler which run it is.
            RegisterRecurringJob("OBROVIK_APP_META_ADS_SYNC_EVERY_2H", GetCode() + "_RUN_SYNC_JOB", "0 */2 * * *", "2H");
            RegisterRecurringJob("OBROVIK_APP_META_ADS_DAILY_REPORT", GetCode() + "_RUN_DAILY_JOB", "0 4 * * *", "DAILY");
            RegisterRecurringJob("OBROVIK_APP_META_ADS_PUBLISH_POSTS", GetCode() + "_RUN_PUBLISH_JOB", "*/5 * * * *", "PUBLISH");
        }

        private void RegisterRecurringJob(string jobName, string action, string cron, string mode)
        {
            try
            {
                // The request nests the job's own action request. The scheduler is asked to send
                // GetCode() plus a suffix, with a Mode map, on each tick.
                var registration = _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB",
                        Data = new RunReccuringBackgoundJobModel
                        {
                            JobName = jobName,
                            Cron = cron,
                            ActionRequest = new TalteRexComponentActionRequest
                            {
                                Action = action,
                                Data = new Dictionary<string, object?> { ["Mode"] = mode },
                            },
                        },
                    }).ConfigureAwait(false).GetAwaiter().GetResult();

                // A refused registration is only logged, so Load never fails because of
                // scheduling.
                if (!registration.Success)
                {
                    _logger.LogWarning("[MetaAds] Could not register job {Job}: {Message}", jobName, registration.Message);
                }
            }
            catch (Exception error)
            {
                _logger.LogWarning(error,
                    "[MetaAds] Could not register job {Job}; syncs are manual until the background-jobs provider is installed.", jobName);
            }
        }

        public async override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?>? user = null)
        {
            try
            {
                // The phases come one at a time; each call handles just the phase it is given.
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }
                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // Collections are created in DefinitionFiles order. The first failure returns
                    // that provider result, and collections created before it are left in place.
                    foreach (var file in MetaAdsCollections.DefinitionFiles)
                    {
                        var createCollectionResult = await componentContext.Actions.RunAction(
                            new TalteRexComponentActionRequest
                            {
                                Action = DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).CreateCollectionUsingDefinitionFileObject,
                                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file) }
                            });
                        if (!createCollectionResult.Success)
                        {
                            return createCollectionResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }
                if (phase == OBROVIKInstallationPhase.Data)
                {
                    // Registers catalogue information for the same files in the same order, again
                    // stopping at the first failure.
                    foreach (var file in MetaAdsCollections.DefinitionFiles)
                    {
                        var insertCollectionInformationResult = await componentContext.Actions.RunAction(
                            new TalteRexComponentActionRequest
                            {
                                Action = DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).InsertCollectionInformation,
                                Data = new InsertCollectionInformationModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file) }
                            });
                        if (!insertCollectionInformationResult.Success)
                        {
                            return insertCollectionInformationResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }
                // Any phase not handled above ends here with a plain success.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Exceptions never leave Install; they become a generic error result carrying the
                // message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        public async override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }
                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    // Catalogue entries are removed in UninstallOrder before the schema phase
                    // drops the collections in that same order. The loop stops at the first failed
                    // step.
                    foreach (var collectionName in MetaAdsCollections.UninstallOrder)
                    {
                        var deleteConnectionInformationResult = await componentContext.Actions.RunAction(
                            new TalteRexComponentActionRequest
                            {
                                Action = DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).DeleteCollectionInformation,
                                Data = new DeleteCollectionInformationModel { Code = GetCode(), CollectionName = collectionName }
                            });
                        if (!deleteConnectionInformationResult.Success)
                        {
                            return deleteConnectionInformationResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }
                if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (var collectionName in MetaAdsCollections.UninstallOrder)
                    {
                        var deleteCollectionResult = await componentContext.Actions.RunAction(
                            new TalteRexComponentActionRequest
                            {
                                Action = DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).DeleteCollection,
                                Data = new DeleteCollectionModel { Collection = collectionName }
                            });
                        if (!deleteCollectionResult.Success)
                        {
                            return deleteCollectionResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        public MetaAdsApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<MetaAdsApp> logger)
        {
            // A missing context fails construction at once. A null contextAccessor is accepted,
            // and RequireUser copes with it through null-conditional access.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in MetaAdsApp");
            _contextAccessor = contextAccessor;
            _logger = logger;
            // The Graph address stays Meta's unless OBROVIK_APP_META_ADS_GRAPH_URL names another.
            MetaClient.GraphUrl = componentContext.Environment.GetEnv("OBROVIK_APP_META_ADS_GRAPH_URL") is { Length: > 0 } graphUrl ? graphUrl : MetaAdsDefaults.GraphBaseUrl;
        }

        /// <summary>
        /// One project's Meta keys, kept as a single JSON map in the secret store.
        /// </summary>
        private Dictionary<string, string> ReadProjectSettings(Guid projectId)
        {
            try
            {
                // One secret per project, keyed by the project id under this component's code.
                var raw = _componentContext.Config
                    .GetSecret(GetCode(), MetaAdsProjectSecret.KeyFor(projectId)).ConfigureAwait(false).GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return new Dictionary<string, string>();
                }
                // Blank values are dropped and the rest trimmed; keys compare case-sensitively.
                // For example, {"AppId":" 12 ","PageId":""} yields only AppId = "12".
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(raw, MetaAdsJson.Options)?
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                    .ToDictionary(pair => pair.Key, pair => pair.Value.Trim(), StringComparer.Ordinal)
                    ?? new Dictionary<string, string>();
            }
            catch (Exception error)
            {
                // Any failure, including malformed JSON, returns an empty map. Callers then see
                // the project as unconfigured.
                _logger.LogWarning("[MetaAds] Reading the keys of project {Project} failed: {Message}", projectId, error.Message);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Replaces the whole map for the project, so callers must pass every key they want to
        /// keep.
        /// </summary>
        private void WriteProjectSettings(Guid projectId, Dictionary<string, string> settings)
        {
            var stored = _componentContext.Config
                .SetSecret(GetCode(), MetaAdsProjectSecret.KeyFor(projectId), MetaAdsJson.Serialize(settings))
                .ConfigureAwait(false).GetAwaiter().GetResult();
            // A false from the store becomes a SAVE_FAILED error. Run returns it as the action's
            // result.
            if (!stored)
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).SAVE_FAILED, "Meta keys");
            }
        }

        private void ClearProjectSettings(Guid projectId)
        {
            // An empty value stands for "not set".
            var stored = _componentContext.Config
                .SetSecret(GetCode(), MetaAdsProjectSecret.KeyFor(projectId), "")
                .ConfigureAwait(false).GetAwaiter().GetResult();
            if (!stored)
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).SAVE_FAILED, "Meta keys");
            }
        }

        private static MetaCredentials BuildCredentials(IReadOnlyDictionary<string, string> settings)
        {
            // An absent key and a blank value both read as "", which is what Missing checks
            // against.
            string Read(string field) => settings.GetValueOrDefault(field)?.Trim() ?? "";
            var graphVersion = Read("GraphApiVersion");
            return new MetaCredentials
            {
                AppId = Read("AppId"),
                AppSecret = Read("AppSecret"),
                Token = Read("SystemUserToken"),
                AdAccountId = MetaCredentials.NormalizeAdAccountId(Read("AdAccountId")),
                PageId = Read("PageId"),
                IgAccountId = Read("IgAccountId"),
                PixelId = Read("PixelId"),
                Version = string.IsNullOrWhiteSpace(graphVersion) ? "v26.0" : (graphVersion.StartsWith('v') ? graphVersion : "v" + graphVersion),
            };
        }

        /// <summary>
        /// Settings are not cached, so a key saved by another request takes effect on the next
        /// call.
        /// </summary>
        private MetaClient RequireClient(ProjectScope project)
        {
            var credentials = BuildCredentials(ReadProjectSettings(project.Id));
            var missing = credentials.Missing(MetaAdsProjectFields.RequiredForMeta);
            if (missing.Count > 0)
            {
                // Lists every missing required field, comma-joined, for example "AppId,PixelId",
                // instead of stopping at the first.
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).NOT_CONFIGURED, string.Join(",", missing));
            }
            return new MetaClient(_componentContext.Http, credentials, _logger);
        }

        private List<string> ReportRecipients(Guid projectId) =>
            (ReadProjectSettings(projectId).GetValueOrDefault("ReportRecipients") ?? "")
                .Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(address => address.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Limits a query to rows of the given project.
        /// </summary>
        private static DatabaseQuerySearchItem InProject(ProjectScope project) => Eq("Project", project.Id);

        /// <summary>
        /// The exception carries a ready APIResult, which Run's first catch returns unchanged.
        /// </summary>
        private static MetaAdsResultException Fail(ErrorCode code, string additional = "") =>
            new(code.GetAPIResult(additional));

        /// <summary>
        /// Every public action goes through here, so actions never throw to their caller.
        /// </summary>
        private async Task<APIResult> Run(string action, Func<Task<APIResult>> body)
        {
            try
            {
                // The schema may still be healing on a fresh boot; wait a little, then run anyway.
                var healed = EnsureSchema();
                if (!healed.IsCompleted)
                {
                    // Waits for whichever ends first, the heal or SchemaWait. The body runs either
                    // way, and a heal still in progress keeps running.
                    await Task.WhenAny(healed, Task.Delay(SchemaWait));
                }

                return await body();
            }
            catch (MetaAdsResultException blocked)
            {
                return blocked.Result;
            }
            catch (MetaApiException metaError)
            {
                // Auth errors take precedence over rate limits; any other Meta error gets the
                // general META_ERROR code. The display text is passed along as detail.
                var codes = MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get());
                var code = metaError.IsAuthError ? codes.META_AUTH_FAILED
                    : metaError.IsRateLimit ? codes.META_RATE_LIMITED
                    : codes.META_ERROR;
                return code.GetAPIResult(metaError.Display);
            }
            catch (TalteRexException known)
            {
                return known.GetAPIResult();
            }
            catch (Exception error)
            {
                // Only unexpected exceptions are logged. The typed ones above are expected
                // outcomes.
                _logger.LogError(error, "[MetaAds] {Action} failed", action);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"{action} failed: {error.Message}");
            }
        }

        private async Task<Guid> RequireUser()
        {
            try
            {
                // Without an HTTP context an empty principal is sent, and the provider is left to
                // reject it.
                var userIdResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = AuthenticationProviderActionsExtension.Authentication(Actions.Get().Provider()).GetUserId,
                        Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
                    });
                // An empty Guid counts as not signed in, just like a failed lookup.
                if (userIdResult.Success && userIdResult.Data is Guid id && id != Guid.Empty)
                {
                    return id;
                }
            }
            catch
            {
                // Fall through to the typed error below.
            }
            // Every failure path, including an exception from the provider, ends in NOT_SIGNED_IN.
            throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).NOT_SIGNED_IN);
        }

        private async Task<APIResult> Db(string action, object data)
        {
            // Shared by Insert and Update. A failed result is thrown as it is, so Run returns the
            // provider's own error code.
            var result = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest { Action = action, Data = data });
            if (!result.Success)
            {
                throw new MetaAdsResultException(result);
            }
            return result;
        }

        /// <summary>
        /// All equality checks ignore case. Cmp below does the same for the other conditions.
        /// </summary>
        private static DatabaseQuerySearchItem Eq(string name, object? value) =>
            new() { Name = name, Condition = AttributeCondition.Equal, Value = value, CaseSensitive = false };

        private static DatabaseQuerySearchItem Cmp(string name, AttributeCondition condition, object? value) =>
            new() { Name = name, Condition = condition, Value = value, CaseSensitive = false };

        /// <summary>
        /// Rows come back as JsonElement values, so every caller goes through
        /// <see cref="MetaAdsJson"/> — a cast to long or Guid would throw.
        /// </summary>
        private async Task<List<Dictionary<string, object?>>> Query(
            string collection, List<DatabaseQuerySearchItem>? conditions = null, SelectSettings? select = null)
        {
            var result = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = collection,
                        Parameters = conditions ?? new List<DatabaseQuerySearchItem>(),
                        SelectSettings = select ?? new SelectSettings(),
                    },
                });
            // Any other failure is thrown as MetaAdsResultException, so Run returns the provider's
            // result.
            if (!result.Success)
            {
                // An empty collection is data, not a fault.
                if (result.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                {
                    return new List<Dictionary<string, object?>>();
                }
                throw new MetaAdsResultException(result);
            }
            // Each row is normalized against JsonColumns.All, which lets callers use the
            // MetaAdsJson readers on every column.
            return MetaAdsJson.Rows(result.Data).Select(r => MetaAdsJson.Normalize(r, JsonColumns.All)).ToList();
        }

        private async Task<Guid> Insert(string collection, Dictionary<string, object?> data, Guid? userId = null)
        {
            // The optional userId is passed through to the provider with the record.
            var result = await Db(DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).InsertRecord,
                new InsertRecordModel
                {
                    Collection = collection,
                    // Send only the values that were set.
                    Data = data.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value),
                    UserId = userId,
                });
            var id = MetaAdsJson.InsertedId(result.Data);
            // A success without a readable id is still reported as SAVE_FAILED, naming the
            // collection.
            if (id == null)
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).SAVE_FAILED, collection);
            }
            return id.Value;
        }

        private async Task Update(string collection, Guid id, Dictionary<string, object?> data)
        {
            // An empty change set skips the provider call entirely.
            if (data.Count == 0)
            {
                return;
            }
            await Db(DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).UpdateRecordById,
                new UpdateRecordByIdModel { Collection = collection, Id = id, Data = data.ToDictionary(pair => pair.Key, pair => pair.Value) });
        }

        /// <summary>
        /// A missing or unreadable Id gives Guid.Empty instead of throwing.
        /// </summary>
        private static Guid RowId(IDictionary<string, object?> row) => MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "Id")) ?? Guid.Empty;

        /// <summary>
        /// Reads one column of a row through MetaAdsJson, the same path used for the lead's Meta
        /// ids.
        /// </summary>
        private static string Text(IDictionary<string, object?> row, string column) => MetaAdsJson.ToText(MetaAdsJson.Get(row, column));
    }
}
