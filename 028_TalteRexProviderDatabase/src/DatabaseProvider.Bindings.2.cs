/*
 * Manages schema bindings and collection attributes for the database provider, sending every
 * storage call through CallPlugin, which resolves a plugin by connection name, stores it in
 * DatabaseProviderPlugin and runs a delegate against it. CreateBinding validates the name, counts
 * the rows from ListBindings against GetMaxBindingsLimit, creates the schema and then writes the
 * binding row. DeleteBinding refuses system rows, bindings whose schema still holds collections,
 * and names still recorded in collection metadata. SeedDefaultBindingsAsync adds the system and
 * default rows when they are absent. Attribute reads go through _collectionCache, and AddAttribute
 * invalidates cached metadata and records after a successful change.
 */
using System.Collections.Concurrent;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Database.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so an entry added under "Sales" is also found under
    /// "SALES", and the concurrent map accepts reads and writes from parallel requests on one
    /// provider instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _collectionBindings
        = new(StringComparer.OrdinalIgnoreCase);

    public DatabaseProvider(
        IComponentContext componentContext,
        IHttpContextAccessor httpContextAccessor,
        ILogger<DatabaseProvider> logger)
    {
        // Only the component context is null-checked; the logger and the accessor are stored as
        // given.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DatabaseProvider");
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        // Built last because it takes the _componentContext and _logger assigned just above.
        _collectionCache = new DatabaseCollectionCache(_componentContext, _logger);
    }

    /// <summary>
    /// Targets the "platform" connection. Every call in this file that names no connection uses it,
    /// including the bindings-table insert and the collection listing in DeleteBinding.
    /// </summary>
    public async Task<APIResult> CallPlugin(Func<IDatabaseProviderPlugin, Task<APIResult>> func)
    {
        return await CallPlugin("platform", func);
    }

    public async Task<APIResult> CallPlugin(string connectionName, Func<IDatabaseProviderPlugin, Task<APIResult>> func)
    {
        try
        {
            IDatabaseProviderPlugin plugin = ResolvePlugin(connectionName);

            // Overwrites whatever plugin an earlier call stored, so after a call this property
            // holds the plugin of the last connection used.
            DatabaseProviderPlugin = plugin;

            return await func(plugin);
        }
        catch (TalteRexException ex)
        {
            // Workspace exceptions keep their own result.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any other exception, whether it comes from plugin resolution or from the delegate,
            // is logged and reported as PLUGIN_NOT_FOUND with the exception message appended.
            _logger.LogError(ex, "Database plugin call failed");
            return ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    public async Task<APIResult> CreateBinding(object obj)
    {
        try
        {
            CreateBindingModel model = ActionHelper.DeserializeSingleValue<CreateBindingModel>(obj);
            if (model is null || string.IsNullOrWhiteSpace(model.Name))
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID
                    .GetAPIResult("Name is required.");
            }

            string name = model.Name.Trim();
            // The check runs after trimming and ignores case, so " Default " is rejected as well.
            if (string.Equals(name, "system", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "default", StringComparison.OrdinalIgnoreCase))
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID
                    .GetAPIResult($"'{name}' is a reserved binding name.");
            }

            string connection = DatabaseConnectionNames.Resolve(model.ConnectionName);
            // The schema is the lowercased name, so "Sales" and "SALES" both map to schema
            // "sales".
            string schema = name.ToLowerInvariant();
            int maxBindings = GetMaxBindingsLimit();

            // If listing fails or returns another data type, the limit check is skipped and
            // creation goes on.
            APIResult listResult = await ListBindings();
            if (listResult.Success && listResult.Data is List<DatabaseBindingRecord> existing)
            {
                // Only "system" is left out of the count. For example, rows system, default and x
                // with a limit of 2 give a count of 2, so the request is rejected.
                int userBindings = existing.Count(b => !string.Equals(b.Name, "system", StringComparison.OrdinalIgnoreCase));
                if (userBindings >= maxBindings)
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID
                        .GetAPIResult($"Binding limit reached ({userBindings}/{maxBindings}).");
                }
            }

            // The schema is created on the requested connection before any row is written. On
            // failure, the plugin's result is returned unchanged.
            APIResult schemaResult = await CallPlugin(connection, async (plugin) =>
                await plugin.DatabaseStatements.CreateSchema(schema));

            if (!schemaResult.Success)
            {
                return schemaResult;
            }

            Guid userId = await GetUserFromDataDictionary();

            Dictionary<string, object> row = new()
            {
                { "Name", name },
                { "ConnectionName", connection },
                { "SchemaName", schema },
                { "IsSystem", false }
            };

            Attributes.AppendDefaultAttributes(row, userId);

            // The row always goes through the platform connection, into the schema the constants
            // resolve for the bindings collection, whichever connection the schema above was
            // created on.
            APIResult insertResult = await CallPlugin(async (plugin) =>
                await plugin.DatabaseStatements.InsertSingleRecord(
                    plugin.DatabaseConstants.ResolveSchema("OBROVIK_PROVIDER_DATABASE_BINDINGS"),
                    "OBROVIK_PROVIDER_DATABASE_BINDINGS",
                    row));

            if (!insertResult.Success)
            {
                // The plugin's insert detail is replaced by a bare RECORD_INSERTION_FAILED, and
                // the schema created above stays in place.
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).RECORD_INSERTION_FAILED.GetAPIResult();
            }

            return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).BINDING_CREATED.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            _logger.LogError(ex.Message);
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> DeleteBinding(object obj)
    {
        try
        {
            DeleteBindingModel model = ActionHelper.DeserializeSingleValue<DeleteBindingModel>(obj);
            if (model is null || string.IsNullOrWhiteSpace(model.Name))
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID
                    .GetAPIResult("Name is required.");
            }

            string name = model.Name.Trim();

            GetRecordsModel lookup = new GetRecordsModel
            {
                Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Name",
                        Value = name,
                        Condition = AttributeCondition.Equals,
                        CaseSensitive = false
                    }
                }
            };

            // A failed read gives no list data, so it ends in NO_DATA_FOUND just like a missing
            // name.
            APIResult lookupResult = await GetRecords(lookup);
            List<Dictionary<string, object>> matches = lookupResult.Data as List<Dictionary<string, object>>
                ?? new List<Dictionary<string, object>>();

            if (matches.Count == 0)
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult();
            }

            // Only the first matching row is inspected, although the final delete removes every
            // row with this name.
            DatabaseBindingRecord binding = DatabaseBindingRecord.FromDictionary(matches[0]);

            if (binding.IsSystem)
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID
                    .GetAPIResult($"Binding '{name}' is system-managed and cannot be deleted.");
            }

            // Lists the collections under the stored SchemaName, not the binding name. If the
            // listing fails or returns another type, this guard does not block the delete.
            APIResult collectionsResult = await CallPlugin(async (plugin) =>
                await plugin.DatabaseStatements.GetCollectionsList(new[] { binding.SchemaName }));

            if (collectionsResult.Success
                && collectionsResult.Data is List<string> existingSchemaCollections
                && existingSchemaCollections.Count > 0)
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID
                    .GetAPIResult($"Binding '{name}' still contains {existingSchemaCollections.Count} collection(s) and cannot be deleted.");
            }

            List<Dictionary<string, object>> collectionRows = await LoadCollectionInformationRowsAsync();
            // Metadata rows record the binding name in "Binding", so the name is compared here,
            // ignoring case.
            bool isReferenced = collectionRows.Any(row =>
                string.Equals(row.GetValueOrDefault("Binding")?.ToString(), name, StringComparison.OrdinalIgnoreCase));

            if (isReferenced)
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID
                    .GetAPIResult($"Binding '{name}' is still referenced by collection metadata.");
            }

            // Runs only after the system, contents and reference guards pass. The delete result is
            // returned as is.
            return await DeleteRecordsByConditions(new DeleteRecordsByConditionsModel
            {
                Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Name",
                        Value = name,
                        Condition = AttributeCondition.Equals,
                        CaseSensitive = false
                    }
                }
            });
        }
        catch (TalteRexException ex)
        {
            _logger.LogError(ex.Message);
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    private async Task SeedDefaultBindingsAsync()
    {
        Guid userId = await GetUserFromDataDictionary();

        // Rows are written straight into the "system" schema instead of one resolved through
        // DatabaseConstants.
        string targetSchema = "system";

        DatabaseBindingRecord[] seeds = new[]
        {
            new DatabaseBindingRecord
            {
                Name = "system",
                ConnectionName = "platform",
                SchemaName = "system",
                IsSystem = true
            },
            new DatabaseBindingRecord
            {
                Name = "default",
                ConnectionName = "platform",
                SchemaName = "default",
                IsSystem = true
            }
        };

        // Each seed is looked up on its own, so a start with only "system" present still adds
        // "default", and later starts add nothing.
        foreach (DatabaseBindingRecord seed in seeds)
        {
            GetRecordsModel lookup = new GetRecordsModel
            {
                Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Name",
                        Value = seed.Name,
                        Condition = AttributeCondition.Equals,
                        CaseSensitive = false
                    }
                }
            };

            // A failed read is treated as empty, so the seed is inserted in that case.
            APIResult lookupResult = await GetRecords(lookup);
            List<Dictionary<string, object>> matches = lookupResult.Data as List<Dictionary<string, object>>
                ?? new List<Dictionary<string, object>>();

            if (matches.Count > 0)
            {
                continue;
            }

            Dictionary<string, object> row = new()
            {
                { "Name", seed.Name },
                { "ConnectionName", seed.ConnectionName },
                { "SchemaName", seed.SchemaName },
                { "IsSystem", true }
            };

            Attributes.AppendDefaultAttributes(row, userId);

            // The insert result is discarded, so a failure on one seed does not stop the next.
            await CallPlugin(async (plugin) =>
                await plugin.DatabaseStatements.InsertSingleRecord(
                    targetSchema,
                    "OBROVIK_PROVIDER_DATABASE_BINDINGS",
                    row));
        }
    }

    public async Task<APIResult> CreateCollectionUsingDefinitionFileObject(object obj)
    {
        // There is no try block here, so a deserialization exception reaches the caller.
        CreateCollectionUsingDefinitionFileObjectModel model =
            ActionHelper.DeserializeSingleValue<CreateCollectionUsingDefinitionFileObjectModel>(obj);

        // A null model becomes an empty definition, and its Name and Binding then go unchanged to
        // schema resolution and creation.
        CollectionDefinition collectionDefinition = model?.CollectionDefinition ?? new CollectionDefinition();

        APIResult result = await CallPlugin(async (plugin) =>
        {
            // The schema comes from the collection name together with its declared binding.
            string targetSchema = plugin.DatabaseConstants.ResolveSchema(
                collectionDefinition.Name,
                collectionDefinition.Binding);

            return await plugin.DatabaseStatements.CreateCollection(
                targetSchema,
                collectionDefinition.Name,
                collectionDefinition.Attributes);
        });

        // Any plugin failure is collapsed into COLLECTION_CREATION_FAILED with an empty detail.
        if (!result.Success)
        {
            return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CREATION_FAILED
                .GetAPIResult("");
        }

        return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).COLLECTION_CREATED
            .GetAPIResult();
    }

    public APIResult GetDefaultAttributes()
    {
        try
        {
            // Wraps the shared Attributes.DefaultAttributes set, the same list AddAttribute checks
            // names against.
            return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).AUDIT_ATTRIBUTES_FECTHED
            .GetAPIResult(
                Attributes.DefaultAttributes
            );
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> GetCollectionAttributes(GetCollectionAttributesModel obj)
    {
        try
        {
            // The argument is already typed but still passes through DeserializeSingleValue, so
            // the same path handles raw payloads.
            GetCollectionAttributesModel model = ActionHelper.DeserializeSingleValue<GetCollectionAttributesModel>(obj);

            string collection = model?.Collection ?? "";

            if (string.IsNullOrWhiteSpace(collection))
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Collection");
            }

            // Cached under the "attrs" kind and the collection name. The factory runs only on a
            // miss and yields null when the fetch fails or returns no attributes.
            List<AttributeInfo>? attributes = await _collectionCache.GetOrCreateMetaAsync(
                "attrs",
                collection,
                async () =>
                {
                    // The schema is looked up inside the factory, so a cache hit skips both the
                    // schema lookup and the plugin call.
                    string attributesSchema = await GetSchema(collection);

                    APIResult fetchResult = await CallPlugin(async (plugin) =>
                        await plugin.DatabaseStatements.GetCollectionAttributes(attributesSchema, collection));

                    if (!fetchResult.Success)
                    {
                        return null;
                    }

                    if (fetchResult.Data is not List<AttributeInfo> loaded || loaded.Count == 0)
                    {
                        return null;
                    }

                    return loaded;
                });

            // A null result maps to COLLECTION_NOT_FOUND, so a collection that exists with zero
            // attributes is also reported as not found.
            return attributes is null
                ? DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_NOT_FOUND.GetAPIResult()
                : new APIResult
                {
                    Success = true,
                    Message = "Collection attributes loaded Successfully!",
                    Data = attributes
                };
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> AddAttribute(object obj)
    {
        try
        {
            AddAttributeModel model = ActionHelper.DeserializeSingleValue<AddAttributeModel>(obj);

            string collection = model.Collection;
            AttributeInfo attributeInfo = model.AttributeInfo;

            if (string.IsNullOrWhiteSpace(collection))
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Collection");
            }

            // Existence is checked case-insensitively. If the list data is not a List<string>, the
            // check is skipped.
            APIResult collectionsResult = await GetCollectionsList();
            if (collectionsResult.Data is List<string> collections &&
                !collections.Select(x => x.ToLower()).Contains(collection.ToLower()))
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_NOT_FOUND.GetAPIResult();
            }

            // Names that match a default audit attribute are refused, ignoring case.
            if (Attributes.DefaultAttributes.Descriptions.Select(x => x["Name"].ToLower()).ToList().Contains(attributeInfo.Name.ToLower()))
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).CANNOT_ADD_DEFAULT_ATTRIBUTE.GetAPIResult();
            }

            // The duplicate check uses the cached attributes. If that lookup fails, for example
            // for a collection with no attributes, the check is skipped.
            APIResult attributesResult = await GetCollectionAttributes(new GetCollectionAttributesModel
            {
                Collection = collection
            });

            if (attributesResult.Success &&
                attributesResult.Data is List<AttributeInfo> attributes)
            {
                if (attributes?.Count > 0)
                {
                    if (attributes.Select(attribute => attribute.Name.ToString().ToLower()).ToList().Contains(attributeInfo.Name.ToLower()))
                    {
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_ALREADY_EXISTS.GetAPIResult("Name");
                    }
                }
            }

            // Cleared before validation and the plugin call, so any default value the caller
            // supplied is never applied.
            attributeInfo.DefaultValue = null;

            // A null result means the attribute passed validation; anything else is the rejection
            // to return.
            APIResult? checkAttributeInfoResult = await CheckAttributeInfo(attributeInfo);
            if (checkAttributeInfoResult is not null)
            {
                return checkAttributeInfoResult;
            }

            string addAttributeSchema = await GetSchema(collection);

            APIResult apiResult = await CallPlugin(async (plugin) =>
                await plugin.DatabaseStatements.AddAttribute(addAttributeSchema, collection, attributeInfo));

            if (apiResult.Success)
            {
                // Both caches are dropped only after a successful change, so the next
                // GetCollectionAttributes call reloads the new attribute.
                await InvalidateSchemaMetaAsync();
                await InvalidateCollectionRecordsAsync(collection);
            }

            return apiResult;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }
}
