/*
 * The database reads behind GetRecords and GetCountByConditions when no cached payload answers:
 * rows come from the plugin's statements, lose their excluded attributes and are sorted and paged
 * by ApplySettings; counts come from the plugin's count statement.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider
{
    /// <summary>
    /// Reads the matching rows of a collection under the given binding. No rows gives the shared
    /// empty-records result.
    /// </summary>
    private async Task<APIResult> FetchRecordsFromDbAsync(string binding, string collection, List<DatabaseQuerySearchItem> parameters, SelectSettings? selectSettings, string? excludeAttributes)
    {
        string? schema = await GetSchema(collection, binding);
        if (string.IsNullOrWhiteSpace(schema))
        {
            return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("");
        }

        APIResult result = await CallPlugin(plugin => parameters.Count > 0
            ? plugin.DatabaseStatements.GetMultipleRecordsByConditions(schema, collection, parameters)
            : plugin.DatabaseStatements.GetMultipleRecords(schema, collection));
        if (!result.Success)
        {
            return result;
        }

        List<Dictionary<string, object>> records = result.Data as List<Dictionary<string, object>> ?? [];
        if (records.Count == 0)
        {
            return EmptyRecordsResult();
        }

        ApplyExcludedAttributes(records, excludeAttributes ?? "");
        APIResult fetched = SuccessCodes.Get().Database().RECORDS_FETCHED.GetAPIResult(records, new
        {
            Pagination = new Pagination { Page = 1, PageSize = records.Count, PageCount = 1, Total = records.Count }
        });
        return ApplySettings(new ApplySettingsModel { Result = fetched, SelectSettings = selectSettings });
    }

    /// <summary>The number of rows matching the conditions, read from the database.</summary>
    private async Task<APIResult> LiveCountAsync(string collection, List<DatabaseQuerySearchItem>? parameters, SelectSettings? selectSettings)
    {
        string? schema = await GetSchema(collection);
        if (string.IsNullOrWhiteSpace(schema))
        {
            return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("");
        }

        APIResult result = await CallPlugin(plugin => plugin.DatabaseStatements.SelectRecordsCountByConditions(schema, collection, parameters ?? []));
        if (!result.Success)
        {
            return result;
        }

        object? count = (result.Data as IEnumerable<Dictionary<string, object>>)?.FirstOrDefault()?.Values.FirstOrDefault();
        return SuccessCodes.Get().Database().RECORDS_COUNT_FETCHED.GetAPIResult(Convert.ToInt32(count ?? 0));
    }
}
