/*
 * Counts records in a collection and removes collection-information entries. The count path first
 * converts each search value to its stored type, using the collection's attribute datatypes and
 * the plugin's data type helper. It then builds a GET_COUNT query from the schema, select settings
 * and those conditions, and wraps the count in an APIResult. Both paths catch exceptions and
 * return them as error results instead of rethrowing.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Security;
using TalteRex.Provider.Database.Helpers;

namespace TalteRex.Provider.Database
{
    public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
    {
        // ========= HELPERS =========
        private async Task<APIResult> GetCount(IDatabaseProviderPlugin plugin, string collection, List<DatabaseQuerySearchItem> parameters, SelectSettings? selectSettings, string? resolvedBindingName)
        {
            // Attribute metadata supplies each parameter's stored datatype; if Data is not a
            // List<AttributeInfo>, attributes is null.
            APIResult result = await GetCollectionAttributes(new GetCollectionAttributesModel { Collection = collection });
            List<AttributeInfo>? attributes = result.Data as List<AttributeInfo>;

            for (int i = 0; i < parameters.Count; i++)
            {
                // Attributes are matched by lower-cased name, and the list is changed in place, so
                // the caller's parameters hold the converted values afterward.
                APIResult parameterResult = await CallPlugin(async plugin =>
                {
                    var dataType = plugin.QueryHelper.DataType;
                    object parameterValue = dataType.DeserializeValue(attributes!.Find(c => c.Name.ToLower().Equals(parameters[i].Name!.ToString().ToLower()))!.Datatype, parameters[i].Value)!;

                    return new APIResult { Success = true, Data = parameterValue };
                });
                if (parameterResult.Success)
                {
                    // On a failed conversion the original raw value stays in the condition.
                    parameters[i].Value = parameterResult.Data;
                }
            }

            var schema = await GetSchema(collection, resolvedBindingName);

            // Conditions are set only after conversion, so the query compares against typed values
            // rather than raw input.
            QueryDesigner designer = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.GET_COUNT, collection).ApplySelectSettings(selectSettings).SetConditions(parameters);

            return await CallPlugin(async plugin =>
            {
                try
                {
                    // Only the first row is read; an empty result makes First throw, which the
                    // general catch turns into a GENERIC error.
                    Dictionary<string, object?>? result = (await plugin.BuildAndQueryDictionaryAsync(designer)).First();

                    // A null row or a row without a "count" key gives NO_DATA_FOUND; a present but
                    // null count is reported as 0.
                    if (result == null || !result.ContainsKey("count"))
                    {
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");   
                    }

                    return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).RECORDS_COUNT_FETCHED.GetAPIResult(result["count"] ?? 0);
                }
                catch (TalteRexException e)
                {
                    return e.GetAPIResult();
                }
                catch (Exception e)
                {
                    return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
                }
            });
        }

        /// <summary>
        /// Exposed as the DROP_COLLECTION_COLUMN action and tied to the ALTER_COLLECTION security
        /// action.
        /// </summary>
        [Action("DROP_COLLECTION_COLUMN", SecurityActions.ALTER_COLLECTION)]
        public async Task<APIResult> DeleteCollectionInformation(object obj)
        {
            try
            {
                var deleteCollectionInformationModel = ActionHelper.DeserializeSingleValue<DeleteCollectionInformationModel>(obj);
                // A null model or null field becomes an empty string, so the delete still runs,
                // matching rows whose name and code are empty.
                string collection = deleteCollectionInformationModel?.CollectionName ?? string.Empty;
                string component = deleteCollectionInformationModel?.Code ?? string.Empty;

                // Rows are removed only where both Collection and Component match, compared
                // case-insensitively.
                var action = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            CaseSensitive = false,
                            Condition = AttributeCondition.EQUAL,
                            Name = "Collection",
                            Value = collection
                        },
                        new DatabaseQuerySearchItem
                        {
                            CaseSensitive = false,
                            Condition = AttributeCondition.EQUAL,
                            Name = "Component",
                            Value = component
                        }
                    }
                };

                APIResult result = await DeleteRecordsByConditions(action);

                return result;
            }
            catch (TalteRexException e)
            {
                // Errors are logged and then returned as results, so callers always get an
                // APIResult.
                _logger.LogError(e.Message);
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }
    }
}
