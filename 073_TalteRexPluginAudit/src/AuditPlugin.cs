/*
 * Records an audit entry for each intercepted action, and serves, filters and deletes those
 * entries in one database collection through the component action pipeline. AddAuditLog reads the
 * action name from the interceptor payload and skips this plugin's own actions. It checks a
 * licensing tier cached for five minutes, looks the action up in a lazily built registry
 * dictionary, and stores request details through an InsertRecord action. Its failures are logged
 * and still returned as success. Reads use GetRecords; when the provider reports the collection
 * missing, the collection is created and registered from the installation definition file and the
 * read is retried once. The tier cache and the action dictionary are shared instance state,
 * guarded by a semaphore and a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Audit.Enums;
using TalteRex.App.Audit.Extensions;
using TalteRex.App.Audit.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Audit
{
    public class AuditPlugin : TalteRexPluginBase
    {
        private ILogger<AuditPlugin> _logger;
        private IHttpContextAccessor _httpContextAccessor;
        private readonly IHWSEntitlements _obrovikEntitlements;
        private readonly IComponentContext _componentContext;
        /// <summary>
        /// Holds the last fetched tier. Null means nothing is cached, and only tiers other than
        /// NONE are ever stored here.
        /// </summary>
        private AuditTierLevel? _cachedAuditTier;
        /// <summary>
        /// UTC moment after which the cached tier is refetched. MinValue forces a fetch on the next
        /// call.
        /// </summary>
        private DateTime _auditTierCacheExpiry = DateTime.MinValue;
        /// <summary>
        /// A SemaphoreSlim is used instead of lock because the guarded section awaits the licensing
        /// call, and C# does not allow await inside a lock block.
        /// </summary>
        private readonly SemaphoreSlim _auditTierLock = new SemaphoreSlim(1, 1);
        private static readonly TimeSpan AuditTierCacheDuration = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Built once, on first lookup, from the component context's full action list. Nothing
        /// shown resets it, so actions registered after the first lookup are not found.
        /// </summary>
        private Dictionary<string, TalteRexComponentAction> _actionsByName;
        private readonly object _actionCacheLock = new object();

        /// <summary>
        /// This code is also the prefix AddAuditLog uses to skip this plugin's own actions.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_PLUGIN_AUDIT";
        }

        public override string GetProvider()
        {
            return "";
        }

        public override void Load()
        {
            Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Each call handles one phase. PreInstall returns at once; Schema creates the collection
        /// from each definition file; Data registers the collection information. Any other phase
        /// value returns COMPONENT_INSTALLED. Exceptions are turned into a generic error that
        /// carries the exception message.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
        {
            try
            {
                List<string> definitionFilesName = new List<string>
                {
                    GetCollectionDefinitionFileName()
                };

                string code = GetCode();
                // phase 0
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_INSTALLED.GetAPIResult();
                }
                // phase 1
                else if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // The list currently holds one definition file. The loop stops at the first
                    // failing action and returns that action's result unchanged.
                    foreach (string fileName in definitionFilesName)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName) }
                        };
                        // The action runs through the componentContext parameter, while the
                        // definition file is read through the context supplied to the constructor.
                        APIResult result = await componentContext.Actions.RunAction(request);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_INSTALLED.GetAPIResult();
                }
                // phase 2
                else if (phase == OBROVIKInstallationPhase.Data)
                {
                    foreach (string fileName in definitionFilesName)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName) }
                        };
                        APIResult result = await componentContext.Actions.RunAction(request);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_PHASE_COMPLETED.GetAPIResult();
                }
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The component context and the entitlements service are required and throw
        /// InvalidOperationException when null. The HTTP accessor and the logger are stored without
        /// a check.
        /// </summary>
        public AuditPlugin(IComponentContext componentContext, ILogger<AuditPlugin> logger, IHttpContextAccessor httpContextAccessor, IHWSEntitlements obrovikEntitlements)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in Audit.");
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIKEntitlements must be provided via factory in Audit.");
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Every path returns a successful APIResult, including the catch. The "added successfully"
        /// message comes back after the insert attempt even when the insert failed, because
        /// PersistAuditLogAsync only logs failures.
        /// </summary>
        public async Task<APIResult> AddAuditLog(object obj)
        {
            try
            {
                if (!TryGetTargetActionName(obj, out string targetActionName))
                {
                    _logger.LogDebug("AddAuditLog skipped: action name missing from interceptor payload.");
                    return InterceptorSuccess();
                }

                // An ordinal prefix match skips any action whose name starts with this plugin's
                // code, so reading or deleting logs does not add log entries.
                if (targetActionName.StartsWith("OBROVIK_PLUGIN_AUDIT", StringComparison.Ordinal))
                {
                    return InterceptorSuccess();
                }

                // The comparison relies on the enum's underlying order, so NONE and any value
                // ordered below BASIC skip logging.
                AuditTierLevel currentTier = await GetAuditTier();
                if (currentTier < AuditTierLevel.BASIC)
                {
                    _logger.LogDebug("AddAuditLog skipped for {Action}: audit tier {Tier} is below BASIC.", targetActionName, currentTier);
                    return InterceptorSuccess();
                }

                var targetAction = GetActionByName(targetActionName);
                if (targetAction == null)
                {
                    _logger.LogWarning("AddAuditLog skipped: action {Action} was not found in the registry.", targetActionName);
                    return InterceptorSuccess();
                }

                // HttpContext is null outside a request. Each request-derived field then falls
                // back to an empty string instead of failing.
                HttpContext? httpContext = _httpContextAccessor.HttpContext;
                Dictionary<string, object> auditDictionary = new Dictionary<string, object>
                {
                    { "Action", targetActionName },
                    { "ResourceAction", targetAction.Authorization?.Action ?? "" },
                    { "ResourceType", targetAction.Authorization?.ResourceType ?? "" },
                    { "ResourceName", targetAction.Authorization?.ResourceName ?? "" },
                    { "IpAddress", httpContext?.Connection?.RemoteIpAddress?.ToString() ?? "" },
                    { "PageAccessed", httpContext?.Request?.Path.ToString() ?? "" },
                    { "UrlReferrer", GetReferrerUrl(httpContext) ?? "" }
                };

                // The record is inserted with UserId null, so it carries no user of its own.
                TalteRexComponentActionRequest insertRecordActionRequest = new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PLUGIN_AUDIT_LOGS",
                        Data = auditDictionary,
                        UserId = null
                    }
                };

                await PersistAuditLogAsync(insertRecordActionRequest);

                return InterceptorSuccess("Audit log added successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while adding an audit log");
                return InterceptorSuccess();
            }
        }

        /// <summary>
        /// Accepts only two payload shapes, tried in order: a string-to-string dictionary, then a
        /// string-to-object dictionary. A missing key, a blank value such as "  ", or any other
        /// payload type returns false with an empty name.
        /// </summary>
        private static bool TryGetTargetActionName(object obj, out string targetActionName)
        {
            targetActionName = string.Empty;

            if (obj is Dictionary<string, string> serializedDictionary
                && serializedDictionary.TryGetValue("Action", out string serializedValue)
                && !string.IsNullOrWhiteSpace(serializedValue))
            {
                targetActionName = serializedValue;
                return true;
            }

            if (obj is Dictionary<string, object> dictionary
                && dictionary.TryGetValue("Action", out object value)
                && !string.IsNullOrWhiteSpace(value?.ToString()))
            {
                // The null-forgiving operators hold here, because IsNullOrWhiteSpace already
                // rejected a null value and a null ToString result.
                targetActionName = value!.ToString()!;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a bare success result. A null message becomes an empty string, so callers never
        /// see a null Message.
        /// </summary>
        private static APIResult InterceptorSuccess(string? message = null)
        {
            return new APIResult
            {
                Success = true,
                Message = message ?? string.Empty
            };
        }

        /// <summary>
        /// Uses double-checked locking: the outer check avoids the lock once the dictionary exists,
        /// and the inner check stops two threads from both building it. If GetAllActions holds
        /// duplicate names, ToDictionary throws ArgumentException. The field then stays null, the
        /// next call tries again, and AddAuditLog's catch absorbs the exception.
        /// </summary>
        private TalteRexComponentAction GetActionByName(string actionName)
        {
            if (_actionsByName == null)
            {
                lock (_actionCacheLock)
                {
                    if (_actionsByName == null)
                    {
                        _actionsByName = _componentContext
                            .GetAllActions()
                            .ToDictionary(x => x.Name, StringComparer.InvariantCulture);
                    }
                }
            }

            return _actionsByName.TryGetValue(actionName, out var action) ? action : null;
        }

        /// <summary>
        /// Swallows both failed results and exceptions, logging them, so a failed insert never
        /// reaches the intercepted call.
        /// </summary>
        private async Task PersistAuditLogAsync(TalteRexComponentActionRequest request)
        {
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(request);
                if (!result.Success)
                {
                    _logger.LogWarning(
                        "Failed to persist audit log: {ErrorCode} {Message}",
                        result.ErrorCode,
                        result.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist audit log");
            }
        }

        /// <summary>
        /// Returns the Referer header as a normalised absolute URI. A missing header, a blank value
        /// or a relative value such as "/home" gives null, and any exception is swallowed and also
        /// gives null.
        /// </summary>
        private static string GetReferrerUrl(HttpContext httpContext)
        {
            try
            {
                if (httpContext?.Request?.Headers.TryGetValue("Referer", out var referrer) == true)
                {
                    var refStr = referrer.ToString();
                    if (!string.IsNullOrWhiteSpace(refStr) && Uri.TryCreate(refStr, UriKind.Absolute, out var uri))
                    {
                        return uri.AbsoluteUri;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// With filter text, every record is loaded, matched in memory, and then paged by the
        /// provider's ApplySettings action over the matched list. Without filter text, the provider
        /// pages the query directly.
        /// </summary>
        public async Task<APIResult> GetAuditLogs(object obj)
        {
            try
            {
                GetAuditLogsModel request = ActionHelper.DeserializeSingleValue<GetAuditLogsModel>(obj);
                string filterText = request?.FilterText;

                // A null request, or a request with no paging values, passes -1 for both PageSize
                // and Page, leaving their meaning to the provider.
                SelectSettings selectSettings = new SelectSettings
                {
                    PageSize = request?.PageSize ?? -1,
                    Page = request?.Page ?? -1
                };

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    List<Dictionary<string, object>> logsRecords = await FilterLogs(filterText);
                    if (logsRecords.Count == 0)
                    {
                        // An empty match goes through the same ApplySettings path, so it is shaped
                        // like a paged result instead of being a bare empty list.
                        return await ReturnEmptyAuditLogs(selectSettings);
                    }
                    APIResult result = AuditSuccessCodeExtension.Audit(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(logsRecords);
                    return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).ApplySettings,
                        Data = new ApplySettingsModel
                        {
                            Result = result,
                            SelectSettings = selectSettings
                        }
                    });
                }
                return await GetAuditLogsRecords(selectSettings);
                }
                catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                // Any exception, including one from deserialization or from creating the
                // collection, becomes a generic error that carries the exception message.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }

        private static string GetCollectionDefinitionFileName()
        {
            return "OBROVIK_PLUGIN_AUDIT_LOGS.json";
        }

        /// <summary>
        /// Matching either the error code or the message is enough to recognise the case, so
        /// providers that set only one of them are still handled.
        /// </summary>
        private static bool IsNoDataFound(APIResult result)
        {
            return result != null && !result.Success
                   && (result.ErrorCode == "DB712" || result.Message == "OBROVIK_PROVIDER_DATABASE_NO_DATA_FOUND");
        }

        private static bool IsCollectionNotFound(APIResult result)
        {
            // A missing-attributes message is treated the same as a missing collection, so it also
            // triggers creation of the collection and one retry.
            return result != null && !result.Success
                   && (result.ErrorCode == "DBC02" || result.Message == "OBROVIK_PROVIDER_DATABASE_COLLECTION_NOT_FOUND"
                       || result.Message == "OBROVIK_PROVIDER_DATABASE_ATTRIBUTES_MISSING");
        }

        private static bool IsCollectionAlreadyExists(APIResult result)
        {
            return result != null && !result.Success
                   && (result.ErrorCode == "DB709" || result.Message == "OBROVIK_PROVIDER_DATABASE_COLLECTION_ALREADY_EXISTS");
        }

        private static bool IsCollectionInformationAlreadyExists(APIResult result)
        {
            // Broader than IsCollectionAlreadyExists: it also accepts a creation-failed message,
            // or "23505" anywhere in the additional error information. It is used only to hold
            // back a warning after registration.
            return result != null && !result.Success
                   && (IsCollectionAlreadyExists(result)
                       || result.Message == "OBROVIK_PROVIDER_DATABASE_COLLECTION_CREATION_FAILED"
                       || ((result.AdditionalErrorInformation?.Contains("23505", StringComparison.Ordinal)) ?? false));
        }

        /// <summary>
        /// Wraps an empty list in the DATA_LOADED result and runs it through ApplySettings, so
        /// empty responses match the shape of paged responses.
        /// </summary>
        private async Task<APIResult> ReturnEmptyAuditLogs(SelectSettings selectSettings)
        {
            APIResult result = AuditSuccessCodeExtension.Audit(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(new List<Dictionary<string, object>>());
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).ApplySettings,
                Data = new ApplySettingsModel
                {
                    Result = result,
                    SelectSettings = selectSettings
                }
            });
        }

        /// <summary>
        /// Creates the collection and, only when creation succeeds, registers its information. An
        /// already-existing collection is treated as normal. Other failures are only logged, and
        /// callers simply retry their read.
        /// </summary>
        private async Task EnsureAuditLogsCollectionAsync()
        {
            // The object read from the file is cast to CollectionDefinition below. Any other type
            // throws InvalidCastException, which propagates to the caller's caller.
            object collectionDefinition = _componentContext.Storage.ReadFileFromInstallation(GetCollectionDefinitionFileName());

            APIResult schemaResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = (CollectionDefinition)collectionDefinition }
            });

            if (schemaResult.Success)
            {
                APIResult dataResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel { CollectionDefinition = (CollectionDefinition)collectionDefinition }
                });

                // A registration result is logged only when it fails for a reason other than the
                // information already existing.
                if (!dataResult.Success && !IsCollectionInformationAlreadyExists(dataResult))
                {
                    _logger.LogWarning("Failed to register audit logs collection information: {Message}", dataResult.Message);
                }

                return;
            }

            if (!IsCollectionAlreadyExists(schemaResult))
            {
                _logger.LogWarning("Failed to create audit logs collection: {Message}", schemaResult.Message);
            }
        }

        /// <summary>
        /// Tries the read, and on a missing collection creates it and retries once. The not-found
        /// check comes before the no-data check, so a retry that reports no data still becomes an
        /// empty page. For example, DBC02 leads to ensure and retry; DB712 on the retry leads to
        /// ReturnEmptyAuditLogs.
        /// </summary>
        private async Task<APIResult> GetAuditLogsRecords(SelectSettings selectSettings)
        {
            TalteRexComponentActionRequest getReq = new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_AUDIT_LOGS",
                    SelectSettings = selectSettings
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(getReq);
            if (result.Success)
            {
                return result;
            }

            if (IsCollectionNotFound(result))
            {
                await EnsureAuditLogsCollectionAsync();
                result = await _componentContext.Actions.RunAction(getReq);
                if (result.Success)
                {
                    return result;
                }
            }

            if (IsNoDataFound(result))
            {
                return await ReturnEmptyAuditLogs(selectSettings);
            }

            // Any other failure, including a retry that still reports a missing collection, is
            // returned to the caller unchanged.
            return result;
        }
        /// <summary>
        /// Keeps records in which any value contains the filter text, ignoring case. IndexOf on a
        /// null value gives a null int?, and null &gt;= 0 is false, so null values never match. For
        /// example, "records" matches an Action value of "GetRecords".
        /// </summary>
        private async Task<List<Dictionary<string, object>>> FilterLogs(string filterText)
        {
            List<Dictionary<string, object>> logs = await LoadAllAuditLogs();
            if (logs.Count == 0)
            {
                return logs;
            }

            return logs.Where(item => item.Values.Any(value => value?.ToString()?.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        }

        /// <summary>
        /// No SelectSettings are sent, so the whole collection is fetched. Provider failures never
        /// throw out of here: they log a warning and return an empty list.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> LoadAllAuditLogs()
        {
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_AUDIT_LOGS"
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);
            if (result.Success)
            {
                // Data of any type other than a list of dictionaries also yields an empty list.
                return result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
            }

            if (IsCollectionNotFound(result))
            {
                await EnsureAuditLogsCollectionAsync();
                result = await _componentContext.Actions.RunAction(actionRequest);
                if (result.Success)
                {
                    return result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                }
            }

            if (IsNoDataFound(result))
            {
                return new List<Dictionary<string, object>>();
            }

            _logger.LogWarning("Failed to load audit logs: {Message}", result.Message);
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// There is no try/catch here, so deserialization or action exceptions reach the caller.
        /// The provider's delete result is returned as it is.
        /// </summary>
        public async Task<APIResult> DeleteAuditLog(object obj)
        {
            DeleteAuditLogModel request = ActionHelper.DeserializeSingleValue<DeleteAuditLogModel>(obj);
            Guid id = request?.Id ?? Guid.Empty;

            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_AUDIT_LOGS",
                    Id = id
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }

        public async Task<APIResult> DeleteAuditLogsByIds(object obj)
        {
            DeleteAuditLogsByIdsModel requestData = ActionHelper.DeserializeSingleValue<DeleteAuditLogsByIdsModel>(obj);
            // A null request, or one without Ids, sends an empty list to the provider.
            List<Guid> ids = requestData?.Ids ?? new List<Guid>();

            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_PLUGIN_AUDIT_LOGS",
                    Ids = ids
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }

        /// <summary>
        /// The first check reads the cache without the semaphore. The second check runs after
        /// waiting, because another caller may have refreshed the cache in the meantime. NONE is
        /// never cached, so while a plan has no tier, every call asks the licensing service again.
        /// A tier fetched at time t is reused until t plus five minutes.
        /// </summary>
        private async Task<AuditTierLevel> GetAuditTier()
        {
            if (_cachedAuditTier.HasValue && DateTime.UtcNow < _auditTierCacheExpiry)
            {
                return _cachedAuditTier.Value;
            }

            // Waits without a timeout or cancellation token, so callers queue behind one slow
            // licensing call.
            await _auditTierLock.WaitAsync();
            try
            {
                if (_cachedAuditTier.HasValue && DateTime.UtcNow < _auditTierCacheExpiry)
                {
                    return _cachedAuditTier.Value;
                }

                AuditTierLevel tier = await FetchAuditTierFromEntitlements();
                if (tier != AuditTierLevel.NONE)
                {
                    _cachedAuditTier = tier;
                    _auditTierCacheExpiry = DateTime.UtcNow.Add(AuditTierCacheDuration);
                }
                else
                {
                    _cachedAuditTier = null;
                    _auditTierCacheExpiry = DateTime.MinValue;
                }

                return tier;
            }
            finally
            {
                // Releasing in finally keeps a throwing fetch from leaving the semaphore held,
                // which would block every later tier check.
                _auditTierLock.Release();
            }
        }

        /// <summary>
        /// A null entitlement, or a value that is not one of the three known names, maps to NONE.
        /// </summary>
        private async Task<AuditTierLevel> FetchAuditTierFromEntitlements()
        {
            OBROVIKEntitlementItem entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_AUDIT_TIER");
            if (entitlement == null)
            {
                _logger.LogDebug("Audit tier entitlement {EntitlementCode} was not returned by the licensing service.", "OBROVIK_AUDIT_TIER");
                return AuditTierLevel.NONE;
            }

            // Trimming and upper-casing make " basic " map to BASIC.
            string tier = entitlement.Value.Trim().ToUpperInvariant();
            return tier switch
            {
                "BASIC" => AuditTierLevel.BASIC,
                "ADVANCED" => AuditTierLevel.ADVANCED,
                "ENTERPRISE" => AuditTierLevel.ENTERPRISE,
                _ => AuditTierLevel.NONE
            };
        }

        /// <summary>
        /// NONE fails whether or not a tier is required. Otherwise the result fails only when the
        /// current tier is ordered below requiredTier. A null featureName concatenates as empty,
        /// giving " is not allowed in your plan." The success result carries the current tier's
        /// name.
        /// </summary>
        public async Task<APIResult> CheckAuditTier(AuditTierLevel? requiredTier = null, string featureName = null)
        {
            AuditTierLevel currentTier = await GetAuditTier();

            if (currentTier == AuditTierLevel.NONE)
            {
                return AuditErrorCodeExtension.Audit(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult(featureName + " is not allowed in your plan.");
            }

            if (requiredTier.HasValue && currentTier < requiredTier.Value)
            {
                return AuditErrorCodeExtension.Audit(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult($"Your plan does not allow {featureName}. Upgrade to {requiredTier} or higher.");
            }

            return AuditSuccessCodeExtension.Audit(SuccessCodes.Get()).ENTITLEMENT_VERIFIED.GetAPIResult(new { CurrentTier = currentTier.ToString() });
        }
    }
}
