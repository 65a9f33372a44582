/*
 * Stores and maintains per-collection metadata rows and per-connection schema bindings, and sends
 * every storage call through CallPlugin to the active database plugin. Collection metadata is
 * upserted: a case-insensitive lookup on collection plus component picks either an update or an
 * insert, and a failed insert is retried as an update. Binding operations share one bindings
 * table. ListBindings feeds the plan-limit check in CreateBinding. DeleteBinding refuses a binding
 * that is system-flagged, still holds collections, or is named by any metadata row.
 * SeedDefaultBindingsAsync writes the two system-flagged rows that CreateBinding reserves and
 * DeleteBinding protects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Database.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Database
{
    public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
    {
        /// <summary>
        /// Concurrent map whose keys use OrdinalIgnoreCase comparison, so keys differing only in
        /// letter case address the same entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _collectionBindings = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at "log" until something assigns another mode.
        /// </summary>
        private string _ownershipMode = "log";
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real timestamp it could be
        /// compared with.
        /// </summary>
        private DateTime _ownershipModeReadAt = DateTime.MinValue;

        /// <summary>
        /// Only componentContext and obrovikEntitlements are null-checked and throw
        /// InvalidOperationException; logger and httpContextAccessor are stored as given.
        /// </summary>
        public DatabaseProvider(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor, IHWSEntitlements obrovikEntitlements, ILogger<DatabaseProvider> logger)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DatabaseProvider");
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in DatabaseProvider");
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            // Must run after _componentContext and _logger are assigned, because the cache
            // receives both.
            _collectionCache = new DatabaseCollectionCache(_componentContext, _logger);
        }

        /// <summary>
        /// Upserts one metadata row per collection and component pair. The deserialization and
        /// owner check run before the try, so an exception thrown there reaches the caller instead
        /// of being turned into an APIResult.
        /// </summary>
        public async Task<APIResult> InsertCollectionInformation(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<InsertCollectionInformationModel>(obj);
            var ownerPreCheck = await CheckDeclaredOwnerAsync(request?.CollectionDefinition?.Information?.Component, request?.CollectionDefinition?.Name);
            if (ownerPreCheck != null)
            {
                return ownerPreCheck;
            }

            try
            {
                var userId = await GetUserFromDataDictionary();

                // A null request becomes an empty definition, so every default below applies and
                // the collection name itself may be null.
                var collectionDefinition = request?.CollectionDefinition ?? new CollectionDefinition();

                var isolationRejection = ValidateIsolationDeclaration(collectionDefinition);
                if (isolationRejection != null)
                {
                    return isolationRejection;
                }

                // Each missing field gets a default. For example, with Name "orders" and no
                // Information, I18n becomes "ORDERS", Cache "Standard", Binding "system" and Icon
                // "settings".
                var collectionInformation = new Dictionary<string, object>
                {
                    { "Collection", collectionDefinition.Name },
                    { "Component", collectionDefinition?.Information?.Component ?? "" },
                    { "Cache", collectionDefinition?.Information?.Cache ?? "Standard" },
                    { "Binding", collectionDefinition?.Binding ?? "system" },
                    { "I18n", collectionDefinition?.Information?.I18n ?? collectionDefinition?.Name?.ToUpper() ?? "" },
                    { "Tags", collectionDefinition?.Tags ?? "" },
                    { "LookupAttribute", collectionDefinition?.Information?.LookupAttribute ?? "" },
                    { "Label", collectionDefinition?.Information?.Label ?? DataHelper.SpacifyPascalCase(collectionDefinition?.Name ?? "") },
                    { "Icon", collectionDefinition?.Information?.Icon ?? "settings" },
                    { "ExcludeAttributesInGet", collectionDefinition?.Information?.ExcludeAttributesInGet ?? "" },
                    { UserAccessAttribute, CollectionUserAccess.Resolve(collectionDefinition?.Name, collectionDefinition?.Information?.UserAccess) }
                };

                // Runs after ValidateIsolationDeclaration accepted the definition and before
                // updateFields is built, so anything it adds goes into both the insert row and the
                // update set.
                AddIsolationDeclaration(collectionInformation, collectionDefinition);

                // insertionValue is the same dictionary instance, so the audit attributes appended
                // next also land in collectionInformation and therefore in updateFields.
                var insertionValue = collectionInformation;
                var auditActor = await ResolveActorIdAsync(userId);
                insertionValue.AppendDefaultAttributes(auditActor, true);

                // Both conditions must match case-insensitively, so the same collection name under
                // a different component is a separate row.
                var sameComponentRow = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { CaseSensitive = false, Condition = AttributeCondition.Equal, Name = "Collection", Value = collectionDefinition?.Name ?? "" },
                    new DatabaseQuerySearchItem { CaseSensitive = false, Condition = AttributeCondition.Equal, Name = "Component", Value = collectionDefinition?.Information?.Component ?? "" }
                };
                // Drops Id and the creation and deletion audit fields so an update keeps the row's
                // original identity and creation stamp, while every other field, including the
                // appended audit fields, is rewritten.
                var updateFields = collectionInformation
                    .Where(kv => kv.Key != "Id" && kv.Key != "CreatedOn" && kv.Key != "CreatedBy" && kv.Key != "DeletedOn" && kv.Key != "DeletedBy")
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                // Set here, after the copy, so an update always carries the current UTC time
                // whatever AppendDefaultAttributes put in.
                updateFields["LastUpdatedOn"] = DateTime.UtcNow;

                var result = await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
                {
                    // The owning schema is resolved once and reused for the lookup, update and
                    // insert, so all three target the same table.
                    var ownedSchema = plugin.DatabaseConstants.ResolveSchema("OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", null);
                    var existing = await plugin.DatabaseStatements.GetMultipleRecordsByConditions(
                        ownedSchema,
                        "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                        sameComponentRow,
                        null);

                    // A failed lookup counts the same as "no rows" and falls through to the insert
                    // path.
                    if (existing.Success && existing.Data is List<Dictionary<string, object>> existingRows && existingRows.Count > 0)
                    {
                        return await plugin.DatabaseStatements.UpdateMultipleRecords(
                            ownedSchema,
                            "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                            updateFields,
                            sameComponentRow);
                    }

                    var inserted = await plugin.DatabaseStatements.InsertSingleRecord(
                        ownedSchema,
                        "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                        collectionInformation);

                    // If the insert fails, for example because a matching row was written after
                    // the lookup, an update on the same conditions is tried. Its result is
                    // returned only when it succeeds.
                    if (!inserted.Success)
                    {
                        var recovered = await plugin.DatabaseStatements.UpdateMultipleRecords(
                            ownedSchema,
                            "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                            updateFields,
                            sameComponentRow);
                        if (recovered.Success)
                        {
                            return recovered;
                        }
                    }

                    // This is either a successful insert or the original insert failure when the
                    // recovery update also failed.
                    return inserted;
                });

                if (!result.Success)
                {
                    // The detail text is taken from AdditionalErrorInformation, then Message, then
                    // an empty string. Updates and inserts both report COLLECTION_CREATED on
                    // success.
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CREATION_FAILED.GetAPIResult(result.AdditionalErrorInformation ?? result.Message ?? "");
                }

                return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).COLLECTION_CREATED.GetAPIResult();
            }
            catch (TalteRexException err)
            {
                // Workspace exceptions keep their own result; any other exception becomes GENERIC
                // carrying its message.
                _logger.LogError(err.Message);
                return err.GetAPIResult();
            }
            catch (Exception err)
            {
                _logger.LogError(err.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(err.Message);
            }
        }

        public async Task<APIResult> DeleteCollectionInformation(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<DeleteCollectionInformationModel>(obj);
                var collectionName = request?.CollectionName ?? string.Empty;
                var code = request?.Code ?? string.Empty;

                // A named collection is checked against its recorded owner with the caller's
                // flags; without a name, only the declared component code is checked.
                APIResult? ownerCheck;
                if (!string.IsNullOrWhiteSpace(collectionName))
                {
                    ownerCheck = await CheckCollectionOwnershipAsync(collectionName, CurrentCallerFlags());
                }
                else
                {
                    ownerCheck = await CheckDeclaredOwnerAsync(code, null);
                }
                if (ownerCheck != null)
                {
                    return ownerCheck;
                }

                // The delete matches the collection name and the component code together, both
                // case-insensitive, mirroring the upsert key.
                var deleteInformationModel = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Name = "Collection",
                            Value = collectionName
                        },
                        new DatabaseQuerySearchItem
                        {
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Name = "Component",
                            Value = code
                        }
                    }
                };

                // Authorised by the ownership gate above: the metadata-row delete runs as an
                // internal access and is awaited inside the using so the access stays in effect.
                using (BeginOwnInternalAccess())
                {
                    return await DeleteRecordsByConditions(deleteInformationModel);
                }
            }
            catch (TalteRexException err)
            {
                _logger.LogError(err.Message);
                return err.GetAPIResult();
            }
            catch (Exception err)
            {
                _logger.LogError(err.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(err.Message);
            }
        }

        /// <summary>
        /// Lists all bindings stored in the bindings collection.
        /// </summary>
        public async Task<APIResult> ListBindings(object obj)
        {
            try
            {
                // Authorised internal read (see BeginOwnInternalAccess).
                APIResult rowsResult;
                using (BeginOwnInternalAccess())
                {
                    // Reads the whole bindings table without filters.
                    rowsResult = await GetRecords(new GetRecordsModel { Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS" });
                }
                if (!rowsResult.Success)
                {
                    return rowsResult;
                }

                // Non-list data yields an empty list, so the call still succeeds with zero
                // bindings.
                var rows = rowsResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                var bindings = rows.Select(DatabaseBindingRecord.FromDictionary).ToList();
                return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).BINDINGS_LOADED.GetAPIResult(bindings);
            }
            catch (TalteRexException err)
            {
                _logger.LogError(err.Message);
                return err.GetAPIResult();
            }
            catch (Exception err)
            {
                _logger.LogError(err.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(err.Message);
            }
        }

        /// <summary>
        /// Creates a binding (a schema namespace on a connection) and materializes its
        /// schema. Plan-gated by the bindings-limit feature.
        /// </summary>
        public async Task<APIResult> CreateBinding(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<CreateBindingModel>(obj);
                // Null requests and blank or whitespace names are rejected before any lookup.
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Name is required.");
                }

                var name = request.Name.Trim();
                // Compared after trimming and ignoring case, so " System " and "DEFAULT" are
                // rejected too; these names belong to the seeded rows.
                if (string.Equals(name, "system", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "default", StringComparison.OrdinalIgnoreCase))
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                        "'" + name + "' is a reserved binding name.");
                }

                var connection = DatabaseConnectionNames.Resolve(request.ConnectionName);
                // The schema is the lowercased name, so "Sales" and "sales" both map to schema
                // "sales".
                var schema = name.ToLowerInvariant();

                var maxBindings = await GetMaxBindingsLimitAsync();
                // A limit of zero or less means the plan does not grant bindings at all.
                if (maxBindings <= 0)
                {
                    return CoreErrorCodeExtension.Core(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult(
                        "OBROVIK_DATABASE_MAX_BINDINGS is not granted on this plan.");
                }

                // If listing fails or returns another data type, the limit check below is skipped
                // and creation continues.
                var existing = await ListBindings(null);
                if (existing.Success && existing.Data is List<DatabaseBindingRecord> known)
                {
                    // Only "system" is excluded, so the seeded "default" row counts. For example,
                    // rows system, default, a and b with a limit of 3 give a count of 3, and the
                    // request is rejected.
                    var userBindingCount = known.Count(b => !string.Equals(b.Name, "system", StringComparison.OrdinalIgnoreCase));
                    if (userBindingCount >= maxBindings)
                    {
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                            $"Binding limit reached ({userBindingCount}/{maxBindings}).");
                    }
                }

                // The schema is created before the row is written, so no binding row is stored for
                // a schema whose creation failed.
                var schemaResult = await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
                {
                    return await plugin.DatabaseStatements.CreateSchema(schema);
                });
                if (!schemaResult.Success)
                {
                    return schemaResult;
                }

                var userId = await GetUserFromDataDictionary();
                var row = new Dictionary<string, object>
                {
                    { "Name", name },
                    { "ConnectionName", connection },
                    { "SchemaName", schema },
                    { "IsSystem", false }
                };
                var auditActor = await ResolveActorIdAsync(userId);
                row.AppendDefaultAttributes(auditActor, true);

                var insert = await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
                {
                    return await plugin.DatabaseStatements.InsertSingleRecord(
                        plugin.DatabaseConstants.ResolveSchema("OBROVIK_PROVIDER_DATABASE_BINDINGS", null),
                        "OBROVIK_PROVIDER_DATABASE_BINDINGS",
                        row);
                });

                if (!insert.Success)
                {
                    // A failed insert does not drop the schema that was just created.
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).RECORD_INSERTION_FAILED.GetAPIResult("");
                }

                return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).BINDING_CREATED.GetAPIResult();
            }
            catch (TalteRexException err)
            {
                _logger.LogError(err.Message);
                return err.GetAPIResult();
            }
            catch (Exception err)
            {
                _logger.LogError(err.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(err.Message);
            }
        }

        /// <summary>
        /// Deletes a binding. System-managed bindings can never be removed; a binding that
        /// still has collections or is referenced by collection metadata cannot either
        /// (move/delete them first).
        /// </summary>
        public async Task<APIResult> DeleteBinding(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<DeleteBindingModel>(obj);
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Name is required.");
                }

                // Trimmed but not lowercased; every comparison below on this name ignores case.
                var name = request.Name.Trim();
                var lookup = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "Name", Value = name, Condition = AttributeCondition.Equal, CaseSensitive = false }
                    }
                };
                // A failed read is treated as no rows and ends in NO_DATA_FOUND.
                var rows = (await GetRecords(lookup)).Data as List<Dictionary<string, object>>
                    ?? new List<Dictionary<string, object>>();
                if (rows.Count == 0)
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");
                }

                // Only the first matching row is inspected; the final delete removes every row
                // with this name.
                var binding = DatabaseBindingRecord.FromDictionary(rows[0]);
                // Seeded rows carry IsSystem true, so "system" and "default" always stop here.
                if (binding.IsSystem)
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                        "Binding '" + name + "' is system-managed and cannot be deleted.");
                }

                // The check uses the stored SchemaName, not the binding name. If the listing
                // fails, this guard does not block the delete.
                var collectionsResult = await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
                {
                    return await plugin.DatabaseStatements.GetCollectionsList(new[] { binding.SchemaName });
                });
                if (collectionsResult.Success
                    && collectionsResult.Data is List<string> ownedCollections
                    && ownedCollections.Count > 0)
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                        $"Binding '{name}' still contains {ownedCollections.Count} collection(s) and cannot be deleted.");
                }

                var informationRows = await LoadCollectionInformationRowsAsync();
                // Metadata rows store the binding name, not the schema name, in their "Binding"
                // field, so the comparison here uses the name, ignoring case.
                var stillReferenced = informationRows.Any(row =>
                    string.Equals(row.GetValueOrDefault("Binding")?.ToString(), name, StringComparison.OrdinalIgnoreCase));
                if (stillReferenced)
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                        "Binding '" + name + "' is still referenced by collection metadata.");
                }

                // Runs only after the system, contents and reference guards have all passed.
                return await DeleteRecordsByConditions(new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "Name", Value = name, Condition = AttributeCondition.Equal, CaseSensitive = false }
                    }
                });
            }
            catch (TalteRexException err)
            {
                _logger.LogError(err.Message);
                return err.GetAPIResult();
            }
            catch (Exception err)
            {
                _logger.LogError(err.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(err.Message);
            }
        }

        /// <summary>
        /// Idempotent first-boot seeding of the built-in system/default binding rows.
        /// Inserts into the system schema explicitly.
        /// </summary>
        private async Task SeedDefaultBindingsAsync()
        {
            var userId = await GetUserFromDataDictionary();
            var targetSchema = "system"; // Owner schema of the bindings collection.
            // Each seed is looked up and inserted on its own, so a start with only "system"
            // present still adds "default", and repeated starts add nothing.
            foreach (var seed in new[]
            {
                new DatabaseBindingRecord { Name = "system", ConnectionName = "platform", SchemaName = "system", IsSystem = true },
                new DatabaseBindingRecord { Name = "default", ConnectionName = "platform", SchemaName = "default", IsSystem = true }
            })
            {
                var lookup = new GetRecordsModel { Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS" };
                lookup.Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "Name", Value = seed.Name, Condition = AttributeCondition.Equal, CaseSensitive = false }
                };
                // A failed read is treated as empty, so the seed is inserted in that case.
                var existing = (await GetRecords(lookup)).Data as List<Dictionary<string, object>>
                    ?? new List<Dictionary<string, object>>();
                if (existing.Count > 0)
                {
                    continue;
                }

                var row = new Dictionary<string, object>
                {
                    { "Name", seed.Name },
                    { "ConnectionName", seed.ConnectionName },
                    { "SchemaName", seed.SchemaName },
                    { "IsSystem", true }
                };
                var auditActor = await ResolveActorIdAsync(userId);
                row.AppendDefaultAttributes(auditActor, true);

                // The insert result is discarded, so a failure for one seed does not stop the next
                // one.
                await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
                {
                    return await plugin.DatabaseStatements.InsertSingleRecord(targetSchema, "OBROVIK_PROVIDER_DATABASE_BINDINGS", row);
                });
            }
            // The seeds go straight to the plugin, so a list read cached before them is dropped.
            await InvalidateCollectionRecordsAsync("OBROVIK_PROVIDER_DATABASE_BINDINGS");
        }
    }
}
