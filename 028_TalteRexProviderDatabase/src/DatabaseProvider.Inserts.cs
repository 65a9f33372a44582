/*
 * Sorts and pages an already-fetched record list, inserts records into a collection, and decides
 * which binding and schema a request runs against. Inserting runs InsertRecord, then
 * InsertRecordsCore, then TryGetSchemaForRequestAsync, which calls ResolveOperationBindingAsync
 * and GetSchema. A query is built and handed to a database plugin through CallPlugin only after a
 * schema is approved. FindBindingRecordAsync answers the built-in "system" and "default" names
 * itself and looks any other name up in a bindings table in the system schema. The public entry
 * points turn exceptions into APIResult values.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Database.Helpers;
namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    /// <summary>
    /// Sorts and then pages the record list inside a prior result. An ascending and a descending
    /// key may both be set; the descending sort runs last, so it decides the final order. Example:
    /// 23 records with PageSize 10 and Page 3 give pageCount 3 and skip 20, so the last 3 records
    /// come back with Pagination meta of page 3, size 10, 3 pages and 23 in total.
    /// </summary>
    public APIResult ApplySettings(object obj)
    {
        try
        {
            var data = ActionHelper.DeserializeSingleValue<ApplySettingsModel>(obj);
            var result = data.Result;
            var selectSettings = data.SelectSettings;
            // The result is returned untouched only when page size, page and both sort keys are
            // all absent; any one of them being set leads to sorting, and a page size to paging.
            if (selectSettings == null || (selectSettings.PageSize < 1 && selectSettings.Page < 1 && string.IsNullOrWhiteSpace(selectSettings.OrderBy) && string.IsNullOrWhiteSpace(selectSettings.OrderDescendingBy)))
            {
                return result;
            }
            // Data that is not a list of dictionaries is treated as empty, so the original result
            // comes back unchanged.
            List<Dictionary<string, object>> records = result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
            if (records == null || records.Count == 0)
            {
                return result;
            }

            object? meta = result.Meta;
            if (records != null && records.Count > 0 && !string.IsNullOrWhiteSpace(selectSettings.OrderBy))
            {
                // The key is checked only on the first record; later records that lack it sort
                // with a null key instead of failing.
                if (records.First().ContainsKey(selectSettings.OrderBy))
                {
                    records = records.OrderBy(record => record.ContainsKey(selectSettings.OrderBy) ? record[selectSettings.OrderBy] : null).ToList();
                }
                else
                {
                    // The error names the unknown sort key.
                    return (DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_NOT_FOUND).GetAPIResult(selectSettings.OrderBy);
                }
            }
            if (records != null && records.Count > 0 && !string.IsNullOrWhiteSpace(selectSettings.OrderDescendingBy))
            {
                if (records.First().ContainsKey(selectSettings.OrderDescendingBy))
                {
                    // OrderByDescending is a stable sort, so when both keys are set, records with
                    // equal descending keys keep the ascending order from the step above.
                    records = records.OrderByDescending(record => record.ContainsKey(selectSettings.OrderDescendingBy) ? record[selectSettings.OrderDescendingBy] : null).ToList();
                }
                else
                {
                    return (DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_NOT_FOUND).GetAPIResult(selectSettings.OrderDescendingBy);
                }
            }
            // Without a page size the sorted records come back whole.
            if (selectSettings.PageSize < 1)
            {
                return (DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).RECORDS_FETCHED).GetAPIResult(records, meta);
            }
            int pageSize = selectSettings.PageSize;
            int page = selectSettings.Page;
            int totalRecords = records.Count;
            // Ceiling rounds a partial last page up: 21 records at 10 per page give 3 pages.
            int pageCount = (int)Math.Ceiling((double)totalRecords / pageSize);
            // A page past the end is answered by EmptyRecordsResult, which is given the requested
            // page and the real totals.
            if (page > pageCount) return EmptyRecordsResult(page, pageSize, pageCount, totalRecords);
            // Pages are 1-based: page 1 skips nothing, and page 2 skips one page's worth of
            // records.
            int skip = (page - 1) * pageSize;
            // Skip is clamped to the record count, so Skip then yields an empty slice.
            if (skip >= totalRecords)
            {
                skip = totalRecords;
            }
            records = records.Skip(skip).Take(pageSize).ToList();
            meta = new
            {
                Pagination = new Pagination
                {
                    Page = page,
                    PageSize = pageSize,
                    PageCount = pageCount,
                    Total = totalRecords
                }
            };
            // An empty slice falls back to EmptyRecordsResult(1) and does not use the pagination
            // meta just built.
            return records?.Count > 0 ? (DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).RECORDS_FETCHED).GetAPIResult(records, meta) : EmptyRecordsResult(1);
        }
        catch (TalteRexException e)
        {
            // Platform exceptions keep their own code; any other exception becomes the generic
            // error carrying its message.
            return e.GetAPIResult();
        }
        catch (Exception error)
        {
            return (GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC).GetAPIResult(error.Message);
        }
    }
    /// <summary>
    /// Validates one record against its collection's attributes and inserts it. The write guard and
    /// user lookup run first, then the audit fields are appended, missing required attributes are
    /// rejected, unknown keys are dropped, and the core insert picks the schema.
    /// </summary>
    public async Task<APIResult> InsertRecord(object obj)
    {
        try
        {
            InsertRecordModel? requestData = ActionHelper.DeserializeSingleValue<InsertRecordModel>(obj);

            // A missing collection becomes an empty string, so logging and the write guard still
            // run before the emptiness check further down.
            string? collection = requestData?.Collection ?? "";
            await WarnIfUnscopedQueryAsync(collection ?? string.Empty, "INSERT_RECORD");
            // Any non-null result from the guard ends the insert and is returned as is.
            APIResult? writableResult = await GuardCollectionRegistryWriteAsync(collection, insertOrDelete: true, data: null, parameters: null, isInsert: true);
            if (writableResult != null) return writableResult;

            Dictionary<string, object>? data = requestData?.Data ?? new Dictionary<string, object>();
            // This runs before the audit fields are added and before the attribute filtering, so
            // any key it writes is still removed below if the collection does not define it.
            ForceUserAccessNone(collection ?? string.Empty, data);
            var userId = requestData?.UserId ?? Guid.Empty;
            // When the request carries no user id, it comes from the GetUserId action run against
            // the current HTTP user; a failed or empty lookup leaves it as Guid.Empty.
            if (userId == Guid.Empty)
            {
                var getUserIdRequest = new TalteRexComponentActionRequest
                {
                    Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUserId,
                    Data = new GetUserIdModel { User = _httpContextAccessor?.HttpContext?.User ?? new ClaimsPrincipal() }
                };
                var getUserIdResult = await _componentContext!.Actions.RunAction(getUserIdRequest);
                if (getUserIdResult.Success && getUserIdResult.Data != null)
                {
                    // Data is cast directly, so the action must return a boxed Guid.
                    userId = (Guid)getUserIdResult.Data;
                }
            }
            if (string.IsNullOrWhiteSpace(collection)) return (DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CANNOT_BE_NULL_OR_EMPTY).GetAPIResult("");
            if (data == null || data.Count == 0) return (DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_NOT_VALID).GetAPIResult("");
            var collectionAttributesResult = await GetCollectionAttributes(new GetCollectionAttributesModel { Collection = collection });
            if (!collectionAttributesResult.Success || collectionAttributesResult.Data == null) return (DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_NOT_VALID).GetAPIResult("");
            var collectionAttributes = collectionAttributesResult.Data as List<AttributeInfo>;
            Guid auditActor = await ResolveActorIdAsync(userId);
            // Audit fields are appended before the required-attribute check, and default
            // attributes are also exempted from that check through the list built next.
            Attributes.AppendDefaultAttributes(data!, auditActor, true);
            var defaultAttributes = Attributes.DefaultAttributes.Descriptions.Select(x => x.Values.FirstOrDefault()).ToList();
            // An attribute counts as missing only if it is required, is not a default attribute
            // and is absent from the data.
            var missingAttributes = collectionAttributes!.Where(ca => ca.IsRequired && !defaultAttributes.Contains(ca.Name) && !data.ContainsKey(ca.Name)).Select(ca => ca.Name).ToList();
            // All missing names are reported together in one comma-separated string, for example
            // "Title, Owner".
            if (missingAttributes.Count > 0) return (DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).DATA_MISSING_ATTRIBUTES).GetAPIResult(string.Join(", ", missingAttributes));
            var collectionAttributeNames = collectionAttributes!.Select(x => x.Name).ToList();
            // Keys the collection does not define are removed, including any appended default
            // attributes that the collection does not declare.
            var dataKeysNotInCollectionAttributes = data!.Keys.Where(x => !collectionAttributeNames.Contains(x)).ToList();
            // The key list is built with ToList first, so removing entries does not change the
            // dictionary while it is being enumerated.
            foreach (var key in dataKeysNotInCollectionAttributes)
            {
                data.Remove(key);
            }
            APIResult? insertResult = await InsertRecordsCore(collection, new List<Dictionary<string, object>> { data }, requestData?.Connection, requestData?.Binding);
            // The collection's cached records are invalidated here as well, after the core insert,
            // which also invalidates them on success.
            if (insertResult.Success) await InvalidateCollectionRecordsAsync(collection);
            return insertResult;
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception error)
        {
            return (GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC).GetAPIResult(error.Message);
        }
    }
    /// <summary>
    /// Inserts a batch with no connection or binding, so the binding comes from the collection or
    /// the caller's default; no required-attribute check or key filtering is done here.
    /// </summary>
    public async Task<APIResult> InsertRecords(string collection, List<Dictionary<string, object>> data)
    {
        return await InsertRecordsCore(collection, data, null, null);
    }

    /// <summary>
    /// Resolves and authorizes the schema first, converts each value with the plugin's data-type
    /// deserializer for its matching attribute, then builds an INSERT query and returns the new
    /// ids.
    /// </summary>
    private async Task<APIResult> InsertRecordsCore(string collection, List<Dictionary<string, object>> data, string? connection, string? binding)
    {
        try
        {
            (string? schema, APIResult? unauthorizedResult) = await TryGetSchemaForRequestAsync(collection, connection, binding);
            if (unauthorizedResult != null) return unauthorizedResult;
            var collectionAttributesResult = await GetCollectionAttributes(new GetCollectionAttributesModel { Collection = collection });
            var attributes = collectionAttributesResult.Data as List<AttributeInfo>;

            foreach (var currentData in data)
            {
                // Iterates over a copy of the pairs, so writing converted values back into
                // currentData does not disturb the loop.
                foreach (var x in currentData.ToList())
                {
                    // Attribute names are matched ignoring case; keys with no matching attribute
                    // keep their original value.
                    var attribute = attributes!.Find(c => c.Name.Equals(x.Key, StringComparison.OrdinalIgnoreCase));
                    if (attribute != null)
                    {
                        APIResult result = await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
                        {
                            object? value = plugin.QueryHelper.DataType.DeserializeValue(attribute.Datatype, x.Value);
                            return new APIResult { Success = true, Data = value };
                        });
                        if (result.Success)
                        {
                            currentData[x.Key] = result.Data!;
                        }
                    }
                }
            }

            QueryDesigner designer = QueryDesigner.CreateDesigner(schema!, DatabaseQueryAction.InsertMultipleRecords, collection)
                .AddAttributeDefinitions(attributes)
                .SetRecords(data!);
            return await CallPlugin(async (IDatabaseProviderPlugin plugin) =>
            {
                try
                {
                    // The plugin returns the inserted ids as Guids.
                    var insertedRecords = (await plugin.BuildAndQueryAsync<Guid>(designer))?.ToList();
                    if (insertedRecords == null || insertedRecords.Count == 0) return (DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).RECORD_INSERTION_FAILED).GetAPIResult("");
                    // A single-record insert answers with the bare id, and a batch answers with
                    // the list of ids.
                    object responseData = data.Count == 1 ? insertedRecords[0] : insertedRecords;
                    await InvalidateCollectionRecordsAsync(collection);
                    return (DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).RECORDS_INSERTED).GetAPIResult(responseData, null);
                }
                catch (TalteRexException e)
                {
                    return e.GetAPIResult();
                }
                catch (Exception error)
                {
                    return (GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC).GetAPIResult(error.Message);
                }

            });
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception error)
        {
            return (GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC).GetAPIResult(error.Message);
        }
    }

    /// <summary>
    /// Reads the instance entitlement as an int, defaulting to 0; a missing entitlement or a zero
    /// or negative value all come back as 0.
    /// </summary>
    private async Task<int> GetMaxBindingsLimitAsync()
    {
        OBROVIKEntitlementItem? entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_DATABASE_MAX_BINDINGS");
        int limit = entitlement?.GetInt(0) ?? 0;
        return limit > 0 ? limit : 0;
    }

    /// <summary>
    /// Returns built-in records for "system" and "default", matched ignoring case, without any
    /// query. Any other trimmed name is looked up in the bindings table of the system schema, and a
    /// failed query or no matching row gives null.
    /// </summary>
    private async Task<DatabaseBindingRecord?> FindBindingRecordAsync(string bindingName)
    {
        if (string.IsNullOrWhiteSpace(bindingName))
        {
            return null;
        }

        string normalized = bindingName.Trim();
        if (string.Equals(normalized, "system", StringComparison.OrdinalIgnoreCase))
        {
            return new DatabaseBindingRecord
            {
                Name = "system",
                ConnectionName = "platform",
                SchemaName = "system",
                IsSystem = true
            };
        }

        if (string.Equals(normalized, "default", StringComparison.OrdinalIgnoreCase))
        {
            return new DatabaseBindingRecord
            {
                Name = "default",
                ConnectionName = "platform",
                SchemaName = "default",
                IsSystem = true
            };
        }

        QueryDesigner designer = QueryDesigner.CreateDesigner("system", DatabaseQueryAction.GetMultipleRecords, "OBROVIK_PROVIDER_DATABASE_BINDINGS")
            .WhereEquals("Name", normalized, false);

        APIResult listResult = await CallPlugin(async plugin =>
        {
            var loadedRecords = (await plugin.BuildAndQueryDictionaryAsync(designer)).ToList();
            return (DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).DATA_LOADED).GetAPIResult(loadedRecords, null);
        });
        if (!listResult.Success)
        {
            return null;
        }
        var records = listResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
        // Only the first matching row is used.
        return records.Count == 0 ? null : DatabaseBindingRecord.FromDictionary(records[0]);
    }

    private async Task<(BindingTarget? target, APIResult? unauthorizedResult)> ResolveBindingTargetAsync(string? connection, string? binding, BindingAccessFlags callerFlags)
    {
        // FindBindingRecordAsync is passed in as the lookup that the helper uses for binding
        // names.
        return await BindingAccessHelper.ResolveTargetAsync(callerFlags, connection, binding, FindBindingRecordAsync);
    }

    /// <summary>
    /// Picks the binding in priority order: an explicit binding or connection, then the
    /// collection's own binding, then the caller's default. An ownership check runs first and can
    /// refuse before any of these are tried.
    /// </summary>
    private async Task<(string? bindingName, APIResult? unauthorizedResult)> ResolveOperationBindingAsync(string? collection, string? connection, string? binding)
    {
        BindingAccessFlags callerFlags = await GetCurrentCallerFlagsAsync(null, collection, null);
        APIResult? ownershipResult = await CheckCollectionOwnershipAsync(collection, callerFlags);
        if (ownershipResult != null) return (null, ownershipResult);
        if (!string.IsNullOrWhiteSpace(binding) || !string.IsNullOrWhiteSpace(connection))
        {
            var (target, resolveResult) = await ResolveBindingTargetAsync(connection, binding, callerFlags);
            return resolveResult != null ? (null, resolveResult) : (target!.Value.BindingName, null);
        }

        if (!string.IsNullOrWhiteSpace(collection))
        {
            string? collectionBinding = await GetCollectionBinding(collection);
            if (!string.IsNullOrWhiteSpace(collectionBinding))
            {
                // For custom bindings, the stored schema name overrides the derived one, so the
                // system-schema check sees the schema the binding actually points at.
                string schema = DatabaseSchemaNames.Resolve(collection, collectionBinding);
                if (!string.Equals(collectionBinding, "system", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(collectionBinding, "default", StringComparison.OrdinalIgnoreCase))
                {
                    DatabaseBindingRecord? bindingRecord = await FindBindingRecordAsync(collectionBinding);
                    if (!string.IsNullOrWhiteSpace(bindingRecord?.SchemaName))
                    {
                        schema = bindingRecord.SchemaName;
                    }
                }
                APIResult? denied = BindingAccessHelper.DenyIfSystemSchema(callerFlags, schema);
                return denied != null ? (null, denied) : (collectionBinding, null);
            }
        }

        // With nothing explicit and no collection binding, the caller's flags decide whether an
        // explicit binding was required; otherwise the default target for omitted bindings is
        // used.
        APIResult? explicitBindingResult = BindingAccessHelper.ValidateExplicitBindingRequired(callerFlags, binding, connection);
        if (explicitBindingResult != null) return (null, explicitBindingResult);
        BindingTarget omittedTarget = BindingAccessHelper.ResolveOmittedTarget(callerFlags);
        return (omittedTarget.BindingName, null);
    }

    /// <summary>
    /// Combines binding resolution with GetSchema. GetSchema reports every failure as an empty
    /// string, and that becomes NOT_AUTHORIZED here.
    /// </summary>
    private async Task<(string? schemaName, APIResult? unauthorizedResult)> TryGetSchemaForRequestAsync(string? collection, string? connection = null, string? binding = null)
    {
        var (bindingName, unauthorized) = await ResolveOperationBindingAsync(collection, connection, binding);
        if (unauthorized != null)
        {
            return (null, unauthorized);
        }
        var schema = await GetSchema(collection, bindingName);
        if (string.IsNullOrWhiteSpace(schema))
        {
            return (null, (DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NOT_AUTHORIZED).GetAPIResult(""));
        }
        return (schema, null);
    }

    private async Task<APIResult?> EnsureSchemaAccessAsync(string schemaName, string? collection = null)
    {
        // Checks the schema name against the caller's flags for the collection and returns the
        // denial result, or null if access is allowed.
        BindingAccessFlags callerFlags = await GetCurrentCallerFlagsAsync(null, collection, null);
        return BindingAccessHelper.DenyIfSystemSchema(callerFlags, schemaName);
    }

    /// <summary>
    /// Works out the schema name. An explicit binding's stored record replaces the derived schema,
    /// the caller's access to that schema is checked, and the plugin's ResolveSchema produces the
    /// final name.
    /// </summary>
    private async Task<string?> GetSchema(string? collection = null, string? binding = null)
    {
        try
        {
            // Without an explicit binding, the collection's stored binding is used.
            string? bindingName = string.IsNullOrWhiteSpace(binding) ? await GetCollectionBinding(collection) : binding;
            string schema = DatabaseSchemaNames.Resolve(collection, bindingName);

            if (!string.IsNullOrWhiteSpace(binding))
            {
                DatabaseBindingRecord? bindingRecord = await FindBindingRecordAsync(binding.Trim());
                if (bindingRecord != null)
                {
                    schema = bindingRecord.SchemaName;
                }
            }

            var accessCheck = await EnsureSchemaAccessAsync(schema, collection);
            if (accessCheck != null)
            {
                // The throw is caught below, so a denied schema reaches callers only as an empty
                // string.
                throw new TalteRexException(DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NOT_AUTHORIZED);
            }

            var schemaResult = await CallPlugin((plugin) =>
            {
                string? resolvedSchema = plugin.DatabaseConstants.ResolveSchema(collection, schema);
                return Task.FromResult(DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).SCHEMA_LOADED.GetAPIResult(resolvedSchema, null));
            });
            // A null or non-string plugin answer falls back to "default".
            return schemaResult?.Data as string ?? "default";
        }
        catch (TalteRexException)
        {
            return "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}
