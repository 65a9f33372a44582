/*
 * Decides per request which projects, work items and related records the current caller may see or
 * change, and prepares rows before they are inserted. The user id, the project-manager flag and
 * the visible project set are each resolved once and cached in HttpContext.Items, so the many
 * checks in one request reuse them until ResetVisibleProjects drops the project set.
 * VisibleProjectIds is the base of every check: null means unrestricted, otherwise it is the set
 * of visible project ids. Reads pass through KeepVisible, and updates and deletes through
 * CheckProjectWrite. Every lookup and permission question goes through
 * _componentContext.Actions.RunAction to the authentication, authorization and database providers.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Hourglass
{
    public partial class HourglassApp : TalteRexAppBase, IHourglassApp
    {
        public HourglassApp(
            IComponentContext componentContext,
            IHttpContextAccessor contextAccessor,
            ILogger<HourglassApp> logger)
        {
            var injectedComponentContext = componentContext;
            // A null context fails construction at once with InvalidOperationException, so the
            // instance members can use _componentContext without null checks.
            _componentContext = injectedComponentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in HourglassApp");
            _contextAccessor = contextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Runs the database provider's set-isolation action once for each declared collection. A
        /// failed result or a thrown exception is only written to the console and the loop goes on,
        /// so one bad collection never stops the rest and the caller never sees an error.
        /// </summary>
        private static async Task DeclareIsolationAsync(IComponentContext componentContext)
        {
            foreach (var (collection, isolation, reason) in IsolationDeclarations)
            {
                try
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = "OBROVIK_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION",
                        Data = new Dictionary<string, object?>
                        {
                            ["Collection"] = collection,
                            ["Isolation"] = isolation,
                            ["IsolationReason"] = reason
                        }
                    });
                    if (!result.Success)
                    {
                        Console.WriteLine($"[Isolation] {collection}: {result.ErrorCode} {result.AdditionalErrorInformation}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Isolation] {collection}: {ex.Message}");
                }
            }
        }

        private async Task<bool> IsProjectManager()
        {
            // Root always acts as a project manager.
            if (await IsCurrentUserRoot())
            {
                return true;
            }

            // The root check above runs on every call and is not cached under ManagerItemKey; only
            // the authorization answer is, so within a request the provider is asked at most once
            // when an HttpContext exists.
            if (_contextAccessor?.HttpContext?.Items.TryGetValue(ManagerItemKey, out var cached) == true && cached is bool isManager)
            {
                return isManager;
            }

            var allowed = await IsCallerAllowed(ManageAllProjectsAction);
            if (_contextAccessor?.HttpContext is { } http)
            {
                http.Items[ManagerItemKey] = allowed;
            }

            return allowed;
        }

        /// <summary>
        /// Only result.Success counts: a denial, a provider error or a missing action all come back
        /// as false, so a failing authorization provider grants nothing.
        /// </summary>
        private async Task<bool> IsCallerAllowed(string actionName)
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authorization().IsActionAllowed,
                Data = new IsActionAllowedModel
                {
                    ComponentCode = GetCode(),
                    ActionName = actionName
                }
            });
            return result.Success;
        }

        /// <summary>
        /// The body changes no data and returns the COMPONENT_LOADED success; what the caller may
        /// do is decided by permission checks against ManageAllProjectsAction, not here.
        /// </summary>
        public Task<APIResult> ManageAllProjects(object obj)
        {
            return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult());
        }

        public Task<APIResult> ViewHrTimesheets(object obj)
        {
            return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult());
        }

        /// <summary>
        /// The distinct record ids found in a read result.
        /// </summary>
        private static HashSet<Guid> GetRecordIdSet(object? data)
        {
            // Records with no Id, a null Id, an unparsable Id or Guid.Empty are skipped, and
            // repeated ids collapse into one entry.
            var ids = new HashSet<Guid>();
            foreach (var record in EnumerateRecords(data))
            {
                if (TryGetRecordGuid(record, "Id", out var id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Without selectSettings the request carries PageSize 0 and Page 0, passed to the provider
        /// as they are; without parameters an empty filter list is sent.
        /// </summary>
        private async Task<APIResult> FetchCollectionRecords(string collection, List<DatabaseQuerySearchItem>? parameters = null, TalteRex.Abstractions.Core.SelectSettings? selectSettings = null)
        {
            // Runs through the registered Database action.
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = parameters ?? [],
                    SelectSettings = selectSettings ?? new TalteRex.Abstractions.Core.SelectSettings { PageSize = 0, Page = 0 }
                }
            });
        }

        private static IEnumerable<Dictionary<string, object>> EnumerateRecords(object? data)
        {
            // A string is IEnumerable of chars, so it is excluded explicitly; null or any other
            // non-enumerable data yields no records at all.
            if (data is System.Collections.IEnumerable enumerableRecords && data is not string)
            {
                foreach (var item in enumerableRecords)
                {
                    var record = ToRecordDictionary(item);
                    if (record != null)
                    {
                        yield return record;
                    }
                }
            }
        }

        /// <summary>
        /// An exact Dictionary is returned as the same instance, so edits to it also change the
        /// read result; other IDictionary types are copied; anything else gives null and
        /// EnumerateRecords drops it.
        /// </summary>
        private static Dictionary<string, object>? ToRecordDictionary(object? item)
        {
            if (item is Dictionary<string, object> dictionary)
            {
                return dictionary;
            }

            if (item is IDictionary<string, object> genericDictionary)
            {
                return genericDictionary.ToDictionary(pair => pair.Key, pair => pair.Value);
            }

            return null;
        }

        /// <summary>
        /// Guid.Empty counts as missing: a stored empty Guid, or the string of all zeros, gives
        /// false, as does text such as "abc" that is not a Guid.
        /// </summary>
        private static bool TryGetRecordGuid(Dictionary<string, object> record, string key, out Guid value)
        {
            value = Guid.Empty;
            if (!record.TryGetValue(key, out var raw) || raw == null)
            {
                return false;
            }
            if (raw is Guid direct)
            {
                value = direct;
                return value != Guid.Empty;
            }
            return Guid.TryParse(raw.ToString(), out value) && value != Guid.Empty;
        }

        private async Task<List<Dictionary<string, object>>> GetUserProjectAssignments(Guid? userId = null, Guid? projectId = null, Guid? assignmentId = null)
        {
            List<DatabaseQuerySearchItem> filters = [];
            // Each argument that has a non-empty value adds one Equal filter, so calling with no
            // arguments reads the whole membership collection.
            if (userId.HasValue && userId.Value != Guid.Empty)
            {
                filters.Add(new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = userId.Value, CaseSensitive = false });
            }
            if (projectId.HasValue && projectId.Value != Guid.Empty)
            {
                filters.Add(new DatabaseQuerySearchItem { Name = "Project", Condition = AttributeCondition.Equal, Value = projectId.Value, CaseSensitive = false });
            }
            if (assignmentId.HasValue && assignmentId.Value != Guid.Empty)
            {
                filters.Add(new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = assignmentId.Value, CaseSensitive = false });
            }

            var result = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_USER_PROJECTS", filters);
            // A failed read gives an empty list, which callers cannot tell apart from having no
            // memberships.
            if (!result.Success)
            {
                return [];
            }

            return EnumerateRecords(result.Data).ToList();
        }

        private async Task<Guid> GetUserId()
        {
            // Guid.Empty is never cached, so an unresolved caller is looked up again on the next
            // call.
            if (_contextAccessor?.HttpContext?.Items.TryGetValue(UserIdItemKey, out var cached) == true && cached is Guid cachedUserId)
            {
                return cachedUserId;
            }

            var resolved = await ResolveUserId();
            if (_contextAccessor?.HttpContext is { } http && resolved != Guid.Empty)
            {
                http.Items[UserIdItemKey] = resolved;
            }

            return resolved;
        }

        private static bool TryParseWorkItemId(string? workItemId, out Guid parsedId)
        {
            parsedId = Guid.Empty;
            // Null, blank, unparsable and all-zero ids all give false with parsedId set to
            // Guid.Empty.
            return !string.IsNullOrWhiteSpace(workItemId) && Guid.TryParse(workItemId, out parsedId) && parsedId != Guid.Empty;
        }

        private static Dictionary<string, object> NormalizeInsertData(string collection, Dictionary<string, object> data)
        {
            // The copy is shallow: the caller's dictionary keeps its keys, but object values are
            // shared.
            var normalized = new Dictionary<string, object>(data);
            if (collection == "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY" &&
                normalized.TryGetValue("Changes", out var changes))
            {
                // A history Changes value that is already a string is stored as it is; any other
                // value is serialized to JSON text.
                normalized["Changes"] = changes as string ?? JsonSerializer.Serialize(changes);
            }

            if (collection == "OBROVIK_APP_HOURGLASS_COMMENTS")
            {
                normalized.TryGetValue("ResourceType", out var resourceType);
                // A missing or blank ResourceType becomes "workitem", and " Task " becomes "task",
                // matching the case-insensitive "workitem" default that ProjectsOfRecord uses.
                normalized["ResourceType"] = NormalizeResourceType(resourceType?.ToString());
            }

            if (collection == "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS" &&
                TryGetRecordGuid(normalized, "WorkItem", out var sourceWorkItem) &&
                TryGetRecordGuid(normalized, "LinkedWorkItem", out var linkedWorkItem) &&
                sourceWorkItem == linkedWorkItem)
            {
                // The row is not rejected here; it is marked under "__invalidSelfLink" so
                // HasInvalidSelfLink can find the case later.
                normalized["__invalidSelfLink"] = true;
            }

            return normalized;
        }

        private static bool HasInvalidSelfLink(Dictionary<string, object> data)
            => data.TryGetValue("__invalidSelfLink", out var value)
                && value is bool invalid
                && invalid;

        private static string NormalizeResourceType(string? resourceType)
        {
            return string.IsNullOrWhiteSpace(resourceType)
                ? "workitem"
                : resourceType.Trim().ToLowerInvariant();
        }

        private async Task<Guid> ResolveUserId()
        {
            // An absent HttpContext sends an empty ClaimsPrincipal, so the provider is always
            // asked about some principal.
            var response = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
            });

            // Any failure or null data ends as Guid.Empty, which every caller treats as an unknown
            // user.
            if (response.Success && response.Data != null)
            {
                return (Guid)response.Data;
            }

            return Guid.Empty;
        }
        private async Task<bool> MayChangeRecord(string collection, Guid id)
        {
            // Outside the author-only set, and for root, any caller may change the record.
            if (!AuthorOnlyCollections.Contains(collection) || await IsCurrentUserRoot())
            {
                return true;
            }

            var caller = await GetUserId();
            var record = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = collection, Id = id }
            });
            // All parts must hold: a known caller, a successful read, data that is a Dictionary, a
            // parsable CreatedBy, and that author equal to the caller; any missing part refuses
            // the change.
            return caller != Guid.Empty &&
                   record.Success &&
                   record.Data is Dictionary<string, object> row &&
                   Guid.TryParse(row.GetValueOrDefault("CreatedBy")?.ToString(), out var author) &&
                   author == caller;
        }

        private async Task<bool> IsCurrentUserRoot()
        {
            var userId = await GetUserId();
            // An unknown caller (Guid.Empty) is never root, whatever the environment says.
            return userId != Guid.Empty && _componentContext.Environment.IsRoot(userId);
        }

        /*
         * Per-user project visibility. A user only sees, reads and acts on records in
         * the projects they are a member of or created. Project managers (holders of
         * ManageAllProjectsAction) see every project of the active organization. The
         * three security guarantees:
         *   1. hiding: reads are filtered to visible projects (see KeepVisible).
         *   2. leaking: a record is only provided when its own project is visible.
         *   3. own-project truth: the record decides the project, never the client.
         */

        private async Task<HashSet<Guid>?> VisibleProjectIds()
        {
            // The visibility built here is limited to the active organization's
            // projects, so it never steps across an organization boundary.
            var organizationProjects = await OrganizationProjectIds();
            // Managers get the organization's project set directly; this branch comes before the
            // cache lookup and is not itself stored under VisibleProjectsItemKey.
            if (await IsProjectManager())
            {
                return organizationProjects;
            }
            if (_contextAccessor?.HttpContext?.Items.TryGetValue(VisibleProjectsItemKey, out var cached) == true &&
                cached is HashSet<Guid> cachedIds)
            {
                return cachedIds;
            }

            // A non-manager sees the projects named in their memberships plus the projects whose
            // CreatedBy is them; an unknown caller gets an empty set.
            var visible = new HashSet<Guid>();
            var userId = await GetUserId();
            if (userId != Guid.Empty)
            {
                foreach (var row in await GetUserProjectAssignments(userId: userId))
                {
                    if (TryGetRecordGuid(row, "Project", out var projectId))
                    {
                        visible.Add(projectId);
                    }
                }

                var created = await FetchCollectionRecords(
                    "OBROVIK_APP_HOURGLASS_PROJECTS",
                    [Filter("CreatedBy", userId)]);
                foreach (var row in EnumerateRecords(created.Success ? created.Data : null))
                {
                    if (TryGetRecordGuid(row, "Id", out var projectId))
                    {
                        visible.Add(projectId);
                    }
                }
            }

            // The intersection drops memberships or created projects outside the active
            // organization; the cache holds the set after this step, so later calls see the same
            // limit.
            visible.IntersectWith(organizationProjects);
            if (_contextAccessor?.HttpContext is { } http)
            {
                http.Items[VisibleProjectsItemKey] = visible;
            }

            return visible;
        }

        /// <summary>
        /// Clears the cached visible set and the organization projects so the next check recomputes
        /// them, for example after a membership or project changes; the cached user id and manager
        /// flag stay.
        /// </summary>
        private void ResetVisibleProjects()
        {
            _contextAccessor?.HttpContext?.Items.Remove(VisibleProjectsItemKey);
            ResetOrganizationProjects();
        }

        private async Task<bool> CanSeeProject(Guid projectId)
        {
            var visible = await VisibleProjectIds();
            // Null means unrestricted, so every project counts as visible; Guid.Empty is never
            // visible to a restricted caller.
            return visible == null || (projectId != Guid.Empty && visible.Contains(projectId));
        }

        private async Task<List<Guid>> ProjectsOfWorkItem(Guid workItemId)
        {
            if (workItemId == Guid.Empty)
            {
                return [];
            }

            var found = await FetchCollectionRecords(
                "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
                [Filter("Id", workItemId)]);
            // A missing work item or failed read gives an empty list, which CanSeeAnyProject turns
            // into false.
            var record = EnumerateRecords(found.Success ? found.Data : null).FirstOrDefault();
            return record == null ? [] : WorkItemProjectIds(record);
        }

        private async Task<bool> CanSeeWorkItem(Guid workItemId)
        {
            // An unrestricted caller skips the work-item read entirely.
            if (await VisibleProjectIds() == null)
            {
                return true;
            }

            var projects = await ProjectsOfWorkItem(workItemId);
            return await CanSeeAnyProject(projects);
        }

        private async Task<bool> CanSeeAnyProject(IEnumerable<Guid> projectIds)
        {
            // An empty list gives false; the loop stops at the first visible project, and each
            // CanSeeProject reuses the cached visible set.
            foreach (var projectId in projectIds)
            {
                if (await CanSeeProject(projectId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The projects a collection's record belongs to, from the record itself.
        /// null means "no project link found" - the caller decides what to do about
        /// that, which differs between reads and writes.
        /// </summary>
        private async Task<List<Guid>?> ProjectsOfRecord(string collection, Dictionary<string, object> record)
        {
            // An empty list means the collection is project-linked but this record has no usable
            // link, so it is refused; null is kept for collections with no known link and for
            // comments on non-work-item resources.
            if (collection == "OBROVIK_APP_HOURGLASS_PROJECTS")
            {
                return TryGetRecordGuid(record, "Id", out var id) ? [id] : [];
            }
            if (collection == "OBROVIK_APP_HOURGLASS_WORK_ITEMS")
            {
                return WorkItemProjectIds(record);
            }
            if (ProjectColumnCollections.Contains(collection))
            {
                return TryGetRecordGuid(record, "Project", out var project) ? [project] : [];
            }
            if (WorkItemColumnCollections.Contains(collection))
            {
                return TryGetRecordGuid(record, "WorkItem", out var workItem) ? await ProjectsOfWorkItem(workItem) : [];
            }
            if (collection == "OBROVIK_APP_HOURGLASS_COMMENTS")
            {
                // A comment with no ResourceType counts as a work-item comment; its ResourceValue
                // then holds the work item id.
                if (!string.Equals(record.GetValueOrDefault("ResourceType")?.ToString() ?? "workitem", "workitem", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                return TryGetRecordGuid(record, "ResourceValue", out var workItem) ? await ProjectsOfWorkItem(workItem) : [];
            }
            return null;
        }

        private async Task<bool> MayWriteInProject(string collection, Dictionary<string, object> record)
        {
            var visible = await VisibleProjectIds();
            if (visible == null)
            {
                return true; // project managers
            }

            // A timesheet with no usable WorkItem passes for any caller, checked before the
            // record's projects are looked up.
            if (collection == "OBROVIK_APP_HOURGLASS_TIMESHEETS" && !TryGetRecordGuid(record, "WorkItem", out _))
            {
                return true; // work-item-less entries have no project
            }

            var projects = await ProjectsOfRecord(collection, record);
            // Null from ProjectsOfRecord allows the write; an empty list is refused, since
            // CanSeeAnyProject returns false for it.
            return projects == null || await CanSeeAnyProject(projects);
        }

        /// <summary>
        /// Project-scoped write checks: the targeted record must live in a visible
        /// project, repointing a record must not move it into an invisible project,
        /// and membership rows are managed by managers only (the member may leave).
        /// Returns an error result, or null when the write is allowed.
        /// </summary>
        private async Task<APIResult?> CheckProjectWrite(string collection, Guid id, Dictionary<string, object>? changes, bool delete = false)
        {
            var manager = await IsProjectManager();
            // The stored record, not the client's data, decides the project; an id with no stored
            // record gets no objection from this check.
            var existing = await GetRecord(collection, id);
            if (existing == null)
            {
                return null;
            }

            // Both failures give the same "Project not found" answer, so a caller cannot tell a
            // hidden project from a missing one.
            if (!await IsInActiveOrganization(collection, existing) || !await MayWriteInProject(collection, existing))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Project not found");
            }

            if (collection == "OBROVIK_APP_HOURGLASS_USER_PROJECTS")
            {
                // A project manager changes membership; the member may leave, and
                // the project's creator may remove members of their own project.
                if (!(manager || (delete && await MayRemoveMembership(existing))))
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Only a manager, the member or the project's creator can change this membership");
                }
                return null;
            }

            if (changes != null && changes.Count > 0)
            {
                // Changes are laid over the stored row to build the record as it would be after
                // the update. Example: stored Project A is visible, changes set Project to B,
                // which is not; the merged row points at B and is refused.
                var after = new Dictionary<string, object>(existing);
                foreach (var pair in changes)
                {
                    after[pair.Key] = pair.Value;
                }
                if (!await MayWriteInProject(collection, after))
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Project not found");
                }

                // A work item gaining a project link must not thereby grant access
                // to a project the caller cannot see.
                if (collection == "OBROVIK_APP_HOURGLASS_WORK_ITEMS")
                {
                    // MayWriteInProject passes when any one project is visible, so each newly
                    // added project is checked separately: before {A}, after {A, B} needs B itself
                    // to be visible.
                    var beforeProjects = WorkItemProjectIds(existing).ToHashSet();
                    foreach (var gained in WorkItemProjectIds(after).Where(projectId => !beforeProjects.Contains(projectId)))
                    {
                        if (!await CanSeeProject(gained))
                        {
                            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Project not found");
                        }
                    }
                }
            }

            // Deleting a project is project deletion: the creator may do it even
            // without the global manager right, everyone else is refused.
            if (delete && collection == "OBROVIK_APP_HOURGLASS_PROJECTS" && !manager && !await IsProjectCreator(id, await GetUserId()))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Only a manager or the project's creator can delete a project");
            }

            return null;
        }

        // Removes from a read result the rows a caller is not allowed to see.
        private async Task<APIResult> KeepVisible(APIResult result, string collection)
        {
            var visible = await VisibleProjectIds();
            // Unrestricted callers, failed reads and null data return the result unchanged.
            if (visible == null || !result.Success || result.Data == null)
            {
                return result;
            }

            // A work item may belong to several projects; one visible project is enough.
            if (collection == "OBROVIK_APP_HOURGLASS_WORK_ITEMS")
            {
                result.Data = EnumerateRecords(result.Data)
                    .Where(row => WorkItemProjectIds(row).Any(visible.Contains))
                    .ToList();
                return result;
            }

            var projectColumn = collection == "OBROVIK_APP_HOURGLASS_PROJECTS" ? "Id" : "Project";
            // Other collections are filtered by their "Project" column (the projects collection by
            // "Id"); rows without a parsable, non-empty id there are dropped. The same result
            // object is changed and returned, its Data now a List of record dictionaries.
            result.Data = EnumerateRecords(result.Data)
                .Where(row => TryGetRecordGuid(row, projectColumn, out var project) && visible.Contains(project))
                .ToList();
            return result;
        }

        private async Task<bool> MayRemoveMembership(Dictionary<string, object> assignment)
        {
            if (await IsProjectManager())
            {
                return true;
            }
            var userId = await GetUserId();
            if (userId == Guid.Empty)
            {
                return false;
            }
            // A non-manager may remove a membership that is their own or that belongs to a project
            // they created; an unknown caller may remove none.
            return (TryGetRecordGuid(assignment, "User", out var member) && member == userId)
                || (TryGetRecordGuid(assignment, "Project", out var project) && await IsProjectCreator(project, userId));
        }

        private async Task<bool> IsProjectCreator(Guid projectId, Guid userId)
        {
            var found = await FetchCollectionRecords(
                "OBROVIK_APP_HOURGLASS_PROJECTS",
                [Filter("Id", projectId)]);
            var record = EnumerateRecords(found.Success ? found.Data : null).FirstOrDefault();
            // A missing project, a failed read or an unparsable CreatedBy all give false.
            return record != null && TryGetRecordGuid(record, "CreatedBy", out var creator) && creator == userId;
        }

        private async Task<Dictionary<string, object>?> GetRecord(string collection, Guid id)
        {
            var found = await FetchCollectionRecords(
                collection,
                [Filter("Id", id)]);
            // Returns the first record with that id, or null when none matches or the read fails.
            return EnumerateRecords(found.Success ? found.Data : null).FirstOrDefault();
        }

        private bool NexusInstalled()
        {
            // Compares action names exactly against NexusShare over every action the component
            // context lists.
            return _componentContext.GetAllActions().Any(action => action.Name == NexusShare);
        }
    }
}
