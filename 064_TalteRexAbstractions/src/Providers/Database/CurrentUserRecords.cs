/*
 * Record operations on a collection limited to the rows the signed-in user created (CreatedBy):
 * each one runs the matching database provider action through the caller's action context.
 */
using System.Collections;
using System.Security.Claims;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Database;

public static class CurrentUserRecords
{
    /// <summary>
    /// Tried in this order, each by case-insensitive type; the first claim whose value parses as a
    /// non-empty Guid wins, so a "UserId" claim outranks "sub".
    /// </summary>
    private static readonly string[] UserIdClaims = ["UserId", "Id", ClaimTypes.NameIdentifier, "sub"];

    /// <summary>The user id carried by the principal's claims; throws NOT_AUTHORIZED when there is none.</summary>
    public static Guid GetUserId(ClaimsPrincipal? user)
    {
        foreach (string claimType in UserIdClaims)
        {
            // Only the first claim of each type is read; a null user yields a null value, TryParse
            // fails and the loop moves on.
            string? value = user?.Claims.FirstOrDefault(c => string.Equals(c.Type, claimType, StringComparison.OrdinalIgnoreCase))?.Value;
            if (Guid.TryParse(value, out Guid userId) && userId != Guid.Empty)
            {
                return userId;
            }
        }

        // Reached when no listed claim yields an id, including when user is null.
        throw new TalteRexException(ErrorCodes.Get().Database().NOT_AUTHORIZED);
    }

    /// <summary>
    /// The caller's conditions are kept and the CreatedBy condition is appended, so the owner
    /// filter is always part of the query; null parameters leave only that condition. The method is
    /// not async, so a missing user id throws here before any action is sent.
    /// </summary>
    public static Task<APIResult> GetRecords(IComponentActionsContext actions, ClaimsPrincipal? user, string collection, SelectSettings? selectSettings, List<DatabaseQuerySearchItem>? parameters = null) =>
        Run(actions, Actions.Get().Provider().Database().GetRecords, new GetRecordsModel
        {
            Collection = collection,
            SelectSettings = selectSettings,
            Parameters = [.. parameters ?? [], OwnerCondition(user)]
        });

    /// <summary>
    /// A row owned by someone else is filtered out by the owner condition and so looks the same as
    /// a missing one: both end as NO_DATA_FOUND.
    /// </summary>
    public static async Task<APIResult> GetRecordById(IComponentActionsContext actions, ClaimsPrincipal? user, string collection, Guid id)
    {
        APIResult result = await Run(actions, Actions.Get().Provider().Database().GetRecords, new GetRecordsModel
        {
            Collection = collection,
            Parameters = [IdCondition(id), OwnerCondition(user)]
        });
        if (!result.Success)
        {
            return result;
        }

        // Data is read as a sequence of rows and only the first is returned; Data that is not
        // enumerable or is empty leaves record null.
        object? record = (result.Data as IEnumerable)?.Cast<object?>().FirstOrDefault();
        return record is null
            ? ErrorCodes.Get().Database().NO_DATA_FOUND.GetAPIResult()
            : new APIResult { Success = true, Message = result.Message, Data = record };
    }

    /// <summary>
    /// No owner condition here: the creator is passed as UserId, resolved before the request is
    /// built, and attributes outside writableAttributes are dropped first.
    /// </summary>
    public static Task<APIResult> InsertRecord(IComponentActionsContext actions, ClaimsPrincipal? user, string collection, Dictionary<string, object?> data, IEnumerable<string>? writableAttributes = null) =>
        Run(actions, Actions.Get().Provider().Database().InsertRecord, new InsertRecordModel
        {
            Collection = collection,
            Data = Writable(data, writableAttributes),
            UserId = GetUserId(user)
        });

    /// <summary>
    /// Matching on Id and CreatedBy together means another user's record matches no row rather than
    /// being changed.
    /// </summary>
    public static Task<APIResult> UpdateRecordById(IComponentActionsContext actions, ClaimsPrincipal? user, string collection, Guid id, Dictionary<string, object?> data, IEnumerable<string>? writableAttributes = null) =>
        Run(actions, Actions.Get().Provider().Database().UpdateRecordsByConditions, new UpdateRecordsByConditionsModel
        {
            Collection = collection,
            Data = Writable(data, writableAttributes),
            Parameters = [IdCondition(id), OwnerCondition(user)]
        });

    /// <summary>
    /// Deletes under the same Id plus CreatedBy conditions as the update.
    /// </summary>
    public static Task<APIResult> DeleteRecordById(IComponentActionsContext actions, ClaimsPrincipal? user, string collection, Guid id) =>
        Run(actions, Actions.Get().Provider().Database().DeleteRecordsByConditions, new DeleteRecordsByConditionsModel
        {
            Collection = collection,
            Parameters = [IdCondition(id), OwnerCondition(user)]
        });

    private static DatabaseQuerySearchItem OwnerCondition(ClaimsPrincipal? user) =>
        new() { Name = "CreatedBy", Condition = AttributeCondition.Equal, Value = GetUserId(user) };

    private static DatabaseQuerySearchItem IdCondition(Guid id) =>
        new() { Name = "Id", Condition = AttributeCondition.Equal, Value = id };

    /// <summary>Only the listed attributes (any case) are kept; without a list every attribute is.</summary>
    private static Dictionary<string, object?> Writable(Dictionary<string, object?> data, IEnumerable<string>? writableAttributes) =>
        writableAttributes is null
            ? data
            : data.Where(kv => writableAttributes.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(kv => kv.Key, kv => kv.Value);

    private static Task<APIResult> Run(IComponentActionsContext actions, string action, object data) =>
        actions.RunAction(new TalteRexComponentActionRequest { Action = action, Data = data });
}
