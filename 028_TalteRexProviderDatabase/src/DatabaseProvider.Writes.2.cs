/*
 * Handles inserts, deletes and updates, and filters records in memory. Each public write
 * deserializes its request model and checks the collection name. Delete and update then get a
 * schema through TryGetSchemaForRequestAsync and send the statement to the database plugin.
 * Deletes and updates by condition also add any PolicyConditions found in the HTTP context to the
 * parameter list. After a successful delete or update, InvalidateCollectionRecordsAsync drops
 * cached results for the collection. The by-id methods only build an Id condition and hand off to
 * the by-conditions methods. ApplyConditions is separate: it filters an already fetched list
 * against conditions without touching the database.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Database.Attributes;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    /// <summary>
    /// Resolves the binding name for a collection, checking in this order: a blank name gives null;
    /// any name starting with "OBROVIK_" in any case gives "system" with no lookup (so
    /// "obrovik_users" is "system"); then the cache; then the collection information rows.
    /// </summary>
    private async Task<string?> GetCollectionBinding(string collection)
    {
        if (string.IsNullOrWhiteSpace(collection))
        {
            return null;
        }

        if (collection.StartsWith("OBROVIK_", StringComparison.OrdinalIgnoreCase))
        {
            return "system";
        }

        // A cache hit skips loading the collection information rows.
        if (_collectionBindings.TryGetValue(collection, out var cachedBinding))
        {
            return cachedBinding;
        }

        var collectionsInformation = await LoadCollectionInformationRowsAsync();
        // Rows without a "Collection" key are skipped, and the name matches regardless of case.
        var collectionInfo = collectionsInformation.FirstOrDefault(x =>
            x.ContainsKey("Collection") && string.Equals(x["Collection"]?.ToString(), collection,
                StringComparison.OrdinalIgnoreCase));

        // The "as string" cast means a Binding value that is not a string is treated as null.
        string? binding = collectionInfo?.GetValueOrDefault("Binding") as string;
        if (!string.IsNullOrWhiteSpace(binding))
        {
            // Only non-blank bindings are cached, so a collection with no binding is looked up
            // again on every call.
            _collectionBindings[collection] = binding;
        }

        return binding;
    }

    /// <summary>
    /// Inserts several records after replacing their default attributes. The rows are then passed
    /// to InsertRecordsCore together with the request's connection and binding.
    /// </summary>
    public async Task<APIResult> InsertMultipleRecords(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<InsertMutipleRecordsModel>(obj);
            string collection = requestData.Collection;
            List<Dictionary<string, object>> data = requestData.Data;
            Guid userId = requestData.UserId;
            HttpContext? httpContext = _httpContextAccessor.HttpContext;

            if (string.IsNullOrWhiteSpace(collection))
            {
                return ErrorCodes.Get().Database().COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }

            if (httpContext != null)
            {
                var actionData = new TalteRex.Abstractions.Core.TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Authentication().GetUserId,
                    Data = new TalteRex.Abstractions.Providers.Authentication.GetUserIdModel()
                    {
                        User = httpContext.User
                    }
                };
                // When there is an HTTP context, the request's UserId is dropped and the id is
                // taken from the authentication GetUserId action. A failed lookup therefore leaves
                // Guid.Empty, not the caller's value.
                userId = Guid.Empty;
                var getUserIdResponse = await _componentContext.Actions.RunAction(actionData, null);
                if (getUserIdResponse.Success && getUserIdResponse.Data != null)
                {
                    // The cast expects Data to be a boxed Guid. Any other type throws
                    // InvalidCastException, which the general catch turns into a GENERIC error.
                    userId = (Guid)getUserIdResponse.Data;
                }
            }

            // This check comes after the user id lookup, so the authentication action still runs
            // when the data is empty.
            if (data == null || data.Count == 0)
            {
                return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult();
            }

            // Builds the lower-cased "Name" of each entry in DefaultAttributes.Descriptions, so
            // the comparisons below ignore case.
            List<string> defaultAttributes = DefaultAttributes.Descriptions
                .Select(x => x["Name"].ToLower()).ToList();

            for (int i = 0; i < data.Count; i++)
            {
                // Keys are copied with ToList first, because removing from the dictionary while
                // enumerating its live Keys would throw. "id" is kept so a caller-supplied Id
                // survives the stripping.
                data[i].Keys.ToList().ForEach(key =>
                {
                    if (defaultAttributes.Contains(key.ToLower()) && key.ToLower() != "id")
                        data[i].Remove(key);
                });
                // Default attributes are added back for userId. Insert passes true as the third
                // argument, while the update path leaves it out.
                AttributesExtension.AppendDefaultAttributes(data[i], userId, true);
            }

            return await InsertRecordsCore(collection, data, requestData.Connection, requestData.Binding);
        }
        catch (TalteRexException exc)
        {
            // A TalteRexException keeps its own error code. Any other exception becomes GENERIC
            // carrying the exception message.
            return exc.GetAPIResult();
        }
        catch (Exception exc)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
        }
    }

    /// <summary>
    /// Wraps the id in a single case-insensitive Id EQUALS condition and hands off to
    /// DeleteRecordsByConditions, so that method's schema lookup, policy conditions and cache
    /// invalidation apply. This method has no try block, so an exception while deserializing
    /// reaches the caller instead of becoming an APIResult.
    /// </summary>
    public async Task<APIResult> DeleteRecordById(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<DeleteRecordByIdModel>(obj);
        string collection = requestData.Collection;
        Guid id = requestData.Id;

        var httpContext = _httpContextAccessor.HttpContext;

        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Id", CaseSensitive = false, Condition = AttributeCondition.EQUALS, Value = id
            }
        };
        var requestModel = new DeleteRecordsByConditionsModel
        {
            Collection = collection,
            Parameters = parameters
        };

        return await DeleteRecordsByConditions(requestModel);
    }


    /// <summary>
    /// Steps in order: check the collection, resolve the schema, add policy conditions, convert
    /// condition values to each attribute's datatype, delete, then invalidate the cache.
    /// </summary>
    public async Task<APIResult> DeleteRecordsByConditions(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteRecordsByConditionsModel>(obj);
            string collection = requestData.Collection;
            List<DatabaseQuerySearchItem> parameters = requestData.Parameters;
            HttpContext? httpContext = _httpContextAccessor.HttpContext;

            if (string.IsNullOrWhiteSpace(collection))
            {
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();
            }

            // The helper returns either a schema or a ready-made error result. A non-null error
            // result is returned unchanged before anything is written.
            var (schema, schemaNotFoundResult) =
                await TryGetSchemaForRequestAsync(collection, requestData.Connection, requestData.Binding);
            if (schemaNotFoundResult is not null)
                return schemaNotFoundResult;

            // Policy conditions are added to the request's own Parameters list as case-insensitive
            // EQUALS items, so the plugin receives them together with the caller's conditions.
            if (httpContext?.Items["PolicyConditions"] is Dictionary<string, object> policyCoditions)
            {
                if ((policyCoditions?.Count ?? 0) > 0)
                {
                    foreach (var item in policyCoditions!)
                    {
                        parameters.Add(new DatabaseQuerySearchItem()
                        {
                            Name = item.Key,
                            Value = item.Value,
                            Condition = AttributeCondition.EQUALS,
                            CaseSensitive = false
                        });
                    }
                }
            }

            // Attributes are fetched only to learn each condition's datatype. If Data is not a
            // List<AttributeInfo>, conversion is skipped and the values go to the plugin as
            // received.
            var getAttributesParameters = new GetCollectionAttributesModel() { Collection = collection };
            APIResult getCollectionAttributesResult = await GetCollectionAttributes(getAttributesParameters);
            List<AttributeInfo> attributes = getCollectionAttributesResult.Data as List<AttributeInfo>;

            if (attributes != null && parameters != null)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    // Condition names and attribute names are both lower-cased, so "ID" matches an
                    // attribute named "Id".
                    string? paramName = parameters[i].Name?.ToString()?.ToLower();
                    if (paramName == null)
                    {
                        continue;
                    }

                    var attr = attributes.Find(c => c.Name != null && c.Name.ToLower() == paramName);
                    if (attr != null)
                    {
                        // The plugin converts the raw value by the attribute's datatype. The
                        // lambda reads parameters[i] safely because each call is awaited before i
                        // moves on. If the call fails, the original value is kept.
                        var getDeserializeValueResult = await CallPlugin<IDatabaseProviderPlugin, APIResult>(
                            async (IDatabaseProviderPlugin plugin) =>
                            {
                                object value = plugin.QueryHelper.DataType.DeserializeValue(attr.Datatype,
                                    parameters[i].Value);
                                return new APIResult() { Success = true, Data = value };
                            });

                        if (getDeserializeValueResult.Success)
                        {
                            parameters[i].Value = getDeserializeValueResult.Data;
                        }
                    }
                }
            }

            var deleteResponse = await CallPlugin<IDatabaseProviderPlugin, APIResult>(async (plugin) =>
            {
                return await plugin.DatabaseStatements.DeleteMultipleRecords(schema, collection, parameters);
            });

            if (deleteResponse.Success)
            {
                // The cache is invalidated only after a successful delete, so cached reads of this
                // collection stop returning the removed rows. A failed plugin result is returned
                // as it is.
                await InvalidateCollectionRecordsAsync(collection);
                return SuccessCodes.Get().Database().RECORDS_DELETED.GetAPIResult();
            }

            return deleteResponse;
        }
        catch (TalteRexException exc)
        {
            return exc.GetAPIResult();
        }
        catch (Exception exc)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
        }
    }

    /// <summary>
    /// Deletes by a list of ids passed straight to the plugin. Unlike the delete by conditions, it
    /// adds no policy conditions and converts no values.
    /// </summary>
    public async Task<APIResult> DeleteRecordsByIds(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteRecordsByIdsModel>(obj);
            string collection = requestData.Collection;
            List<Guid> ids = requestData.Ids;
            _ = _httpContextAccessor.HttpContext;

            if (string.IsNullOrWhiteSpace(collection))
            {
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();
            }

            var (schema, schemaNotFoundResult) =
                await TryGetSchemaForRequestAsync(collection, requestData.Connection, requestData.Binding);
            if (schemaNotFoundResult is not null)
                return schemaNotFoundResult;

            var deleteResponse = await CallPlugin<IDatabaseProviderPlugin, APIResult>(async (plugin) =>
            {
                return await plugin.DatabaseStatements.DeleteMultipleRecordsByIds(schema, collection, ids);
            });

            if (deleteResponse.Success)
            {
                await InvalidateCollectionRecordsAsync(collection);
                return SuccessCodes.Get().Database().RECORDS_DELETED.GetAPIResult();
            }

            return deleteResponse;
        }
        catch (TalteRexException exc)
        {
            return exc.GetAPIResult();
        }
        catch (Exception exc)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
        }
    }

    /// <summary>
    /// Builds a case-insensitive Id EQUALS condition and hands the unchanged Data to
    /// UpdateRecordsByConditions, where validation and default-attribute handling happen.
    /// </summary>
    public async Task<APIResult> UpdateRecordById(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateRecordByIdModel>(obj);
            string collection = requestData.Collection;
            Guid id = requestData.Id;
            Dictionary<string, object> data = requestData.Data;
            _ = _httpContextAccessor.HttpContext;

            var parameters = new List<DatabaseQuerySearchItem>
            {
                new()
                {
                    Name = "Id", CaseSensitive = false, Condition = AttributeCondition.EQUALS, Value = id
                }
            };
            var requestModel = new UpdateRecordsByConditionsModel()
            {
                Parameters = parameters,
                Collection = collection,
                Data = data
            };

            return await UpdateRecordsByConditions(requestModel);
        }
        catch (TalteRexException exc)
        {
            return exc.GetAPIResult();
        }
        catch (Exception exc)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
        }
    }

    /// <summary>
    /// Steps in order: check the collection and data, confirm the collection's attributes exist,
    /// remove default attributes from the data, add policy conditions, work out the user, add
    /// default attributes back, resolve the schema, update, then invalidate the cache.
    /// </summary>
    public async Task<APIResult> UpdateRecordsByConditions(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateRecordsByConditionsModel>(obj);
            string collection = requestData.Collection;
            List<DatabaseQuerySearchItem> parameters = requestData.Parameters;
            HttpContext? httpContext = _httpContextAccessor.HttpContext;
            Dictionary<string, object> data = requestData.Data;

            if (string.IsNullOrWhiteSpace(collection))
            {
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();
            }

            if (data == null || data.Count == 0)
            {
                return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult();
            }

            var getCollectionAttributesResult =
                await GetCollectionAttributes(new GetCollectionAttributesModel { Collection = collection });
            // The attributes are used here only to confirm the collection exists. A failed call or
            // null data gives COLLECTION_NOT_VALID.
            if (!getCollectionAttributesResult.Success || getCollectionAttributesResult.Data == null)
            {
                return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();
            }

            List<string> defaultAttributes = DefaultAttributes.Descriptions
                .Select(x => x["Name"].ToLower()).ToList();

            // Unlike insert, there is no exception for "id" here. Every key matching a default
            // attribute name in any case is removed from the request's Data dictionary itself
            // before the defaults are added back.
            data.Keys.ToList().ForEach(key =>
            {
                if (defaultAttributes.Contains(key.ToLower()))
                    data.Remove(key);
            });

            // Policy conditions are added the same way as in the delete path. They mutate the
            // request's Parameters list.
            if (httpContext?.Items["PolicyConditions"] is Dictionary<string, object> policyCoditions)
            {
                if ((policyCoditions?.Count ?? 0) > 0)
                {
                    foreach (var item in policyCoditions!)
                    {
                        parameters.Add(new DatabaseQuerySearchItem()
                        {
                            Name = item.Key,
                            Value = item.Value,
                            Condition = AttributeCondition.EQUALS,
                            CaseSensitive = false
                        });
                    }
                }
            }

            // Outside an HTTP context the defaults are added for Guid.Empty, because this request
            // model's user id is never read here.
            Guid userId = Guid.Empty;
            if (httpContext != null)
            {
                var actionData = new TalteRex.Abstractions.Core.TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Authentication().GetUserId,
                    Data = new TalteRex.Abstractions.Providers.Authentication.GetUserIdModel()
                    {
                        User = httpContext.User
                    }
                };
                var getUserIdResponse = await _componentContext.Actions.RunAction(actionData, null);
                if (getUserIdResponse.Success && getUserIdResponse.Data != null)
                {
                    userId = (Guid)getUserIdResponse.Data;
                }
            }

            // Called without the third argument that insert passes as true, so the defaults
            // written for an update can differ from those written on insert.
            AttributesExtension.AppendDefaultAttributes(data, userId);

            // The schema is resolved after the data is prepared. A missing schema still returns
            // before any write happens.
            var (schema, schemaNotFoundResult) =
                await TryGetSchemaForRequestAsync(collection, requestData.Connection, requestData.Binding);
            if (schemaNotFoundResult is not null)
                return schemaNotFoundResult;

            var updateResponse = await CallPlugin<IDatabaseProviderPlugin, APIResult>(async (plugin) =>
            {
                return await plugin.DatabaseStatements.UpdateMultipleRecords(schema, collection, data, parameters);
            });

            if (updateResponse.Success)
            {
                await InvalidateCollectionRecordsAsync(collection);
                return SuccessCodes.Get().Database().RECORDS_UPDATED.GetAPIResult();
            }

            return updateResponse;
        }
        catch (TalteRexException exc)
        {
            return exc.GetAPIResult();
        }
        catch (Exception exc)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
        }
    }

    /// <summary>
    /// Filters records in memory, and every non-null parameter must hold for a record to be kept.
    /// With no parameters the given result is returned unchanged, even if it is a failure. Data
    /// that is not a list of dictionaries, or an empty list, gives NO_DATA_FOUND.
    /// </summary>
    public APIResult ApplyConditions(APIResult result, List<DatabaseQuerySearchItem> parameters)
    {
        if (parameters == null || parameters.Count == 0)
            return result;

        List<Dictionary<string, object>> data = result.Data as List<Dictionary<string, object>>;
        if (data == null)
            data = new List<Dictionary<string, object>>();

        var list = data;
        if (list == null || list.Count == 0)
            return ErrorCodes.Get().Database().NO_DATA_FOUND.GetAPIResult();

        var filteredData = new List<Dictionary<string, object>>();

        foreach (var item in list)
        {
            bool matches = true;

            foreach (var parameter in parameters)
            {
                if (parameter == null) continue;
                // A record that lacks the parameter's key fails at once. Key matching follows the
                // record dictionary's own comparer.
                if (!item.TryGetValue(parameter.Name, out var value))
                {
                    // If the property doesn't exist, this object can't match any condition
                    matches = false;
                    break;
                }

                // conditionResult starts as false, so a Condition that none of the branches
                // handles rejects every record.
                bool conditionResult = false;

                // Handle EQUALS condition
                if (parameter.Condition == AttributeCondition.EQUALS)
                {
                    // Convert to string for comparison regardless of actual type
                    string itemValue = value?.ToString() ?? "";
                    // Dates are compared down to the minute and seconds are ignored: an item at
                    // 10:30:45 equals a parameter of 10:30:00. If the item looks like a date but
                    // the parameter does not parse as one, the item fails.
                    string paramValue = parameter?.Value?.ToString() ?? "";

                    // Handle dates specially
                    if (value is DateTime || (value is string && DateTime.TryParse(value as string, out _)))
                    {
                        // DateTime.Parse and TryParse use the current culture, so which strings
                        // count as dates depends on the machine's settings.
                        DateTime itemDate = DateTime.Parse(value.ToString());

                        // Compare date components only for flexibility
                        conditionResult = DateTime.TryParse(parameter?.Value?.ToString(), out DateTime paramDate) &&
                                          (itemDate.Year == paramDate.Year &&
                                           itemDate.Month == paramDate.Month &&
                                           itemDate.Day == paramDate.Day &&
                                           itemDate.Hour == paramDate.Hour &&
                                           itemDate.Minute == paramDate.Minute);
                    }
                    else
                    {
                        // For all other types, do string comparison
                        conditionResult = parameter != null && parameter.CaseSensitive
                            ? string.Equals(itemValue, paramValue, StringComparison.Ordinal)
                            : string.Equals(itemValue, paramValue, StringComparison.OrdinalIgnoreCase);
                    }
                }

                // Handle GREATER THAN or LESS THAN conditions (can use same logic with operator)
                else if (parameter.Condition == AttributeCondition.GREATER_THAN ||
                         parameter.Condition == AttributeCondition.LESS_THAN)
                {
                    // Try numeric comparison first
                    if (IsNumeric(value) && IsNumeric((parameter?.Value)!))
                    {
                        // The numeric path runs only when both values are boxed numeric types.
                        // Digit strings such as "10" move on to the date or string paths. For
                        // example, item 10 GREATER_THAN 9.5 compares 10.0 > 9.5 and is true.
                        double itemValue = Convert.ToDouble(value);
                        double paramValue = Convert.ToDouble((parameter?.Value)!);

                        conditionResult = parameter.Condition == AttributeCondition.GREATER_THAN
                            ? itemValue > paramValue
                            : itemValue < paramValue;
                    }
                    // Try date comparison
                    else if ((value is DateTime || (value is string && DateTime.TryParse(value as string, out _))) &&
                        ((parameter?.Value)! is DateTime ||
                        ((parameter?.Value)! is string && DateTime.TryParse(((parameter?.Value)!).ToString(), out _))))
                    {
                        // The date path needs both sides to be a DateTime or a parseable string.
                        // The full value is compared, unlike EQUALS.
                        DateTime itemDate = DateTime.Parse(value.ToString());
                        DateTime paramDate = DateTime.Parse((parameter?.Value)!.ToString());

                        conditionResult = parameter!.Condition == AttributeCondition.GREATER_THAN
                            ? itemDate > paramDate
                            : itemDate < paramDate;
                    }
                    // Fall back to string comparison
                    else if (value is string itemValue && parameter?.Value is string paramValue)
                    {
                        // The string fallback is lexical: "10" LESS_THAN "9" is true because '1'
                        // sorts before '9'. Mixed types such as a number against a string reach no
                        // branch and fail.
                        int comparison = string.Compare(
                            itemValue,
                            paramValue,
                            parameter != null && parameter.CaseSensitive
                                ? StringComparison.Ordinal
                                : StringComparison.OrdinalIgnoreCase);

                        conditionResult = parameter!.Condition == AttributeCondition.GREATER_THAN
                            ? comparison > 0
                            : comparison < 0;
                    }
                }
                // Handle INCLUDES condition
                else if (parameter?.Condition == AttributeCondition.INCLUDES)
                {
                    // INCLUDES expects the parameter to be a JSON array of strings. The record
                    // matches if its text contains any entry, compared case-sensitively:
                    // "red,blue" matches ["blu"].
                    string valueStr = value?.ToString() ?? "";
                    try
                    {
                        // Parse the parameter value as a list of strings
                        string paramStr = parameter.Value?.ToString() ?? "[]";
                        // A null parameter becomes "[]", and an empty list makes Any false, so the
                        // record is rejected. Invalid JSON also rejects the record through the
                        // catch.
                        var includesValues = System.Text.Json.JsonSerializer.Deserialize<List<string>>(paramStr);

                        if (includesValues != null)
                        {
                            // Check if any value in the list is contained in the value string
                            conditionResult = includesValues.Any(x => valueStr.Contains(x));
                        }
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        // If parsing fails, the item does not match
                        matches = false;
                    }
                }

                // If any condition fails, this whole item fails
                if (!conditionResult)
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                filteredData.Add(item);
            }
        }

        // Return results based on whether any items matched
        if (filteredData.Count > 0)
        {
            // The filtered list is reported as one page whose size and total both equal the number
            // of matches.
            int count = filteredData.Count;
            Pagination pagination = new Pagination
            {
                Page = 1,
                PageSize = count,
                PageCount = 1,
                Total = count
            };

            return SuccessCodes.Get().Database().RECORDS_FETCHED.GetAPIResult(filteredData, pagination);
        }

        // When no record matches, the result is an error rather than an empty success.
        return ErrorCodes.Get().Database().NO_DATA_FOUND.GetAPIResult();
    }

    /// <summary>
    /// Only these boxed types count as numeric, so byte, short, unsigned types and strings fall
    /// through to the date or string paths. NPOI.Util.Number comes from the NPOI library.
    /// </summary>
    private static bool IsNumeric(object value) =>
        value is int
        || value is long
        || value is double
        || value is float
        || value is decimal
        || value is NPOI.Util.Number;
}
