/*
 * Manages data collections and reads their records. Deleting a collection checks the caller's
 * ownership, drops the stored collection and then removes its row from the collection-information
 * collection. Creating a collection parses an uploaded JSON definition, creates the collection at
 * the resolved binding target, then writes the information row through PerformPostCreateCollection
 * and applies the isolation and audit setup. GetCollectionDefinition rebuilds a definition from
 * that same information row plus the collection's non-default attributes. GetRecordById is a
 * one-filter call into GetRecords, which serves results from the per-collection cache when the
 * collection's profile allows and otherwise queries the database directly.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Database.Helpers;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Providers.LayeredCache;

namespace TalteRex.Provider.Database
{
    public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
    {
        /// <summary>
        /// Deletion happens in a fixed order: ownership gate, existence check, dropping the stored
        /// collection, invalidating its cached records, deleting the information row, forgetting the
        /// binding, and invalidating schema metadata. Any later step runs only if the plugin drop succeeded.
        /// </summary>
        public async Task<APIResult> DeleteCollection(object obj)
        {
            DeleteCollectionModel body = ActionHelper.DeserializeSingleValue<DeleteCollectionModel>(obj);
            string collection = body.Collection;

            // A non-null result means the caller may not touch this collection, and that result is
            // returned unchanged. This check runs before the name is validated.
            APIResult? ownershipResult = await CheckCollectionOwnershipAsync(collection, CurrentCallerFlags());
            if (ownershipResult is not null) return ownershipResult;

            try
            {
                if (string.IsNullOrWhiteSpace(collection))
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                              .COLLECTION_CANNOT_BE_NULL_OR_EMPTY
                              .GetAPIResult();
                }

                // The existence test compares names case-insensitively, so a request for "orders"
                // matches a stored "Orders". Any other name gives COLLECTION_NOT_FOUND before
                // anything is dropped.
                APIResult collectionListResult = await GetCollectionsList();
                List<string> existingCollections = collectionListResult.Data as List<string>;

                if (!existingCollections.Select(x => x.ToLower()).Contains(collection.ToLower()))
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                              .COLLECTION_NOT_FOUND
                              .GetAPIResult();
                }

                // Resolve the collection's schema before dropping it.
                string deleteCollectionSchema = await GetSchema(collection);

                // The drop runs through the plugin with the schema resolved above. A failed plugin
                // result is returned as is, and then the information row and the binding entry are
                // left in place.
                APIResult collectionResult = await CallPlugin(async (plugin) =>
                {
                    return await plugin.DatabaseStatements.DeleteCollection(deleteCollectionSchema, collection);
                });

                if (!collectionResult.Success) return collectionResult;

                // The dropped rows leave the record cache while the binding is still known, so a
                // collection created again under this name reads empty.
                await InvalidateCollectionRecordsAsync(collection);

                // Remove the collection information row.
                List<DatabaseQuerySearchItem> _temp_search_parameters = new List<DatabaseQuerySearchItem>() {
                    new DatabaseQuerySearchItem() { CaseSensitive= false, Condition= AttributeCondition.Equal, Name= "Collection", Value= collection }
                };

                // The request targets the information collection and matches its Collection
                // attribute case-insensitively with the requested name, so the row is found even
                // if the caller's casing differs.
                DeleteRecordsByConditionsModel _req = new DeleteRecordsByConditionsModel()
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                    Parameters = _temp_search_parameters,
                };

                // The internal-access scope covers only this delete and is disposed at the end of
                // the block.
                using (BeginOwnInternalAccess())
                { await DeleteRecordsByConditions(_req); }

                // Drops any binding remembered for this collection, keyed by the name exactly as
                // the caller passed it. A missing entry is ignored.
                _collectionBindings.TryRemove(collection, out _);

                // The invalidation runs last, after both the drop and the row removal, so it
                // reflects the collection already being gone.
                await InvalidateSchemaMetaAsync();

                return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get())
                                  .COLLECTION_DELETED
                                  .GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                // Errors with a workspace-specific result keep their own code. Every other
                // exception is reported as GENERIC with its message.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get())
                                 .GENERIC
                                 .GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds a CollectionDefinition from stored state. The name is resolved against the
        /// collection list, settings come from the collection's information row and attributes from
        /// GetCollectionAttributes. Default attributes and Id are removed from the attribute list.
        /// </summary>
        public async Task<APIResult> GetCollectionDefinition(object obj)
        {
            GetCollectionDefinitionModel body = ActionHelper.DeserializeSingleValue<GetCollectionDefinitionModel>(obj);
            // A missing body or name becomes an empty string, so the later ToLower calls do not
            // dereference null.
            string collection = body?.Collection ?? "";


            APIResult collectionListResult = await GetCollectionsList();
            // Any failure to read the collection list is reported as NO_COLLECTIONS_FOUND,
            // whatever the underlying cause.
            if (!collectionListResult.Success)
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                          .NO_COLLECTIONS_FOUND
                          .GetAPIResult();
            }
            List<string> existingCollections = collectionListResult.Data as List<string>;

            if (existingCollections is not null && existingCollections.Any(x => x.ToLower() == collection.ToLower()))
            {
                // Replaces the requested name with the stored spelling, so "orders" becomes
                // "Orders". The information-row lookup below compares with == and is
                // case-sensitive, so it needs that exact spelling.
                collection = existingCollections.First(x => x.ToLower() == collection.ToLower());
                // All information rows are loaded and filtered in memory. A collection with no
                // row ends in COLLECTION_DEFINITION_RETRIEVE_FAILED below.
                APIResult collectionInformationListResult = await GetRecords(new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION"
                });

                Dictionary<string, object> _collectionInformation = (
                    collectionInformationListResult.Data as List<Dictionary<string, object>>
                )?.FirstOrDefault(x => x["Collection"] as string == collection);

                APIResult getAttributesResult = await GetCollectionAttributes(new GetCollectionAttributesModel()
                { Collection = collection });


                // A failed attribute lookup gives ATTRIBUTE_NOT_FOUND rather than the attribute
                // call's own error.
                if (!getAttributesResult.Success)
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                                                      .ATTRIBUTE_NOT_FOUND
                                                             .GetAPIResult();

                List<AttributeInfo> attributes = getAttributesResult.Data as List<AttributeInfo>;

                // Two filters shape the attribute list. If the stored list is Id, Name, Price plus
                // the default attributes, only Name and Price remain in the returned definition.
                List<string> defaultAttributeNames = Attributes.DefaultAttributes.Attributes.Select(x => x.Name).ToList();
                // Remove Id attribute from the list of attributes as it is not required
                attributes = attributes.Where(x => x.Name != "Id").ToList();
                // Remove all the default attributes
                attributes = attributes.Where(x => !defaultAttributeNames.Contains(x.Name)).ToList();

                if (_collectionInformation is not null)
                {
                    // Binding is read with TryGetValue, while the other settings use the indexer,
                    // which throws if its key is absent from the row.
                    CollectionDefinition _definition = new CollectionDefinition()
                    {
                        Name = existingCollections.First(x => x.ToLower() == collection.ToLower()),
                        Binding = _collectionInformation.TryGetValue("Binding", out object _bindingValue)
                            ? _bindingValue as string
                            : null,
                        Attributes = attributes,
                        Tags = (string?)_collectionInformation["Tags"],
                        Information = new CollectionInformation()
                        {
                            Icon = _collectionInformation["Icon"] as string,
                            Label = _collectionInformation["Label"] as string,
                            I18n = _collectionInformation["I18n"] as string,
                            LookupAttribute = _collectionInformation["LookupAttribute"] as string,
                            Cache = _collectionInformation["Cache"] as string,
                            ExcludeAttributesInGet = _collectionInformation["ExcludeAttributesInGet"] as string,
                            Component= _collectionInformation["Component"] as string
                        }
                    };
                    return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get())
                                    .COLLECTION_DEFINITION_RETRIEVED
                                    .GetAPIResult(_definition);
                }

            }


            // This is reached when the requested name matches no existing collection or has no
            // information row.
            return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                              .COLLECTION_DEFINITION_RETRIEVE_FAILED
                              .GetAPIResult();
        }

        /// <summary>
        /// Creates a collection from an uploaded definition file. The order is: parse and validate,
        /// merge tags, reject duplicates, resolve the binding target, create the collection, write
        /// the information row, then invalidate metadata and apply isolation and audit setup. The
        /// caller's UserId is passed on to attribute the information row.
        /// </summary>
        public async Task<APIResult> CreateCollectionUsingDefinitionFile(object obj)
        {

            try
            {
                CreateCollectionUsingDefinitionFileModel body = ActionHelper.DeserializeSingleValue<CreateCollectionUsingDefinitionFileModel>(obj);
                CreateCollectionUsingDefinitionFileRequest request = body?.Request;
                Guid userId = body?.UserId ?? Guid.Empty;

                // A missing request, a missing file or a zero-length file all skip straight to
                // COLLECTION_DEFINITION_NOT_VALID.
                if (request?.FormFile is not null && request.FormFile.Length > 0)
                {

                    CollectionDefinition collectionDefinition = new CollectionDefinition();
                    using (var reader = new StreamReader(request.FormFile.OpenReadStream()))
                    {
                        try
                        {
                            // If reading or parsing the content fails, the exception is written to
                            // the console and the definition stays empty. Its blank Name then
                            // makes the check below return COLLECTION_DEFINITION_NOT_VALID.
                            var content = await reader.ReadToEndAsync();
                            collectionDefinition = JsonSerializer.Deserialize<CollectionDefinition>(content)
                                                    ?? new CollectionDefinition();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                        }
                    }

                    if (collectionDefinition is null || string.IsNullOrWhiteSpace(collectionDefinition.Name))
                    {
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                                  .COLLECTION_DEFINITION_NOT_VALID
                                  .GetAPIResult();
                    }

                    // Merge web-specific tags from request.Tags into the definition tags
                    // so the file can be definition-only (no tags inside)
                    if (!string.IsNullOrWhiteSpace(request?.Tags))
                    {
                        // Tags from the file and from the form are trimmed, lower-cased and
                        // de-duplicated. For example, file tags "Sales, CRM" and form tags
                        // "crm,Web" give the set sales, crm, web, which is stored as one
                        // comma-separated string. When the form sends no tags, the file's tags are
                        // kept untouched.
                        HashSet<string> tagSet = new HashSet<string>();
                        // add tags from the definition file
                        if (!string.IsNullOrWhiteSpace(collectionDefinition.Tags))
                        {
                            foreach (string t in collectionDefinition.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                tagSet.Add(t.Trim().ToLower());
                        }
                        // add tags from the form request
                        foreach (string t in request.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            tagSet.Add(t.Trim().ToLower());

                        collectionDefinition.Tags = string.Join(",", tagSet);
                    }

                    APIResult collectionListResult = await GetCollectionsList();
                    if (!collectionListResult.Success)
                    {
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                                  .ERROR_GETTING_COLLECTION_LIST
                                  .GetAPIResult();
                    }
                    List<string> existingCollections = collectionListResult.Data as List<string>;

                    // Duplicate names are rejected case-insensitively, so a definition named
                    // "orders" fails with COLLECTION_ALREADY_EXISTS when "Orders" exists.
                    if (existingCollections is not null && existingCollections.Any(x => x.ToLower() == collectionDefinition.Name.ToLower()))
                    {
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                                  .COLLECTION_ALREADY_EXISTS
                                  .GetAPIResult();
                    }

                    if (collectionDefinition.Name is null)
                    {
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                                  .INVALID_COLLECTION_CONFIGURATION
                                  .GetAPIResult();
                    }

                    // The created collection gets the file's attributes followed by the default
                    // attribute set. The file's own list is copied, so the definition object is
                    // not changed.
                    List<AttributeInfo> attributes = new List<AttributeInfo>(collectionDefinition.Attributes);
                    attributes.AddRange(TalteRex.Abstractions.Providers.Database.Attributes.DefaultAttributes.Attributes);

                    // A blank or absent binding becomes "default". Otherwise surrounding
                    // whitespace is removed, so "  archive " becomes "archive".
                    string bindingName = string.IsNullOrWhiteSpace(collectionDefinition.Binding)
                        ? "default"
                        : collectionDefinition.Binding.Trim();

                    // The access flags depend on the collection name and its component. They are
                    // used to resolve where the collection is physically created.
                    BindingAccessFlags flags = await GetCurrentCallerFlagsAsync(null, 
                        collectionDefinition.Name, collectionDefinition.Information?.Component);

                    // When resolution fails, its error result is returned before anything is
                    // created.
                    var (target, targetError) = await ResolveBindingTargetAsync(null, bindingName, flags);
                    if (targetError is not null) return targetError;

                    BindingTarget dest = target.Value;
                    string schema = dest.SchemaName;

                    // This call targets the connection chosen by the resolved binding, unlike the
                    // plugin calls elsewhere in this class that pass no connection name.
                    APIResult createResult = await CallPlugin(dest.ConnectionName, async (plugin) =>
                    {
                        return await plugin.DatabaseStatements.CreateCollection(schema, collectionDefinition.Name, attributes);
                    });

                    if (!createResult.Success) return createResult;

                    // The collection already exists in storage at this point. A failure writing
                    // the information row is reported only as ERROR_WHILE_CREATING_COLLECTION.
                    createResult = await PerformPostCreateCollection(collectionDefinition, userId);
                    if (!createResult.Success)
                    {
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                                  .ERROR_WHILE_CREATING_COLLECTION
                                  .GetAPIResult();
                    }

                    // Isolation work comes after the information row is written and the metadata
                    // invalidated. The isolation schema is looked up by collection name, audit
                    // keys are ensured in that schema, and then isolation is applied to the new
                    // definition.
                    await InvalidateSchemaMetaAsync();

                    // Make every new collection isolation-aware and ensure the undo/redo audit keys once.
                    string isolationSchema = await IsolationSchemaAsync(collectionDefinition.Name);
                    await EnsureAuditKeysAsync([isolationSchema]);
                    await ApplyIsolationOnCreateAsync(collectionDefinition);

                    // The success result carries the collection name as it appeared in the
                    // definition.
                    return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get())
                                     .COLLECTION_CREATED
                                     .GetAPIResult(collectionDefinition.Name);
                }

                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                                  .COLLECTION_DEFINITION_NOT_VALID
                                  .GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get())
                                .GENERIC
                                .GetAPIResult(ex.Message);
            }

        }

        /// <summary>
        /// Builds and inserts the collection's row in the information collection. Absent optional
        /// settings are filled with defaults: empty component, "Standard" cache, "default" binding,
        /// the name spaced out as the label, and a "settings" icon. Default attributes are stamped
        /// with the audit actor. GetCollectionDefinition later reads these same keys back.
        /// </summary>
        public async Task<APIResult> PerformPostCreateCollection(
            CollectionDefinition collectionDefinition,
            Guid userId
        )
        {
            try
            {
                // Unlike the other settings, I18n, Tags, LookupAttribute and
                // ExcludeAttributesInGet have no fallback and may be stored as null. The
                // user-access entry is computed from the name and the definition's UserAccess
                // setting.
                Dictionary<string, object> collectionInformation = new Dictionary<string, object>(){
                    { "Collection", collectionDefinition.Name},
                    { "Component", collectionDefinition?.Information?.Component ?? "" },
                    { "Cache", collectionDefinition?.Information?.Cache ?? "Standard" },
                    { "Binding", string.IsNullOrWhiteSpace(collectionDefinition?.Binding) ? "default" : collectionDefinition.Binding.Trim() },
                    { "I18n", collectionDefinition?.Information?.I18n},
                    { "Tags", collectionDefinition.Tags},
                    { "LookupAttribute", collectionDefinition?.Information?.LookupAttribute},
                    { "Label", collectionDefinition?.Information?.Label ?? DataHelper.SpacifyPascalCase(collectionDefinition.Name) },
                    { "Icon", collectionDefinition?.Information?.Icon ?? "settings" },
                    { "ExcludeAttributesInGet", collectionDefinition.Information?.ExcludeAttributesInGet },
                    { UserAccessAttribute, CollectionUserAccess.Resolve(collectionDefinition.Name, collectionDefinition.Information?.UserAccess) }
                };

                // The isolation declaration gets the row before the default attributes are
                // appended. The actor is resolved from the supplied user id.
                AddIsolationDeclaration(collectionInformation, collectionDefinition);
                Guid actor = await ResolveActorIdAsync(userId);
                Attributes.AppendDefaultAttributes(collectionInformation, actor, true);

                // The schema of the information collection is resolved by the plugin's own
                // constants, not from the new collection's binding. A failed insert result is
                // returned as is.
                APIResult insertResult = await CallPlugin(async (plugin) =>
                {
                    string schema = plugin.DatabaseConstants.ResolveSchema(
                        "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", null);

                    return await plugin.DatabaseStatements.InsertSingleRecord(
                        schema,
                        "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                        collectionInformation);
                });

                if (!insertResult.Success) return insertResult;

                await InvalidateSchemaMetaAsync();

                return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get())
                                  .COLLECTION_CREATED
                                  .GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get())
                                .GENERIC
                                .GetAPIResult(ex.Message);
            }
        }

        
        /// <summary>
        /// Loads one record by Id through GetRecords, so it uses the same binding resolution and
        /// caching as a filtered read. Connection and Binding are passed through unchanged.
        /// </summary>
        public async Task<APIResult> GetRecordById(object obj)
        {
            GetRecordByIdModel request = ActionHelper.DeserializeSingleValue<GetRecordByIdModel>(obj);

            string collection = request.Collection;
            Guid id = request.Id;

            HttpContext? _httpContext = _httpContextAccessor.HttpContext;

            // The filter is a single case-insensitive equality on Id.
            List<DatabaseQuerySearchItem> _parameters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name       = "Id",
                    CaseSensitive = false,
                    Condition  = AttributeCondition.Equal,
                    Value      = id
                }
            };

            GetRecordsModel getRecordsRequest = new GetRecordsModel
            {
                Collection = collection,
                Parameters = _parameters,
                Connection = request.Connection,
                Binding    = request.Binding
            };

            APIResult result = await GetRecords(getRecordsRequest);

            // Only a successful, non-empty result is narrowed to its first record. An empty or
            // failed result is returned exactly as GetRecords produced it.
            if (result.Success && result.Data is not null)
            {
                List<Dictionary<string, object>> records = result.Data as List<Dictionary<string, object>>;

                if (records is not null && records.Count > 0)
                {
                    return new APIResult
                    {
                        Success = true,
                        Data    = records[0],
                        Message = "Record loaded successfully!"
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Reads records with optional filters, grouping and select settings. It tries the
        /// collection cache first and falls back to a direct database fetch when caching is
        /// disabled, no cache tier is available, or the cached factory produced nothing.
        /// </summary>
        public async Task<APIResult> GetRecords(GetRecordsModel obj)
        {
            try
            {
                GetRecordsModel requestData = ActionHelper.DeserializeSingleValue<GetRecordsModel>(obj);

                HttpContext? httpContext = _httpContextAccessor.HttpContext;

                // Missing parameters become an empty list and missing select settings a new
                // instance, so the fingerprint and the query always get non-null inputs.
                List<DatabaseQuerySearchItem> parameters = requestData?.Parameters ?? new List<DatabaseQuerySearchItem>();
                string collection = requestData?.Collection ?? "";
                // The unscoped-read log runs before the empty-name check below, so it also sees an
                // empty collection name.
                await WarnIfUnscopedQueryAsync(collection, "GET_RECORDS");
                SelectSettings? selectSettings = requestData?.SelectSettings ?? new SelectSettings();

                if (string.IsNullOrWhiteSpace(collection))
                {
                    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get())
                              .COLLECTION_CANNOT_BE_NULL_OR_EMPTY
                              .GetAPIResult();
                }

                string? connection = requestData?.Connection;
                string? binding = requestData?.Binding;

                // Resolve the operation binding once so the data always comes from the resolved binding schema.
                var (resolvedBindingName, bindingError) = await ResolveOperationBindingAsync(collection, connection, binding);
                if (bindingError is not null) return bindingError;

                string DATABASE_NAME = DatabaseSchemaNames.Resolve(collection, resolvedBindingName);

                // The cache profile and the excluded attributes both come from the collection's
                // information row, loaded through the same loader.
                CacheProfile cacheProfile = await _collectionCache.ResolveCollectionProfileAsync(
                    collection, LoadCollectionInformationRowsAsync);

                // The permission digest from the current HTTP context is part of the cache key, so
                // callers with different permissions do not share cached results.
                string permDigest = DatabaseCollectionCache.BuildPermDigest(httpContext);

                string? excludeAttributes = await _collectionCache.GetExcludeAttributesAsync(
                    collection, LoadCollectionInformationRowsAsync);

                // Fingerprint by request content: filter/sort/page/exclude dimensions all change
                // the fingerprint, so distinct queries cache apart.
                object fingerprint = DatabaseCollectionCache.BuildQueryFingerprint("records", parameters, selectSettings, excludeAttributes);

                // The cache is used only when the profile is not Disabled and at least one cache
                // tier exists.
                if (cacheProfile != CacheProfile.Disabled && _collectionCache.HasAnyTier)
                {
                    // The factory runs only when nothing is cached for this schema, collection,
                    // fingerprint and permission digest. A failed database read returns null,
                    // which makes this method fall through to the direct fetch below.
                    CachedQueryPayload? payload = await _collectionCache.GetOrCreateQueryAsync(
                        DATABASE_NAME, collection, cacheProfile, fingerprint, permDigest,
                        async () =>
                        {
                            // The scope marks permissions as already checked for the duration of
                            // the database read inside the factory.
                            using (BeginOwnInternalAccess())
                            {
                                APIResult dbResult = await FetchRecordsFromDbAsync(
                                    DATABASE_NAME, collection, parameters, selectSettings, excludeAttributes);
                                return dbResult.Success
                                    ? new CachedQueryPayload(dbResult.Data, dbResult.Meta)
                                    : null;
                            }
                        });

                    if (payload is not null)
                    {
                        // A cached empty list is returned as the shared empty-records result, not
                        // as an empty page.
                        if (payload.Records.Count == 0)
                        {
                            return EmptyRecordsResult();
                        }

                        // When the cached payload has no Meta, a single-page pagination is built
                        // from the record count. For 7 records, PageSize, Total and the page count
                        // become 7, 7 and 1, on page 1.
                        return new APIResult
                        {
                            Success = true,
                            Message = "Records loaded successfully!",
                            Data    = payload.Records,
                            Meta    = payload.Meta ?? new
                            {
                                Pagination = new Pagination
                                {
                                    PageSize  = payload.Records.Count,
                                    Page      = 1,
                                    PageCount = 1,
                                    Total     = payload.Records.Count
                                }
                            }
                        };
                    }
                }

                // The direct path is reached when caching is skipped or the factory yielded no
                // payload. In the second case the database is queried a second time.
                return await FetchRecordsFromDbAsync(
                    DATABASE_NAME, collection, parameters, selectSettings, excludeAttributes);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get())
                                .GENERIC
                                .GetAPIResult(ex.Message);
            }
        }
    }
}
