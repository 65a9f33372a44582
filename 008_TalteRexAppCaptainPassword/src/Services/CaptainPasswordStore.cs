/*
 * Wraps the workspace database provider: every operation becomes a named action request sent
 * through RunRaw, which retries briefly while the provider reports missing attributes or an
 * invalid collection. Reads go through Run, which turns a NO_DATA_FOUND refusal into an empty
 * success and throws on any other failure, then convert the untyped payload into records or a
 * count. Writes return outcome objects or booleans instead of throwing. Callers can therefore tell
 * a duplicate insert from a failed one, and a lost compare-and-set from a fault. Every predicate
 * built by Where is case-sensitive.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Captain.Password.Services;

/// <summary>
/// The outcome of a compare-and-set write — <see cref="Applied"/> is whether it landed. A refused
/// condition is not the same as a stale one, and the two are reported differently to the caller.
/// </summary>
internal sealed class CaptainPasswordCasResult
{
    public CaptainPasswordCasOutcome Outcome { get; init; }
    public APIResult? Result { get; init; }

    /// <summary>
    /// StaleRecord and Failed both read false here, so callers that must tell a conflict from a
    /// fault have to inspect Outcome.
    /// </summary>
    public bool Applied => Outcome == CaptainPasswordCasOutcome.Applied;
}

/// <summary>
/// The outcome of an insert: inserted, refused because a unique value already exists, or failed.
/// </summary>
internal sealed class CaptainPasswordInsertResult
{
    public CaptainPasswordInsertOutcome Outcome { get; init; }
    public APIResult? Result { get; init; }

    /// <summary>
    /// Failed is the outcome where both flags are false.
    /// </summary>
    public bool Inserted => Outcome == CaptainPasswordInsertOutcome.Inserted;
    public bool Duplicate => Outcome == CaptainPasswordInsertOutcome.Duplicate;
}

/// <summary>
/// Thin data access over the workspace database provider. Every operation goes through the component
/// context's action gateway with an explicit provider action name.
/// </summary>
internal sealed class CaptainPasswordStore
{
    private readonly IComponentContext _componentContext;
    /// <summary>
    /// This counts total attempts, not retries. With waits of 400 ms and then 800 ms between
    /// attempts, a refusal that persists costs about 1.2 seconds before its result is returned.
    /// </summary>
    private const int TransientAttempts = 3;

    public CaptainPasswordStore(IComponentContext componentContext)
    {
        _componentContext = componentContext;
    }

    /// <summary>
    /// Build a case-SENSITIVE predicate. The provider default is case-insensitive; CaseSensitive is the
    /// only thing that makes a full-blob (Value) match genuinely byte-exact.
    /// </summary>
    public static DatabaseQuerySearchItem Where(string name, object? value, AttributeCondition condition = default)
        => new()
        {
            Name = name,
            Value = value,
            Condition = condition,
            CaseSensitive = true,
        };

    /// <summary>
    /// The default limit of -1 sends page -1, asking for every match. A positive limit asks for the
    /// first page of that size, so limit 1 sends PageSize 1 and Page 1. A null orderBy is passed on
    /// unchanged.
    /// </summary>
    public async Task<List<CaptainPasswordRecord>> Find(string collection, List<DatabaseQuerySearchItem>? parameters = null, string? orderBy = null, int limit = -1)
    {
        var result = await Run(Actions.Get().Provider().Database().GetRecords, allowNoData: true, new GetRecordsModel
        {
            Collection = collection,
            Parameters = parameters ?? [],
            SelectSettings = new SelectSettings { PageSize = limit, Page = limit > 0 ? 1 : -1, OrderBy = orderBy! },
        });
        // A NO_DATA_FOUND answer arrives here as a success with null Data, which ToRecords turns
        // into an empty list.
        return ToRecords(result.Data);
    }

    /// <summary>
    /// With several matches, the record returned is the first one the provider pages out for a
    /// limit of 1.
    /// </summary>
    public async Task<CaptainPasswordRecord?> FindOne(string collection, List<DatabaseQuerySearchItem> parameters)
        => (await Find(collection, parameters, limit: 1)).FirstOrDefault();

    public async Task<CaptainPasswordRecord?> GetById(string collection, Guid id)
    {
        // Guid.Empty is answered with null and no query.
        if (id == Guid.Empty) return null;
        return await FindOne(collection, [Where("Id", id)]);
    }

    /// <summary>Count records matching the conditions. Zero, not an error, when nothing matches.</summary>
    public async Task<long> Count(string collection, List<DatabaseQuerySearchItem> parameters)
    {
        var result = await Run(Actions.Get().Provider().Database().GetCountByConditions, allowNoData: true, new GetCountByConditionsModel
        {
            Collection = collection,
            Parameters = parameters,
            SelectSettings = new SelectSettings(),
        });
        // The count may arrive as a long, an int, a JSON number or text; anything unreadable
        // counts as zero.
        return ToCount(result.Data);
    }

    public async Task<CaptainPasswordInsertResult> Insert(string collection, Dictionary<string, object?> data, Guid userId)
    {
        var result = await RunRaw(Actions.Get().Provider().Database().InsertRecord, new InsertRecordModel
        {
            Collection = collection,
            Data = data,
            UserId = userId,
        });
        // Success alone decides Inserted; the raw result is kept for callers that need its
        // payload.
        if (result is { Success: true })
        {
            return new CaptainPasswordInsertResult { Outcome = CaptainPasswordInsertOutcome.Inserted, Result = result };
        }
        // Any other answer, including a null result after retries, is Duplicate only when
        // IsDuplicateKey matches, and Failed otherwise.
        return new CaptainPasswordInsertResult
        {
            Outcome = IsDuplicateKey(result) ? CaptainPasswordInsertOutcome.Duplicate : CaptainPasswordInsertOutcome.Failed,
            Result = result,
        };
    }

    /// <summary>
    /// Batch-insert rows for ONE COLLECTION via InsertMultipleRecords (<paramref name="collection"/>).
    /// The outcome mirrors <see cref="Insert"/>.
    /// </summary>
    public async Task<CaptainPasswordInsertResult> InsertMany(
        string collection, IReadOnlyList<string> keys,
        IReadOnlyList<Dictionary<string, object?>> rows, Guid userId)
    {
        // Materialize each row through the agreed key order, so every data dictionary carries identical
        // key sets in the same order. A row missing a key is refused here, before anything is sent;
        // keys the batch does not select are dropped.
        var materialized = new List<Dictionary<string, object?>>(rows.Count);
        foreach (var row in rows)
        {
            var data = new Dictionary<string, object?>(keys.Count);
            foreach (var key in keys)
            {
                // Only the key's presence is checked, so a null value is carried through; keys [A,
                // B] and row {B:1, C:2, A:3} become {A:3, B:1}.
                if (!row.TryGetValue(key, out var value))
                    throw new InvalidOperationException($"Row is missing the column '{key}' required by the batch insert of '{collection}'.");
                data[key] = value;
            }
            materialized.Add(data);
        }

        // The whole batch goes in one provider call, and the single outcome covers the batch
        // without per-row results.
        var result = await RunRaw(Actions.Get().Provider().Database().InsertMultipleRecords, new InsertMutipleRecordsModel
        {
            Collection = collection,
            Data = materialized,
            UserId = userId,
        });
        if (result is { Success: true })
        {
            return new CaptainPasswordInsertResult { Outcome = CaptainPasswordInsertOutcome.Inserted, Result = result };
        }
        // Classified exactly as in Insert.
        return new CaptainPasswordInsertResult
        {
            Outcome = IsDuplicateKey(result) ? CaptainPasswordInsertOutcome.Duplicate : CaptainPasswordInsertOutcome.Failed,
            Result = result,
        };
    }

    /// <summary>
    /// Compare-and-set update. The provider is not a transaction API, but a predicate can refuse a
    /// stale write instead of silently overwriting it.
    /// </summary>
    public async Task<CaptainPasswordCasResult> UpdateByConditions(string collection, Dictionary<string, object?> data, List<DatabaseQuerySearchItem> parameters)
    {
        // For a compare-and-set, the parameters carry the expected current state, so a record
        // changed in between matches nothing and the provider refuses the update.
        var result = await RunRaw(Actions.Get().Provider().Database().UpdateRecordsByConditions, new UpdateRecordsByConditionsModel
        {
            Collection = collection,
            Data = data,
            Parameters = parameters,
        });
        if (result is { Success: true })
        {
            return new CaptainPasswordCasResult { Outcome = CaptainPasswordCasOutcome.Applied, Result = result };
        }
        // An AFFECTED-ROWS miss is the expected shape of a lost compare-and-set. Only THAT code with no
        // extra information counts: the provider reuses it — with AdditionalErrorInformation set — for a
        // dropped transient connection, which must stay Failed so callers report a fault, not a conflict.
        var isStale = result is not null
            && result.ErrorCode == ErrorCodes.Get().Database().RECORDS_UPDATION_FAILED.Code
            && string.IsNullOrWhiteSpace(result.AdditionalErrorInformation);
        // A null result after retries, or any error code other than the plain miss, lands on
        // Failed.
        return new CaptainPasswordCasResult
        {
            Outcome = isStale ? CaptainPasswordCasOutcome.StaleRecord : CaptainPasswordCasOutcome.Failed,
            Result = result,
        };
    }

    public async Task<bool> DeleteByIds(string collection, List<Guid> ids)
    {
        // An empty id list counts as success without a provider call.
        if (ids.Count == 0) return true;
        var result = await RunRaw(Actions.Get().Provider().Database().DeleteRecordsByIds, new DeleteRecordsByIdsModel
        {
            Collection = collection,
            Ids = ids,
        });
        return result is { Success: true };
    }

    public async Task<bool> DeleteByServerResolvedId(string collection, string column, Guid serverResolvedId)
    {
        // Deletes every record whose column equals the id, matched through a case-sensitive Where
        // predicate.
        var result = await RunRaw(Actions.Get().Provider().Database().DeleteRecordsByConditions, new DeleteRecordsByConditionsModel
        {
            Collection = collection,
            Parameters = [Where(column, serverResolvedId)],
        });
        return result is { Success: true };
    }

    /// <summary>
    /// True when an insert was refused because a unique value already exists: either the provider's
    /// ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES code, or an error whose code, message or additional
    /// information mentions "unique" or "duplicate".
    /// </summary>
    public static bool IsDuplicateKey(APIResult? result)
    {
        if (result is null) return false;
        if (result.ErrorCode == ErrorCodes.Get().Database().ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES.Code) return true;
        // The code, message and extra information are joined with spaces and searched
        // case-insensitively, so "UNIQUE constraint failed" or "Duplicate entry" match; null parts
        // interpolate as empty.
        var haystack = $"{result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}";
        return haystack.Contains("unique", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("duplicate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gateway call that returns the raw <see cref="APIResult"/> (does not throw). A refusal with
    /// ATTRIBUTES_MISSING or COLLECTION_NOT_VALID, as seen while the provider catalogue is still warming,
    /// is retried with a growing delay, up to <see cref="TransientAttempts"/> attempts in total.
    /// </summary>
    public async Task<APIResult?> RunRaw(string action, object data)
    {
        APIResult? result = null;
        for (var attempt = 1; attempt <= TransientAttempts; attempt++)
        {
            // The same request data object is sent on every attempt.
            result = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest { Action = action, Data = data });
            // Success and any non-transient error return at once. On the last attempt even a
            // transient refusal is returned as is, so callers see the provider's real code.
            if (!IsTransientRefusal(result) || attempt == TransientAttempts) return result;
            // Linear backoff: 400 ms after the first attempt and 800 ms after the second.
            await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt));
        }
        return result;
    }

    /// <summary>
    /// Only an explicit refusal counts; a null result is not transient and is returned immediately.
    /// </summary>
    private static bool IsTransientRefusal(APIResult? result)
        => result is { Success: false }
            && (result.ErrorCode == ErrorCodes.Get().Database().ATTRIBUTES_MISSING.Code
                || result.ErrorCode == ErrorCodes.Get().Database().COLLECTION_NOT_VALID.Code);

    private async Task<APIResult> Run(string action, bool allowNoData, object data)
    {
        var result = await RunRaw(action, data);
        // For reads, NO_DATA_FOUND means that nothing matched, so it becomes a success with null
        // Data; any retries have already run by this point.
        if (allowNoData && result is not null && !result.Success && result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
            return new APIResult { Success = true };
        // Any other failure, including a null result, throws with the provider's code and message,
        // or with DATABASE_ERROR and a generic message when the result is null.
        if (result is null || !result.Success)
            throw new TalteRexException(new ErrorCode(result?.ErrorCode ?? "DATABASE_ERROR", result?.Message ?? "Database operation failed", "", "CaptainPassword"));
        return result;
    }

    /// <summary>
    /// For example, JSON 7 gives 7, the text "12" gives 12, and a fractional or out-of-range JSON
    /// number gives 0, as does null.
    /// </summary>
    private static long ToCount(object? data)
        => data switch
        {
            long l => l,
            int i => i,
            System.Text.Json.JsonElement e when e.ValueKind == System.Text.Json.JsonValueKind.Number => e.TryGetInt64(out var l) ? l : 0,
            _ => long.TryParse(Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture), out var parsed) ? parsed : 0,
        };

    /// <summary>
    /// Accepts a JSON array of objects, typed dictionaries or any enumerable of dictionaries.
    /// Non-object items and unknown shapes are skipped, so the list is never null and may be empty.
    /// </summary>
    private static List<CaptainPasswordRecord> ToRecords(object? data)
    {
        var records = new List<CaptainPasswordRecord>();
        switch (data)
        {
            case null:
                return records;
            case System.Text.Json.JsonElement element when element.ValueKind == System.Text.Json.JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
                        records.Add(new CaptainPasswordRecord(
                            System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(item.GetRawText()) ?? new()));
                }
                return records;
            case IEnumerable<IDictionary<string, object?>> typed:
                // Each dictionary is copied, so a record never holds the provider's own instance.
                records.AddRange(typed.Select(dict => new CaptainPasswordRecord(dict.ToDictionary(kv => kv.Key, kv => kv.Value))));
                return records;
            case System.Collections.IEnumerable other:
                // The untyped fallback checks every item and skips anything that is not a
                // string-keyed dictionary.
                foreach (var item in other)
                    if (item is IDictionary<string, object?> dict)
                        records.Add(new CaptainPasswordRecord(dict.ToDictionary(kv => kv.Key, kv => kv.Value)));
                return records;
            default:
                return records;
        }
    }
}
