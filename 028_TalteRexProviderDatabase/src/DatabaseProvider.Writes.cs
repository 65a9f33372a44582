/*
 * Implements the write side of the database provider: batch inserts, deletes by id, by id list or
 * by conditions, and updates by id or by conditions. Every path reports its outcome as an
 * APIResult instead of throwing. The single-record methods wrap their id in an "Id" equals
 * condition and hand off to the condition-based method. Each write runs
 * GuardCollectionRegistryWriteAsync, strips client-supplied default attribute keys, restamps audit
 * fields for the acting user, resolves the schema and passes the statement to the plugin through
 * CallPlugin. Cached collection records are invalidated only after the plugin reports success, and
 * resolved bindings are kept in _collectionBindings across calls.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using static TalteRex.Abstractions.Providers.Database.Attributes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;


namespace TalteRex.Provider.Database;


public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    /// <summary>
    /// Resolve a collection name to its bound connection name. Returns
    /// <c>null</c> for unknown collections — the plugin then falls back
    /// to the profile default, which preserves the pre-binding behaviour
    /// for collections that haven't been registered via the routing
    /// surface.
    /// </summary>
    private async Task<string?> GetCollectionBinding(string collection)
    {
        if (string.IsNullOrWhiteSpace(collection)) return null;

        // System collections deliberately bypass the registry. The bootstrap
        // chicken-and-egg: "OBROVIK_DBProvider_Connections" can't be registered
        // in the connections table to identify its own binding — it's what
        // we'd read *to* find out. Hardcode the default ("system") so the
        // provider can query its own bookkeeping tables regardless of
        // connection-claim state.
        //
        // Convention: all platform-owned collections start with "OBROVIK_". The
        // explicit account applications register use plain collection names
        // (e.g. "users") so user data CAN be routed. Anything OBROVIK_* is
        // workspace-internal and stays on the default.
        if (collection.StartsWith("OBROVIK_", StringComparison.OrdinalIgnoreCase))
            return "system";

        // Only non-blank bindings are stored. A collection with no binding therefore re-reads the
        // information rows on every call, while a cached one is returned without reading them at
        // all.
        if (_collectionBindings.TryGetValue(collection, out var cached))
            return cached;

        var rows = await LoadCollectionInformationRowsAsync();
        // The match is case-insensitive and takes the first hit, so with rows "Users" and "users"
        // the earlier row wins. Rows without a "Collection" key are skipped.
        var row = rows.FirstOrDefault(x =>
            x.ContainsKey("Collection") &&
            string.Equals(x["Collection"]?.ToString(), collection, StringComparison.OrdinalIgnoreCase));
        // The "as string" cast yields null both when the Binding key is missing and when its value
        // is not a string.
        var binding = row?.GetValueOrDefault("Binding") as string;
        if (!string.IsNullOrWhiteSpace(binding))
            _collectionBindings[collection] = binding;
        return binding;  // may be null — caller uses plugin's own default
    }

    /// <summary>
    /// Deserializes the request, logs and guards the write, validates it, then strips reserved and
    /// default attribute keys from every record and stamps audit fields before handing off to
    /// InsertRecordsCore.
    /// </summary>
    public async Task<APIResult> InsertMultipleRecords(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<InsertMutipleRecordsModel>();
            var collection = requestData.Collection;
            await WarnIfUnscopedQueryAsync(collection, "INSERT_MULTIPLE_RECORDS");
            // The guard runs before the blank-collection and empty-data checks, so a non-null
            // guard result is returned first even for a blank collection name.
            var guard = await GuardCollectionRegistryWriteAsync(collection, insertOrDelete: true, null, null, true);
            if (guard != null) return guard;
            var data = requestData.Data;
            var userId = requestData.UserId;

            if (string.IsNullOrWhiteSpace(collection))
                return ErrorCodes.Get().Database().COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            if (data == null || data.Count == 0)
                return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult();

            // Reserved attributes go first; the loop below then removes default attribute names so
            // the caller cannot preset values that AppendDefaultAttributes writes.
            data.ForEach(x => x.RemoveReservedAttributes());

            List<string> defaultAttributes = [.. DefaultAttributes.Descriptions.Select(x => x["Name"])];

            for (var i = 0; i < data.Count; i++)
            {
                // Iterates over a snapshot of the keys so entries can be removed from the record
                // inside the loop. A key is dropped when its lowercased form appears in the
                // default attribute list.
                data[i].Keys.ToList().ForEach(key =>
                {
                    if (defaultAttributes.Contains(key.ToLower()))
                        data[i].Remove(key);
                });
                // The actor comes from the request's UserId, not from the HTTP context, and is
                // resolved again for every record.
                var actorUserId = await ResolveActorIdAsync(userId);
                data[i].AppendDefaultAttributes(actorUserId, isCreate: true);
            }

            // Connection and Binding from the request are passed through, so the caller can target
            // a connection explicitly.
            return await InsertRecordsCore(collection, data, requestData.Connection, requestData.Binding);
        }
        catch (TalteRexException ex)
        {
            // Exceptions raised as TalteRexException keep their own code; any other
            // exception becomes GENERIC carrying its message.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> DeleteRecordById(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<DeleteRecordByIdModel>();
            var collection = requestData.Collection;
            // DeleteRecordsByConditions runs the same guard again on the model built below.
            var guard = await GuardCollectionRegistryWriteAsync(collection, insertOrDelete: true);
            if (guard != null) return guard;
            var id = requestData.Id;

            var httpContext = _httpContextAccessor.HttpContext;

            // One case-insensitive equals condition on "Id" turns a delete by id into a condition
            // delete.
            List<DatabaseQuerySearchItem> parameters =
            [
                new DatabaseQuerySearchItem() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = id }
            ];
            // Connection and Binding are handed on, so the schema lookup downstream gets both.
            var deleteModel = new DeleteRecordsByConditionsModel()
            {
                Collection = collection,
                Parameters = parameters,
                Connection = requestData.Connection,
                Binding = requestData.Binding,
            };

            return await DeleteRecordsByConditions(deleteModel);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> DeleteRecordsByConditions(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<DeleteRecordsByConditionsModel>();
            var collection = requestData.Collection;
            await WarnIfUnscopedQueryAsync(collection, "DELETE_RECORDS");
            var guard = await GuardCollectionRegistryWriteAsync(collection, insertOrDelete: true);
            if (guard != null) return guard;
            var parameters = requestData.Parameters;
            var httpContext = _httpContextAccessor.HttpContext;

            if (string.IsNullOrWhiteSpace(collection))
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();

            // A non-null schemaError is returned unchanged and nothing is deleted.
            var (schema, schemaError) = await TryGetSchemaForRequestAsync(collection, requestData.Connection, requestData.Binding);
            if (schemaError != null) return schemaError;

            // Attributes are fetched only to convert parameter values to each column's datatype.
            // If Data is not a List<AttributeInfo>, the parameters pass through unconverted.
            var attributesResult = await GetCollectionAttributes(
                new GetCollectionAttributesModel { Collection = collection });
            var attributes = attributesResult.Data as List<AttributeInfo>;

            if (attributes != null && parameters != null)
            {
                for (var i = 0; i < parameters.Count; i++)
                {
                    // Names are matched case-insensitively. A parameter with no name, or with no
                    // matching attribute, keeps its original value.
                    var paramName = parameters[i].Name?.ToString()?.ToLower();
                    if (paramName == null) continue;
                    var attr = attributes.Find(c => c.Name != null && c.Name.ToLower() == paramName);
                    if (attr == null) continue;
                    // The lambda reads parameters[i] and is awaited before i advances, so it
                    // always sees the current parameter. An unsuccessful result leaves the value
                    // untouched.
                    var result = await CallPlugin(async plugin =>
                    {
                        var value = plugin.QueryHelper.DataType.DeserializeValue(attr.Datatype, parameters[i].Value);
                        return new APIResult { Success = true, Data = value };
                    });
                    if (result.Success) parameters[i].Value = result.Data;
                }
            }

            // Parameters may still be null here; they are passed to the plugin as-is.
            var deleteResult = await CallPlugin(async plugin =>
            {
                return await plugin.DatabaseStatements.DeleteMultipleRecords(schema, collection, parameters);
            });
            if (deleteResult.Success)
            {
                // Cached records are cleared only after a successful delete; a failed delete
                // returns the plugin's result and leaves the cache alone.
                await InvalidateCollectionRecordsAsync(collection);
                return SuccessCodes.Get().Database().RECORDS_DELETED.GetAPIResult();
            }
            return deleteResult;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Performs no validation of the id list here; ids go straight to the plugin together with the
    /// schema resolved from Connection and Binding.
    /// </summary>
    public async Task<APIResult> DeleteRecordsByIds(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<DeleteRecordsByIdsModel>();
            var collection = requestData.Collection;
            await WarnIfUnscopedQueryAsync(collection, "DELETE_RECORDS_BY_IDS");
            var guard = await GuardCollectionRegistryWriteAsync(collection, insertOrDelete: true);
            if (guard != null) return guard;
            var ids = requestData.Ids;
            var httpContext = _httpContextAccessor.HttpContext;

            if (string.IsNullOrWhiteSpace(collection))
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();

            var (schema, schemaError) = await TryGetSchemaForRequestAsync(collection, requestData.Connection, requestData.Binding);
            if (schemaError != null) return schemaError;

            var result = await CallPlugin(async plugin =>
            {
                return await plugin.DatabaseStatements.DeleteMultipleRecordsByIds(schema, collection, ids);
            });
            if (result.Success)
            {
                await InvalidateCollectionRecordsAsync(collection);
                return SuccessCodes.Get().Database().RECORDS_DELETED.GetAPIResult();
            }
            return result;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Performs no guard or validation of its own. UpdateRecordsByConditions does both, and the
    /// built model again carries no Connection or Binding.
    /// </summary>
    public async Task<APIResult> UpdateRecordById(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<UpdateRecordByIdModel>();
            var collection = requestData.Collection;
            var id = requestData.Id;
            var data = requestData.Data;
            var httpContext = _httpContextAccessor.HttpContext;

            List<DatabaseQuerySearchItem> parameters =
            [
                new DatabaseQuerySearchItem() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = id }
            ];
            var updateModel = new UpdateRecordsByConditionsModel()
            {
                Parameters = parameters,
                Collection = collection,
                Data = data,
                Connection = requestData.Connection,
                Binding = requestData.Binding,
            };

            return await UpdateRecordsByConditions(updateModel);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// The order is fixed: basic validation, the user-access check, the registry guard, which sees
    /// the data and parameters, then the attribute lookup. Rejected requests therefore never reach
    /// the audit stamping or the plugin.
    /// </summary>
    public async Task<APIResult> UpdateRecordsByConditions(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<UpdateRecordsByConditionsModel>();
            var collection = requestData.Collection;
            await WarnIfUnscopedQueryAsync(collection, "UPDATE_RECORDS");
            var parameters = requestData.Parameters;
            var httpContext = _httpContextAccessor.HttpContext;
            var data = requestData.Data;

            if (string.IsNullOrWhiteSpace(collection))
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();
            if (data == null || data.Count == 0)
                return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult();

            // A request that would write user access rights is refused, and UserAccessAttribute is
            // reported in the result.
            if (WritesUserAccess(collection, data))
                return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult(UserAccessAttribute);

            var guard = await GuardCollectionRegistryWriteAsync(collection, insertOrDelete: false, data, parameters);
            if (guard != null) return guard;

            var attributesResult = await GetCollectionAttributes(
                new GetCollectionAttributesModel { Collection = collection });
            // Unlike the delete path, a failed attribute lookup rejects the update as an invalid
            // collection.
            if (!attributesResult.Success || attributesResult.Data == null)
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();

            // Names are lowercased here and each key is compared lowercased, so "CreatedBy" and
            // "createdby" are both removed.
            List<string> defaultAttributes = [.. DefaultAttributes.Descriptions.Select(x => x["Name"].ToLower())];
            data.Keys.ToList().ForEach(key =>
            {
                if (defaultAttributes.Contains(key.ToLower())) data.Remove(key);
            });

            // Resolve the acting user before stamping audit columns so the
            // audit stamp reflects the caller.
            Guid userId = Guid.Empty;
            var getUserIdRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel()
                {
                    User = httpContext?.User ?? new ClaimsPrincipal()
                }
            };
            // If the action fails or returns null, userId stays Guid.Empty and that is what
            // AuditActorAsync receives. If Data is not a Guid, the cast throws and the generic
            // handler reports it.
            var userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);
            if (userIdResult.Success && userIdResult.Data != null)
                userId = (Guid)userIdResult.Data;

            var actorUserId = await ResolveActorIdAsync(userId);
            // isCreate false stamps the update-side audit fields on the same dictionary that is
            // sent to the plugin.
            data.AppendDefaultAttributes(actorUserId, isCreate: false);

            // The schema is resolved after stamping, so a schema error returns without any
            // statement reaching the plugin.
            var (schema, schemaError) = await TryGetSchemaForRequestAsync(collection, requestData.Connection, requestData.Binding);
            if (schemaError != null) return schemaError;

            var result = await CallPlugin(async plugin =>
            {
                return await plugin.DatabaseStatements.UpdateMultipleRecords(schema, collection, data, parameters);
            });
            if (result.Success)
            {
                await InvalidateCollectionRecordsAsync(collection);
                return SuccessCodes.Get().Database().RECORDS_UPDATED.GetAPIResult();
            }
            return result;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Builds a successful fetch result with an empty list and the given pagination; by default
    /// that is page 1 with size, page count and total all zero.
    /// </summary>
    private static APIResult EmptyRecordsResult(int page = 1, int pageSize = 0, int pageCount = 0, int total = 0)
    {
        return SuccessCodes.Get().Database().RECORDS_FETCHED.GetAPIResult(
            new List<Dictionary<string, object>>(),
            new { Pagination = new Pagination { Page = page, PageSize = pageSize, PageCount = pageCount, Total = total } });
    }
}
