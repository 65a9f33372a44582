/*
 * Sends find, count, insert, update and delete requests for the Database component through the
 * component context. All of them go through one runner that turns a failed result into an
 * exception. For reads only, a no-data result becomes an empty success. Read results, whether JSON
 * or dictionaries, become NexusRecord views.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Nexus.Services;

/// <summary>
/// Thin, typed wrapper over the Database component. Every operation runs via
/// <c>componentContext.Actions.RunAction</c>.
/// </summary>
internal sealed class NexusStore
{
    private readonly IComponentContext _componentContext;

    public NexusStore(IComponentContext componentContext)
    {
        _componentContext = componentContext;
    }

    /// <summary>
    /// Conditions default to equality and always match without regard to case.
    /// </summary>
    public static DatabaseQuerySearchItem Where(string name, object value, AttributeCondition condition = AttributeCondition.Equals)
    {
        return new DatabaseQuerySearchItem { Name = name, Value = value, Condition = condition, CaseSensitive = false };
    }

    public async Task<List<NexusRecord>> Find(string collection, List<DatabaseQuerySearchItem>? parameters = null, string? orderBy = null, string? orderDescendingBy = null, int limit = -1)
    {
        // A limit above zero asks for page 1 of that size. For example, limit 1 sends PageSize 1
        // and Page 1. The default of -1 sends Page -1 with no page size. A no-data reply gives an
        // empty list.
        APIResult result = await Run(Actions.Get().Provider().Database().GetRecords, allowNoData: true, new GetRecordsModel
        {
            Collection = collection,
            Parameters = parameters ?? new List<DatabaseQuerySearchItem>(),
            SelectSettings = new SelectSettings { PageSize = limit, Page = limit > 0 ? 1 : -1, OrderBy = orderBy, OrderDescendingBy = orderDescendingBy },
        });

        return ToRecords(result.Data);
    }

    public async Task<NexusRecord?> FindOne(string collection, List<DatabaseQuerySearchItem> parameters)
    {
        // With no ordering given, the record returned is whichever one the provider lists first.
        List<NexusRecord> records = await Find(collection, parameters, limit: 1);
        return records.FirstOrDefault();
    }

    public async Task<NexusRecord?> GetById(string collection, Guid id)
    {
        // An empty id skips the query and returns null.
        if (id == Guid.Empty)
        {
            return null;
        }

        return await FindOne(collection, new List<DatabaseQuerySearchItem> { Where("Id", id) });
    }

    public async Task<int> Count(string collection, List<DatabaseQuerySearchItem> parameters)
    {
        APIResult result = await Run(Actions.Get().Provider().Database().GetCountByConditions, allowNoData: true, new GetCountByConditionsModel
        {
            Collection = collection,
            Parameters = parameters,
            SelectSettings = new SelectSettings(),
        });

        // A no-data reply leaves Data null, which falls through to the text parse. Converting null
        // gives an empty string, so the count is 0.
        if (result.Data is JsonElement element && element.ValueKind == JsonValueKind.Number)
        {
            return element.GetInt32();
        }

        return int.TryParse(Convert.ToString(result.Data, CultureInfo.InvariantCulture), out int count) ? count : 0;
    }

    public async Task<Guid> Insert(string collection, Dictionary<string, object?> data, Guid userId)
    {
        // The version 7 id is time-ordered. It is written into the caller's dictionary, which
        // replaces any Id already there and changes that dictionary for the caller.
        Guid id = Guid.CreateVersion7();
        data["Id"] = id;

        // Writes pass allowNoData false, so a no-data error code is thrown like any other failure.
        await Run(Actions.Get().Provider().Database().InsertRecord, allowNoData: false, new InsertRecordModel
        {
            Collection = collection,
            Data = data,
            UserId = userId,
        });

        return id;
    }

    public async Task Update(string collection, Guid id, Dictionary<string, object?> data)
    {
        await Run(Actions.Get().Provider().Database().UpdateRecordById, allowNoData: false, new UpdateRecordByIdModel
        {
            Collection = collection,
            Id = id,
            Data = data,
        });
    }

    public async Task Delete(string collection, Guid id)
    {
        await Run(Actions.Get().Provider().Database().DeleteRecordById, allowNoData: false, new DeleteRecordByIdModel
        {
            Collection = collection,
            Id = id,
        });
    }

    private async Task<APIResult> Run(string action, bool allowNoData, object data)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = action,
            Data = data,
        });

        // The replacement result carries no Data, so Find returns an empty list and Count returns
        // zero.
        if (allowNoData && result is not null && !result.Success && result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
        {
            return new APIResult { Success = true };
        }

        if (result is null || !result.Success)
        {
            // If there is no result at all, the code falls back to DATABASE_ERROR and a generic
            // message.
            throw new TalteRexException(new ErrorCode(result?.ErrorCode ?? "DATABASE_ERROR", result?.Message ?? "Database operation failed", "", "Nexus"));
        }

        return result;
    }

    private static List<NexusRecord> ToRecords(object? data)
    {
        List<NexusRecord> records = new();

        if (data is null)
        {
            return records;
        }

        if (data is JsonElement element)
        {
            // JSON that is not an array gives no records. Array items that are not objects are
            // skipped.
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in element.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        records.Add(new NexusRecord(item.Deserialize<Dictionary<string, object?>>() ?? new Dictionary<string, object?>()));
                    }
                }
            }

            return records;
        }

        if (data is IEnumerable<IDictionary<string, object?>> typed)
        {
            // Each dictionary is copied into a new map before it is wrapped.
            records.AddRange(typed.Select(d => new NexusRecord(d.ToDictionary(k => k.Key, v => v.Value))));
            return records;
        }

        // This is the fallback for loose collections. Items that are not string-keyed dictionaries
        // are skipped, so any other data shape gives an empty list.
        if (data is IEnumerable enumerable)
        {
            foreach (object? item in enumerable)
            {
                if (item is IDictionary<string, object?> dictionary)
                {
                    records.Add(new NexusRecord(dictionary.ToDictionary(k => k.Key, v => v.Value)));
                }
            }
        }

        return records;
    }
}
