/*
 * Serves collection metadata and record reads for the database provider. GetCollectionDefinition
 * combines the collection list, a matching row from the
 * OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION collection and the attribute list into a
 * CollectionDefinition. CreateCollectionUsingDefinitionFile parses an uploaded JSON definition,
 * merges tags, resolves a binding target and creates the collection through a plugin. It then
 * calls PerformPostCreateCollection to write the information row, and both methods invalidate
 * schema metadata afterwards. GetRecordById wraps GetRecords with an Id filter, and GetRecords
 * appends policy conditions, resolves the binding and serves rows through the collection cache or
 * straight from the plugin.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LayeredCache;
using TalteRex.Provider.Database.Helpers;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using static TalteRex.Abstractions.Providers.Database.Attributes;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    // -----------------------------------------------------------------------------------------------------
    // PUBLIC — COLLECTION OPERATIONS
    // -----------------------------------------------------------------------------------------------------




    // --------------------
    // Collection Definition
    public async Task<APIResult> GetCollectionDefinition(object obj)
    {
        // A missing model leaves the name empty, which matches no existing collection, so the
        // method ends with COLLECTION_DEFINITION_RETRIEVE_FAILED.
        var model = ActionHelper.DeserializeSingleValue<GetCollectionDefinitionModel>(obj);
        string collection = model?.Collection ?? "";

        var collectionListResult = await GetCollectionsList();
        if (!collectionListResult.Success)
        {
            return DatabaseErrorCodes.NO_COLLECTIONS_FOUND.GetAPIResult();
        }

        // If Data is not a List<string>, this is null and the method falls through to the failure
        // result at the end.
        var existingCollections = collectionListResult.Data as List<string>;

        // The match ignores case, so a request for "users" finds "Users"; the stored spelling then
        // replaces the requested one so the exact-match lookups below succeed.
        if (existingCollections != null && existingCollections.Any(x => x.ToLower() == collection.ToLower()))
        {
            collection = existingCollections.First(x => x.ToLower() == collection.ToLower());

            // Reads every information row without a filter; the row for this collection is picked
            // in memory below.
            var collectionInformationResult = await GetRecords(new GetRecordsModel()
            {
                Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION"
            });

            // Matches on exact string equality, which is why the casing was normalized first. If
            // no row matches, or the read returned no list, the method reports failure even though
            // the collection exists.
            var collectionInformation = (collectionInformationResult.Data as List<Dictionary<string, object>>)?
                                                        .FirstOrDefault(x => (x["Collection"] as string) == collection);

            var attributesResult = await GetCollectionAttributes(new GetCollectionAttributesModel()
            {
                Collection = collection
            });

            if (!attributesResult.Success)
            {
                return DatabaseErrorCodes.ATTRIBUTE_NOT_FOUND.GetAPIResult();
            }

            var attributesDictionary = attributesResult.Data as List<AttributeInfo>;
            // Id and the default attributes are dropped so the definition lists only the
            // collection's own attributes. For example, Id, Name and the defaults reduce to Name
            // alone, the shape CreateCollectionUsingDefinitionFile expects before it appends the
            // defaults again.
            var defaultAttributeNames = DefaultAttributes.Attributes.Select(x => x.Name).ToList();
            attributesDictionary = attributesDictionary!.Where(x => x.Name != "Id").ToList();
            attributesDictionary = attributesDictionary!.Where(x => !defaultAttributeNames.Contains(x.Name)).ToList();

            if (collectionInformation != null)
            {
                // Binding is read with TryGetValue, so a row without that key gives null; the
                // other keys are read with the indexer and must be present in the row.
                var collectionDefinition = new CollectionDefinition()
                {
                    Name = existingCollections!.First(x => x.ToLower() == collection.ToLower()),
                    Binding = collectionInformation.TryGetValue("Binding", out var bindingVal) ? bindingVal as string : null,
                    Attributes = attributesDictionary,
                    Tags = (string)collectionInformation["Tags"] ?? null,
                    Information = new CollectionInformation()
                    {
                        Icon = collectionInformation["Icon"] as string,
                        Label = collectionInformation["Label"] as string,
                        I18n = collectionInformation["I18n"] as string,
                        LookupAttribute = collectionInformation["LookupAttribute"] as string,
                        Cache = collectionInformation["Cache"] as string,
                        ExcludeAttributesInGet = collectionInformation["ExcludeAttributesInGet"] as string,
                        Component = collectionInformation["Component"] as string,
                    }
                };

                // The definition is returned as data only when an information row was found.
                return DatabaseSuccessCode.COLLECTION_DEFINITION_RETRIEVED.GetAPIResult(data: collectionDefinition);
            }
        }

        return DatabaseErrorCodes.COLLECTION_DEFINITION_RETRIEVE_FAILED.GetAPIResult();
    }





    // --------------------
    // Collection Management
    public async Task<APIResult> CreateCollectionUsingDefinitionFile(object obj)
    {
        // TalteRexException is turned into its own result; any other exception becomes a generic
        // error carrying its message.
        try
        {
            var model = ActionHelper.DeserializeSingleValue<CreateCollectionUsingDefinitionFileModel>(obj);
            var request = model?.Request;
            // Guid.Empty is used when no user id is given and is passed on to
            // PerformPostCreateCollection.
            var userId = model?.UserId ?? Guid.Empty;

            // A missing request, missing file or zero-length file skips all work and returns
            // COLLECTION_DEFINITION_NOT_VALID at the end.
            if (request is not null &&
                request.FormFile is not null &&
                request.FormFile.Length > 0)
            {
                var collectionDefinition = new CollectionDefinition();
                using (var reader = new StreamReader(request.FormFile.OpenReadStream()))
                {
                    try
                    {
                        // A parse error is only written to the console; the definition stays empty
                        // and is rejected by the name check below. A JSON literal null also yields
                        // an empty definition.
                        string json = await reader.ReadToEndAsync();
                        collectionDefinition = JsonSerializer.Deserialize<CollectionDefinition>(json) ?? new CollectionDefinition();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }

                if (collectionDefinition is null || string.IsNullOrWhiteSpace(collectionDefinition.Name))
                {
                    return DatabaseErrorCodes.COLLECTION_DEFINITION_NOT_VALID.GetAPIResult();
                }

                // Tags merge only when the request carries some; otherwise the file's tags stay as
                // written. File tags "Admin, core" with request tags "core,Reports" yield admin,
                // core and reports, each once, trimmed, lowercased and joined with commas.
                if (!string.IsNullOrWhiteSpace(request.Tags))
                {
                    var tagSet = new HashSet<string>();
                    if (!string.IsNullOrWhiteSpace(collectionDefinition.Tags))
                    {
                        foreach (var t in collectionDefinition.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            tagSet.Add(t.Trim().ToLower());
                    }
                    foreach (var t in request.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        tagSet.Add(t.Trim().ToLower());
                    collectionDefinition.Tags = string.Join(",", tagSet);
                }

                // The duplicate check ignores case, so "Orders" is refused when "orders" already
                // exists.
                var collectionListResult = await GetCollectionsList();
                if (!collectionListResult.Success)
                {
                    return DatabaseErrorCodes.ERROR_GETTING_COLLECTION_LIST.GetAPIResult();
                }

                // If Data is not a list, the duplicate check is skipped.
                var existingCollections = collectionListResult.Data as List<string>;
                if (existingCollections is not null && existingCollections.Any(x => x.ToLower() == collectionDefinition.Name.ToLower()))
                {
                    return DatabaseErrorCodes.COLLECTION_ALREADY_EXISTS.GetAPIResult();
                }

                if (collectionDefinition.Name is null)
                {
                    return DatabaseErrorCodes.INVALID_COLLECTION_CONFIGURATION.GetAPIResult();
                }

                // Copies the file's attributes before adding the defaults, so the definition's own
                // list is left unchanged.
                var attributes = new List<AttributeInfo>(collectionDefinition.Attributes);
                attributes.AddRange(DefaultAttributes.Attributes);

                // A blank binding selects "default"; any other value is trimmed before resolution.
                var bindingOverride = string.IsNullOrWhiteSpace(collectionDefinition.Binding)
                    ? "default"
                    : collectionDefinition.Binding.Trim();
                // Caller flags from the current action context take part in resolving the target;
                // any resolution error is returned unchanged.
                var callerFlags = BindingAccessHelper.ResolveCallerFlags(ActionCallerContextAccessor.CurrentContext);
                (BindingTarget? target, APIResult? err) =
                    await ResolveBindingTargetAsync(null, bindingOverride, callerFlags);
                if (err is not null)
                {
                    return err;
                }

                var resolvedTarget = target!.Value;
                var schema = resolvedTarget.SchemaName;

                // Creation runs on the plugin for the resolved connection, in the resolved schema.
                var result = await CallPlugin(resolvedTarget.ConnectionName,
                    async plugin => await plugin.DatabaseStatements.CreateCollection(schema, collectionDefinition.Name, attributes));

                if (!result.Success)
                {
                    return result;
                }

                // The information row is written only after the collection exists; if that write
                // fails, the caller gets ERROR_WHILE_CREATING_COLLECTION rather than the insert's
                // own result.
                result = await PerformPostCreateCollection(collectionDefinition, userId);
                if (!result.Success)
                {
                    return DatabaseErrorCodes.ERROR_WHILE_CREATING_COLLECTION.GetAPIResult();
                }

                // Invalidation runs here again even though PerformPostCreateCollection already did
                // it after its insert.
                await InvalidateSchemaMetaAsync();
                return DatabaseSuccessCode.COLLECTION_CREATED.GetAPIResult(data: collectionDefinition.Name);
            }

            return DatabaseErrorCodes.COLLECTION_DEFINITION_NOT_VALID.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Writes one row per collection into the information collection.
    /// </summary>
    public async Task<APIResult> PerformPostCreateCollection(CollectionDefinition collectionDefinition, Guid userId)
    {
        try
        {
            // Missing fields get defaults: Component empty, Cache "Standard", Binding "default",
            // Icon "settings" and a label made from the name by SpacifyPascalCase. The stored
            // binding is the definition's raw value, not the trimmed one used for creation.
            var collectionInformation = new Dictionary<string, object>
            {
                { "Collection", collectionDefinition.Name },
                { "Component", collectionDefinition?.Information?.Component ?? "" },
                { "Cache", collectionDefinition?.Information?.Cache ?? "Standard" },
                { "Binding", collectionDefinition?.Binding ?? "default" },
                { "I18n", collectionDefinition?.Information?.I18n },
                { "Tags", collectionDefinition?.Tags },
                { "LookupAttribute", collectionDefinition?.Information?.LookupAttribute },
                { "Label", collectionDefinition?.Information?.Label ?? collectionDefinition!.Name.SpacifyPascalCase() },
                { "Icon", collectionDefinition?.Information?.Icon ?? "settings" },
                { "ExcludeAttributesInGet", collectionDefinition!.Information?.ExcludeAttributesInGet ?? null }
            };
            // Appends the default attribute entries to the row, passing userId.
            collectionInformation.AppendDefaultAttributes(userId);

            // This call names no connection, unlike the create call, which targets the resolved
            // connection; the schema comes from the plugin's constants for the information
            // collection.
            var insertResult = await CallPlugin(plugin => plugin.DatabaseStatements.InsertSingleRecord(
                plugin.DatabaseConstants.ResolveSchema("OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION"),
                "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", collectionInformation));
            if (!insertResult.Success)
            {
                // A failed insert is returned as is, with no invalidation.
                return insertResult;
            }
            await InvalidateSchemaMetaAsync();

            return DatabaseSuccessCode.COLLECTION_CREATED.GetAPIResult();

        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.GENERIC.GetAPIResult(ex.Message);
        }
    }

    // --------------------
    // Records Management
    public async Task<APIResult> GetRecordById(object obj)
    {
        // The model is used without a null check, so a missing model throws here, outside any try
        // block.
        var model = ActionHelper.DeserializeSingleValue<GetRecordByIdModel>(obj);

        string collection = model.Collection;
        Guid id = model.Id;

        var httpContext = _httpContextAccessor.HttpContext;

        // A single case-insensitive equality filter on Id; Connection and Binding pass through to
        // GetRecords unchanged.
        var parameters = new List<DatabaseQuerySearchItem>()
        {
            new() {
                Name = "Id",
                CaseSensitive = false,
                Condition = AttributeCondition.EqualTo,
                Value = id
            }
        };

        var getRecordsModel = new GetRecordsModel
        {
            Collection = collection,
            Parameters = parameters,
            Connection = model.Connection,
            Binding = model.Binding
        };

        // GetRecords adds policy conditions and caching, so a record hidden by policy is not found
        // here.
        var result = await GetRecords(getRecordsModel);

        // Only the first row is returned as Data, and the pagination Meta from GetRecords is
        // dropped.
        if (result.Success && result.Data is not null)
        {
            var records = result.Data as List<Dictionary<string, object>>;
            if (records is not null && records.Count > 0)
            {
                var record = records[0];

                return new APIResult
                {
                    Success = true,
                    Data = record,
                    Message = "Record loaded successfully!"
                };
            }
        }

        // Any failure, NO_DATA_FOUND included, is passed back exactly as GetRecords produced it.
        return result;
    }

    public async Task<APIResult> GetRecords(GetRecordsModel obj)
    {
        try
        {
            var model = ActionHelper.DeserializeSingleValue<GetRecordsModel>(obj);
            var httpContext = _httpContextAccessor.HttpContext;
            // Missing parts of the model fall back to an empty filter list, an empty name and
            // default select settings.
            var parameters = model?.Parameters ?? new List<DatabaseQuerySearchItem>();
            var collection = model?.Collection ?? "";
            var selectSettings = model?.SelectSettings ?? new SelectSettings();

            // Policy conditions stored on the HTTP context become case-insensitive equality
            // filters added to the caller's conditions. For example, a TenantId policy limits
            // every read to that tenant. They are added before the fingerprint is built, so cache
            // keys reflect them.
            var policies = httpContext?.Items["PolicyConditions"] as Dictionary<string, object>;

            if (policies is not null && policies.Count > 0)
            {
                foreach (KeyValuePair<string, object?> item in policies)
                {
                    if (parameters is null)
                    {
                        parameters = new List<DatabaseQuerySearchItem>();
                    }
                    parameters.Add(new DatabaseQuerySearchItem()
                    {
                        Name = item.Key,
                        Value = item.Value,
                        Condition = AttributeCondition.EqualTo,
                        CaseSensitive = false
                    });
                }
            }

            // The empty-name check comes after policy merging but before any binding or cache
            // work.
            if (string.IsNullOrWhiteSpace(collection))
            {
                return DatabaseErrorCodes.COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }

            // The binding comes from the collection plus any connection or binding override; a
            // resolution error is returned unchanged.
            var (resolvedBindingName, bindingError) = await ResolveOperationBindingAsync(
                collection,
                connectionOverride: model?.Connection,
                bindingOverride: model?.Binding);
            if (bindingError is not null)
            {
                return bindingError;
            }
            var binding = DatabaseSchemaNames.Resolve(collection, resolvedBindingName);

            // The cache profile and the excluded attributes both come from the collection cache,
            // which loads information rows with LoadCollectionInformationRowsAsync when needed.
            var profile = await _collectionCache.ResolveCollectionProfileAsync(collection, LoadCollectionInformationRowsAsync);

            // Cache entries are split by permission digest and by a fingerprint of the filters,
            // select settings and exclusions, so different callers or queries never share rows.
            var permDigest = DatabaseCollectionCache.BuildPermDigest(httpContext);
            var excludeAttributes = await _collectionCache.GetExcludeAttributesAsync(collection, LoadCollectionInformationRowsAsync);
            var fp = DatabaseCollectionCache.BuildQueryFingerprint("records", parameters, selectSettings, excludeAttributes);

            // Deferred database load, run either as the cache factory or directly at the end.
            Task<APIResult> loadFromDbAsync() =>
                CallPlugin(async plugin =>
                {
                    var conditionsGroup = new DatabaseQueryGroup();
                    conditionsGroup.OrGroups = new List<List<DatabaseQuerySearchItem>>();
                    conditionsGroup.Conditions = parameters;
                    List<string>? excludeSelectNames = null;
                    // ExcludeAttributesInGet is split on commas, trimmed, stripped of "ALL" and
                    // deduplicated ignoring case. "Notes, ALL, notes" becomes ["Notes"], and an
                    // empty setting leaves nothing excluded.
                    if (!string.IsNullOrWhiteSpace(excludeAttributes))
                    {
                        excludeSelectNames = excludeAttributes
                            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Where(x => !string.IsNullOrWhiteSpace(x) && !x.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
                    }

                    var records = await plugin.DatabaseStatements.GetRecords(plugin.DatabaseConstants.ResolveSchema(collection, resolvedBindingName), collection, conditionsGroup, selectSettings, excludeSelectNames);

                    // An empty result is reported as NO_DATA_FOUND rather than as success with an
                    // empty list.
                    if (records.Count == 0)
                    {
                        return DatabaseErrorCodes.NO_DATA_FOUND.GetAPIResult();
                    }

                    var success = new APIResult
                    {
                        Success = true,
                        Message = "Records loaded successfully!",
                        Data = records
                    };
                    // With pagination requested, Meta comes from a count query; otherwise it
                    // describes one page. Seven rows give PageSize 7, Page 1, PageCount 1 and
                    // Total 7.
                    success.Meta = selectSettings.Pagination is not null
                        ? await plugin.DatabaseStatements.GetRecordCount(plugin.DatabaseConstants.ResolveSchema(collection, resolvedBindingName), collection, conditionsGroup)
                        : new Pagination
                        {
                            PageSize = records.Count,
                            Page = 1,
                            PageCount = 1,
                            Total = records.Count
                        };
                    return success;
                });

            // The cache is used only when the collection's profile is not None and at least one
            // cache tier exists.
            if (profile != CacheProfile.None && _collectionCache.HasAnyTier)
            {
                var payload = await _collectionCache.GetOrCreateQueryAsync(
                    binding,
                    collection,
                    profile,
                    fp,
                    permDigest,
                    async () =>
                    {
                        // A failed load, or Data that is not a row list, returns null, so no
                        // payload is built from it.
                        var apiResult = await loadFromDbAsync();
                        if (!apiResult.Success || apiResult.Data is not List<Dictionary<string, object>> rows)
                        {
                            return null;
                        }

                        return new CachedQueryPayload
                        {
                            Records = rows,
                            Meta = apiResult.Meta,
                        };
                    });

                // A null payload falls through to the direct load below, which returns the
                // plugin's own result.
                if (payload is not null)
                {
                    // A cached empty row list is reported as NO_DATA_FOUND, the same as the direct
                    // path.
                    if (payload.Records.Count == 0)
                    {
                        return DatabaseErrorCodes.NO_DATA_FOUND.GetAPIResult();
                    }

                    var success = new APIResult
                    {
                        Success = true,
                        Message = "Records loaded successfully!",
                        Data = payload.Records,
                        Meta = payload.Meta ?? new[]
                        {
                            new Pagination
                            {
                                // When the payload has no Meta, a one-page Pagination is built and
                                // wrapped in an array, unlike the single object built on the
                                // direct path.
                                PageSize = payload.Records.Count,
                                Page = 1,
                                PageCount = 1,
                                Total = payload.Records.Count
                            }
                        }
                    };
                    return success;
                }
            }

            // Reached when caching is off, when the collection has no cache tier, or when the
            // cache produced no payload.
            return await loadFromDbAsync();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.GENERIC.GetAPIResult(ex.Message);
        }
    }
}
