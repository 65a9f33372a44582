/*
 * Handles write requests and some reads against Hourglass's own collections. Each write method
 * follows the same steps: it deserializes the request, rejects any collection outside
 * HourglassOwnCollections, runs a fixed order of refusals (shared lookup writes, authorship,
 * foreign attachments, project rights), then builds a database provider action, runs it through
 * _componentContext.Actions and hands the result to AfterWrite. Work items get extra handling:
 * their Projects list is normalized, each listed project must be visible to the writer, and Index
 * is assigned on insert and stripped on update. Membership rows are added by AssignUserProject and
 * removed through RemoveUserProject, which reuses DeleteRecord so the delete checks still apply.
 * Reads either filter a collection by work item id or fetch a whole collection after its default
 * entries are seeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Hourglass.Extensions;
using TalteRex.App.Hourglass.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Hourglass;

public partial class HourglassApp : TalteRexAppBase, IHourglassApp
{
    // Inserts a record into one of Hourglass's own collections. The organization is taken from the
    // session and, on a work item, its project index is assigned here.
    public async Task<APIResult> InsertRecord(object obj)
    {
        // A missing body or missing collection becomes an empty name rather than null, so the
        // checks below always compare a string.
        Models.InsertRecordModel? requestData = ActionHelper.DeserializeSingleValue<Models.InsertRecordModel>(obj);
        string             collection  = requestData?.Collection ?? string.Empty;

        if (!HourglassOwnCollections.Contains(collection))
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                .DATA_NOT_VALID.GetAPIResult("Collection is not an Hourglass collection");
        }

        if(string.IsNullOrWhiteSpace(collection))
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                .DATA_NOT_VALID.GetAPIResult("Collection is required");
        }

        // Runs before the try, like every other write-side check.
        APIResult? sharedRefusal = await RefuseSharedLookupWrite(collection);
        // Refusal helpers share one convention: a non-null result is returned to the caller
        // unchanged, and null means the write may go on.
        if(sharedRefusal != null)
        {
            return sharedRefusal;
        }

        try
        {
            // The caller's id is recorded as the inserting user on the provider request and is
            // also passed to index allocation.
            Guid                               userId = await GetUserId();
            // An absent body falls back to an empty dictionary, so every later step works on a
            // non-null dictionary.
            Dictionary<string, object?> data = NormalizeInsertData(collection, requestData?.Data ?? new());

            // An organization's records always belong to the organization the caller is acting as;
            // any value in the body is discarded.
            data.Remove("Organization");
            // For collections outside OrganizationCollections the key stays removed, so such
            // records are stored with no Organization value at all.
            if(OrganizationCollections.Contains(collection))
            {
                data["Organization"] = await ActiveOrganizationIdAsync();
            }

            // This runs after Organization is rewritten and before any rights check, so a
            // self-linked work item is refused whatever the caller's rights.
            if(HasInvalidSelfLink(data))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                    .DATA_NOT_VALID.GetAPIResult("A work item cannot be linked to itself");
            }

            // Follows the same null-means-proceed convention as the shared lookup refusal.
            APIResult? foreignAttachment = await RefuseForeignAttachment(collection, data);
            if(foreignAttachment != null)
            {
                return foreignAttachment;
            }

            // Only managers may insert membership rows directly. Everyone else is sent to
            // ASSIGN_USER_PROJECT, which checks organization membership and duplicates first.
            if(collection == "OBROVIK_APP_HOURGLASS_USER_PROJECTS" && !await IsProjectManager())
            {
                return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                    .DATA_NOT_VALID.GetAPIResult("Use ASSIGN_USER_PROJECT to add a project member");
            }

            if(collection == "OBROVIK_APP_HOURGLASS_WORK_ITEMS")
            {
                // Awaited before the list is normalized. Passing null as the existing row means
                // the Projects list is built from the body alone.
                await EnsureWorkItemProjectsColumn();
                if(!NormalizeWorkItemProjects(data, null))
                {
                    return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                        .DATA_NOT_VALID.GetAPIResult("Project is required");
                }

                // The writer must see every project the work item is being filed under, or a
                // work item could be hidden inside a foreign project.
                foreach (Guid projectId in WorkItemProjectIds(data))
                {
                    // The reply is the same "Project not found" used by the project-rights check
                    // below, whatever the reason the project cannot be seen.
                    if (!await CanSeeProject(projectId))
                    {
                        return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                            "Project not found");
                    }
                }
            }

            // Inserting a project skips this check. Every other collection must pass
            // MayWriteInProject on the data as normalized above.
            if (collection != "OBROVIK_APP_HOURGLASS_PROJECTS" && !await MayWriteInProject(collection, data))
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    "Project not found");
            }

            // A work item's display id belongs to its project, so it is assigned here against the
            // project this insert is filing the work item under.
            if(collection == "OBROVIK_APP_HOURGLASS_WORK_ITEMS" && TryGetRecordGuid(data, "Project", out Guid projectIdForIndex))
            {
                // Index is set only when Project can be read as a Guid. Any Index sent in the body
                // is overwritten by the allocated value.
                data["Index"] = await AllocateNextWorkItemIndex(projectIdForIndex, userId);
            }

            // The provider insert receives the organization-rewritten, index-assigned data
            // together with the caller's id.
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                Data   = new Abstractions.Providers.Database.InsertRecordModel
                {
                    Collection = collection,
                    Data       = data,
                    UserId     = userId
                }
            };

            string  recordedCollection = collection;
            APIResult inserted = await _componentContext.Actions.RunAction(actionRequest);
            // AfterWrite gets the collection and the provider result, and its return value becomes
            // the reply, failures included.
            return await AfterWrite(recordedCollection, inserted);
        }
        catch (TalteRexException ex)
        {
            // Only steps inside the try are covered here. The collection and shared-lookup checks
            // above run outside it and return their own results.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Changes one record by id. It runs the same collection and shared-lookup checks as
    /// InsertRecord, adds an authorship check, and uses CheckProjectWrite instead of the
    /// insert-side project checks.
    /// </summary>
    public async Task<APIResult> UpdateRecord(object obj)
    {
        UpdateRecordModel? requestData = ActionHelper.DeserializeSingleValue<UpdateRecordModel>(obj);
        string             collection  = requestData?.Collection ?? string.Empty;

        if(!HourglassOwnCollections.Contains(collection))
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                .DATA_NOT_VALID.GetAPIResult("Collection is not an Hourglass collection");
        }

        // Guid.Empty stands for a missing id and is rejected together with a blank collection.
        Guid id = requestData?.Id ?? Guid.Empty;

        if(string.IsNullOrWhiteSpace(collection) || id == Guid.Empty)
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                "Collection and Id are required");
        }

        APIResult? sharedRefusal = await RefuseSharedLookupWrite(collection);
        if(sharedRefusal != null)
        {
            return sharedRefusal;
        }

        // Authorship is checked before the body is inspected, so a caller who may not change the
        // record gets this refusal no matter what the body holds.
        if(!await MayChangeRecord(collection, id))
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                "Only the author can change this record");
        }

        // Stripping Organization means an update body can never move a record to another
        // organization.
        requestData?.Data?.Remove("Organization");

        APIResult? foreignAttachment = await RefuseForeignAttachment(collection, requestData?.Data);
        if(foreignAttachment != null)
        {
            return foreignAttachment;
        }

        // Declared outside the try so that only the checks are covered by the catch. A refusal is
        // returned after the try closes.
        APIResult? projectCheck;
        try
        {
            // A work item can be filed under several projects, so its Projects list is settled
            // before the checks read it.
            if(collection == "OBROVIK_APP_HOURGLASS_WORK_ITEMS" && requestData?.Data != null)
            {
                // The list is only rebuilt when the body touches Project or the projects column.
                // Otherwise the stored list is left as it is.
                if(requestData.Data.ContainsKey("Project") || requestData.Data.ContainsKey(WorkItemProjectsColumn))
                {
                    await EnsureWorkItemProjectsColumn();

                    // The existing row supplies the list when the body sets only the primary.
                    if(await GetRecord(collection, id) is { } existing && !NormalizeWorkItemProjects(requestData.Data, existing))
                    {
                        // The body's primary project and list, merged with the existing row,
                        // yielded no project, so the update is refused.
                        return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID
                            .GetAPIResult("Project is required");
                    }
                }
            }

            // A work item's display id belongs to its project and no caller may author it, so the
            // body's value is discarded.
            if(collection == "OBROVIK_APP_HOURGLASS_WORK_ITEMS")
            {
                // Removal happens after normalization and before CheckProjectWrite, so the check
                // sees the body without Index.
                requestData?.Data?.Remove("Index");
            }

            // The false flag and the cleaned body mark this as an update. DeleteRecord calls the
            // same check with a null body and true.
            projectCheck = await CheckProjectWrite(collection, id, requestData?.Data, false);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        if(projectCheck != null)
        {
            return projectCheck;
        }

        try
        {
            // An absent body becomes an empty dictionary for the provider update.
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordById,
                Data   = new UpdateRecordByIdModel
                {
                    Collection = collection,
                    Id         = id,
                    Data       = requestData?.Data ?? new()
                }
            };

            string  recordedCollection = collection;
            APIResult updated = await _componentContext.Actions.RunAction(actionRequest);
            return await AfterWrite(recordedCollection, updated);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Deletes one record by id after the same collection, shared-lookup, authorship and project
    /// checks as UpdateRecord. Deleting a project first clears its repository links.
    /// </summary>
    public async Task<APIResult> DeleteRecord(object obj)
    {
        DeleteRecordModel? requestData = ActionHelper.DeserializeSingleValue<DeleteRecordModel>(obj);
        string             collection  = requestData?.Collection ?? string.Empty;

        if(!HourglassOwnCollections.Contains(collection))
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                .DATA_NOT_VALID.GetAPIResult("Collection is not an Hourglass collection");
        }

        Guid id = requestData?.Id ?? Guid.Empty;

        if(string.IsNullOrWhiteSpace(collection) || id == Guid.Empty)
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                "Collection and Id are required");
        }

        APIResult? sharedRefusal = await RefuseSharedLookupWrite(collection);
        if(sharedRefusal != null)
        {
            return sharedRefusal;
        }

        if(!await MayChangeRecord(collection, id))
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                "Only the author can change this record");
        }

        APIResult? projectCheck;
        try
        {
            // There is no body on delete, so null is passed with the delete flag set to true.
            projectCheck = await CheckProjectWrite(collection, id, null, true);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        if(projectCheck != null)
        {
            return projectCheck;
        }

        try
        {
            // Removes the project's repository links with it, so no
            // OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES row points at a project that no longer exists.
            if (collection == "OBROVIK_APP_HOURGLASS_PROJECTS")
            {
                // Links are removed before the project row. If clearing fails, the project is kept
                // and the failure is returned as the reply.
                APIResult cleared = await DeleteProjectRepositoryLinks(id);
                if(!cleared.Success)
                {
                    return cleared;
                }
            }

            // The provider's bulk delete receives a one-element id list.
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByIds,
                Data   = new DeleteRecordsByIdsModel
                {
                    Collection = collection,
                    Ids        = [id]
                }
            };

            string  recordedCollection = collection;
            APIResult deleted = await _componentContext.Actions.RunAction(actionRequest);
            return await AfterWrite(recordedCollection, deleted);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Adds a user to a project after checking that the caller can see the project, that the user
    /// belongs to the project's organization and that the pair is not already assigned. It inserts
    /// directly, so the manager-only refusal in InsertRecord does not apply here.
    /// </summary>
    public async Task<APIResult> AssignUserProject(object obj)
    {
        AssignUserProjectModel? requestData = ActionHelper.DeserializeSingleValue<AssignUserProjectModel>(obj);

        if(requestData == null || requestData.User == Guid.Empty || requestData.Project == Guid.Empty)
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                "User and Project are required");
        }

        try
        {
            Guid currentUserId = await GetUserId();

            // Guid.Empty from GetUserId is treated as no signed-in caller.
            if(currentUserId == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                    "User is required");
            }

            if(!await CanSeeProject(requestData.Project))
            {
                // Also the outcome when the project does not exist: nothing of who runs a project
                // in some other organization is returned.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    "Only a manager or a project member can add members");
            }

            // Membership is of an organization, so a member can be added to a project of it only
            // once they belong to that organization.
            Guid organization = await OrganizationOfProject(requestData.Project);
            // The organization is read from the project itself, not from the caller's session.
            if(!await IsOrganizationMember(organization, requestData.User))
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    "This person is not a member of the organization");
            }

            // Any existing row for this user and project pair refuses the request, so this path
            // never adds a second row for the same pair.
            if((await GetUserProjectAssignments(requestData.User, requestData.Project)).Count > 0)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    "This project is already assigned to this user");
            }

            // UserId on the request is the caller who adds the member, while the User field is the
            // member being added.
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                Data   = new Abstractions.Providers.Database.InsertRecordModel
                {
                    Collection = "OBROVIK_APP_HOURGLASS_USER_PROJECTS",
                    Data       = new()
                    {
                        { "User", requestData.User },
                        { "Project", requestData.Project }
                    },
                    UserId     = currentUserId
                }
            };

            // The provider result is returned directly, without passing through AfterWrite.
            return await _componentContext.Actions.RunAction(actionRequest);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Removes a membership row by its id. The row must exist and pass MayRemoveMembership, and
    /// then the removal goes through DeleteRecord.
    /// </summary>
    public async Task<APIResult> RemoveUserProject(object obj)
    {
        RemoveUserProjectModel? requestData = ActionHelper.DeserializeSingleValue<RemoveUserProjectModel>(obj);

        if(requestData == null || requestData.Id == Guid.Empty)
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                "Id is required");
        }

        try
        {
            if(await GetUserId() == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                    "User is required");
            }

            // The assignment is read first so the caller's right to remove it can be checked.
            List<Dictionary<string, object?>> assignments = await GetUserProjectAssignments(
                (Guid?)null, (Guid?)null, requestData.Id);

            // The lookup is by row id, so an empty result means no such assignment exists.
            if(assignments.Count == 0)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    "Assignment not found");
            }

            // Only the first returned row is checked, since a lookup by id yields at most the one
            // assignment.
            if(!await MayRemoveMembership(assignments[0]))
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    "Only a manager, the member or the project's creator can remove this member");
            }

            // Going through DeleteRecord means its shared-lookup, authorship and project checks
            // run too. Passing MayRemoveMembership alone is not enough to remove the row.
            return await DeleteRecord(new DeleteRecordModel
            {
                Collection = "OBROVIK_APP_HOURGLASS_USER_PROJECTS",
                Id         = requestData.Id
            });
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Lists the records of the given collection that belong to one work item. It filters either on
    /// the comment resource fields or on a WorkItem column, depending on commentFilter.
    /// </summary>
    private async Task<APIResult> GetWorkItemRelatedRecords(object obj, string collection, bool commentFilter = false)
    {
        GetWorkItemRelatedModel? requestData = ActionHelper.DeserializeSingleValue<GetWorkItemRelatedModel>(obj);

        // The raw WorkItem value must parse to an id before anything is read.
        if(!TryParseWorkItemId(requestData?.WorkItem, out Guid workItemId))
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
                "WorkItem is required");
        }

        // The caller must be able to see the parent work item.
        if(!await CanSeeWorkItem(workItemId))
        {
            // The same reply is given whether the work item is missing or just not visible to the
            // caller.
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                "Work item not found");
        }

        try
        {
            // With commentFilter, records are matched by ResourceType "workitem"
            // (case-insensitive) and ResourceValue equal to the work item id. Otherwise they are
            // matched by the WorkItem column alone.
            List<DatabaseQuerySearchItem> searches = commentFilter
                ? new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name          = "ResourceType",
                        Condition     = AttributeCondition.Equal,
                        Value         = "workitem",
                        CaseSensitive = false
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name          = "ResourceValue",
                        Condition     = AttributeCondition.Equal,
                        Value         = workItemId,
                        CaseSensitive = false
                    }
                }
                : new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name          = "WorkItem",
                        Condition     = AttributeCondition.Equal,
                        Value         = workItemId,
                        CaseSensitive = false
                    }
                };

            // No select settings are passed, so paging is left to FetchCollectionRecords.
            return await FetchCollectionRecords(collection, searches, null);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    // When fixedCollection is provided, the collection is fixed by the action it serves and only the
    // select settings come from the request; otherwise the request names the collection too.
    private async Task<APIResult> GetCollectionRecords(object obj, string? fixedCollection)
    {
        // Exactly one of the two request models is deserialized, depending on whether the action
        // fixes the collection.
        GetLookupModel?         lookupRequest  = fixedCollection == null
            ? ActionHelper.DeserializeSingleValue<GetLookupModel>(obj)
            : null;
        GetRecordsRequestModel? recordsRequest = fixedCollection != null
            ? ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj)
            : null;

        string collection = fixedCollection ?? lookupRequest?.Collection ?? string.Empty;

        // A collection chosen by the caller must be one of Hourglass's own.
        if (fixedCollection == null && !HourglassOwnCollections.Contains(collection))
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                .DATA_NOT_VALID.GetAPIResult("Collection is not an Hourglass collection");
        }

        if(string.IsNullOrWhiteSpace(collection))
        {
            return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get())
                .DATA_NOT_VALID.GetAPIResult("Collection is required");
        }

        // Settings from the lookup request win, then those from the records request. When neither
        // request has any, both PageSize and Page are zero.
        SelectSettings? selectSettings = lookupRequest?.SelectSettings
            ?? recordsRequest?.SelectSettings
            ?? new SelectSettings { PageSize = 0, Page = 0 };

        try
        {
            // Awaited before the fetch, so anything it inserts is included in this result.
            await EnsureLookupSeeded(collection);
            return await FetchCollectionRecords(collection, null, selectSettings);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// True when LookupInstallData has an entry for this exact collection name.
    /// </summary>
    private static bool IsLookupCollection(string collection)
    {
        return LookupInstallData.Any(entry => entry.Collection == collection);
    }

    /// <summary>
    /// Inserts each default record from LookupInstallData whose Id is not already in the
    /// collection. Existing rows are never updated or deleted.
    /// </summary>
    private async Task EnsureLookupDataExists(string collection)
    {
        (string Collection, List<Dictionary<string, object>> Records) entry = LookupInstallData
            .FirstOrDefault(x => x.Collection == collection);

        // When no entry matches, FirstOrDefault yields a default tuple with a null Collection. The
        // whitespace test then short-circuits before Records.Count would be read.
        if (string.IsNullOrWhiteSpace(entry.Collection) || entry.Records.Count == 0)
            return;

        // Existing ids are gathered from one fetch of the whole collection, before any insert.
        HashSet<Guid>? existingIds = GetRecordIdSet(
            (await FetchCollectionRecords(collection, null, null)).Data);
        Guid                    userId        = await GetUserId();

        foreach (Dictionary<string, object> record in entry.Records)
        {
            // Default records without an Id are skipped, so only records with a known identity are
            // ever seeded.
            if (!record.TryGetValue("Id", out object? idValue) || idValue == null) continue;

            // Id may be stored as a Guid or as its string form. A value that fails to parse
            // becomes Guid.Empty and is skipped on the next line.
            Guid id = idValue is Guid g ? g : Guid.TryParse(idValue.ToString(), out Guid parsed) ? parsed : Guid.Empty;
            // For example, if the defaults hold ids A and B and the collection already has A, only
            // B is inserted.
            if (id == Guid.Empty || existingIds.Contains(id)) continue;

            TalteRexComponentActionRequest insertRequest = new()
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                Data   = new Abstractions.Providers.Database.InsertRecordModel
                {
                    Collection = collection,
                    Data       = new Dictionary<string, object?>(record),
                    UserId     = userId
                }
            };

            APIResult inserted = await _componentContext.Actions.RunAction(insertRequest);
            // A failed insert is logged and skipped, and the remaining records are still tried.
            // The method itself reports no failure.
            if (!inserted.Success)
            {
                string name = record.TryGetValue("Name", out object? nameValue) ? nameValue?.ToString() ?? "" : "";
                _logger.LogWarning("Failed to seed lookup record {Name} in {Collection}: {Message}", name, collection, inserted.Message);
                continue;
            }

            // Recording the id after a successful insert keeps a repeated id later in the same
            // default list from being inserted twice.
            existingIds.Add(id);
        }
    }
}
