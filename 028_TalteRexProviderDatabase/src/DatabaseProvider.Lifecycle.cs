/*
 * Lifecycle half of the database provider component: it reports whether any database plugin is
 * registered, picks the plugin for a connection name, stores the default-plugin setting, and runs
 * the install and uninstall phases for the provider's own two collections. Every step reaches
 * plugins, configuration, installation storage and the action pipeline through the shared
 * _componentContext. The install phases depend on each other's order: SchemaInstall creates the
 * collections, and DataInstall then writes one metadata row per collection into the
 * collection-information collection and seeds the default bindings. Metadata rows are stamped with
 * the Id of the first row found in the authentication users collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Provider.Database.Helpers;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Core.Environment;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider: TalteRexProviderBase, IDatabaseProvider
{
    private readonly DatabaseCollectionCache _collectionCache;
    private IDatabaseProviderPlugin DatabaseProviderPlugin;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<DatabaseProvider> _logger;
    private readonly IComponentContext _componentContext;
    public override bool IsRequired => true;
    /// <summary>
    /// This code is the component identity used as the configuration owner in SaveConfiguration and
    /// as the Code of metadata rows deleted during DataUnInstall.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_PROVIDER_DATABASE";
    }
    /// <summary>
    /// Load never throws. It only checks that at least one registered provider plugin implements
    /// IDatabaseProviderPlugin and sets Status to loaded or not loaded accordingly.
    /// </summary>
    public override void Load()
    {
        var hasValidDatabaseProvider = true;
        if (!_componentContext.GetProviderPlugins().OfType<IDatabaseProviderPlugin>().ToList().Any())
        {
            hasValidDatabaseProvider = false;
        }
        Status = hasValidDatabaseProvider
            ? TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult(null)
            : ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).COMPONENT_NOT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Picks the plugin that serves a connection. It throws PLUGIN_NOT_FOUND when no database
    /// plugin is registered. It also throws when the resolved name is anything other than
    /// "platform", compared case-insensitively, with the name added to the message. For example,
    /// "Platform" passes and "reporting" throws.
    /// </summary>
    private IDatabaseProviderPlugin ResolvePlugin(string? connectionName)
    {
        List<IDatabaseProviderPlugin> databaseProviderPlugins = _componentContext.GetProviderPlugins().OfType<IDatabaseProviderPlugin>().ToList();

        if (!databaseProviderPlugins.Any())
        {
            throw new TalteRexException(ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).PLUGIN_NOT_FOUND);
        }

        var requestedConnectionName = DatabaseConnectionNames.Resolve(connectionName);
        if (!string.Equals(requestedConnectionName, "platform", StringComparison.OrdinalIgnoreCase))
        {
            throw new TalteRexException(
                ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).PLUGIN_NOT_FOUND.WithAdditionalInformation(
                    $"Unknown database connection '{requestedConnectionName}'."));
        }

        // The `as` cast yields null when the context's default plugin is not a database plugin, so
        // the first registered database plugin is used instead.
        var defaultPlugin = _componentContext.GetProviderDefaultPlugin() as IDatabaseProviderPlugin ?? databaseProviderPlugins.First();
        if (defaultPlugin == null)
        {
            throw new TalteRexException(ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).PLUGIN_NOT_FOUND);
        }

        // This names an unnamed connection "platform" on the plugin instance itself, so every
        // later caller that receives the same plugin sees that name.
        if (defaultPlugin.QueryExecutor?.Connection != null
            && string.IsNullOrWhiteSpace(defaultPlugin.QueryExecutor.Connection.Name))
        {
            defaultPlugin.QueryExecutor.Connection.Name = "platform";
        }

        return defaultPlugin;
    }

    /// <summary>
    /// A null dictionary is treated as empty. The value is stored under the key name read from
    /// configuration. A missing or blank value falls back to the code of the first provider plugin
    /// of any type, and First throws if none exist. The async SetConfig is waited on synchronously
    /// before the method returns.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        configs ??= new Dictionary<string, object>();
        var defaultPluginKey = OBROVIKConfiguration.Get().Provider().Database().DatabaseProviderDefaultPlugin;
        var requestedPlugin = configs.GetValueOrDefault(defaultPluginKey)?.ToString();
        _componentContext
            .Config.SetConfig(
            GetCode(),
            defaultPluginKey,
            string.IsNullOrWhiteSpace(requestedPlugin)
                ? _componentContext.GetProviderPlugins().First().GetCode()
                : requestedPlugin
            ).ConfigureAwait(false).GetAwaiter().GetResult();
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }
    /// <summary>
    /// Each call handles one phase and returns a single result. Phase values not listed below
    /// return COMPONENT_INSTALLED. Any exception is logged and converted to a GENERIC result
    /// carrying its message, so callers never see it thrown.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
    {
        try
        {
            // Order matters here. The collection-information collection is created first, and in
            // DataInstall the rows for both definitions are inserted into it.
            var schemaFiles = new List<string>
            {
                "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION.json",
                "OBROVIK_PROVIDER_DATABASE_BINDINGS.json",
            };

            var code = GetCode();
            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                // PreInstall hands the whole phase to CreateSchemaAction and returns its result
                // unchanged.
                return await CreateSchemaAction(); 
            }
            else if (phase == OBROVIKInstallationPhase.SchemaInstall)
            {
                // Each definition is read from installation storage and created in turn. The first
                // failing result is returned, and the remaining definitions are skipped.
                foreach (var schemaFile in schemaFiles)
                {
                    var collectionResult = await CreateCollectionUsingDefinitionFileObject(new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(schemaFile)
                        });
                    if (!collectionResult.Success)
                    {
                        return collectionResult;
                    }
                }
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.DataInstall)
            {
                // The same definition files are reread, and each one becomes a metadata row
                // through InsertCollectionInformation. A failure stops the loop before the
                // bindings are seeded.
                foreach (var schemaFile in schemaFiles)
                {
                    var insertCollectionInformationResult = await InsertCollectionInformation(new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(schemaFile)
                        });
                    if (!insertCollectionInformationResult.Success)
                    {
                        return insertCollectionInformationResult;
                    }
                }

                // Bindings are seeded only after every metadata row was inserted successfully.
                await SeedDefaultBindingsAsync();
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_PHASE_COMPLETED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.PostInstall)
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).POST_INSTALLED.GetAPIResult(); 
            }
            return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
    /// <summary>
    /// Uninstall runs through the action pipeline of the componentContext argument rather than
    /// calling the provider directly. DataUnInstall deletes each collection's metadata row, keyed
    /// by this component's code. SchemaUnInstall drops the collections. Both stop at the first
    /// failure. Exceptions become a GENERIC result prefixed with "Plugin call failed: ".
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // These are collection names, without the .json suffix used for the installation
            // definition files.
            var collections = new List<string>
            {
                "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                "OBROVIK_PROVIDER_DATABASE_BINDINGS"
            };
            var code = GetCode();
            if (phase == OBROVIKUnInstallationPhase.PreUnInstall)
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_UN_INSTALLED.GetAPIResult(null);
            }
            else if (phase == OBROVIKUnInstallationPhase.DataUnInstall)
            {
                foreach (var schemaFile in collections)
                {
                    var request = new TalteRexComponentActionRequest { Action = Actions.Get().Provider().Database().DeleteCollectionInformation, Data = new DeleteCollectionInformationModel{ Code = code, CollectionName = schemaFile} };
                    var deleteTableResult = await componentContext.Actions.RunAction(request);
                    if (!deleteTableResult.Success)
                    {
                        return deleteTableResult;
                    }
                }
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.SchemaUnInstall)
            {
                foreach (var schemaFile in collections)
                {
                    var request = new TalteRexComponentActionRequest { Action = Actions.Get().Provider().Database().DeleteCollection, Data = new DeleteCollectionModel { Collection = schemaFile} };
                    var deleteTableResult = await componentContext.Actions.RunAction(request);
                    if (!deleteTableResult.Success)
                    {
                        return deleteTableResult;
                    }
                }
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_UN_INSTALLED.GetAPIResult();
            }
            return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Selects rows from the authentication users collection through the plugin and returns the Id
    /// of the first row. Inside the callback, errors and empty results become APIResults, so this
    /// method yields Guid.Empty instead of throwing for those cases.
    /// </summary>
    private async Task<Guid> GetUserFromDataDictionary()
    {
        var returnedUserIdentity = Guid.Empty;
        
        var usersRecordsResponse = await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
        {
            try
            {
                var designer = QueryDesigner.CreateDesigner(
                    plugin.DatabaseConstants.ResolveSchema("OBROVIK_PROVIDER_AUTHENTICATION_USERS"),
                    DatabaseQueryAction.Select,
                    "OBROVIK_PROVIDER_AUTHENTICATION_USERS"
                );
                var usersRecords = (await plugin.BuildAndQueryDictionaryAsync(designer, 0)).ToList();
                if (usersRecords == null || usersRecords.Count == 0)
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult();
                }
                return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(usersRecords);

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
        // If Data is not a List of dictionaries, for example on an error result, the cast gives
        // null and the method returns Guid.Empty.
        var usersRecords = usersRecordsResponse.Data as List<Dictionary<string, object>>;
        // The stored Id must be a boxed Guid or null. A row without an "Id" key, or one holding
        // another type, makes this line throw.
        var returnedUserGuids = (Guid?)usersRecords?.FirstOrDefault()?["Id"];
        return returnedUserGuids ?? Guid.Empty;
    }


        /// <summary>
        /// Builds one metadata row from a collection definition and inserts it through the plugin.
        /// A null request uses an empty definition. Absent Information fields fall back to
        /// defaults: Cache "Standard", Binding "system", Icon "settings", I18n the upper-cased
        /// Name, and Label derived from Name by SpacifyPascalCase. When both I18n and Name are
        /// null, ToUpper throws, and the general catch returns a GENERIC result.
        /// </summary>
        public async Task<APIResult> InsertCollectionInformation(object? obj)
        {
            var request = obj.DeserializeSingleValue<InsertCollectionInformationModel>();
            try
            {
                // The lookup happens before the row is built, so the Guid.Empty returned for an
                // empty users collection is what gets passed to AppendDefaultAttributes.
                var user = await GetUserFromDataDictionary();
                var collectionDefinition = request?.CollectionDefinition ?? new CollectionDefinition();
                var collectionInformation = new Dictionary<string, object>
                {
                    { "Collection", collectionDefinition.Name },
                    { "Component", collectionDefinition?.Information?.Component ?? "" },
                    { "Cache", collectionDefinition?.Information?.Cache ?? "Standard" },
                    { "Binding", collectionDefinition?.Binding ?? "system" },
                    { "I18n", collectionDefinition?.Information?.I18n ?? collectionDefinition?.Name.ToUpper() ?? "" },
                    { "Tags", collectionDefinition?.Tags ?? "" },
                    { "LookupAttribute", collectionDefinition?.Information?.LookupAttribute ?? "" },
                    { "Label", collectionDefinition?.Information?.Label ?? (collectionDefinition?.Name ?? "").SpacifyPascalCase() },
                    { "Icon", collectionDefinition?.Information?.Icon ?? "settings" },
                    { "ExcludeAttributesInGet", collectionDefinition?.Information?.ExcludeAttributesInGet ?? "" }
                };
                collectionInformation.AppendDefaultAttributes(user, true);
                var databaseProviderResponse = await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
                {
                    var insertResult = await plugin.DatabaseStatements.InsertSingleRecord(
                        plugin.DatabaseConstants.ResolveSchema("OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION"),"OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                        collectionInformation
                    );
                    return insertResult ;
                });
                // The plugin's own failure details are dropped, and any failed insert is reported
                // as COLLECTION_CREATION_FAILED.
                if (!databaseProviderResponse.Success)
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CREATION_FAILED.GetAPIResult();
                }
                return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).COLLECTION_CREATED.GetAPIResult();

            }
            catch (TalteRexException ex)
            {
                _logger.LogError(ex.Message);
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

    /// <summary>
    /// Returns the configured persistence bindings (built-in or user defined).
    /// </summary>
    public async Task<APIResult> ListBindings(object? obj)
    {
        try
        {
            // Every row of the bindings collection is read through GetRecords. A failed read is
            // returned unchanged rather than wrapped.
            var bindingsResponse = await GetRecords(new GetRecordsModel
            {
                Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS"
            });
            if (!bindingsResponse.Success)
            {
                return bindingsResponse;
            }
            // Data that is not a List of dictionaries is treated as no rows, so the result is an
            // empty list instead of an error.
            var rows = (bindingsResponse.Data as List<Dictionary<string, object>>) ?? new List<Dictionary<string, object>>();
            // Each row is converted by DatabaseBindingRecord.FromDictionary, and an exception
            // thrown there is caught below and returned as an error result.
            var bindings = rows.Select(DatabaseBindingRecord.FromDictionary).ToList();
            return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).BINDINGS_LOADED.GetAPIResult(bindings);
        }
        catch (TalteRexException ex)
        {
            _logger.LogError(ex.Message);
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

}
