/*
 * Counts the records of a collection that match the request's conditions together with any policy
 * conditions found on the current HTTP context, serving the count from a layered cache when the
 * collection's profile allows and from a live plugin query otherwise. It also creates the system,
 * default and extensions schemas followed by the pgcrypto extension, and loads the
 * collection-information registry rows that the cache uses as its loader for profiles and exclude
 * attributes. Small helpers mint new collection or schema versions in the cache and strip excluded
 * attributes from fetched rows in place.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LayeredCache;
using TalteRex.Provider.Database.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    public async Task<APIResult> GetCountByConditions(object obj)
    {
        try
        {
            var model = obj.DeserializeSingleValue<GetCountByConditionsModel>();
            var collection = model.Collection;
            var parameters = model.Parameters;
            var httpContext = _httpContextAccessor.HttpContext;
            var selectSettings = model.SelectSettings;

            if (string.IsNullOrWhiteSpace(collection))
            {
                return DatabaseErrorCodesExtension
                    .Database(ErrorCodes.Get())
                    .COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }

            // Policy conditions are appended to the request's own parameter list before the
            // fingerprint is built, so they become part of the cache key as well as the query;
            // each entry becomes a case-insensitive EqualsTo condition, e.g. {"OrgId": x} adds one
            // condition on OrgId.
            var policyConditions =
                httpContext!.Items["PolicyConditions"] as Dictionary<string, object>;
            if (policyConditions is not null && policyConditions.Count > 0)
            {
                foreach (var condition in policyConditions)
                {
                    parameters.Add(
                        new DatabaseQuerySearchItem
                        {
                            Name = condition.Key,
                            Value = condition.Value,
                            Condition = AttributeCondition.EqualsTo,
                            CaseSensitive = false,
                        }
                    );
                }
            }

            (var resolvedBindingName, var bindingError) = await ResolveOperationBindingAsync(
                collection,
                model.Connection,
                model.Binding
            );
            // A binding resolution error is returned before the cache or the plugin is touched.
            if (bindingError is not null)
                return bindingError;

            // The collection joined with the resolved binding name is the binding under which
            // cache entries are looked up.
            var binding = DatabaseSchemaNames.Resolve(collection, resolvedBindingName);
            var profile = await _collectionCache.ResolveCollectionProfileAsync(
                collection,
                LoadCollectionInformationRowsAsync
            );
            // The permission digest from the HTTP context is passed to the cache lookup alongside
            // the fingerprint of the count action, the conditions and the select settings.
            var permDigest = DatabaseCollectionCache.BuildPermDigest(httpContext);
            var fingerprint = DatabaseCollectionCache.BuildQueryFingerprint(
                "count",
                parameters,
                selectSettings,
                null
            );

            // The cache is used only when the collection's profile is not NoCache and at least one
            // cache tier is available; otherwise control goes straight to the live count.
            if (
                profile != CacheProfile.NoCache && _collectionCache.HasAnyTier
            )
            {
                var countPayload = await _collectionCache.GetOrCreateQueryAsync(
                    binding,
                    collection,
                    profile,
                    fingerprint,
                    permDigest,
                    async () =>
                    {
                        var designer = QueryDesigner.CreateDesigner(
                            await GetSchema(collection, resolvedBindingName),
                            DatabaseQueryAction.Count,
                            $"{DatabaseSchemaNames.GetCollectionTableName(collection)}"
                        );
                        designer.SetConditions(parameters);
                        designer.ApplySelectSettings(selectSettings);
                        var r = await CallPlugin(async (plugin) =>
                            plugin.BuildAndReturnScalarValue(designer)
                        );
                        // A null or failed plugin result is thrown as a TalteRexException carrying
                        // the plugin's error, or SCHMEA_CREATION_FAILED when it has none, instead
                        // of producing a payload.
                        if (r is null || !r.Success)
                            throw new TalteRexException(
                                r?.Error
                                    ?? DatabaseErrorCodesExtension
                                        .Database(ErrorCodes.Get())
                                        .SCHMEA_CREATION_FAILED
                            );
                        // The count is stored as a single row {"count": value}, with a null scalar
                        // stored as 0.
                        return new CachedQueryPayload
                        {
                            Records =
                            [
                                new Dictionary<string, object> { ["count"] = r.Data ?? 0 },
                            ],
                        };
                    }
                );

                // A null payload or one with no rows falls through to the live query below.
                if (countPayload is not null && countPayload.Records.Count > 0)
                {
                    return SuccessCodes
                        .Get()
                        .Database()
                        .RECORDS_COUNT_FETCHED.GetAPIResult(
                            countPayload.Records[0].GetValueOrDefault("count") ?? 0
                        );
                }
            }

            // The live path catches exceptions only around the scalar query, returning them as
            // SCHMEA_CREATION_FAILED with the message plus ": " as the affected node; a failure
            // while reading the schema reaches the outer catches instead.
            return await CallPlugin(async (plugin) =>
            {
                var designer = QueryDesigner.CreateDesigner(
                    await GetSchema(collection, resolvedBindingName),
                    DatabaseQueryAction.Count,
                    $"{DatabaseSchemaNames.GetCollectionTableName(collection)}"
                );
                designer.SetConditions(parameters);
                designer.ApplySelectSettings(selectSettings);
                try
                {
                    return plugin.BuildAndReturnScalarValue(designer);
                }
                catch (Exception ex)
                {
                    return
                        DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).SCHMEA_CREATION_FAILED
                            .GetAPIResultWithAffectedNode($"{ex.Message}: ");
                }
            });
        }
        catch (TalteRexException ex)
        {
            // TalteRexException instances, including any thrown by the cache factory that reach
            // this point, keep their own result.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Every other exception becomes GENERIC carrying the exception message.
            return GenericErrorCodesExtension
                .Generic(ErrorCodes.Get())
                .GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> CreateSchemaAction()
    {
        try
        {
            return await CallPlugin(async (plugin) =>
            {
                var constants = plugin.DatabaseConstants;
                // The schemas are created in this order: system, default, extensions.
                string[] schemasToCreate = [
                    constants.GetSystemSchema(),
                    constants.GetDefaultSchema(),
                    constants.GetExtensionsSchema(),
                ];

                APIResult? lastResult = null;
                foreach (var schema in schemasToCreate)
                {
                    lastResult = await plugin.DatabaseStatements.CreateSchema(schema);
                    // Creation stops at the first schema that fails, returning its result, or
                    // SCHMEA_CREATION_FAILED when the plugin returned null.
                    if (lastResult is null || !lastResult.Success)
                        return lastResult
                            ?? DatabaseErrorCodesExtension
                                .Database(ErrorCodes.Get())
                                .SCHMEA_CREATION_FAILED.GetAPIResult();
                }

                // pgcrypto is created in the extensions schema only after all three schemas
                // succeed, and its result is returned unchanged.
                return await plugin.DatabaseStatements.CreateExtension(
                    "pgcrypto",
                    constants.GetExtensionsSchema()
                );
            });
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CreateSchemaAction failed");
            // Unexpected failures are logged, and their message is carried in the schema-creation
            // error.
            return DatabaseErrorCodesExtension
                .Database(ErrorCodes.Get())
                .SCHMEA_CREATION_FAILED.GetAPIResult(ex.Message);
        }
    }

    private async Task<List<Dictionary<string, object>>> LoadCollectionInformationRowsAsync()
    {
        // Reads every row of the registry collection with no conditions.
        var infoSchema = await GetSchema("OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", null);
        var infoDesigner = QueryDesigner.CreateDesigner(
            infoSchema,
            DatabaseQueryAction.Get,
            "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION"
        );
        var loadResult =
            (
                await CallPlugin(async (plugin) =>
                {
                    var result = await plugin.BuildAndQueryDictionaryAsync(infoDesigner);
                    var rowList = result.ToList();
                    return SuccessCodes
                        .Get()
                        .Database()
                        .DATA_LOADED.GetAPIResult(data: rowList);
                })
            );
        // Data that is not a list of dictionaries becomes an empty list.
        var rows = loadResult.Data as List<Dictionary<string, object>> ?? [];

        // Cache metadata is refreshed only when the load succeeded, so a failed load leaves the
        // previous metadata in place.
        if (loadResult.Success)
            _collectionCache.RefreshCollectionMeta(rows);
        return rows;
    }

    /// <summary>Mints a new collection version.</summary>
    private async Task InvalidateCollectionRecordsAsync(string collection)
    {
        // The version is minted under the binding resolved from the collection's own binding
        // record.
        var resolvedBinding = await GetCollectionBinding(collection);
        var binding = DatabaseSchemaNames.Resolve(collection, resolvedBinding);
        await _collectionCache.MintCollectionVersionAsync(binding, collection);
    }

    /// <summary>
    /// Mints a new schema version in the collection cache and does nothing else.
    /// </summary>
    private async Task InvalidateSchemaMetaAsync()
    {
        await _collectionCache.MintSchemaVersionAsync();
    }

    private async Task<string> GetExcludeAttributesForCollectionAsync(string collection)
    {
        // The registry loader is handed to the cache, which calls it when it needs the exclude
        // list.
        return await _collectionCache.GetExcludeAttributesAsync(collection, LoadCollectionInformationRowsAsync);
    }

    /// <summary>
    /// Removes each listed key from every row in place: "a, ,b" splits into a and b, a blank list
    /// leaves rows untouched, and keys a row lacks are skipped by Dictionary.Remove.
    /// </summary>
    private static void ApplyExcludedAttributes(
        List<Dictionary<string, object>> records,
        string excludeAttributesCsv
    )
    {
        if (string.IsNullOrWhiteSpace(excludeAttributesCsv))
        {
            return;
        }

        var excluded = excludeAttributesCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        foreach (var record in records)
        {
            foreach (var attributeName in excluded)
            {
                record.Remove(attributeName);
            }
        }
    }
}
