/*
 * Manages this provider's lifecycle and its data-access helpers. It picks the database plugin that
 * answers queries, validates the connection name, and installs or removes the provider's own
 * registry collections across installation phases. Between loads it keeps a set of component actor
 * ids and a per-collection flag for the Organization attribute, and it exposes the unscoped
 * queries it has recorded. Actor loading and audit-key repair each go through their own semaphore.
 * Plugin calls are wrapped by CallPlugin, and failures end up as logged warnings or APIResult
 * errors rather than exceptions.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Core.Environment;
using TalteRex.Provider.Database.Helpers;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.Linq;

namespace TalteRex.Provider.Database
{
    public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
    {
        /// <summary>
        /// Collection cache passed in by the host and kept for the provider's lifetime.
        /// </summary>
        private readonly DatabaseCollectionCache _collectionCache;
        /// <summary>
        /// Not readonly: the plugin held here is not fixed at construction.
        /// </summary>
        IDatabaseProviderPlugin? DatabaseProviderPlugin;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<DatabaseProvider> _logger;
        private readonly IComponentContext _componentContext;
        private readonly IHWSEntitlements _obrovikEntitlements;
        /// <summary>
        /// Attribute name for user access, kept next to the Organization attribute used for
        /// isolation.
        /// </summary>
        private const string UserAccessAttribute = "UserAccess";

        // Logical collection of component/plugin actors.
        private const string ActorsCollection = "OBROVIK_CORE_ACTORS";

        // Runtime isolation switch.
        private const string IsolationSwitchKey = "OBROVIK_PROVIDER_DATABASE_ORGANIZATION_ISOLATION";
        /// <summary>
        /// Config key for the collection ownership mode; the three constants below are the values
        /// it accepts.
        /// </summary>
        private const string OwnershipModeKey = "OBROVIK_PROVIDER_DATABASE_COLLECTION_OWNERSHIP";
        private const string OwnershipModeLog = "log";
        private const string OwnershipModeEnforce = "enforce";
        private const string OwnershipModeOff = "off";
        /// <summary>
        /// Attribute name that marks a collection as organization-scoped;
        /// HasOrganizationAttributeAsync matches it ignoring case.
        /// </summary>
        private const string IsolationOrganization = "Organization";
        private const string IsolationNone = "None";
        /// <summary>
        /// Column names in the collection registry that hold a collection's isolation mode and its
        /// reason.
        /// </summary>
        private const string IsolationColumn = "Isolation";
        private const string IsolationReasonColumn = "IsolationReason";

        /// <summary>
        /// Static, so one flag covers every provider instance; volatile, so a write on one thread
        /// is seen by readers on other threads.
        /// </summary>
        private static volatile bool _registryHasIsolationColumns;

        /// <summary>
        /// Rebuilds the set of actor ids whose Type is COMPONENT or CORE from the actors
        /// collection.
        /// </summary>
        private async Task ReloadComponentActorsAsync()
        {
            // A zero timeout makes this a try-lock: if a reload is already running, this call
            // returns at once instead of queueing a second load.
            if (!await ComponentActorsGate.WaitAsync(0)) return;
            try
            {
                // Loading actors must not depend on actor access.
                using (BeginOwnInternalAccess())
                {
                    // The actors collection's schema is resolved with no connection name.
                    var designer = QueryDesigner.CreateDesigner(DatabaseSchemaNames.Resolve(ActorsCollection,null), DatabaseQueryAction.GetMultipleRecords, ActorsCollection);
                    var query = await CallPlugin(async plugin =>
                    {
                        var code = DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).DATA_LOADED;
                        var rows = await plugin.BuildAndQueryDictionaryAsync(designer, 0);
                        return code.GetAPIResult(rows.ToList());
                    });

                    // The set is replaced only when the query succeeds, so a failed load keeps the
                    // previous set.
                    if (query.Success && query.Data is List<Dictionary<string, object?>> rows)
                    {
                        // Example: rows {Type COMPONENT, Id valid guid}, {Type USER, ...} and
                        // {Type CORE, Id "x"} give a set of one id; "x" fails to parse, becomes
                        // Guid.Empty and is filtered out.
                        _componentActors = rows
                            .Where(r => r.GetValueOrDefault("Type")?.ToString() is "COMPONENT" or "CORE")
                            .Select(r => Guid.TryParse(r.GetValueOrDefault("Id")?.ToString(), out var id) ? id : Guid.Empty)
                            .Where(id => id != Guid.Empty)
                            .ToHashSet();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level only; the caller never sees them.
                _logger.LogDebug(ex, "[Actors] Loading component actors");
            }
            finally
            {
                // Set in finally, so the timestamp records the last attempt, including failed or
                // thrown ones, not the last success.
                _componentActorsLoadedAt = DateTime.UtcNow;
                ComponentActorsGate.Release();
            }
        }

        /// <summary>
        /// Ensures the audit foreign keys on the given schemas, or, when none are given, on
        /// the actor schema and the schemas of all registered collections.
        /// </summary>
        private async Task EnsureAuditKeysAsync(IEnumerable<string>? schemas = null)
        {
            // Unlike the actor reload, this waits for the gate, so concurrent calls run one after
            // another and none is skipped.
            await AuditKeysGate.WaitAsync();
            try
            {
                try
                {
                    // Null and an empty list both mean the default set: the actor schema plus each
                    // registered collection's isolation schema.
                    var schemaSet = schemas?.ToList() ?? [];
                    if (schemaSet.Count == 0)
                    {
                        schemaSet.Add(DatabaseSchemaNames.Resolve(ActorsCollection, null));
                        foreach (var row in await LoadCollectionInformationRowsAsync())
                        {
                            var collection = row.GetValueOrDefault("Collection")?.ToString() ?? "";
                            // Registry rows with a missing or empty Collection value are skipped.
                            if (collection.Length > 0)
                            {
                                schemaSet.Add(await IsolationSchemaAsync(collection));
                            }
                        }
                    }
                    // Distinct drops repeats, for example when two collections resolve to the same
                    // schema or a caller passes one twice.
                    var result = await CallPlugin(plugin => plugin.DatabaseStatements.EnsureAuditForeignKeys(schemaSet.Distinct()));
                    if (!result.Success)
                    {
                        _logger.LogWarning("[Actors] Audit foreign keys: {Code} {Info}", result.ErrorCode, result.AdditionalErrorInformation);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged as warnings and not rethrown, so callers go on as if the
                    // keys were ensured.
                    _logger.LogWarning(ex, "[Actors] Audit foreign keys");
                }
            }
            finally
            {
                AuditKeysGate.Release();
            }
        }

        /// <summary>
        /// Returns a new list ordered by Count, highest first, so the most frequently recorded
        /// unscoped queries come first.
        /// </summary>
        internal static List<UnscopedQuery> GetUnscopedQueries()
            => UnscopedQueries.Values.OrderByDescending(q => q.Count).ToList();

        /// <summary>
        /// True when the collection defines an Organization attribute.
        /// Cached per collection once the lookup succeeds.
        /// </summary>
        private async Task<bool> HasOrganizationAttributeAsync(string collection)
        {
            // A cached answer, true or false, skips the attribute lookup.
            if (CollectionHasOrganization.TryGetValue(collection, out var cached))
            {
                return cached;
            }

            var attributes = await GetCollectionAttributes(new GetCollectionAttributesModel { Collection = collection });
            // Anything other than a List of AttributeInfo, such as null data on failure, gives
            // false.
            var has = attributes.Data is System.Collections.Generic.List<AttributeInfo> list
                && list.Any(a => string.Equals(a.Name, IsolationOrganization, StringComparison.OrdinalIgnoreCase));
            // Only successful lookups are cached, so a failed lookup returns false this time and
            // is tried again on the next call.
            if (attributes.Success)
            {
                CollectionHasOrganization[collection] = has;
            }
            return has;
        }

        public override bool IsRequired => true;

        public override string GetCode() => "OBROVIK_PROVIDER_DATABASE";

        /// <summary>
        /// The component counts as loaded when the context offers at least one database plugin;
        /// none gives COMPONENT_NOT_LOADED.
        /// </summary>
        public override void Load()
        {
            bool isLoaded = true;
            if (!_componentContext.GetProviderPlugins().OfType<IDatabaseProviderPlugin>().ToList().Any())
            {
                isLoaded = false;
            }

            Status = isLoaded ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult() : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Only the platform connection is supported: every name that
        /// DatabaseConnectionNames.Resolve does not map to "platform", in any letter case, throws.
        /// The name is used for this check alone; the plugin returned does not depend on it.
        /// </summary>
        private IDatabaseProviderPlugin ResolvePlugin(string? connectionName)
        {
            var plugins = _componentContext.GetProviderPlugins().OfType<IDatabaseProviderPlugin>().ToList();
            if (!plugins.Any())
            {
                throw new TalteRexException(ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).PLUGIN_NOT_FOUND);
            }
            // An unrecognised connection name fails closed rather than answering from the wrong database.
            var resolved = DatabaseConnectionNames.Resolve(connectionName);
            if (!string.Equals(resolved, "platform", StringComparison.OrdinalIgnoreCase))
            {
                throw new TalteRexException(ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND
                    .WithAdditionalInformation($"Unknown database connection '{resolved}'."));
            }

            // The context's default plugin wins when it is a database plugin; otherwise the first
            // database plugin is used.
            var preferred = _componentContext.GetProviderDefaultPlugin() as IDatabaseProviderPlugin ?? plugins.First();
            if (preferred == null)
            {
                throw new TalteRexException(ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).PLUGIN_NOT_FOUND);
            }

            // An unnamed connection of the resolved plugin takes the platform connection name.
            if (preferred.QueryExecutor?.Connection != null && string.IsNullOrWhiteSpace(preferred.QueryExecutor.Connection.Name))
            {
                // This changes the shared plugin's connection object, so later users of that
                // executor also see the name "platform".
                preferred.QueryExecutor.Connection.Name = "platform";
            }
            return preferred;
        }

        /// <summary>
        /// Stores the default database plugin code. A missing or blank choice, including a null
        /// configs dictionary, falls back to the code of the first provider plugin of any kind.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object?>? configs)
        {
            if (configs == null)
            {
                configs = new Dictionary<string, object?>();
            }

            var defaultPluginKey = OBROVIKConfiguration.Get().Provider().Database().DatabaseProviderDefaultPlugin;
            var selectedDefaultPlugin = configs.GetValueOrDefault(defaultPluginKey)?.ToString();
            if (string.IsNullOrWhiteSpace(selectedDefaultPlugin) && !_componentContext.GetProviderPlugins().Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }
            // The async config write is waited on synchronously, so this method returns only after
            // SetConfig completes.
            _componentContext.Config.SetConfig(GetCode(), defaultPluginKey, string.IsNullOrWhiteSpace(selectedDefaultPlugin)
                ? _componentContext.GetProviderPlugins().First().GetCode()
                : selectedDefaultPlugin).ConfigureAwait(false).GetAwaiter().GetResult();

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Each call handles one phase; the host calls the phases in turn. Collection definitions
        /// are read from the installation files, and the files are handled in list order.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?>? user)
        {
            try
            {
                List<string> collectionFiles = [
                    "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION.json",
                    "OBROVIK_PROVIDER_DATABASE_BINDINGS.json",
                    "OBROVIK_PROVIDER_DATABASE_SETTINGS.json"
                ];
                string code = GetCode();

                switch (phase)
                {
                    // Preliminary only creates the schema; collections come in the next phase.
                    case OBROVIKInstallationPhase.PreInstall:
                        return await CreateSchemaAction();
                    case OBROVIKInstallationPhase.Schema:
                        // The first collection that fails to create stops the loop, and its result
                        // is returned, so later files are not attempted.
                        foreach (var collectionFile in collectionFiles)
                        {
                            var schemaCreationResult = await CreateCollectionUsingDefinitionFileObject(new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collectionFile),
                            });

                            if (!schemaCreationResult.Success)
                            {
                                return schemaCreationResult;
                            }
                        }
                        return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                    case OBROVIKInstallationPhase.Data:
                        // Records each collection's information in the registry from the same
                        // definition files; default bindings are seeded only after both inserts
                        // succeed.
                        foreach (var collectionFile in collectionFiles)
                        {
                            var schemaInformationCreationResult = await InsertCollectionInformation(new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collectionFile),
                            });
                            if (!schemaInformationCreationResult.Success)
                            {
                                return schemaInformationCreationResult;
                            }
                        }
                        await SeedDefaultBindingsAsync();
                        return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                    case OBROVIKInstallationPhase.PostInstall:
                        return SuccessCodes.Get().TalteRex().POST_INSTALLED.GetAPIResult();
                }

                // Reached only for a phase value not handled above.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any exception becomes a generic error result holding the exception message, so
                // callers must check Success and not catch exceptions.
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Undoes Install through the component action pipeline, not by direct calls. Here the
        /// names carry no ".json" suffix because they name collections, not files.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                List<string> collectionFiles = [
                        "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                        "OBROVIK_PROVIDER_DATABASE_BINDINGS"
                ];
                string code = GetCode();

                switch (phase)
                {
                    case OBROVIKUnInstallationPhase.PreUninstall:
                        return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                    // Registry records are deleted first, under this provider's code; the
                    // collections themselves are dropped in SchemaUnInstall.
                    case OBROVIKUnInstallationPhase.Data:
                        foreach (var collectionFile in collectionFiles)
                        {
                            var deleteActionRequest = new TalteRexComponentActionRequest()
                            {
                                Action = ProviderActionsExtension.Provider(Actions.Get()).Database().DeleteCollectionInformation,
                                Data = new DeleteCollectionInformationModel
                                {
                                    Code = code,
                                    CollectionName = collectionFile
                                },
                            };

                            var actionResult = await componentContext.Actions.RunAction(deleteActionRequest);
                            if (!actionResult.Success)
                            {
                                return actionResult;
                            }
                        }
                        return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                    case OBROVIKUnInstallationPhase.Schema:

                        foreach (var collectionFile in collectionFiles)
                        {
                            var deleteActionRequest = new TalteRexComponentActionRequest()
                            {
                                Action = ProviderActionsExtension.Provider(Actions.Get()).Database().DeleteCollection,
                                Data = new DeleteCollectionModel
                                {
                                    Collection = collectionFile
                                },
                            };

                            // The first failed drop is returned at once, leaving any later
                            // collection in place.
                            var actionResult = await componentContext.Actions.RunAction(deleteActionRequest);
                            if (!actionResult.Success)
                            {
                                return actionResult;
                            }
                        }
                        return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Unlike Install, exceptions here become a generic error without being logged.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads every row of the authentication users collection and returns the Id of the first
        /// row, or Guid.Empty when no row comes back.
        /// </summary>
        private async Task<Guid> GetUserFromDataDictionary()
        {
            var userId = Guid.Empty;
            // Failures inside the plugin call become error results, so query.Data is then not a
            // row list and the method returns Guid.Empty.
            var query = await CallPlugin(async plugin =>
                {
                    try
                    {
                        var designer = QueryDesigner.CreateDesigner(plugin.DatabaseConstants.ResolveSchema("OBROVIK_PROVIDER_AUTHENTICATION_USERS", null), DatabaseQueryAction.GetMultipleRecords, "OBROVIK_PROVIDER_AUTHENTICATION_USERS");
                        var data = (await plugin.BuildAndQueryDictionaryAsync(designer)).ToList();
                        if (data == null || data.Count == 0)
                        {
                            return ErrorCodes.Get().Database().NO_DATA_FOUND.GetAPIResult("");
                        }

                        return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(data,null, "");
                    }
                    catch (TalteRexException ex)
                    {
                        return ex.GetAPIResult();
                    }
                    catch (Exception ex)
                    {
                        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
                    }
                });

            var data = query.Data as List<Dictionary<string, object?>>;


            // The cast to Guid? unboxes the stored value as-is.
            return (Guid?)data?.FirstOrDefault()?["Id"] ?? Guid.Empty;
        }
    }
}
