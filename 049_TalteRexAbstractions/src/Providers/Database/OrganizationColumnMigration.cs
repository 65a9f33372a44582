/*
 * Adds a nullable unique-identifier attribute to each named collection through the Database
 * actions, then stamps every record that has no value in it. The default organization is fetched
 * first, and the method stops before any schema change if it is missing. Each collection then goes
 * through three steps in order: add the attribute, assign records by creator (standalone installs
 * only), and send the leftovers to the default organization. A creator-to-organization map is
 * shared across all collections. The first failure returns at once, so collections already handled
 * stay migrated, and a rerun only matches records that are still unset.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;

namespace TalteRex.Abstractions.Providers.Database;

// A Database-to-Database data migration coded only against the
// provider-agnostic Database actions (AddAttribute, GetRecords,
// UpdateRecordsByConditions) plus the Authentication provider's
// GetUserOrganizations, so it works against any Database implementation.
public static class OrganizationColumnMigration
{
    /// <summary>
    /// One name serves as the added attribute, the null filter in IsNull and the key written by
    /// Assign, so all three always refer to the same column.
    /// </summary>
    private const string OrganizationColumnName = "Organization";

    // Adds the nullable "Organization" attribute (idempotent: an existing
    // attribute is treated as success) to each collection, then backfills it.
    // On a standalone install, every record whose Organization is unset is
    // first stamped with an organization of its creator (an Owner one
    // preferred). Any records still unset afterwards - on every install - are
    // stamped with the default organization. Records that already have an
    // Organization are never touched (idempotent).
    public static async Task<APIResult> AddAndBackfillAsync(
        IComponentActionsContext actions,
        IComponentEnvironmentContext environment,
        IEnumerable<string> collections)
    {
        APIResult defaultResult = await actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetDefaultOrganization,
        }, null);
        OrganizationSummary? defaultOrganization = defaultResult.Success
            ? ActionHelper.DeserializeSingleValue<OrganizationSummary>(defaultResult.Data)
            : null;
        // A successful call that deserializes to an empty Id is rejected the same way as a failed
        // call, because stamping Guid.Empty would leave records effectively unassigned.
        if (defaultOrganization is null || defaultOrganization.Id == Guid.Empty)
        {
            return ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult(
                "The default organization does not exist yet.");
        }

        // Managed installs skip the creator step even when IsStandalone is set.
        bool standalone = environment.IsStandalone && !environment.IsManaged;
        // Creators with no organization are cached as Guid.Empty too. For example, a user who
        // appears in collections X and Y is looked up once, and is skipped in Y without a second
        // call.
        Dictionary<Guid, Guid> organizationOfCreator = new();

        foreach (string collection in collections)
        {
            APIResult addResult = await actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().AddAttribute,
                Data = new AddAttributeModel
                {
                    Collection = collection,
                    AttributeInfo = new AttributeInfo
                    {
                        Name = OrganizationColumnName,
                        Datatype = AttributeDataType.UniqueIdentifier,
                        IsRequired = false,
                        IsUnique = false,
                        IsForeignKey = false,
                    },
                },
            }, null);
            // Any other failure aborts the whole run, leaving earlier collections already changed.
            if (!addResult.Success && addResult.ErrorCode != ErrorCodes.Get().Database().ATTRIBUTE_ALREADY_EXISTS.Code)
            {
                return addResult;
            }

            if (standalone)
            {
                // 1. Records with a known CreatedBy whose creator belongs to
                // some organization -> that organization.
                APIResult recordsResult = await actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = collection,
                        Parameters = [IsNull()],
                    },
                }, null);
                if (!recordsResult.Success)
                {
                    return recordsResult;
                }
                List<Dictionary<string, object>> creators = Rows(recordsResult.Data);

                // Rows rebuilt each row with case-insensitive keys, so "createdBy" also matches.
                // Missing or unparseable ids become Guid.Empty and are dropped, and the set keeps
                // one entry per creator.
                HashSet<Guid> distinctCreators = creators
                    .Select(row => row.GetValueOrDefault("CreatedBy")?.ToString())
                    .Select(id => Guid.TryParse(id, out Guid value) ? value : Guid.Empty)
                    .Where(id => id != Guid.Empty)
                    .ToHashSet();

                foreach (Guid creator in distinctCreators)
                {
                    if (!organizationOfCreator.TryGetValue(creator, out Guid organizationId))
                    {
                        organizationId = await OrganizationOfCreatorAsync(actions, creator);
                        organizationOfCreator[creator] = organizationId;
                    }
                    // Records of a creator without an organization stay null here and are picked
                    // up by the default step.
                    if (organizationId == Guid.Empty)
                    {
                        continue;
                    }
                    // IsNull stays in the filter so that records which already carry an
                    // Organization are not overwritten.
                    APIResult assignResult = await Assign(actions, collection, organizationId, [
                        IsNull(),
                        new DatabaseQuerySearchItem { Name = "CreatedBy", Condition = AttributeCondition.Equal, Value = creator },
                    ]);
                    if (!assignResult.Success)
                    {
                        return assignResult;
                    }
                }
            }

            // 2. Any remaining unset records (no CreatedBy, a creator without
            // an organization, or any record on a non-standalone install) ->
            // the default organization.
            APIResult defaultAssignResult = await Assign(actions, collection, defaultOrganization.Id, [IsNull()]);
            if (!defaultAssignResult.Success)
            {
                return defaultAssignResult;
            }
        }

        // Returned only after every collection has passed both steps.
        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult(null, null, "");
    }

    /// <summary>
    /// Matches unset records by comparing the column with a null value.
    /// </summary>
    private static DatabaseQuerySearchItem IsNull() => new()
    {
        Name = OrganizationColumnName,
        Condition = AttributeCondition.Equal,
        Value = null,
    };

    /// <summary>
    /// Writes the organization id into every record matching the given conditions with a single
    /// update action.
    /// </summary>
    private static async Task<APIResult> Assign(
        IComponentActionsContext actions,
        string collection,
        Guid organizationId,
        List<DatabaseQuerySearchItem> conditions)
    {
        APIResult updateResult = await actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
            Data = new UpdateRecordsByConditionsModel
            {
                Collection = collection,
                Data = new Dictionary<string, object>
                {
                    [OrganizationColumnName] = organizationId,
                },
                Parameters = conditions,
            },
        }, null);
        // UpdateRecordsByConditions returns RECORDS_UPDATION_FAILED with no
        // message when zero rows match. For this idempotent migration, "no
        // unset records left to stamp" is exactly the goal, so that case is
        // treated as success rather than a real failure.
        return !updateResult.Success
            && updateResult.ErrorCode == ErrorCodes.Get().Database().RECORDS_UPDATION_FAILED.Code
            && string.IsNullOrEmpty(updateResult.AdditionalErrorInformation)
            ? new APIResult { Success = true }
            : updateResult;
    }

    // The user's non-default Owner organization if any, else the first
    // organization of the user. Returns Guid.Empty when the user has no
    // organization.
    private static async Task<Guid> OrganizationOfCreatorAsync(IComponentActionsContext actions, Guid userId)
    {
        APIResult result = await actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetUserOrganizations,
            Data = new GetUserOrganizationsModel { UserId = userId },
        }, null);
        // A failed lookup, a null list or null entries all end as an empty list, which yields
        // Guid.Empty.
        List<OrganizationSummary> organizations = result.Success
            ? ActionHelper.DeserializeListValue<OrganizationSummary>(result.Data)?.Where(o => o != null).ToList() ?? []
            : [];
        // Example: [Default (Owner), B (Owner)] gives B, while [Default (Owner), C (Member)] gives
        // Default as the first entry.
        OrganizationSummary? owner = organizations.FirstOrDefault(o => o.Role == "Owner" && !o.IsDefault)
            ?? organizations.FirstOrDefault();
        return owner?.Id ?? Guid.Empty;
    }

    private static List<Dictionary<string, object>> Rows(object? data)
    {
        // A string is excluded because it enumerates as characters. Null also fails the type test
        // and yields an empty list.
        if (data is not System.Collections.IEnumerable enumerable || data is string)
        {
            return new List<Dictionary<string, object>>();
        }

        // Items that are not string-keyed dictionaries are dropped, and each row is copied with
        // case-insensitive keys for lookups like "CreatedBy".
        return enumerable.OfType<IDictionary<string, object>>()
            .Select(row => new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase))
            .ToList();
    }
}
