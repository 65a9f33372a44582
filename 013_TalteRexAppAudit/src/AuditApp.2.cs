/*
 * Audits component action calls and serves the stored audit records. AddAuditLog takes an
 * interceptor payload that names an action. It checks the audit tier from the entitlements
 * service, which is cached for five minutes behind a semaphore, and looks the action up in a name
 * map built on first use. It then inserts one record of authorization and HTTP request details
 * into the OBROVIK_APP_AUDIT_LOGS collection through the database provider. GetAuditLogs either
 * pages that collection through the provider, or loads every record, filters it in memory and has
 * the provider's ApplySettings action page the result. When a read reports the collection missing,
 * the collection is created and registered, and the read is retried once.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Audit.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.App.Audit.Enums;
using TalteRex.App.Audit.Interfaces;
using TalteRex.App.Audit.Models;


namespace TalteRex.App.Audit
{
    /// <summary>
    /// Instances share a tier cache and an action map between calls, so concurrent callers
    /// coordinate through _auditTierLock and _actionCacheLock.
    /// </summary>
    public class AuditApp : TalteRexAppBase, IAuditApp
    {
        /// <summary>
        /// How long a tier other than NONE is reused before the entitlement service is asked again;
        /// a NONE result is never cached.
        /// </summary>
        private static readonly TimeSpan AuditTierCacheDuration = TimeSpan.FromMinutes(5);

        private ILogger<AuditApp> _logger;
        private IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// DateTime.MinValue means no valid cache entry. It is read together with _cachedAuditTier
        /// and written only while _auditTierLock is held.
        /// </summary>
        private DateTime _auditTierCacheExpiry = DateTime.MinValue;
        private readonly IHWSEntitlements _obrovikEntitlements;
        private readonly SemaphoreSlim _auditTierLock = new SemaphoreSlim(1, 1);
        private readonly IComponentContext _componentContext;
        private readonly object _actionCacheLock = new object();
        /// <summary>
        /// Null when no tier is cached; GetAuditTier never stores NONE here.
        /// </summary>
        private AuditTierLevel? _cachedAuditTier;
        /// <summary>
        /// Built once, on the first lookup, and never rebuilt, so actions registered after that
        /// lookup are not found.
        /// </summary>
        private Dictionary<string, TalteRexComponentAction>? _actionsByName;

        /// <summary>
        /// AddAuditLog skips any action whose name starts with this same string.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_APP_AUDIT";
        }

        public override void Load()
        {
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// PreInstallation succeeds at once. Schema creates each collection from its definition
        /// file, and Data registers each definition. Any other phase returns COMPONENT_INSTALLED.
        /// The first failing provider result is returned unchanged and stops the loop. An exception
        /// becomes a GENERIC error carrying its message.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            try
            {
                // The list holds a single definition file, so each loop below sends one request.
                var definitionFilesName = new List<string> { GetCollectionDefinitionFileName() };
                string code = GetCode();

                if (phase == OBROVIKInstallationPhase.PreInstallation)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    foreach (var fileName in definitionFilesName)
                    {
                        var request = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.ReadFileFromInstallation(fileName)
                            }
                        };
                        var result = await componentContext.RunAction(request);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }

                // Registration is a separate phase from creation; EnsureAuditLogsCollectionAsync
                // repeats both steps in the same order when a read finds no collection.
                if (phase == OBROVIKInstallationPhase.Data)
                {
                    foreach (var fileName in definitionFilesName)
                    {
                        var request = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.ReadFileFromInstallation(fileName)
                            }
                        };
                        var result = await componentContext.RunAction(request);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Any phase not matched above lands here and does nothing beyond reporting
                // success.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }


        /// <summary>
        /// componentContext and obrovikEntitlements are required, and a null for either throws
        /// InvalidOperationException. The accessor and the logger are stored without checks.
        /// </summary>
        public AuditApp(IComponentContext componentContext, ILogger<AuditApp> logger, IHttpContextAccessor httpContextAccessor, IHWSEntitlements obrovikEntitlements)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in Audit.");
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIKEntitlements must be provided via factory in Audit.");
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Every path returns a successful interceptor result, including skips and caught
        /// exceptions, so a failure inside auditing reaches the caller as success. A record is
        /// written only when the payload names an action, the action is not this component's own,
        /// the tier is at least BASIC, and the action is in the registry.
        /// </summary>
        public async Task<APIResult> AddAuditLog(object obj)
        {
            try
            {
                if (!TryGetTargetActionName(obj, out var targetActionName))
                {
                    _logger.LogDebug("AddAuditLog skipped: action name missing from interceptor payload.");
                    return InterceptorSuccess();
                }

                // Leaves this component's own actions out of the log.
                if (targetActionName.StartsWith("OBROVIK_APP_AUDIT", StringComparison.Ordinal))
                {
                    return InterceptorSuccess();
                }

                var currentTier = await GetAuditTier();
                // Relies on the order of AuditTierLevel values: only tiers that compare at or
                // above BASIC go on to produce a record.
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

                // HttpContext is null outside a request. Each request field below then falls back
                // to an empty string, as do missing authorization values, so every record carries
                // all seven keys.
                HttpContext? httpContext = _httpContextAccessor.HttpContext;
                Dictionary<string, object> auditDictionary = new()
                {
                    { "Action", targetActionName },
                    { "ResourceAction", targetAction.Authorization?.Action ?? "" },
                    { "ResourceType", targetAction.Authorization?.ResourceType ?? "" },
                    { "ResourceName", targetAction.Authorization?.ResourceName ?? "" },
                    { "IpAddress", httpContext?.Connection?.RemoteIpAddress?.ToString() ?? "" },
                    { "PageAccessed", httpContext?.Request?.Path.ToString() ?? "" },
                    { "UrlReferrer", GetReferrerUrl(httpContext) ?? "" },
                };

                // This is the same collection that GetAuditLogs reads and the delete methods
                // remove from.
                var insertRecordActionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_AUDIT_LOGS",
                        Data = auditDictionary,
                        UserId = null
                    }
                };

                // A failed or throwing insert is logged inside PersistAuditLogAsync and not
                // rethrown, so the success message below is returned even then.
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
        /// Reads the "Action" key from either a string-valued or an object-valued dictionary. Any
        /// other payload type, a missing key, or a blank value gives false with an empty name.
        /// Example: a Dictionary&lt;string, object&gt; holding Action = 42 yields "42".
        /// </summary>
        private static bool TryGetTargetActionName(object? obj, out string targetActionName)
        {
            targetActionName = string.Empty;

            if (obj is Dictionary<string, string> stringDictionary &&
                stringDictionary.TryGetValue("Action", out var stringActionName) &&
                !string.IsNullOrWhiteSpace(stringActionName))
            {
                targetActionName = stringActionName;
                return true;
            }

            if (obj is Dictionary<string, object> objectDictionary &&
                objectDictionary.TryGetValue("Action", out var objectActionName) &&
                !string.IsNullOrWhiteSpace(objectActionName?.ToString()))
            {
                targetActionName = objectActionName.ToString()!;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a success result with no success or error code attached; the message defaults to
        /// empty.
        /// </summary>
        private static APIResult InterceptorSuccess(string? message = null)
            => new APIResult
            {
                Success = true,
                Message = message ?? string.Empty
            };

        /// <summary>
        /// Double-checked lazy build. The unlocked null check keeps later calls lock-free, and the
        /// ??= inside the lock stops two racing first callers from both building the map.
        /// ToDictionary throws on a duplicate action name, and AddAuditLog's catch turns that into
        /// a logged error and a success result.
        /// </summary>
        private TalteRexComponentAction? GetActionByName(string actionName)
        {
            if (_actionsByName == null)
            {
                lock (_actionCacheLock)
                {
                    _actionsByName ??= _componentContext.GetAllActions()
                        .ToDictionary(x => x.Name, StringComparer.InvariantCulture);
                }
            }

            // The invariant-culture comparer is case-sensitive, so the stored name and the payload
            // name must match in case.
            return _actionsByName.TryGetValue(actionName, out var action) ? action : null;
        }

        /// <summary>
        /// Logs both failed results and exceptions and returns normally, so AddAuditLog never
        /// learns the outcome.
        /// </summary>
        private async Task PersistAuditLogAsync(TalteRexComponentActionRequest request)
        {
            try
            {
                var result = await _componentContext.RunAction(request);
                if (!result.Success)
                {
                    _logger.LogWarning("Failed to persist audit log: {ErrorCode} {Message}", result.ErrorCode, result.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist audit log");
            }
        }

        /// <summary>
        /// Returns the Referer header only when it parses as an absolute URI, normalised through
        /// AbsoluteUri. A null context, blank or relative values, and malformed values give null.
        /// Example: "/home" is relative, so the result is null.
        /// </summary>
        private static string? GetReferrerUrl(HttpContext? httpContext)
        {
            try
            {
                if (httpContext?.Request?.Headers.TryGetValue("Referer", out var referrerHeader) == true)
                {
                    var referrer = referrerHeader.ToString();
                    if (!string.IsNullOrWhiteSpace(referrer) && Uri.TryCreate(referrer, UriKind.Absolute, out var referrerUri))
                    {
                        return referrerUri.AbsoluteUri;
                    }
                }
            }
            catch
            {
                // ignore malformed headers
            }

            return null;
        }

       /// <summary>
       /// Missing Page or PageSize values become -1 before they reach the provider. Without filter
       /// text, the provider pages the collection directly. With filter text, all records are
       /// loaded and matched here, and ApplySettings pages the matches.
       /// </summary>
       public async Task<APIResult> GetAuditLogs(object obj)
       {
            try
            {
                // Deserialization failures land in the catch below and come back as a GENERIC
                // error.
                var request = ActionHelper.DeserializeSingleValue<GetAuditLogsModel>(obj);

                string? filterText = request?.FilterText;
                SelectSettings selectSettings = new() {
                    PageSize = request?.PageSize ?? -1,
                    Page = request?.Page ?? -1
                };

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    var logsRecords = await FilterLogs(filterText);
                    // No matches still go through ReturnEmptyAuditLogs, which also runs
                    // ApplySettings, rather than returning a bare empty list.
                    if (logsRecords.Count == 0)
                    {
                        return await ReturnEmptyAuditLogs(selectSettings);
                    }

                    var tempResult = SuccessCodes.Get().Audit().DATA_LOADED_SUCCESSFULLY.GetAPIResult(logsRecords);
                    // The filtered list is wrapped in a success result first, because
                    // ApplySettings works on an APIResult rather than on raw records.
                    return await _componentContext.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().ApplySettings,
                        Data = new ApplySettingsModel()
                        {
                            Result = tempResult,
                            SelectSettings = selectSettings
                        }
                    });
                }

                return await GetAuditLogsRecords(selectSettings);
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
       }

        private static string GetCollectionDefinitionFileName() => "OBROVIK_APP_AUDIT_LOGS.json";

        /// <summary>
        /// Matches the provider's no-data failure by its error code or by its message text; a null
        /// or successful result never matches.
        /// </summary>
        private static bool IsNoDataFound(APIResult result) =>
            result != null &&
            !result.Success &&
            (result.ErrorCode == "DB712" ||
             result.Message == "OBROVIK_PROVIDER_DATABASE_NO_DATA_FOUND");

        /// <summary>
        /// Used by both read paths to decide whether to create the collection and retry.
        /// </summary>
        private static bool IsCollectionNotFound(APIResult result) =>
            result != null &&
            !result.Success &&
            (result.ErrorCode == "DBC02" ||
             result.Message == "OBROVIK_PROVIDER_DATABASE_COLLECTION_NOT_FOUND");

        private static bool IsCollectionAlreadyExists(APIResult result) =>
            result != null &&
            !result.Success &&
            (result.ErrorCode == "DB709" ||
             result.Message == "OBROVIK_PROVIDER_DATABASE_COLLECTION_ALREADY_EXISTS");

        /// <summary>
        /// Treats a failed registration as already done when the collection already exists, when
        /// the provider reports that collection creation failed, or when the extra error
        /// information contains the code 23505. EnsureAuditLogsCollectionAsync stays silent in
        /// those cases.
        /// </summary>
        private static bool IsCollectionInformationAlreadyExists(APIResult result) =>
            result != null &&
            !result.Success &&
            (IsCollectionAlreadyExists(result) ||
             result.Message == "OBROVIK_PROVIDER_DATABASE_COLLECTION_CREATION_FAILED" ||
             result.AdditionalErrorInformation?.Contains("23505", StringComparison.Ordinal) == true);

        /// <summary>
        /// Wraps an empty list in a DATA_LOADED_SUCCESSFULLY result and still runs ApplySettings,
        /// so paging settings are applied to it just as to real data.
        /// </summary>
        private async Task<APIResult> ReturnEmptyAuditLogs(SelectSettings selectSettings)
        {
            var result = SuccessCodes.Get().Audit().DATA_LOADED_SUCCESSFULLY.GetAPIResult(
                new List<Dictionary<string, object>>());

            return await _componentContext.RunAction(new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().ApplySettings,
                Data = new ApplySettingsModel()
                {
                    Result = result,
                    SelectSettings = selectSettings
                }
            });
        }

        /// <summary>
        /// Creates the audit collection from its installation definition file and then registers
        /// it, the same two steps as Install's Schema and Data phases. It returns nothing and
        /// throws nothing on a provider failure. An "already exists" outcome passes silently, and
        /// any other failure is logged as a warning; the callers then retry their read.
        /// </summary>
        private async Task EnsureAuditLogsCollectionAsync()
        {
            var collectionDefinition = _componentContext.ReadFileFromInstallation(GetCollectionDefinitionFileName());

            var schemaResult = await _componentContext.RunAction(new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel()
                {
                    CollectionDefinition = (CollectionDefinition)collectionDefinition
                }
            });

            // Registration runs only after a successful create, so a collection that already
            // existed is not registered again here.
            if (schemaResult.Success)
            {
                var dataResult = await _componentContext.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel()
                    {
                        CollectionDefinition = (CollectionDefinition)collectionDefinition
                    }
                });

                if (!dataResult.Success && !IsCollectionInformationAlreadyExists(dataResult))
                {
                    _logger.LogWarning(
                        "Failed to register audit logs collection information: {Message}",
                        dataResult.Message);
                }

                return;
            }

            if (!IsCollectionAlreadyExists(schemaResult))
            {
                _logger.LogWarning("Failed to create audit logs collection: {Message}", schemaResult.Message);
            }
        }

        /// <summary>
        /// Reads one page. On collection-not-found it creates the collection and retries once. A
        /// no-data failure from the first read or the retry becomes an empty successful page. Any
        /// other failure is returned unchanged, including a second not-found.
        /// </summary>
        private async Task<APIResult> GetAuditLogsRecords(SelectSettings selectSettings)
        {
            var getReq = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_APP_AUDIT_LOGS",
                    SelectSettings = selectSettings
                }
            };

            var result = await _componentContext.RunAction(getReq);
            if (result.Success)
            {
                return result;
            }

            if (IsCollectionNotFound(result))
            {
                await EnsureAuditLogsCollectionAsync();
                result = await _componentContext.RunAction(getReq);
                if (result.Success)
                {
                    return result;
                }
            }

            if (IsNoDataFound(result))
            {
                return await ReturnEmptyAuditLogs(selectSettings);
            }

            return result;
        }

        /// <summary>
        /// A record matches when the string form of any of its values contains the filter text,
        /// ignoring case. Example: the filter "post" matches a record whose PageAccessed is
        /// "/api/Posts". The whole collection is loaded on every call.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> FilterLogs(string filterText)
        {
            var logs = await LoadAllAuditLogs();
            if (logs.Count == 0)
            {
                return logs;
            }

            // Null values are skipped before ToString is called on them.
            return logs
                .Where(item => item.Values.Any(value =>
                    value != null &&
                    value.ToString()?.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
        }

        /// <summary>
        /// The request has no SelectSettings, so all records are requested. It follows the same
        /// create-and-retry-once path as GetAuditLogsRecords. Every failure ends as an empty list,
        /// as does Data that is not a list of dictionaries, so FilterLogs cannot tell an error from
        /// an empty log.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> LoadAllAuditLogs()
        {
            var actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_APP_AUDIT_LOGS"
                }
            };

            var result = await _componentContext.RunAction(actionRequest);
            if (result.Success)
            {
                return result.Data as List<Dictionary<string, object>> ??
                    new List<Dictionary<string, object>>();
            }

            if (IsCollectionNotFound(result))
            {
                await EnsureAuditLogsCollectionAsync();
                result = await _componentContext.RunAction(actionRequest);
                if (result.Success)
                {
                    return result.Data as List<Dictionary<string, object>> ??
                        new List<Dictionary<string, object>>();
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
        /// A missing Id becomes Guid.Empty and is still sent to the provider, whose result is
        /// returned unchanged. Unlike GetAuditLogs, this method does not catch exceptions from
        /// deserialization or from the action.
        /// </summary>
        public async Task<APIResult> DeleteAuditLog(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<DeleteAuditLogModel>(obj);
            Guid id = request?.Id ?? Guid.Empty;

            var actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel()
                {
                    Collection = "OBROVIK_APP_AUDIT_LOGS",
                    Id = id
                }
            };

            APIResult result = await _componentContext.RunAction(actionRequest);

            return result;
        }


        /// <summary>
        /// A missing list becomes an empty list, which is still passed to DeleteRecordsByIds; the
        /// provider result is returned unchanged.
        /// </summary>
        public async Task<APIResult> DeleteAuditLogsByIds(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteAuditLogsByIdsModel>(obj);
            var ids = requestData?.Ids ?? new List<Guid>();

            var actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel()
                {
                    Collection = "OBROVIK_APP_AUDIT_LOGS",
                    Ids = ids
                }
            };

            APIResult result = await _componentContext.RunAction(actionRequest);

            return result;
        }

        /// <summary>
        /// Double-checked cache. The first check avoids the semaphore on a hit. The second, made
        /// under the lock, stops callers that queued behind a refresh from fetching again. A tier
        /// other than NONE is cached for five minutes. NONE clears the cache, so the next call asks
        /// the entitlement service again.
        /// </summary>
        private async Task<AuditTierLevel> GetAuditTier()
        {
            if (_cachedAuditTier.HasValue && DateTime.UtcNow < _auditTierCacheExpiry)
            {
                return _cachedAuditTier.Value;
            }

            await _auditTierLock.WaitAsync();
            try
            {
                if (_cachedAuditTier.HasValue && DateTime.UtcNow < _auditTierCacheExpiry)
                {
                    return _cachedAuditTier.Value;
                }

                var tier = await FetchAuditTierFromEntitlements();
                // Not caching NONE means a plan without the entitlement triggers a service call on
                // every audited action.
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
                // Released in finally so that an exception from the entitlement call cannot leave
                // the semaphore held and block every later tier lookup.
                _auditTierLock.Release();
            }
        }

        /// <summary>
        /// Maps the trimmed, upper-cased entitlement value to a tier, so " advanced " becomes
        /// ADVANCED. A null entitlement or an unrecognised value gives NONE.
        /// </summary>
        private async Task<AuditTierLevel> FetchAuditTierFromEntitlements()
        {
            var entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_AUDIT_TIER");
            if (entitlement == null)
            {
                _logger.LogDebug("Audit tier entitlement {EntitlementCode} was not returned by the licensing service.", "OBROVIK_AUDIT_TIER");
                return AuditTierLevel.NONE;
            }

            // Value is "BASIC" | "ADVANCED" | "ENTERPRISE"
            var tier = entitlement.Value.Trim().ToUpperInvariant();
            return tier switch
            {
                "BASIC" => AuditTierLevel.BASIC,
                "ADVANCED" => AuditTierLevel.ADVANCED,
                "ENTERPRISE" => AuditTierLevel.ENTERPRISE,
                _ => AuditTierLevel.NONE
            };
        }

        /// <summary>
        /// NONE is rejected first, whatever the required tier. Otherwise the required tier, if
        /// given, is compared by enum order; with no required tier, any tier other than NONE
        /// passes. The success payload carries the tier name. featureName only feeds the messages,
        /// and a null leaves a blank in the text.
        /// </summary>
        public async Task<APIResult> CheckAuditTier(AuditTierLevel? requiredTier = null, string? featureName = null)
        {
            var currentTier = await GetAuditTier();

            if (currentTier == AuditTierLevel.NONE)
            {
                return ErrorCodes.Get().Audit().ENTITLEMENT_INSUFICENT.GetAPIResult($"{featureName} is not allowed in your plan.");
            }

            if (requiredTier.HasValue && currentTier < requiredTier.Value)
            {
                return ErrorCodes.Get().Audit().ENTITLEMENT_INSUFICENT.GetAPIResult($"Your plan does not allow {featureName}. Upgrade to {requiredTier} or higher.");
            }

            return SuccessCodes.Get().Audit().ENTITLEMENT_VERIFIED.GetAPIResult(new { Tier = currentTier.ToString() });
        }
    }
}
