/*
 * Intercepts workspace actions and, when the cached licensed audit tier allows it, builds an audit
 * record from the action registry and the current HTTP request, then queues its insert into the
 * audit collection without waiting for it. The tier comes from an entitlement lookup that is
 * cached for five minutes behind a semaphore. When that cache is cold, AddAuditLog skips the entry
 * and warms the cache in the background, so calls made right after start-up or after the cache
 * expires are not recorded. Action definitions and their owning components are read once into
 * lazily built maps guarded by a single lock. Reads, in-memory filtering, paging and deletes all
 * run as database provider actions through the component context, and a read that finds the
 * collection missing creates it and retries once.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Audit.Interfaces;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using TalteRex.App.Audit.Extensions;
using TalteRex.App.Audit.Enums;
using TalteRex.App.Audit.Models;
using System.Runtime.CompilerServices;

namespace TalteRex.App.Audit;
public class AuditApp : TalteRexAppBase, IAuditApp
{
    private ILogger<AuditApp> _logger;
    private IHttpContextAccessor _httpContextAccessor;
    private readonly IHWSEntitlements _obrovikEntitlements;
    private readonly IComponentContext _componentContext;
    /// <summary>
    /// Null means no tier is cached. Only a tier other than NONE is ever stored here, so a NONE
    /// entitlement leaves the cache cold and is fetched again on later calls.
    /// </summary>
    private AuditTierLevel? _cachedAuditTier;
    /// <summary>
    /// Starts at MinValue so the very first TryGetCachedAuditTier call sees the cache as expired.
    /// Example: a tier fetched at 10:00 UTC stays valid until 10:05 UTC.
    /// </summary>
    private DateTime _auditTierCacheExpiry = DateTime.MinValue;
    /// <summary>
    /// Has a single permit, so only one entitlement fetch runs at a time; callers waiting on it
    /// re-check the cache before fetching again.
    /// </summary>
    private readonly SemaphoreSlim _auditTierLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Shared by both lazily built maps. Once built, each map is kept for the life of this
    /// instance.
    /// </summary>
    private readonly object _actionCacheLock = new object();
    /// <summary>
    /// Keyed by action name with a case-sensitive invariant comparer.
    /// </summary>
    private Dictionary<string, TalteRexComponentAction> _actionsByName;
    /// <summary>
    /// Maps an action name to the code and kind (App, Plugin, Provider or Core) of the component
    /// that declares it.
    /// </summary>
    private Dictionary<string, (string Code, string Kind)> _actionOwners;
    private static readonly TimeSpan AuditTierCacheDuration = TimeSpan.FromMinutes(5);

    public override string GetCode()
    {
        // AddAuditLog compares action names against this same prefix, spelled as a literal, to
        // avoid auditing this app's own actions.
        return "OBROVIK_APP_AUDIT";
    }

    public override void Load()
    {
        // Load does no work of its own; it only marks the component as loaded.
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        // Each call runs one installation phase. Any exception is turned into a GENERIC error
        // result carrying the exception message instead of being thrown.
        try
        {
            var collectionDefinitionFiles = new List<string>
            {
                GetCollectionDefinitionFileName(),
            };

            var providerCode = GetCode();

            // The pre-install phase has nothing to prepare and returns at once.
            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Schema)
            {
                // Files are processed in order, and the first failing provider result is returned
                // unchanged, which stops the loop.
                foreach (var file in collectionDefinitionFiles)
                {
                    var collectionDefinitionObj = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file)
                        }
                    };

                    var createCollectionResult =
                        await componentContext.Actions.RunAction(collectionDefinitionObj);

                    if (!createCollectionResult.Success)
                        return createCollectionResult;
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }

            // The data phase registers collection information built from the same definition file
            // that the schema phase used to create the collection.
            if (phase == OBROVIKInstallationPhase.Data)
            {
                foreach (var file in collectionDefinitionFiles)
                {
                    var insertCollectionInformationReq = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file)
                        }
                    };

                    var insertCollectionInformationResult = await componentContext.Actions.RunAction(insertCollectionInformationReq);

                    if (!insertCollectionInformationResult.Success)
                        return insertCollectionInformationResult;
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            // Any phase not handled above counts as a completed install without doing any work.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult( "Plugin call failed: " + ex.Message);
        }
    }

    public AuditApp(IComponentContext componentContext, ILogger<AuditApp> logger, IHttpContextAccessor httpContextAccessor, IHWSEntitlements obrovikEntitlements)
    {
        // A missing component context or entitlements service fails construction at once. The
        // logger and the HTTP context accessor are not checked.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in Audit.");
        _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIKEntitlements must be provided via factory in Audit.");
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public Task<APIResult> AddAuditLog(object? obj)
    {
        // Every path, including the catch block, returns a successful result, so auditing never
        // turns the intercepted action into a failure.
        try
        {
            if (!TryGetTargetActionName(obj, out string targetActionName))
            {
                _logger.LogDebug("AddAuditLog skipped: action name missing from interceptor payload.");
                return Task.FromResult(InterceptorSuccess());
            }

            // Names starting with this app's code are never audited, so listing or deleting audit
            // entries does not create new entries.
            if (targetActionName.StartsWith("OBROVIK_APP_AUDIT", StringComparison.Ordinal))
            {
                return Task.FromResult(InterceptorSuccess());
            }

            // Fast-path (non-blocking): only decide when we already have a cached tier.
            if (!TryGetCachedAuditTier(out var cachedTier))
            {
                _ = WarmAuditTierCacheAsync();
                _logger.LogDebug(
                    "AddAuditLog skipped for {Action}: audit tier cache cold; warming in background.",
                    targetActionName);
                return Task.FromResult(InterceptorSuccess());
            }

            if (cachedTier < AuditTierLevel.BASIC)
            {
                _logger.LogDebug(
                    "AddAuditLog skipped for {Action}: audit tier {Tier} is below BASIC.",
                    targetActionName,
                    cachedTier);
                return Task.FromResult(InterceptorSuccess());
            }

            // An action that is missing from the registry is skipped with a warning, so records
            // are only written for known actions.
            var actionDefinition = GetActionByName(targetActionName);
            if (actionDefinition == null)
            {
                _logger.LogWarning("AddAuditLog skipped: action {Action} was not found in the registry.", targetActionName);
                return Task.FromResult(InterceptorSuccess());
            }

            // There may be no HTTP context, for example when the action is not called from a
            // request. In that case the IP address, page and referrer fields become empty strings
            // rather than being left out.
            var httpContext = _httpContextAccessor.HttpContext;
            // An action that no component declares yields empty strings for ResourceType and
            // ResourceName.
            var owner = GetActionOwner(targetActionName);
            var record = new Dictionary<string, object>
            {
                { "Action", targetActionName },
                { "ResourceAction", actionDefinition.IsPublic ? "Public" : "Protected" },
                { "ResourceType", owner.Kind },
                { "ResourceName", owner.Code },
                { "IpAddress", httpContext?.Connection?.RemoteIpAddress?.ToString() ?? "" },
                { "PageAccessed", httpContext?.Request?.Path.ToString() ?? "" },
                { "UrlReferrer", GetReferrerUrl(httpContext) ?? "" }
            };

            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_APP_AUDIT_LOGS",
                    Data = record,
                    UserId = null
                }
            };

            // Runs without being awaited, so the insert may finish after this method returns. Its
            // failures show up only in the log, never in the returned result.
            _ = PersistAuditLogAsync(request);

            return Task.FromResult(InterceptorSuccess("Audit log queued"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while adding an audit log");
            return Task.FromResult(InterceptorSuccess());
        }
    }

    /// <summary>
    /// Accepts only the two dictionary shapes below, each holding a non-blank Action entry. Any
    /// other payload, including null, returns false and leaves the output as an empty string.
    /// </summary>
    private static bool TryGetTargetActionName(object? obj, out string targetActionName)
    {
        targetActionName = string.Empty;

        if (obj is Dictionary<string, string> stringData &&
            stringData.TryGetValue("Action", out var actionFromString) &&
            !string.IsNullOrWhiteSpace(actionFromString))
        {
            targetActionName = actionFromString;
            return true;
        }

        // The entry's value may be any object; its ToString result is used as the action name.
        if (obj is Dictionary<string, object?> objectData &&
            objectData.TryGetValue("Action", out var actionFromObject) &&
            !string.IsNullOrWhiteSpace(actionFromObject?.ToString()))
        {
            targetActionName = actionFromObject!.ToString()!;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A plain success result with no data. A null message becomes an empty string.
    /// </summary>
    private static APIResult InterceptorSuccess(string? message = null)
    {
        return new APIResult
        {
            Success = true,
            Message = message ?? string.Empty,
        };
    }

    /// <summary>
    /// Builds the name map on first use. The ??= inside the lock stops a second thread from
    /// rebuilding a map that another thread has already built.
    /// </summary>
    private TalteRexComponentAction? GetActionByName(string actionName)
    {
        if (_actionsByName == null)
        {
            lock (_actionCacheLock)
            {
                // ToDictionary throws if two registered actions share a name; in AddAuditLog that
                // exception is caught and logged, and the call still returns success.
                _actionsByName ??= _componentContext
                    .GetAllActions()
                    .ToDictionary(x => x.Name, x => x, StringComparer.InvariantCulture);
            }
        }

        if (!_actionsByName.TryGetValue(actionName, out var action))
        {
            return null;
        }

        return action;
    }

    /// <summary>
    /// Double-checked build of the owner map: the null check is repeated inside the lock so the map
    /// is built only once.
    /// </summary>
    private (string Code, string Kind) GetActionOwner(string actionName)
    {
        if (_actionOwners == null)
        {
            lock (_actionCacheLock)
            {
                if (_actionOwners == null)
                {
                    var owners = new Dictionary<string, (string Code, string Kind)>(StringComparer.InvariantCulture);
                    var components = _componentContext.GetAllComponents();

                    // The call order sets precedence. Because AddBackendActionOwners uses TryAdd,
                    // an action name declared by both an app and a plugin keeps the app as its
                    // owner.
                    AddBackendActionOwners(components?.Apps, "App", owners);
                    AddBackendActionOwners(components?.Plugins, "Plugin", owners);
                    AddBackendActionOwners(components?.Providers, "Provider", owners);
                    // Core is a single package, so it is wrapped in a one-element array to reuse
                    // the same helper. A null Core is passed on as null and adds nothing.
                    AddBackendActionOwners(components?.Core == null ? null : new[] { components.Core }, "Core", owners);

                    _actionOwners = owners;
                }
            }
        }

        return _actionOwners.TryGetValue(actionName, out var owner)
            ? owner
            : ("", "");
    }

    private static void AddBackendActionOwners(
        IEnumerable<TalteRexComponentPackage>? packages,
        string kind,
        Dictionary<string, (string Code, string Kind)> owners)
    {
        // Null package lists and packages without a backend or actions are treated as empty.
        foreach (var package in packages ?? Enumerable.Empty<TalteRexComponentPackage>())
        {
            foreach (var action in package?.Backend?.Actions ?? new List<TalteRexComponentAction>())
            {
                if (action is null || string.IsNullOrWhiteSpace(action.Name))
                {
                    continue;
                }

                // TryAdd keeps the first owner recorded for a name and ignores later duplicates
                // without throwing.
                owners.TryAdd(action.Name, (package!.Code, kind));
            }
        }
    }

    /// <summary>
    /// Never throws. Both a failed result and an exception are logged, because nothing awaits this
    /// task.
    /// </summary>
    private async Task PersistAuditLogAsync(TalteRexComponentActionRequest request)
    {
        try
        {
            var result = await _componentContext.Actions.RunAction(request);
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
    /// Any exception while reading headers is swallowed and gives null, which AddAuditLog stores as
    /// an empty string.
    /// </summary>
    private static string? GetReferrerUrl(HttpContext? httpContext)
    {
        try
        {
            if (httpContext?.Request?.Headers.TryGetValue("Referer", out var referer) == true)
            {
                var raw = referer.ToString();
                // A Referer header is used only if it parses as an absolute URI, and it is
                // returned in its normalized AbsoluteUri form; relative or malformed values fall
                // through.
                if (!string.IsNullOrWhiteSpace(raw) && Uri.TryCreate(raw, UriKind.Absolute, out var refererUri))
                {
                    return refererUri.AbsoluteUri;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public async Task<APIResult> GetAuditLogs(object? obj)
    {
        try
        {
            // Paging values that are missing become -1 and are passed on to the provider as is.
            var model = ActionHelper.DeserializeSingleValue<GetAuditLogsModel>(obj);
            var filterText = model?.FilterText;
            var selectSettings = new SelectSettings
            {
                PageSize = model?.PageSize ?? -1,
                Page = model?.Page ?? -1
            };

            // A filter is applied in memory over the whole collection, and the provider's
            // ApplySettings action then pages the filtered list. Without a filter, paging is done
            // by the GetRecords request itself.
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                var dataToFilter = await FilterLogs(filterText!);
                // An empty match still goes through ApplySettings, so filtered-empty and
                // unfiltered-empty responses have the same shape.
                if (dataToFilter.Count == 0)
                {
                    return await ReturnEmptyAuditLogs(selectSettings);
                }

                var action = SuccessCodes.Get().Audit().DATA_LOADED_SUCCESSFULLY.GetAPIResult(dataToFilter);

                var applySettingsReq = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().ApplySettings,
                    Data = new ApplySettingsModel
                    {
                        Result = action,
                        SelectSettings = selectSettings,
                    }
                };

                return await _componentContext.Actions.RunAction(applySettingsReq);
            }

            return await GetAuditLogsRecords(selectSettings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Used both as the installation file to read and, implicitly, as the collection name
    /// OBROVIK_APP_AUDIT_LOGS used in every request.
    /// </summary>
    private static string GetCollectionDefinitionFileName()
    {
        return "OBROVIK_APP_AUDIT_LOGS.json";
    }

    private static bool IsNoDataFound(APIResult result)
    {
        // Either the error code or the message is enough for a match. A null or successful result
        // never matches. The same pattern is used by the three checks below.
        return result != null && !result.Success
               && (result.ErrorCode == "DB712" || result.Message == "OBROVIK_PROVIDER_DATABASE_NO_DATA_FOUND");
    }

    private static bool IsCollectionNotFound(APIResult result)
    {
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
        // Besides an existing collection, a creation-failed message or the code 23505 in the
        // additional error information is also treated as information that is already registered.
        return result != null && !result.Success
               && (IsCollectionAlreadyExists(result)
                   || result.Message == "OBROVIK_PROVIDER_DATABASE_COLLECTION_CREATION_FAILED"
                   || (result.AdditionalErrorInformation?.Contains(
                       "23505",
                       StringComparison.Ordinal) ?? false));
    }

    /// <summary>
    /// Wraps an empty record list in the same success code that real data uses, and passes it
    /// through ApplySettings with the caller's paging values.
    /// </summary>
    private async Task<APIResult> ReturnEmptyAuditLogs(SelectSettings selectSettings)
    {
        var action = SuccessCodes.Get().Audit()
            .DATA_LOADED_SUCCESSFULLY.GetAPIResult(new List<Dictionary<string, object>>());

        var applySettingsReq = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().ApplySettings,
            Data = new ApplySettingsModel
            {
                Result = action,
                SelectSettings = selectSettings,
            }
        };

        return await _componentContext.Actions.RunAction(applySettingsReq);
    }

    /// <summary>
    /// Creates the AUDIT logs collection and registers its information when missing.
    /// </summary>
    private async Task EnsureAuditLogsCollectionAsync()
    {
        // The definition is read once and reused for both the create request and the information
        // request.
        var collectionDefinition = _componentContext.Storage.ReadFileFromInstallation(GetCollectionDefinitionFileName());

        var createReq = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
            Data = new CreateCollectionUsingDefinitionFileObjectModel
            {
                CollectionDefinition = collectionDefinition,
            },
        };

        var createResult = await _componentContext.Actions.RunAction(createReq);

        if (createResult.Success)
        {
            var insertInfoReq = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                Data = new InsertCollectionInformationModel
                {
                    CollectionDefinition = collectionDefinition,
                },
            };

            var insertInfoResult = await _componentContext.Actions.RunAction(insertInfoReq);
            // Information is registered only after a fresh create. An already-registered result is
            // accepted silently, and any other failure is only logged.
            if (!insertInfoResult.Success && !IsCollectionInformationAlreadyExists(insertInfoResult))
            {
                _logger.LogWarning("Failed to register audit logs collection information: {Message}", insertInfoResult.Message);
            }

            return;
        }

        // An existing collection is expected on this path and is not logged. This method never
        // throws on failed results, so the caller's retry decides the outcome.
        if (!IsCollectionAlreadyExists(createResult))
        {
            _logger.LogWarning("Failed to create audit logs collection: {Message}", createResult.Message);
        }
    }

    /// <summary>
    /// Order of handling: return success as is; if the collection is missing, create it and retry
    /// once; if there is no data, return an empty list; otherwise pass the provider's failure
    /// through.
    /// </summary>
    private async Task<APIResult> GetAuditLogsRecords(SelectSettings selectSettings)
    {
        var getReq = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel { Collection = "OBROVIK_APP_AUDIT_LOGS", SelectSettings = selectSettings }
        };

        var getResult = await _componentContext.Actions.RunAction(getReq);

        if (getResult.Success)
        {
            return getResult;
        }

        if (IsCollectionNotFound(getResult))
        {
            await EnsureAuditLogsCollectionAsync();
            getResult = await _componentContext.Actions.RunAction(getReq);

            if (getResult.Success)
            {
                return getResult;
            }
        }

        // Also reached when the retry after creating the collection reports no data, which is the
        // normal result for a collection that was just created.
        if (IsNoDataFound(getResult))
        {
            return await ReturnEmptyAuditLogs(selectSettings);
        }

        return getResult;
    }

    /// <summary>
    /// A record matches when any of its non-null values contains the filter text, ignoring case.
    /// Example: "getusers" matches a record whose Action is "OBROVIK_APP_X_GetUsers".
    /// </summary>
    private async Task<List<Dictionary<string, object>>> FilterLogs(string filterText)
    {
        var allLogs = await LoadAllAuditLogs();
        if (allLogs.Count == 0)
        {
            return allLogs;
        }

        return allLogs.Where(item => item.Values.Any(value =>
                value != null &&
                value.ToString()?.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0
            ))
            .ToList();
    }

    /// <summary>
    /// Requests the whole collection with no select settings. It follows the same
    /// missing-collection and no-data handling as GetAuditLogsRecords, but every failure ends as an
    /// empty list.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> LoadAllAuditLogs()
    {
        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel { Collection = "OBROVIK_APP_AUDIT_LOGS" }
        };

        var getAllResult = await _componentContext.Actions.RunAction(actionRequest);
        if (getAllResult.Success)
        {
            // If the provider returns data of any other type, it is treated as no records rather
            // than as an error.
            return getAllResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
        }

        if (IsCollectionNotFound(getAllResult))
        {
            await EnsureAuditLogsCollectionAsync();
            getAllResult = await _componentContext.Actions.RunAction(actionRequest);

            if (getAllResult.Success)
            {
                return getAllResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
            }
        }

        if (IsNoDataFound(getAllResult))
        {
            return new List<Dictionary<string, object>>();
        }

        // Any remaining failure is logged and turned into an empty list, so a filtered query
        // reports no matches instead of an error.
        _logger.LogWarning("Failed to load audit logs: {Message}", getAllResult.Message);
        return new List<Dictionary<string, object>>();
    }

    public async Task<APIResult> DeleteAuditLog(object? obj)
    {
        var model = ActionHelper.DeserializeSingleValue<DeleteAuditLogModel>(obj);
        // A missing model or id is sent to the provider as Guid.Empty.
        var id = model?.Id ?? Guid.Empty;

        var req = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel
            {
                Collection = "OBROVIK_APP_AUDIT_LOGS",
                Id = id
            }
        };

        return await _componentContext.Actions.RunAction(req);
    }

    public async Task<APIResult> DeleteAuditLogsByIds(object? obj)
    {
        var model = ActionHelper.DeserializeSingleValue<DeleteAuditLogsByIdsModel>(obj);
        // A missing model or id list is sent as an empty list.
        var ids = model?.Ids ?? new List<Guid>();

        var req = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
            Data = new DeleteRecordsByIdsModel
            {
                Collection = "OBROVIK_APP_AUDIT_LOGS",
                Ids = ids
            }
        };

        return await _componentContext.Actions.RunAction(req);
    }

    private bool TryGetCachedAuditTier(out AuditTierLevel tier)
    {
        // A cached tier is usable only while the current UTC time is strictly before the expiry.
        // Otherwise the output is NONE and the method returns false.
        if (_cachedAuditTier != null && DateTime.UtcNow < _auditTierCacheExpiry)
        {
            tier = _cachedAuditTier.Value;
            return true;
        }

        tier = AuditTierLevel.NONE;
        return false;
    }

    /// <summary>
    /// Errors are logged at debug level and swallowed, because AddAuditLog starts this task without
    /// awaiting it.
    /// </summary>
    private async Task WarmAuditTierCacheAsync()
    {
        try
        {
            await GetAuditTier();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Background audit tier cache warm failed.");
        }
    }

    /// <summary>
    /// Double-checked caching: a lock-free check first, then the same check again after taking the
    /// semaphore, so callers waiting on the lock reuse a tier that was just fetched.
    /// </summary>
    private async Task<AuditTierLevel> GetAuditTier()
    {
        if (TryGetCachedAuditTier(out var cachedTier))
        {
            return cachedTier;
        }

        await _auditTierLock.WaitAsync();
        try
        {
            if (TryGetCachedAuditTier(out cachedTier))
            {
                return cachedTier;
            }

            var fetchedTier = await FetchAuditTierFromEntitlements();
            // NONE clears the cache instead of storing it. Example: while the entitlement is
            // missing, each GetAuditTier call queries the service again, and AddAuditLog keeps
            // skipping.
            if (fetchedTier != AuditTierLevel.NONE)
            {
                _cachedAuditTier = fetchedTier;
                _auditTierCacheExpiry = DateTime.UtcNow.Add(AuditTierCacheDuration);
            }
            else
            {
                _cachedAuditTier = null;
                _auditTierCacheExpiry = DateTime.MinValue;
            }

            return fetchedTier;
        }
        finally
        {
            // Releasing in finally keeps the semaphore usable even when the fetch throws.
            _auditTierLock.Release();
        }
    }

    private async Task<AuditTierLevel> FetchAuditTierFromEntitlements()
    {
        var entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_AUDIT_TIER");
        if (entitlement == null)
        {
            _logger.LogDebug("Audit tier entitlement {EntitlementCode} was not returned by the licensing service.", "OBROVIK_AUDIT_TIER");
            return AuditTierLevel.NONE;
        }

        // The entitlement value is trimmed and upper-cased before matching, so " advanced " maps
        // to ADVANCED. Any unrecognized value maps to NONE.
        return entitlement.Value.Trim().ToUpperInvariant() switch
        {
            "BASIC" => AuditTierLevel.BASIC,
            "ADVANCED" => AuditTierLevel.ADVANCED,
            "ENTERPRISE" => AuditTierLevel.ENTERPRISE,
            _ => AuditTierLevel.NONE,
        };
    }

    /// <summary>
    /// Awaits the tier directly, fetching it if the cache is cold, unlike the non-blocking check in
    /// AddAuditLog.
    /// </summary>
    public async Task<APIResult> CheckAuditTier(AuditTierLevel? requiredTier = null, string featureName = null)
    {
        var tier = await GetAuditTier();

        if (tier == AuditTierLevel.NONE)
        {
            return ErrorCodes.Get().Audit().ENTITLEMENT_INSUFICENT.GetAPIResult(featureName + " is not allowed in your plan.");
        }

        // The required tier is enforced only when it is given, by comparing the enum values.
        // Without it, any tier other than NONE passes.
        if (requiredTier.HasValue && tier < requiredTier.Value)
        {
            return ErrorCodes.Get().Audit().ENTITLEMENT_INSUFICENT.GetAPIResult(
                $"Your plan does not allow {featureName}. Upgrade to {requiredTier} or higher.");
        }

        // On success, reports the current tier's name as CurrentTier.
        return SuccessCodes.Get().Audit().ENTITLEMENT_VERIFIED.GetAPIResult(new
        {
            CurrentTier = tier.ToString(),
        });
    }
}
