/*
 * Sorts and pages a record list that was already fetched, and inserts records into a collection
 * after checking them against the collection's attributes. An insert runs from InsertRecord or
 * InsertRecords into InsertRecordsCore. That method first gets an approved schema from
 * TryGetSchemaForRequestAsync, which picks a binding through ResolveOperationBindingAsync and then
 * asks GetSchema for the schema name. Only after that are values converted and an insert query run
 * through CallPlugin. The binding and schema checks read the caller's flags from
 * ActionCallerContextAccessor.CurrentContext, and FindBindingRecordAsync serves both the binding
 * resolver and GetSchema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Provider.Database.Helpers;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    /// <summary>
    /// Returns the prior result unchanged when there are no settings or no records. Otherwise it
    /// runs the ascending sort, then the descending sort, then paging, and replaces result.Meta
    /// with fresh pagination meta. Example: 23 records with PageSize 10 and Page 3 give totalPages
    /// 3 and skip 20, so the last 3 records come back; Page 4 gives NO_DATA_FOUND.
    /// </summary>
    public APIResult ApplySettings(object obj)
    {
        try
        {
            ApplySettingsModel? applySettingsModel = ActionHelper.DeserializeSingleValue<ApplySettingsModel>(obj);
            APIResult? result = applySettingsModel.Result;
            SelectSettings? selectSettings = applySettingsModel.SelectSettings;
            // Setting any one of the four settings is enough to go on, and a sort key alone still
            // passes through the paging code below.
            if (selectSettings is null || (selectSettings.PageSize < 1 && selectSettings.Page < 1 && string.IsNullOrWhiteSpace(selectSettings.OrderBy) && string.IsNullOrWhiteSpace(selectSettings.OrderDescendingBy)))
            {
                return result;
            }
            // Data of any other runtime type counts as an empty list, so such a result comes back
            // exactly as it came in.
            List<Dictionary<string, object?>> records = result.Data as List<Dictionary<string, object?>> ?? [];
            if (records == null || records.Count == 0)
            {
                return result;
            }
            object? meta = result.Meta;
            if (records != null && records.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(selectSettings.OrderBy))
                {
                    // Only the first record is checked for the key. A later record without it
                    // sorts with a null key, which the default comparer places before every other
                    // value.
                    if (records.First().ContainsKey(selectSettings.OrderBy))
                    {
                        // Values under the key are compared through their IComparable
                        // implementation, so they need to be of one comparable type.
                        records = [.. records.OrderBy(record =>
                        {
                            if (!record.ContainsKey(selectSettings.OrderBy))
                            {
                                return null;
                            }
                            return record[selectSettings.OrderBy];
                        })];
                    }
                    else
                    {
                        // An unknown ascending key ends the call with an error naming that key,
                        // before any paging.
                        return ErrorCodes.Get().Database().ATTRIBUTE_NOT_FOUND.GetAPIResult(selectSettings.OrderBy);
                    }
                }

                if (!string.IsNullOrWhiteSpace(selectSettings.OrderDescendingBy))
                {
                    // With both keys set, this second sort decides the final order.
                    // OrderByDescending is stable, so ties keep the ascending order from the step
                    // above, and records lacking the key end up last.
                    if (records.First().ContainsKey(selectSettings.OrderDescendingBy))
                    {
                        records = [.. records.OrderByDescending(record =>
                        {
                            if (!record.ContainsKey(selectSettings.OrderDescendingBy))
                            {
                                return null;
                            }
                            return record[selectSettings.OrderDescendingBy];
                        })];
                    }
                    else
                    {
                        return ErrorCodes.Get().Database().ATTRIBUTE_NOT_FOUND.GetAPIResult(selectSettings.OrderDescendingBy);
                    }
                }

                // A missing page size means one page holding every record. Example: a sort-only
                // request with 7 records and Page 0 gets pageSize 7 and totalPages 1.
                int pageSize = selectSettings.PageSize > 0 ? selectSettings.PageSize : records.Count;
                int page = selectSettings.Page;
                int totalItems = records.Count;
                int totalPages = (int)Math.Ceiling((double)totalItems / (double)pageSize);
                if (page > totalPages)
                {
                    return ErrorCodes.Get().Database().NO_DATA_FOUND.GetAPIResult();
                }
                // Pages count from 1. A page below 1 gives a negative skip, and Enumerable.Skip
                // treats that as zero, so in the 7-record example skip is -7 and all 7 records
                // come back.
                int skip = (page - 1) * pageSize;
                if (skip >= totalItems)
                {
                    skip = totalItems;
                }
                records = [.. records.Skip(skip).Take(pageSize)];
                // The meta object has a property named pagination and is built for sort-only
                // requests too, where it reports the page exactly as requested, such as 0.
                meta = new { pagination = new Pagination { Page = page, PageSize = pageSize, PageCount = totalPages, Total = totalItems } };
            }

            if (records?.Count > 0)
            {
                return SuccessCodes.Get().Database().RECORDS_FETCHED.GetAPIResult(records, meta);
            }
            else
            {
                return ErrorCodes.Get().Database().NO_DATA_FOUND.GetAPIResult();
            }
        }
        catch (TalteRexException ex)
        {
            // A TalteRexException raised while deserializing, sorting or paging keeps its own
            // code. Any other exception becomes the generic error with its message.
            return ex.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// The order of steps matters. The user id is settled first, then the collection and data are
    /// checked and the attributes loaded, then default values are appended. Missing required
    /// attributes are rejected, undeclared keys are dropped, and only then does the core insert run
    /// with the request's connection and binding.
    /// </summary>
    public async Task<APIResult> InsertRecord(object obj)
    {
        try
        {
            InsertRecordModel? requestData = ActionHelper.DeserializeSingleValue<InsertRecordModel>(obj);
            string collection = requestData?.Collection ?? "";
            Dictionary<string, object?>? data = (Dictionary<string, object?>?)requestData?.Data ?? new Dictionary<string, object?>();
            Guid userId = requestData?.UserId ?? Guid.Empty;
            // A request with no user runs the GetUserId action for the current HTTP user, or for
            // an empty ClaimsPrincipal when there is no HTTP context. This happens even for
            // requests that the checks below reject.
            if (userId == Guid.Empty)
            {
                var userIdRequest = new TalteRexComponentActionRequest() { Action = Actions.Get().Provider().Authentication().GetUserId, Data = new GetUserIdModel { User = _httpContextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() } };
                var v = await _componentContext.Actions.RunAction(userIdRequest);
                if (v.Success && v.Data != null)
                {
                    // Data is unboxed, so the action must return a boxed Guid. A failed or empty
                    // lookup leaves Guid.Empty, and that value is still passed to
                    // AppendDefaultAttributes.
                    userId = (Guid)v.Data;
                }
            }
            if (string.IsNullOrWhiteSpace(collection))
            {
                return ErrorCodes.Get().Database().COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }
            if (data == null || data.Count == 0)
            {
                return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult();
            }
            // Any failure to load the attributes, including a null list, is reported as
            // COLLECTION_NOT_VALID rather than as the loader's own error.
            APIResult collectionAttributes = await GetCollectionAttributes(new GetCollectionAttributesModel() { Collection = collection });
            if (!collectionAttributes.Success || collectionAttributes.Data == null)
            {
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();
            }
            List<AttributeInfo>? attributes = collectionAttributes.Data as List<AttributeInfo>;

            // Append default attribute values
            Attributes.AppendDefaultAttributes(data, userId, true);

            // Each default attribute description is read by its "Name" entry. Those names are
            // exempt from the required check below.
            var defaultAttributes = Attributes.DefaultAttributes.Descriptions.Select(x => x["Name"]).ToList();
            // An attribute counts as missing only when it is not optional, is not a default
            // attribute and its name is absent from the data keys. All missing names are joined
            // into one error, such as "Name, Status".
            var requiredAttributes = attributes!.Where(c => !c.IsOptional && !defaultAttributes.Contains(c.Name) && !data.ContainsKey(c.Name)).Select(c => c.Name).ToList();
            if (requiredAttributes.Count > 0)
            {
                return ErrorCodes.Get().Database().DATA_MISSING_ATTRIBUTES.GetAPIResult(string.Join(", ", requiredAttributes));
            }
            // This membership test uses List.Contains, which is case-sensitive. A key that differs
            // from its attribute only in case is therefore dropped here, even though
            // InsertRecordsCore matches names ignoring case.
            List<string> collectionAttributeNames = attributes!.Select(c => c.Name).ToList();
            // ToList takes a snapshot of the keys, because removing entries while enumerating the
            // live Keys collection would throw InvalidOperationException.
            foreach (string key in data.Keys.Where(key => !collectionAttributeNames.Contains(key)).ToList())
            {
                data.Remove(key);
            }

            // Wrapping the record in a one-item list makes the core insert answer with the bare
            // new Guid instead of a list.
            APIResult insertResult = await InsertRecordsCore(collection, new List<Dictionary<string, object?>> { data }, requestData?.Connection, requestData?.Binding);
            if (insertResult.Success)
            {
                // The collection's record cache is invalidated here a second time, since the core
                // insert already invalidates it inside the plugin call on success.
                await InvalidateCollectionRecordsAsync(collection);
            }
            return insertResult;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Batch insert with no connection or binding, so the binding comes from the collection or the
    /// caller's default. Values are converted in place, but no required-attribute check or key
    /// filtering runs.
    /// </summary>
    public async Task<APIResult> InsertRecords(string collection, List<Dictionary<string, object?>> data)
    {
        return await InsertRecordsCore(collection, data, null, null);
    }

    // Shared core: resolve schema, convert values, build the insert query, run it through the plugin.
    private async Task<APIResult> InsertRecordsCore(string collection, List<Dictionary<string, object?>> data, string? connection, string? binding)
    {
        try
        {
            // Any binding or schema refusal is returned before attributes are loaded or the plugin
            // converts or inserts anything.
            var (schema, bindingError) = await TryGetSchemaForRequestAsync(collection, connection, binding);
            if (bindingError is not null)
            {
                return bindingError;
            }

            APIResult collectionAttributes = await GetCollectionAttributes(new GetCollectionAttributesModel() { Collection = collection });
            List<AttributeInfo>? attributes = collectionAttributes.Data as List<AttributeInfo>;
            foreach (Dictionary<string, object?> currentData in data)
            {
                // Iterating a ToList copy lets converted values be written back into the same
                // dictionary, so the caller's dictionaries end up holding the converted values.
                foreach (KeyValuePair<string, object?> x in currentData.ToList())
                {
                    // Names match ignoring case. Keys with no attribute, or any key when the
                    // attribute load failed, keep their raw value and still go into the insert.
                    AttributeInfo? attribute = attributes?.Find(c => c.Name.Equals(x.Key, StringComparison.OrdinalIgnoreCase));
                    if (attribute != null)
                    {
                        // Each matching value takes its own CallPlugin call to the plugin's
                        // data-type deserializer. A non-success result leaves the raw value in
                        // place.
                        APIResult result = await CallPlugin(async plugin =>
                        {
                            object? value = plugin.QueryHelper.DataType.DeserializeValue(attribute.Datatype, x.Value);
                            return new APIResult
                            {
                                Success = true,
                                Data = value
                            };
                        });
                        if (result.Success)
                        {
                            currentData[x.Key] = result.Data;
                        }
                    }
                }
            }

            QueryDesigner designer = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.Insert, collection).AddAttributeDefinitions(attributes).SetRecords(data);
            return await CallPlugin(async plugin =>
            {
                // Errors inside the callback are turned into results here, so CallPlugin receives
                // an APIResult rather than an exception.
                try
                {
                    List<Guid>? result = (await plugin.BuildAndQueryAsync<Guid>(designer))?.ToList();
                    if (result == null || result.Count == 0)
                    {
                        return ErrorCodes.Get().Database().RECORD_INSERTION_FAILED.GetAPIResult();
                    }

                    // Only a one-record request answers with a single Guid. A batch answers with
                    // the id list as the plugin returned it.
                    object? responseData = data.Count == 1 ? result[0] : result;
                    // The cache is invalidated only after ids come back, so a failed insert leaves
                    // cached records alone.
                    await InvalidateCollectionRecordsAsync(collection);
                    return SuccessCodes.Get().Database().RECORDS_INSERTED.GetAPIResult(responseData);
                }
                catch (TalteRexException ex)
                {
                    return ex.GetAPIResult();
                }
                catch (Exception exception)
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
                }
            });
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// A positive integer in the OBROVIK_MAX_BINDINGS environment variable wins, then a positive
    /// value from the OBROVIK_CORE config entry with that name, then 10. Example: an environment
    /// value of "0" is ignored, config "25" gives 25, and no config gives 10.
    /// </summary>
    private int GetMaxBindingsLimit()
    {
        string? envValue = Environment.GetEnvironmentVariable("OBROVIK_MAX_BINDINGS");
        if (int.TryParse(envValue, out int limit) && limit > 0)
        {
            return limit;
        }

        // The config task is waited on synchronously, so the calling thread blocks until it
        // completes.
        object? config = _componentContext.Config.GetConfig("OBROVIK_CORE", "OBROVIK_MAX_BINDINGS").ConfigureAwait(false).GetAwaiter().GetResult();
        return config != null && int.TryParse(config.ToString(), out int configLimit) && configLimit > 0 ? configLimit : 10;
    }

    private async Task<DatabaseBindingRecord?> FindBindingRecordAsync(string bindingName)
    {
        if (string.IsNullOrWhiteSpace(bindingName))
        {
            return null;
        }

        // Trimming lets " system " match the built-in name and keeps surrounding spaces out of the
        // table lookup.
        string normalizedName = bindingName.Trim();

        // System and default bindings need no stored record.
        if (string.Equals(normalizedName, "system", StringComparison.OrdinalIgnoreCase))
        {
            // Both built-in records point at the platform connection, are flagged IsSystem, and
            // carry lower-case names whatever case was passed in.
            return new DatabaseBindingRecord()
            {
                Name = "system",
                ConnectionName = "platform",
                SchemaName = "system",
                IsSystem = true
            };
        }

        if (string.Equals(normalizedName, "default", StringComparison.OrdinalIgnoreCase))
        {
            return new DatabaseBindingRecord()
            {
                Name = "default",
                ConnectionName = "platform",
                SchemaName = "default",
                IsSystem = true
            };
        }

        // The lookup always reads the system schema, whichever schema the caller is working in.
        QueryDesigner designer = QueryDesigner.CreateDesigner("system", DatabaseQueryAction.Select, "OBROVIK_PROVIDER_DATABASE_BINDINGS")
            .WhereEquals("Name", normalizedName, false);

        APIResult result = await CallPlugin(async plugin =>
        {
            List<Dictionary<string, object?>> records = [.. await plugin.BuildAndQueryDictionaryAsync(designer)];
            return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(records);
        });

        // A failed query yields null, the same answer as a name with no row.
        if (!result.Success)
        {
            return null;
        }

        List<Dictionary<string, object?>> rows = result.Data as List<Dictionary<string, object?>> ?? [];
        // When several rows share the name, only the first becomes a record.
        return rows.Count == 0 ? null : DatabaseBindingRecord.FromDictionary(rows[0]);
    }

    private async Task<(Helpers.BindingTarget? Target, APIResult? Error)> ResolveBindingTargetAsync(string? connection, string? binding, Helpers.BindingAccessFlags callerFlags)
    {
        return await Helpers.BindingAccessHelper.ResolveTargetAsync(callerFlags, connection, binding, FindBindingRecordAsync);
    }

    /// <summary>
    /// Tries the sources in a fixed order: an explicit binding or connection, then the collection's
    /// stored binding, then the default target for omitted bindings. The first source present
    /// decides, and later ones are never consulted.
    /// </summary>
    private async Task<(string? BindingName, APIResult? Error)> ResolveOperationBindingAsync(string? collection, string? connection, string? binding)
    {
        Helpers.BindingAccessFlags callerFlags = Helpers.BindingAccessHelper.ResolveCallerFlags(ActionCallerContextAccessor.CurrentContext);

        if (!string.IsNullOrWhiteSpace(binding) || !string.IsNullOrWhiteSpace(connection))
        {
            (Helpers.BindingTarget? target, APIResult? error) = await ResolveBindingTargetAsync(connection, binding, callerFlags);
            // The helper is relied on to return a target whenever it returns no error, because the
            // nullable BindingTarget is read with !.
            return error is not null ? (null, error) : (target!.Value.BindingName, null);
        }

        if (!string.IsNullOrWhiteSpace(collection))
        {
            string? collectionBinding = await GetCollectionBinding(collection);
            if (!string.IsNullOrWhiteSpace(collectionBinding))
            {
                // A custom binding's stored schema name overrides the derived one, so the
                // system-schema check sees the schema that will actually be used.
                string schema = DatabaseSchemaNames.Resolve(collection, collectionBinding);
                if (!string.Equals(collectionBinding, "system", StringComparison.OrdinalIgnoreCase) && !string.Equals(collectionBinding, "default", StringComparison.OrdinalIgnoreCase))
                {
                    DatabaseBindingRecord? collectionBindingRecord = await FindBindingRecordAsync(collectionBinding);
                    if (!string.IsNullOrWhiteSpace(collectionBindingRecord?.SchemaName))
                    {
                        schema = collectionBindingRecord.SchemaName;
                    }
                }

                // A collection bound to a schema the caller's flags forbid is refused here, even
                // though the request named no binding.
                APIResult? systemSchemaDenied = Helpers.BindingAccessHelper.DenyIfSystemSchema(callerFlags, schema);
                return systemSchemaDenied is not null ? ((string?)null, systemSchemaDenied) : (collectionBinding, null);
            }
        }

        // Reaching here means there is no explicit binding, no connection and no collection
        // binding; the caller's flags decide whether that omission is an error.
        APIResult? omittedBindingError = Helpers.BindingAccessHelper.ValidateExplicitBindingRequired(callerFlags, binding, connection);
        if (omittedBindingError is not null)
        {
            return (null, omittedBindingError);
        }

        // Both inputs are blank at this point, so the omitted-binding target for the caller's
        // flags supplies the name.
        return (string.IsNullOrWhiteSpace(binding) && string.IsNullOrWhiteSpace(connection)
            ? Helpers.BindingAccessHelper.ResolveOmittedTarget(callerFlags).BindingName
            : null, null);
    }

    /// <summary>
    /// Returns either a schema or an error, never both. GetSchema reports every failure, including
    /// its own authorization refusal, as an empty string.
    /// </summary>
    private async Task<(string? Schema, APIResult? Error)> TryGetSchemaForRequestAsync(string? collection, string? connection = null, string? binding = null)
    {
        (string? bindingName, APIResult? bindingError) = await ResolveOperationBindingAsync(collection, connection, binding);
        if (bindingError is not null)
        {
            return (null, bindingError);
        }

        string? schema = await GetSchema(collection, bindingName);
        if (string.IsNullOrWhiteSpace(schema))
        {
            // No schema available, return an appropriate error
            return (null, ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult());
        }

        return (schema, null);
    }

    /// <summary>
    /// Reads the caller's flags from the current action context and returns the system-schema
    /// denial, or null when access is allowed. It awaits nothing, so it completes synchronously.
    /// </summary>
    private async Task<APIResult?> EnsureSchemaAccessAsync(string schemaName)
    {
        return Helpers.BindingAccessHelper.DenyIfSystemSchema(
            Helpers.BindingAccessHelper.ResolveCallerFlags(ActionCallerContextAccessor.CurrentContext),
            schemaName);
    }

    private async Task<string?> GetSchema(string? collection = null, string? binding = null)
    {
        const string DefaultSchema = "default";

        try
        {
            // Only an explicit binding argument triggers the stored-record lookup below. A binding
            // read from the collection keeps the derived schema.
            string? bindingName = string.IsNullOrWhiteSpace(binding) ? await GetCollectionBinding(collection) : binding;
            string? schema = DatabaseSchemaNames.Resolve(collection, bindingName);

            if (!string.IsNullOrWhiteSpace(binding))
            {
                DatabaseBindingRecord? bindingRecord = await FindBindingRecordAsync(binding.Trim());
                if (bindingRecord is not null)
                {
                    schema = bindingRecord.SchemaName;
                }
            }

            if (await EnsureSchemaAccessAsync(schema) is not null)
            {
                // This throw is caught at the end of the method, so a refused schema reaches
                // callers only as an empty string.
                throw new TalteRexException(ErrorCodes.Get().Database().NOT_AUTHORIZED);
            }

            // A null plugin result or non-string Data falls back to the "default" schema.
            return (await CallPlugin(plugin =>
            {
                string? resolvedSchema = plugin.DatabaseConstants.ResolveSchema(collection, schema);
                return Task.FromResult(SuccessCodes.Get().Database().SCHEMA_LOADED.GetAPIResult(resolvedSchema));
            }))?.Data as string ?? DefaultSchema;
        }
        catch (TalteRexException)
        {
            // Returning an empty string for every failure is what lets TryGetSchemaForRequestAsync
            // map all of them to NOT_AUTHORIZED.
            return "";
        }
        catch (Exception)
        {
            return "";
        }
    }

}
