/*
 * Implements the actions of a workspace app that keeps projects, memberships, sprints, work items
 * and their side records in database-provider collections, always going through
 * _componentContext.Actions.RunAction. Reads pass through FetchCollectionRecords and, for callers
 * who do not hold the manage-all-projects permission, through KeepVisible or the CanSee checks,
 * which compare a record's project with the projects the caller belongs to or created. Writes pass
 * the same project checks, plus an author-only rule for comments and timesheets. The caller's id,
 * manager flag and visible-project set are cached per request in HttpContext.Items, while lookup
 * lists and the user directory sit in the layered cache and are never cached empty. New work items
 * get a per-project running Index under a per-project semaphore, and pushed commits whose messages
 * mention OBROVIK# numbers become history entries on the matching items of the linked project.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LayeredCache;
using TalteRex.App.Hourglass.Constants;
using TalteRex.App.Hourglass.Extensions;
using TalteRex.App.Hourglass.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using InsertRecordModel = TalteRex.Abstractions.Providers.Database.InsertRecordModel;

namespace TalteRex.App.Hourglass
{
    /// <summary>
    /// Holds no per-request state in fields: everything request-specific lives on HttpContext.Items
    /// under the *ItemKey constants, and the static dictionaries and semaphores are shared by every
    /// instance in the process, so one instance can serve many requests at once.
    /// </summary>
    public class HourglassApp : TalteRexAppBase, IHourglassApp
    {
        /// <summary>
        /// Key under which GetUserId stores the resolved caller id in HttpContext.Items, so the
        /// authentication provider is asked at most once per request for a known user.
        /// </summary>
        private const string UserIdItemKey = "OBROVIK_APP_HOURGLASS_USER_ID";
        /// <summary>
        /// Layered-cache key of the user directory list built by LoadUserDirectory;
        /// GetUserDirectory writes it only when the list holds at least one user.
        /// </summary>
        private const string UsersCacheKey = "users:directory:v2";
        /// <summary>
        /// Lifetime of the cached directory, passed together with CacheProfile.Volatile, so a user
        /// added to the workspace can take up to five minutes to appear in GetUsers and in the
        /// bootstrap on a server that already holds the entry.
        /// </summary>
        private static readonly TimeSpan UsersCacheTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// May be null; every use goes through the null-conditional operator, so outside an HTTP
        /// request the code falls back to an empty principal and skips the per-request caches.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IComponentContext _componentContext;
        private readonly ILogger<HourglassApp> _logger;
        /// <summary>
        /// Process-wide set of "InstanceId:collection" keys, used as a concurrent set (the byte
        /// value means nothing); a key present means the lookup collection has already been checked
        /// and seeded in this process, so EnsureLookupSeeded does no database work for it again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> SeededLookups =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// The fixed lookup rows, used twice: the Data phase of Install inserts them in bulk, and
        /// EnsureLookupDataExists inserts any of them missing at runtime. Both paths use the same
        /// HourglassLookupIds values, so they agree on Ids; changing a Name here changes only rows
        /// not yet stored, because seeding inserts missing Ids and never updates existing ones.
        /// </summary>
        public static readonly List<(string Collection, List<Dictionary<string, object>> Records)> LookupInstallData =
            new List<(string, List<Dictionary<string, object>>)>
            {
                ("OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS", new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusNew }, { "Name", "New" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusInSpecification }, { "Name", "In Specification" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusOnHold }, { "Name", "On Hold" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusActive }, { "Name", "Active" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusTestFailed }, { "Name", "Test Failed" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusNewArchitecture }, { "Name", "New Architecture" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusResolved }, { "Name", "Resolved" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusClosed }, { "Name", "Closed" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.StatusRemoved }, { "Name", "Removed" } },
                }),
                ("OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES", new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.PriorityHighest }, { "Name", "Highest" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.PriorityHigh }, { "Name", "High" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.PriorityMedium }, { "Name", "Medium" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.PriorityLow }, { "Name", "Low" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.PriorityLowest }, { "Name", "Lowest" } },
                }),
                ("OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES", new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.TypeTask }, { "Name", "Task" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.TypeBug }, { "Name", "Bug" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.TypeSuggestions }, { "Name", "Suggestions" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.TypeGenericBug }, { "Name", "Generic Bug" } },
                }),
                ("OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES", new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.CategoryDevelopment }, { "Name", "Development" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.CategoryDocumentation }, { "Name", "Documentation" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.CategoryImplementation }, { "Name", "Implementation" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.CategoryInvestigation }, { "Name", "Investigation" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.CategoryTesting }, { "Name", "Testing" } },
                }),
                ("OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES", new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.LinkTypeRelated }, { "Name", "Related" }, { "Description", "Related work item" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.LinkTypeDuplicate }, { "Name", "Duplicate" }, { "Description", "Duplicate of another work item" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.LinkTypeParent }, { "Name", "Parent" }, { "Description", "Parent work item" } },
                    new Dictionary<string, object> { { "Id", HourglassLookupIds.LinkTypeChild }, { "Name", "Child" }, { "Description", "Child work item" } },
                }),
            };

        /// <summary>
        /// Installation definition files, read by name from installation storage; the Schema and
        /// Data phases of Install walk them in this order, projects first and timesheets last.
        /// </summary>
        private static readonly List<string> DefinitionFiles = new List<string>
        {
            "OBROVIK_APP_HOURGLASS_PROJECTS.json",
            "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES.json",
            "OBROVIK_APP_HOURGLASS_USER_PROJECTS.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES.json",
            "OBROVIK_APP_HOURGLASS_SPRINTS.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEMS.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX.json",
            "OBROVIK_APP_HOURGLASS_COMMENTS.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS.json",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS.json",
            "OBROVIK_APP_HOURGLASS_TIMESHEETS.json"
        };

        /// <summary>
        /// Collections removed by UnInstall, in this order: timesheets, links and other work-item
        /// side records first, projects last, close to the reverse of DefinitionFiles.
        /// </summary>
        private static readonly List<string> Collections = new List<string>
        {
            "OBROVIK_APP_HOURGLASS_TIMESHEETS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY",
            "OBROVIK_APP_HOURGLASS_COMMENTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX",
            "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
            "OBROVIK_APP_HOURGLASS_SPRINTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS",
            "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
            "OBROVIK_APP_HOURGLASS_USER_PROJECTS",
            "OBROVIK_APP_HOURGLASS_PROJECTS"
        };

        // Collections the common record actions may work on.
        private static readonly HashSet<string> HourglassOwnCollections = new HashSet<string>(StringComparer.Ordinal)
        {
            "OBROVIK_APP_HOURGLASS_PROJECTS",
            "OBROVIK_APP_HOURGLASS_USER_PROJECTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
            "OBROVIK_APP_HOURGLASS_SPRINTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES",
            "OBROVIK_APP_HOURGLASS_COMMENTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS",
            "OBROVIK_APP_HOURGLASS_TIMESHEETS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS",
            "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES"
        };

        /// <summary>
        /// The five lookup collections: GetLookup lets any caller read them, and AfterWrite drops
        /// their cache entry after a successful write. IsLookupCollection decides seeding from
        /// LookupInstallData instead, so a new lookup collection must be added in both places.
        /// </summary>
        private static readonly HashSet<string> LookupCollections = new HashSet<string>(StringComparer.Ordinal)
        {
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES"
        };

        // Collections whose records only the author may change.
        private static readonly HashSet<string> AuthorOnlyCollections = new HashSet<string>(StringComparer.Ordinal)
        {
            "OBROVIK_APP_HOURGLASS_TIMESHEETS",
            "OBROVIK_APP_HOURGLASS_COMMENTS"
        };

        /// <summary>
        /// One semaphore per project id, created on first allocation and kept for the life of the
        /// process; it serializes AllocateNextWorkItemIndex for that project among requests served
        /// by this process.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> IndexLocks =
            new ConcurrentDictionary<Guid, SemaphoreSlim>();

        /// <summary>
        /// Collections whose records carry their project Guid directly in a "Project" column;
        /// ProjectOfRecord reads that column for them.
        /// </summary>
        private static readonly HashSet<string> ProjectColumnCollections = new HashSet<string>(StringComparer.Ordinal)
        {
            "OBROVIK_APP_HOURGLASS_SPRINTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
            "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
            "OBROVIK_APP_HOURGLASS_USER_PROJECTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX"
        };

        /// <summary>
        /// Collections whose records point to a work item through a "WorkItem" column; their
        /// project is found by loading that work item.
        /// </summary>
        private static readonly HashSet<string> WorkItemColumnCollections = new HashSet<string>(StringComparer.Ordinal)
        {
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS",
            "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS",
            "OBROVIK_APP_HOURGLASS_TIMESHEETS"
        };

        /// <summary>
        /// Finds work item references in commit messages: "OBROVIK#" followed by digits, in any letter
        /// case, not preceded by a letter, digit or underscore and ending at a word boundary. For
        /// example "Closes obrovik#42." yields 42, while "XHWS#42" and "OBROVIK#42a" yield nothing.
        /// </summary>
        private static readonly Regex WorkItemReferenceRegex = new Regex(
            @"(?<![A-Za-z0-9_])OBROVIK#(\d+)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Supported source control providers.
        private static readonly string[] SourceControlProviders = { "GitHub", "GitLab", "Bitbucket" };

        // Serializes webhook processing within a process so two deliveries of
        // the same push cannot both pass the duplicate-SHA check.
        private static readonly SemaphoreSlim PushLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Counts, per work item, the history entries and work-item comments the caller created
        /// between From and To, drops items the caller cannot see or that no longer exist, and
        /// returns the rest with Name, Project and Activity, most active first.
        /// </summary>
        public async Task<APIResult> GetMyActivity(object obj)
        {
            // A missing or unreadable body gives null, which the null-conditional reads below turn
            // into a failed validation rather than an exception.
            GetMyActivityRequestModel requestData = ActionHelper.DeserializeSingleValue<GetMyActivityRequestModel>(obj);

            // Both bounds must parse as UTC instants and To must be strictly after From, so a
            // request with equal bounds is refused before any database read.
            if (!TryParseInstant(requestData?.From, out DateTime from) ||
                !TryParseInstant(requestData?.To, out DateTime to) ||
                to <= from)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("From and To are required");
            }

            try
            {
                Guid userId = await GetUserId();
                Dictionary<Guid, int> counts = new Dictionary<Guid, int>();
                // Greater and Smaller are strict comparisons, so a record stamped exactly at From
                // or exactly at To is not counted.
                List<DatabaseQuerySearchItem> rangeParameters = new List<DatabaseQuerySearchItem>
                {
                    Filter("CreatedBy", userId),
                    Range("CreatedOn", AttributeCondition.Greater, from),
                    Range("CreatedOn", AttributeCondition.Smaller, to)
                };

                // A failed read counts as no rows instead of failing the action, so a history
                // failure still leaves the comment counts, and the other way round.
                APIResult history = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY", rangeParameters);
                foreach (Dictionary<string, object> entry in EnumerateRecords(history.Success ? history.Data : null))
                {
                    // History rows without a usable WorkItem Guid are skipped rather than counted
                    // under an empty key.
                    if (TryGetRecordGuid(entry, "WorkItem", out Guid workItemId))
                    {
                        Count(counts, workItemId);
                    }
                }

                // Only comments on work items count; for them ResourceValue holds the work item
                // Guid, matching what NormalizeInsertData writes on insert.
                List<DatabaseQuerySearchItem> commentParameters = new List<DatabaseQuerySearchItem>
                {
                    Filter("CreatedBy", userId),
                    Filter("ResourceType", "workitem"),
                    Range("CreatedOn", AttributeCondition.Greater, from),
                    Range("CreatedOn", AttributeCondition.Smaller, to)
                };

                APIResult comments = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_COMMENTS", commentParameters);
                foreach (Dictionary<string, object> comment in EnumerateRecords(comments.Success ? comments.Data : null))
                {
                    if (TryGetRecordGuid(comment, "ResourceValue", out Guid workItemId))
                    {
                        Count(counts, workItemId);
                    }
                }

                List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
                // Ordering before filtering keeps the result sorted by activity after invisible or
                // deleted items drop out; equal counts keep the dictionary's enumeration order.
                foreach ((Guid workItemId, int activity) in counts.OrderByDescending(pair => pair.Value))
                {
                    // For a non-manager each distinct item costs one project lookup here and one
                    // detail read below, so the cost grows with the number of items touched in the
                    // range.
                    if (!await CanSeeWorkItem(workItemId))
                    {
                        continue;
                    }

                    List<DatabaseQuerySearchItem> itemParameters = new List<DatabaseQuerySearchItem> { Filter("Id", workItemId) };
                    APIResult detail = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEMS", itemParameters);
                    // A work item deleted since the activity was recorded gives no row and is left
                    // out of the result.
                    Dictionary<string, object> record = EnumerateRecords(detail.Success ? detail.Data : null).FirstOrDefault();

                    if (record == null)
                    {
                        continue;
                    }

                    // Name and Project fall back to empty strings when the stored row lacks them,
                    // so the client always receives all four keys.
                    items.Add(new Dictionary<string, object>
                    {
                        { "WorkItem", workItemId },
                        { "Name", record.GetValueOrDefault("Name")?.ToString() ?? string.Empty },
                        { "Project", record.GetValueOrDefault("Project")?.ToString() ?? string.Empty },
                        { "Activity", activity }
                    });
                }

                return new APIResult { Success = true, Data = items };
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                // Any other failure, including one thrown by a provider call, becomes a generic
                // error carrying the exception message.
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        private static void Count(Dictionary<Guid, int> counts, Guid workItemId)
        {
            // GetValueOrDefault gives 0 for an unseen item, so the first hit stores 1.
            counts[workItemId] = counts.GetValueOrDefault(workItemId) + 1;
        }

        private static DatabaseQuerySearchItem Range(string name, AttributeCondition condition, DateTime value)
        {
            // Builds a case-insensitive comparison filter; the date goes to the provider as a
            // DateTime, already turned to UTC by TryParseInstant.
            return new DatabaseQuerySearchItem { Name = name, Condition = condition, Value = value, CaseSensitive = false };
        }

        private static bool TryParseInstant(string text, out DateTime value)
        {
            // Parses with the invariant culture; AssumeUniversal makes a value without an offset
            // UTC and AdjustToUniversal converts one with an offset, so "10:00+02:00" becomes
            // 08:00 UTC. Null, empty or unparseable text returns false.
            return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out value);
        }

        /// <summary>
        /// Single source of the lookup cache key, used by GetLookupRecords to read, and by
        /// EnsureLookupSeeded and AfterWrite to invalidate; all three must build the key through
        /// here to hit the same entry.
        /// </summary>
        private static string LookupCacheKey(string collection)
        {
            // v2: lookup records carry Id, and they are keyed by Id from now on.
            return "lookup:v2:" + collection;
        }

        /// <summary>
        /// Returns everything the client needs on start in one call: projects, the caller's own
        /// projects, work items, sprints, memberships, users and all five lookup lists, with
        /// project-bound lists cut to what the caller may see.
        /// </summary>
        public async Task<APIResult> GetBootstrap(object obj)
        {
            try
            {
                // Resolving the caller and the visible-project set first fills the per-request
                // caches, so the parallel reads below and the KeepVisible calls afterwards find
                // them there instead of each computing them again.
                Guid userId = await GetUserId();
                HashSet<Guid> visibleProjects = await VisibleProjectIds();
                // All ten reads start before any is awaited and run concurrently; the unfiltered
                // project, work item, sprint and membership lists are read in full and filtered in
                // memory afterwards.
                Task<APIResult> projectsTask = FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECTS");
                Task<APIResult> workItemsTask = FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEMS");
                Task<APIResult> sprintsTask = FetchCollectionRecords("OBROVIK_APP_HOURGLASS_SPRINTS");
                Task<APIResult> userProjectsTask = FetchCollectionRecords("OBROVIK_APP_HOURGLASS_USER_PROJECTS");
                Task<APIResult> usersTask = GetUserDirectory();

                // Each lookup read may first seed its collection, the first time it is asked for
                // in this process.
                Task<APIResult> statusTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS");
                Task<APIResult> prioritiesTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES");
                Task<APIResult> categoriesTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES");
                Task<APIResult> typesTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES");
                Task<APIResult> linkTypesTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES");

                // If any task throws, awaiting WhenAll rethrows and the catch blocks below turn it
                // into an error result, so the bootstrap then returns nothing.
                await Task.WhenAll(projectsTask, workItemsTask, sprintsTask, userProjectsTask, usersTask,
                    statusTask, prioritiesTask, categoriesTask, typesTask, linkTypesTask);

                // KeepVisible filters Data in place and returns the same object, so after these
                // calls userProjectsTask.Result.Data already holds only memberships of visible
                // projects, which the loop below reads.
                APIResult projects = await KeepVisible(projectsTask.Result, "OBROVIK_APP_HOURGLASS_PROJECTS");
                APIResult userProjects = await KeepVisible(userProjectsTask.Result, "OBROVIK_APP_HOURGLASS_USER_PROJECTS");

                // Projects where the caller holds a membership row; a project the caller only
                // created is visible in Projects but absent from MyProjects.
                HashSet<Guid> memberOf = new HashSet<Guid>();
                foreach (Dictionary<string, object> assignment in EnumerateRecords(userProjectsTask.Result.Success ? userProjectsTask.Result.Data : null))
                {
                    if (TryGetRecordGuid(assignment, "User", out Guid memberId) && memberId == userId && TryGetRecordGuid(assignment, "Project", out Guid projectId))
                    {
                        memberOf.Add(projectId);
                    }
                }
                // MyProjects is drawn from the already filtered project list, so it can never hold
                // a project that Projects lacks.
                List<Dictionary<string, object>> myProjects = EnumerateRecords(projects.Success ? projects.Data : null)
                    .Where(project => TryGetRecordGuid(project, "Id", out Guid projectId) && memberOf.Contains(projectId))
                    .ToList();

                // Each list goes through RowsOrEmpty, so one failed read yields an empty list in
                // its slot instead of failing the whole bootstrap.
                return new APIResult
                {
                    Success = true,
                    Data = new Dictionary<string, object>
                    {
                        { "Projects", RowsOrEmpty(projects) },
                        { "MyProjects", myProjects },
                        { "WorkItems", RowsOrEmpty(await KeepVisible(workItemsTask.Result, "OBROVIK_APP_HOURGLASS_WORK_ITEMS")) },
                        { "Sprints", RowsOrEmpty(await KeepVisible(sprintsTask.Result, "OBROVIK_APP_HOURGLASS_SPRINTS")) },
                        { "UserProjects", RowsOrEmpty(userProjects) },
                        { "Users", RowsOrEmpty(usersTask.Result) },
                        { "WorkItemStatus", RowsOrEmpty(statusTask.Result) },
                        { "WorkItemPriorities", RowsOrEmpty(prioritiesTask.Result) },
                        { "WorkItemCategories", RowsOrEmpty(categoriesTask.Result) },
                        { "WorkItemTypes", RowsOrEmpty(typesTask.Result) },
                        { "WorkItemLinkTypes", RowsOrEmpty(linkTypesTask.Result) }
                    }
                };
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        private static object RowsOrEmpty(APIResult result)
        {
            // Returns Data only for a successful result with data; a failure or a null payload
            // becomes an empty list so the client always receives an array.
            return result.Success && result.Data != null ? result.Data : new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Serves a lookup list from the layered cache, reading the database only on a miss; a
        /// successful result always carries a non-empty list.
        /// </summary>
        private async Task<APIResult> GetLookupRecords(string collection)
        {
            // Seeding runs before the cache is read; a seed also removes the cache entry, so the
            // first read after it goes to the database and sees the new rows.
            await EnsureLookupSeeded(collection);

            // Never cache an empty list: RunAction converts exceptions (database
            // down, e.g. during startup) into a failed APIResult instead of
            // throwing, which would make an empty list look like "no records"
            // and be cached for the whole TTL.
            APIResult uncached = null;
            // The factory returns null for an empty or failed read and keeps that read in
            // uncached, so the caller can return it without asking the database a second time.
            List<Dictionary<string, object>> cached = await _componentContext.Cache.GetOrCreateAsync(
                LookupCacheKey(collection),
                async () =>
                {
                    APIResult result = await FetchCollectionRecords(collection);
                    List<Dictionary<string, object>> rows = result.Success
                        ? EnumerateRecords(result.Data).ToList()
                        : new List<Dictionary<string, object>>();
                    if (rows.Count == 0)
                    {
                        uncached = result;
                        return null;
                    }

                    return rows;
                },
                CacheProfile.SemiStatic);
            // When this call's factory did not run, uncached stays null and the collection is read
            // directly, so an empty or missing entry still ends in a fresh database answer.
            if (cached == null || cached.Count == 0)
            {
                return uncached ?? await FetchCollectionRecords(collection);
            }

            // Wraps the cached rows in a new successful result; the list itself is the cached
            // instance.
            return new APIResult { Success = true, Data = cached };
        }

        /// <summary>
        /// Seeds a lookup collection once per instance and process; every other collection returns
        /// at once, which lets GetCollectionRecords call this for any collection.
        /// </summary>
        private async Task EnsureLookupSeeded(string collection)
        {
            if (!IsLookupCollection(collection))
            {
                return;
            }

            // The instance id is part of the key, so two workspace instances served by the same
            // process, which share the static set, each seed their own data.
            string instance = _componentContext.Environment.InstanceId + ":" + collection;

            // TryAdd is atomic, so only the first caller for a key seeds; concurrent callers
            // return straight away and may read the collection before that seed has finished.
            if (!SeededLookups.TryAdd(instance, 0))
            {
                return;
            }

            try
            {
                // Inserts the missing fixed rows, then drops the cache entry so a list cached
                // before the seed is not served for the rest of its lifetime.
                await EnsureLookupDataExists(collection);
                await _componentContext.Cache.RemoveAsync(LookupCacheKey(collection));
            }
            catch
            {
                // Don't remember a failed seed (e.g. provider still starting).
                SeededLookups.TryRemove(instance, out _);
                // The caller sees the failure, and because the key was removed the next request
                // tries the seed again.
                throw;
            }
        }

        /// <summary>
        /// Runs after every write made through InsertRecord, UpdateRecord and DeleteRecord and
        /// returns the provider's result unchanged.
        /// </summary>
        private async Task<APIResult> AfterWrite(string collection, APIResult result)
        {
            // Lookup writes change the answers other servers would give.
            if (result.Success && LookupCollections.Contains(collection))
            {
                await _componentContext.Cache.RemoveAsync(LookupCacheKey(collection));
            }

            return result;
        }

        /// <summary>
        /// Returns the cached user list when it holds users, otherwise loads the full directory
        /// from the authentication provider.
        /// </summary>
        private async Task<APIResult> GetUserDirectory()
        {
            List<Dictionary<string, object>> cached = await _componentContext.Cache.GetAsync<List<Dictionary<string, object>>>(UsersCacheKey);
            if (cached != null && cached.Count > 0)
            {
                return new APIResult { Success = true, Data = cached };
            }

            // Never cache an empty list.
            APIResult loaded = await LoadUserDirectory();
            if (loaded.Success && loaded.Data is List<Dictionary<string, object>> users && users.Count > 0)
            {
                // Only a non-empty list is stored, under the Volatile profile with a five-minute
                // lifetime.
                await _componentContext.Cache.SetAsync(UsersCacheKey, users, CacheProfile.Volatile, ttl: UsersCacheTtl);
            }

            // A failed load is returned with its error and nothing is cached, so the next call
            // asks the provider again.
            return loaded;
        }

        public override string GetCode()
        {
            // The component code; it also names this app in IsActionAllowed checks, in
            // DeleteCollectionInformation during uninstall and as SourceApp on shared cards.
            return "OBROVIK_APP_HOURGLASS";
        }

        public override void Load()
        {
            // Marks the component as loaded; no other work happens at load time.
            Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Accepts any configuration and reports success without storing it.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // No configuration to persist yet.
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Runs one installation phase per call: Start only reports readiness, Schema creates the
        /// collections, Data registers collection information and inserts the lookup rows, and any
        /// other phase reports the component as installed. The first failed provider action is
        /// returned as is and ends the phase; steps already done stay in place.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
        {
            try
            {
                if (phase == OBROVIKInstallationPhase.Start)
                {
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // Definition files are read through the app's own context, while the actions
                    // run on the context passed in by the installer.
                    foreach (string file in DefinitionFiles)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file)
                            }
                        };
                        // Collections created before a failure are kept; running the phase again
                        // repeats every file from the start.
                        APIResult result = await componentContext.Actions.RunAction(request);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Data)
                {
                    // The same definition files again, this time registering each collection's
                    // information rather than creating it.
                    foreach (string file in DefinitionFiles)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file)
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(request);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    // The installing user's id may arrive as a Guid or as text; when it is missing
                    // or unparseable the lookup rows are inserted with Guid.Empty as UserId.
                    Guid userId = Guid.Empty;
                    if (user != null && user.TryGetValue("Id", out object userIdValue) && userIdValue != null)
                    {
                        if (userIdValue is Guid userIdGuid)
                        {
                            userId = userIdGuid;
                        }
                        else if (Guid.TryParse(userIdValue.ToString(), out Guid parsed))
                        {
                            userId = parsed;
                        }
                    }

                    // Lookup data is keyed by Id so the data set is deterministic.
                    foreach ((string collection, List<Dictionary<string, object>> records) in LookupInstallData)
                    {
                        // Inserts each lookup list in one call with its fixed Ids; the runtime
                        // seed later finds these Ids present and inserts nothing.
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).InsertMultipleRecords,
                            Data = new InsertMutipleRecordsModel
                            {
                                Collection = collection,
                                Data = records,
                                UserId = userId
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(request);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Phases not handled above report the component as installed without doing any
                // work.
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                // Any exception, including a missing definition file, becomes a generic error
                // whose message starts with "App install failed: ".
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("App install failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Removes the app phase by phase: Data deletes each collection's registered information,
        /// Schema deletes the collections themselves, both in the order of Collections and both
        /// ending at the first failed action.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                if (phase == OBROVIKUnInstallationPhase.Start)
                {
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_UN_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    // Each deletion names the component code as well as the collection, so only
                    // this app's collection information is addressed.
                    foreach (string collection in Collections)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = GetCode(),
                                CollectionName = collection
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(request);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_UN_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    // Collections already deleted before a failure stay deleted.
                    foreach (string collection in Collections)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collection
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(request);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                // Exceptions become a generic error prefixed "App uninstall failed: ".
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("App uninstall failed: " + exception.Message);
            }
        }

        public async Task<APIResult> GetProjects(object obj)
        {
            // Reads with the client's paging settings and then keeps only projects the caller may
            // see, matching on the project's own Id.
            APIResult result = await GetCollectionRecords(obj, "OBROVIK_APP_HOURGLASS_PROJECTS");
            return await KeepVisible(result, "OBROVIK_APP_HOURGLASS_PROJECTS");
        }

        public async Task<APIResult> GetWorkItems(object obj)
        {
            // Work items are filtered by their Project column; managers receive the page
            // unchanged.
            APIResult result = await GetCollectionRecords(obj, "OBROVIK_APP_HOURGLASS_WORK_ITEMS");
            return await KeepVisible(result, "OBROVIK_APP_HOURGLASS_WORK_ITEMS");
        }

        public async Task<APIResult> GetSprints(object obj)
        {
            // Sprints are filtered by their Project column, like work items.
            APIResult result = await GetCollectionRecords(obj, "OBROVIK_APP_HOURGLASS_SPRINTS");
            return await KeepVisible(result, "OBROVIK_APP_HOURGLASS_SPRINTS");
        }

        public Task<APIResult> GetWorkItemComments(object obj)
        {
            // Comments are found by ResourceType and ResourceValue rather than by a WorkItem
            // column.
            return GetWorkItemRelatedRecords(obj, "OBROVIK_APP_HOURGLASS_COMMENTS", commentFilter: true);
        }

        public Task<APIResult> GetWorkItemHistory(object obj)
        {
            // History rows, including the commit entries written by RecordPush, are returned for
            // one visible work item.
            return GetWorkItemRelatedRecords(obj, "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY");
        }

        public Task<APIResult> GetWorkItemAttachments(object obj)
        {
            return GetWorkItemRelatedRecords(obj, "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS");
        }

        /// <summary>
        /// Returns every link that has the work item at either end, once each, after checking that
        /// the caller may see the item.
        /// </summary>
        public async Task<APIResult> GetWorkItemLinks(object obj)
        {
            GetWorkItemRelatedModel requestData = ActionHelper.DeserializeSingleValue<GetWorkItemRelatedModel>(obj);

            // The id must be non-blank, parse as a Guid and not be Guid.Empty.
            if (!TryParseWorkItemId(requestData?.WorkItem, out Guid workItemId))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("WorkItem is required");
            }

            // An item the caller may not see gets the same answer as a missing one, so the
            // response does not reveal that it exists.
            if (!await CanSeeWorkItem(workItemId))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Work item not found");
            }

            try
            {
                // Symmetrical: the link shows up from either end.
                List<DatabaseQuerySearchItem> outgoingParameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "WorkItem",
                        Condition = AttributeCondition.Equal,
                        Value = workItemId,
                        CaseSensitive = false
                    }
                };

                // Outgoing links: rows whose WorkItem is this item. A failed read ends the action
                // with that failure.
                APIResult outgoing = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS", outgoingParameters);
                if (!outgoing.Success)
                {
                    return outgoing;
                }

                List<DatabaseQuerySearchItem> incomingParameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "LinkedWorkItem",
                        Condition = AttributeCondition.Equal,
                        Value = workItemId,
                        CaseSensitive = false
                    }
                };

                // Incoming links: rows whose LinkedWorkItem is this item.
                APIResult incoming = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS", incomingParameters);
                if (!incoming.Success)
                {
                    return incoming;
                }

                // Rows are keyed by their own Id, so a row found by both queries appears once;
                // rows without a usable Id are dropped.
                Dictionary<Guid, Dictionary<string, object>> merged = new Dictionary<Guid, Dictionary<string, object>>();
                foreach (Dictionary<string, object> row in EnumerateRecords(outgoing.Data))
                {
                    if (TryGetRecordGuid(row, "Id", out Guid id))
                    {
                        merged[id] = row;
                    }
                }

                foreach (Dictionary<string, object> row in EnumerateRecords(incoming.Data))
                {
                    if (TryGetRecordGuid(row, "Id", out Guid id) && !merged.ContainsKey(id))
                    {
                        merged[id] = row;
                    }
                }

                // The merged list replaces the outgoing result's data, keeping that result's other
                // fields.
                outgoing.Data = merged.Values.ToList();
                return outgoing;
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Returns only timesheet rows created by the caller, with the client's paging settings or
        /// the defaults used throughout this class.
        /// </summary>
        public async Task<APIResult> GetTimesheets(object obj)
        {
            GetRecordsRequestModel requestData = ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj);
            SelectSettings selectSettings = requestData?.SelectSettings ?? new SelectSettings { PageSize = 0, Page = 0 };

            try
            {
                Guid userId = await GetUserId();

                List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                        CaseSensitive = false
                    }
                };

                // CreatedBy is compared with the caller id, so time booked by anyone else never
                // appears here, whatever the request asks.
                return await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_TIMESHEETS", parameters, selectSettings);
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Returns timesheets of every user, or of one user, to workspace root or a holder of the
        /// HR action.
        /// </summary>
        public async Task<APIResult> GetHrTimesheets(object obj)
        {
            // Only workspace root or a holder of the HR permission may view other users' hours.
            if (!IsCurrentUserRoot() && !await IsCallerAllowed(ViewHrTimesheetsAction))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("You do not have permission to view HR timesheets");
            }

            GetHrTimesheetsRequestModel requestData = ActionHelper.DeserializeSingleValue<GetHrTimesheetsRequestModel>(obj);
            SelectSettings selectSettings = requestData?.SelectSettings ?? new SelectSettings { PageSize = 0, Page = 0 };

            try
            {
                List<DatabaseQuerySearchItem> parameters = null;

                // A filter is added only for a non-empty Guid; a missing, blank or unparseable
                // User leaves parameters null, and FetchCollectionRecords then reads every user's
                // timesheets.
                if (!string.IsNullOrWhiteSpace(requestData?.User) &&
                    Guid.TryParse(requestData.User, out Guid userId) &&
                    userId != Guid.Empty)
                {
                    parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "CreatedBy",
                            Condition = AttributeCondition.Equal,
                            Value = userId,
                            CaseSensitive = false
                        }
                    };
                }

                return await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_TIMESHEETS", parameters, selectSettings);
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Returns membership rows, with paging, restricted to memberships of projects the caller
        /// may see.
        /// </summary>
        public async Task<APIResult> GetUserProjects(object obj)
        {
            GetRecordsRequestModel requestData = ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj);
            SelectSettings selectSettings = requestData?.SelectSettings ?? new SelectSettings { PageSize = 0, Page = 0 };

            try
            {
                APIResult result = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_USER_PROJECTS", null, selectSettings);
                return await KeepVisible(result, "OBROVIK_APP_HOURGLASS_USER_PROJECTS");
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Returns the projects the caller holds a membership row for, in two reads: the caller's
        /// memberships, then all projects filtered in memory.
        /// </summary>
        public async Task<APIResult> GetMyProjects(object obj)
        {
            try
            {
                Guid userId = await GetUserId();

                APIResult assignmentResult = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_USER_PROJECTS", new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                        CaseSensitive = false
                    }
                });

                // A failed membership read ends the action with that failure instead of returning
                // an empty list.
                if (!assignmentResult.Success)
                {
                    return assignmentResult;
                }

                // A set, so a project with duplicate membership rows appears once.
                HashSet<Guid> projectIds = new HashSet<Guid>();
                foreach (Dictionary<string, object> assignment in EnumerateRecords(assignmentResult.Data))
                {
                    if (TryGetRecordGuid(assignment, "Project", out Guid projectId))
                    {
                        projectIds.Add(projectId);
                    }
                }

                APIResult projectResult = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECTS");
                if (!projectResult.Success)
                {
                    return projectResult;
                }

                // Projects the caller only created, without a membership row, are left out here
                // although VisibleProjectIds counts them as visible.
                List<Dictionary<string, object>> projects = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> project in EnumerateRecords(projectResult.Data))
                {
                    if (TryGetRecordGuid(project, "Id", out Guid projectId) && projectIds.Contains(projectId))
                    {
                        projects.Add(project);
                    }
                }

                projectResult.Data = projects;
                return projectResult;
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Reads a lookup list for anyone; any other collection is readable through here only by a
        /// project manager.
        /// </summary>
        public async Task<APIResult> GetLookup(object obj)
        {
            GetLookupModel lookupRequest = ActionHelper.DeserializeSingleValue<GetLookupModel>(obj);
            // For example a non-manager asking for the timesheet collection is refused here, while
            // a manager asking for it falls through to GetCollectionRecords.
            if (!LookupCollections.Contains(lookupRequest?.Collection ?? string.Empty) && !await IsProjectManager())
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection is not a lookup collection");
            }

            SelectSettings selectSettings = lookupRequest?.SelectSettings;
            // An unpaged lookup read (no settings, or PageSize 0) is served from the layered
            // cache; a paged one goes to the database through GetCollectionRecords.
            if (LookupCollections.Contains(lookupRequest?.Collection ?? string.Empty) && (selectSettings == null || selectSettings.PageSize == 0))
            {
                try
                {
                    return await GetLookupRecords(lookupRequest.Collection);
                }
                catch (TalteRexException obrovikEx)
                {
                    return obrovikEx.GetAPIResult();
                }
                catch (Exception exception)
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
                }
            }

            // Passing null makes GetCollectionRecords take the collection from the request and
            // check it against HourglassOwnCollections.
            return await GetCollectionRecords(obj, null);
        }

        public async Task<APIResult> GetUsers(object obj)
        {
            // Served from the layered cache when it holds users, otherwise loaded from the
            // authentication provider.
            return await GetUserDirectory();
        }

        /// <summary>
        /// Builds the whole user directory by paging through the authentication provider 1000 users
        /// at a time, keeping Id, Username, Fullname (from DisplayName) and Email for each user.
        /// </summary>
        private async Task<APIResult> LoadUserDirectory()
        {
            try
            {
                List<Dictionary<string, object>> users = new List<Dictionary<string, object>>();
                int skip = 0;

                while (true)
                {
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).ListUsers,
                        Data = new ListUsersModel { Skip = skip, Take = 1000 }
                    };
                    // The first failed page ends the load with that failure, and users collected
                    // so far are discarded.
                    APIResult result = await _componentContext.Actions.RunAction(request);

                    if (!result.Success)
                    {
                        return result;
                    }

                    // The shape of result.Data is not known at compile time, so it is turned into
                    // a JsonElement and read by property name; TryGetProperty matches names
                    // case-sensitively.
                    System.Text.Json.JsonElement data = System.Text.Json.JsonSerializer.SerializeToElement(result.Data);
                    if (data.TryGetProperty("Users", out System.Text.Json.JsonElement page) && page.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (System.Text.Json.JsonElement user in page.EnumerateArray())
                        {
                            // A missing property or a non-string value reads as an empty string,
                            // so a user without an email still gets an entry.
                            string ReadString(string name)
                            {
                                return user.TryGetProperty(name, out System.Text.Json.JsonElement value) && value.ValueKind == System.Text.Json.JsonValueKind.String
                                    ? value.GetString() ?? string.Empty
                                    : string.Empty;
                            }

                            // Users whose Id is missing or not a Guid are skipped.
                            if (Guid.TryParse(ReadString("Id"), out Guid id))
                            {
                                users.Add(new Dictionary<string, object>
                                    {
                                        { "Id", id },
                                        { "Username", ReadString("Username") },
                                        { "Fullname", ReadString("DisplayName") },
                                        { "Email", ReadString("Email") }
                                    });
                            }
                        }

                        // A missing or non-integer Total reads as 0, which stops the loop after
                        // the first page. With Total 2500: skip 0 returns 1000 and 1000 < 2500
                        // continues, skip 1000 returns 1000 and 2000 < 2500 continues, skip 2000
                        // returns 500 and stops, giving 2500 users.
                        int total = data.TryGetProperty("Total", out System.Text.Json.JsonElement totalElement) && totalElement.TryGetInt32(out int value) ? value : 0;
                        if (page.GetArrayLength() >= 1000 && skip + 1000 < total)
                        {
                            skip += 1000;
                            continue;
                        }
                    }

                    // Reached when a page is short, when Total is covered, or when the page has no
                    // Users array at all.
                    break;
                }

                return new APIResult
                {
                    Success = true,
                    Data = users
                };
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Inserts a record into one of the app's collections as the caller, after normalizing the
        /// data and checking self-links, membership routing and project access; new work items
        /// receive their per-project Index here.
        /// </summary>
        public async Task<APIResult> InsertRecord(object obj)
        {
            Models.InsertRecordModel requestData = ActionHelper.DeserializeSingleValue<Models.InsertRecordModel>(obj);
            string collection = requestData?.Collection ?? string.Empty;

            // The allow-list leaves out the work item index collection, so only
            // AllocateNextWorkItemIndex ever writes it.
            if (!HourglassOwnCollections.Contains(collection))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection is not an Hourglass collection");
            }

            if (string.IsNullOrWhiteSpace(collection))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection is required");
            }

            try
            {
                Guid userId = await GetUserId();
                // The request's own dictionary stays untouched; everything below works on the
                // normalized copy.
                Dictionary<string, object> data = NormalizeInsertData(collection, requestData?.Data ?? new Dictionary<string, object>());

                // The marker key exists only when the insert is about to be refused, so it never
                // reaches the database.
                if (HasInvalidSelfLink(data))
                {
                    return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("A work item cannot be linked to itself");
                }

                // Non-managers must add members through AssignUserProject, which checks project
                // visibility and duplicate memberships.
                if (collection == "OBROVIK_APP_HOURGLASS_USER_PROJECTS" && !await IsProjectManager())
                {
                    return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Use ASSIGN_USER_PROJECT to add a project member");
                }

                // A new project has no membership yet, so it skips this check; every other record
                // must belong to a visible project or to none.
                if (collection != "OBROVIK_APP_HOURGLASS_PROJECTS" && !await MayWriteInProject(collection, data))
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Project not found");
                }

                // Any Index sent by the client is overwritten; a work item without a usable
                // Project gets no allocated number and keeps whatever Index it was sent with.
                if (collection == "OBROVIK_APP_HOURGLASS_WORK_ITEMS" &&
                    TryGetRecordGuid(data, "Project", out Guid projectId))
                {
                    // The number is taken before the insert runs, so if the insert then fails the
                    // number stays used and the project's sequence has a gap.
                    data["Index"] = await AllocateNextWorkItemIndex(projectId, userId);
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = collection,
                        Data = data,
                        UserId = userId
                    }
                };

                // The caller's id goes with the insert as UserId, and a successful lookup insert
                // drops that lookup's cache entry.
                return await AfterWrite(collection, await _componentContext.Actions.RunAction(request));
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Updates one record by Id after the author-only and project checks; the changes go to the
        /// provider as sent, without the insert-time normalization.
        /// </summary>
        public async Task<APIResult> UpdateRecord(object obj)
        {
            UpdateRecordModel requestData = ActionHelper.DeserializeSingleValue<UpdateRecordModel>(obj);
            string collection = requestData?.Collection ?? string.Empty;

            if (!HourglassOwnCollections.Contains(collection))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection is not an Hourglass collection");
            }

            // A missing Id becomes Guid.Empty and is refused together with a missing collection.
            Guid id = requestData?.Id ?? Guid.Empty;

            if (string.IsNullOrWhiteSpace(collection) || id == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection and Id are required");
            }

            // Only comments and timesheets are limited to their author (root excepted); for every
            // other collection this check always passes.
            if (!await MayChangeRecord(collection, id))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Only the author can change this record");
            }

            // Checks the stored record and the record as it would look after the changes; a null
            // answer means the update may go ahead.
            APIResult projectDenied = await CheckProjectWrite(collection, id, requestData?.Data);
            if (projectDenied != null)
            {
                return projectDenied;
            }

            try
            {
                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = collection,
                        Id = id,
                        Data = requestData?.Data ?? new Dictionary<string, object>()
                    }
                };

                // A successful lookup update drops that lookup's cache entry.
                return await AfterWrite(collection, await _componentContext.Actions.RunAction(request));
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Deletes one record by Id after the same author and project checks as UpdateRecord, with
        /// the delete-only rules for memberships and projects.
        /// </summary>
        public async Task<APIResult> DeleteRecord(object obj)
        {
            DeleteRecordModel requestData = ActionHelper.DeserializeSingleValue<DeleteRecordModel>(obj);
            string collection = requestData?.Collection ?? string.Empty;

            if (!HourglassOwnCollections.Contains(collection))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection is not an Hourglass collection");
            }

            Guid id = requestData?.Id ?? Guid.Empty;

            if (string.IsNullOrWhiteSpace(collection) || id == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection and Id are required");
            }

            if (!await MayChangeRecord(collection, id))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Only the author can change this record");
            }

            // The delete flag makes CheckProjectWrite apply the membership-removal rule and the
            // creator-only rule for projects.
            APIResult projectDenied = await CheckProjectWrite(collection, id, null, delete: true);
            if (projectDenied != null)
            {
                return projectDenied;
            }

            try
            {
                // Deleting a project first removes its repository links.
                if (collection == "OBROVIK_APP_HOURGLASS_PROJECTS")
                {
                    // Repository links go first; if removing them fails, the project is not
                    // deleted and that failure is returned.
                    APIResult removedLinks = await DeleteProjectRepositoryLinks(id);
                    if (!removedLinks.Success)
                    {
                        return removedLinks;
                    }
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = collection,
                        Ids = new List<Guid> { id }
                    }
                };

                // A successful lookup delete drops that lookup's cache entry.
                return await AfterWrite(collection, await _componentContext.Actions.RunAction(request));
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Adds a user to a project; any caller who can see the project may add any user, and an
        /// existing membership of the same pair is refused.
        /// </summary>
        public async Task<APIResult> AssignUserProject(object obj)
        {
            AssignUserProjectModel requestData = ActionHelper.DeserializeSingleValue<AssignUserProjectModel>(obj);

            // User and Project must both be present and non-empty.
            if (requestData == null || requestData.User == Guid.Empty || requestData.Project == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("User and Project are required");
            }

            try
            {
                Guid currentUserId = await GetUserId();
                // An unresolved caller cannot add members, because the new row needs a creator id.
                if (currentUserId == Guid.Empty)
                {
                    return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("User is required");
                }

                // Managers see every project; others must be a member or the creator of the
                // project they add to.
                if (!await CanSeeProject(requestData.Project))
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Only a manager or a project member can add members");
                }

                // The duplicate check reads memberships matching both the user and the project
                // before inserting.
                List<Dictionary<string, object>> existing = await GetUserProjectAssignments(userId: requestData.User, projectId: requestData.Project);
                if (existing.Count > 0)
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("This project is already assigned to this user");
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_USER_PROJECTS",
                        Data = new Dictionary<string, object>
                        {
                            { "User", requestData.User },
                            { "Project", requestData.Project }
                        },
                        UserId = currentUserId
                    }
                };

                // Goes straight to the provider rather than through InsertRecord, so the rule that
                // sends non-managers here does not block this insert.
                return await _componentContext.Actions.RunAction(request);
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Removes one membership by its Id, if the caller is a manager, the member or the
        /// project's creator.
        /// </summary>
        public async Task<APIResult> RemoveUserProject(object obj)
        {
            RemoveUserProjectModel requestData = ActionHelper.DeserializeSingleValue<RemoveUserProjectModel>(obj);

            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id is required");
            }

            try
            {
                Guid currentUserId = await GetUserId();
                if (currentUserId == Guid.Empty)
                {
                    return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("User is required");
                }

                // A failed read also returns an empty list, so it is reported as "Assignment not
                // found".
                List<Dictionary<string, object>> existing = await GetUserProjectAssignments(assignmentId: requestData.Id);
                if (existing.Count == 0)
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Assignment not found");
                }

                // The permission is decided here on the stored row and again inside DeleteRecord,
                // through CheckProjectWrite, on the same row.
                if (!await MayRemoveMembership(existing[0]))
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Only a manager, the member or the project's creator can remove this member");
                }

                // Goes through the public DeleteRecord, so the allow-list, author and project
                // checks all run before the row is removed.
                return await DeleteRecord(new DeleteRecordModel { Collection = "OBROVIK_APP_HOURGLASS_USER_PROJECTS", Id = requestData.Id });
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Shared reader for records hanging off one work item: checks the id and the caller's
        /// right to see the item, then filters either by WorkItem or, for comments, by ResourceType
        /// and ResourceValue.
        /// </summary>
        private async Task<APIResult> GetWorkItemRelatedRecords(object obj, string collection, bool commentFilter = false)
        {
            GetWorkItemRelatedModel requestData = ActionHelper.DeserializeSingleValue<GetWorkItemRelatedModel>(obj);

            if (!TryParseWorkItemId(requestData?.WorkItem, out Guid workItemId))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("WorkItem is required");
            }

            if (!await CanSeeWorkItem(workItemId))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Work item not found");
            }

            try
            {
                List<DatabaseQuerySearchItem> parameters;
                // History, attachments and similar collections point at the item through their
                // WorkItem column.
                if (!commentFilter)
                {
                    parameters = new List<DatabaseQuerySearchItem>();
                    parameters.Add(new DatabaseQuerySearchItem {
                        Name = "WorkItem",
                        Condition = AttributeCondition.Equal,
                        Value = workItemId,
                        CaseSensitive = false
                    });
                }
                else
                {
                    // Comments match on the lower-case "workitem" type that NormalizeInsertData
                    // writes, together with the item Guid in ResourceValue.
                    parameters = new List<DatabaseQuerySearchItem>();
                    parameters.Add(new DatabaseQuerySearchItem {
                        Name = "ResourceType",
                        Condition = AttributeCondition.Equal,
                        Value = "workitem",
                        CaseSensitive = false
                    });
                    parameters.Add(new DatabaseQuerySearchItem {
                        Name = "ResourceValue",
                        Condition = AttributeCondition.Equal,
                        Value = workItemId,
                        CaseSensitive = false
                    });
                }
                return await FetchCollectionRecords(collection, parameters);
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Two modes: with a fixed collection the request is read as GetRecordsRequestModel and no
        /// allow-list check runs; with null the collection comes from the request as GetLookupModel
        /// and must be one of the app's own. No visibility filtering happens here; GetProjects and
        /// its siblings apply KeepVisible afterwards.
        /// </summary>
        private async Task<APIResult> GetCollectionRecords(object obj, string fixedCollection)
        {
            GetLookupModel lookupRequest = fixedCollection == null ? ActionHelper.DeserializeSingleValue<GetLookupModel>(obj) : null;
            GetRecordsRequestModel recordsRequest = fixedCollection != null ? ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj) : null;
            string collection = fixedCollection ?? lookupRequest?.Collection ?? string.Empty;

            if (fixedCollection == null && !HourglassOwnCollections.Contains(collection))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection is not an Hourglass collection");
            }

            if (string.IsNullOrWhiteSpace(collection))
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Collection is required");
            }

            // Paging comes from whichever model was read, falling back to the default settings.
            SelectSettings selectSettings = lookupRequest?.SelectSettings ?? recordsRequest?.SelectSettings ?? new SelectSettings { PageSize = 0, Page = 0 };

            try
            {
                // Lookup collections are seeded here as well, so a paged lookup read also finds
                // the fixed rows.
                await EnsureLookupSeeded(collection);
                return await FetchCollectionRecords(collection, null, selectSettings);
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        private static bool IsLookupCollection(string collection)
        {
            // Membership is decided by LookupInstallData, not by LookupCollections.
            return LookupInstallData.Any(entry => entry.Collection == collection);
        }

        // Records are keyed by their fixed Id, so two servers seeding at the
        // same time cannot double the lookup data: whoever loses the race
        // fails with a duplicate key and is skipped.
        private async Task EnsureLookupDataExists(string collection)
        {
            // When the collection is not in the list, FirstOrDefault returns a default tuple with
            // null members; the blank-name test catches that before Records is touched.
            var entry = LookupInstallData.FirstOrDefault(x => x.Collection == collection);
            if (string.IsNullOrWhiteSpace(entry.Collection) || entry.Records.Count == 0)
            {
                return;
            }

            // If the read fails there are no rows, the set is empty and every fixed record is
            // tried; those already stored then fail and are only logged.
            HashSet<Guid> existingIds = GetRecordIdSet((await FetchCollectionRecords(collection)).Data);
            Guid userId = await GetUserId();

            foreach (Dictionary<string, object> record in entry.Records)
            {
                if (record.TryGetValue("Id", out object rawId) && rawId != null)
                {
                    // The fixed Id may be held as a Guid or as text; anything unparseable becomes
                    // Guid.Empty and the record is skipped.
                    Guid id = rawId is Guid guid ? guid : (Guid.TryParse(rawId.ToString(), out Guid parsed) ? parsed : Guid.Empty);
                    if (id != Guid.Empty && !existingIds.Contains(id))
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).InsertRecord,
                            Data = new InsertRecordModel
                            {
                                Collection = collection,
                                Data = new Dictionary<string, object>(record),
                                UserId = userId
                            }
                        };
                        APIResult inserted = await _componentContext.Actions.RunAction(request);

                        // A failed insert is logged, not thrown, so EnsureLookupSeeded keeps the
                        // collection marked as seeded and does not try it again in this process.
                        if (!inserted.Success)
                        {
                            string value = record.TryGetValue("Name", out object name) ? name?.ToString() ?? "" : "";
                            _logger.LogWarning("Failed to seed lookup record {Name} in {Collection}: {Message}", value, collection, inserted.Message);
                        }
                        else
                        {
                            existingIds.Add(id);
                        }
                    }
                }
            }
        }

        private static HashSet<Guid> GetRecordIdSet(object data)
        {
            // Collects the usable Ids of the given rows; null or non-list data gives an empty set.
            HashSet<Guid> ids = new HashSet<Guid>();

            foreach (Dictionary<string, object> record in EnumerateRecords(data))
            {
                if (TryGetRecordGuid(record, "Id", out Guid id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// The single reader used throughout: a null filter list becomes an empty one, which reads
        /// every record, and missing select settings become PageSize 0 and Page 0.
        /// </summary>
        private async Task<APIResult> FetchCollectionRecords(string collection, List<DatabaseQuerySearchItem> parameters = null, SelectSettings selectSettings = null)
        {
            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = parameters ?? new List<DatabaseQuerySearchItem>(),
                    SelectSettings = selectSettings ?? new SelectSettings { PageSize = 0, Page = 0 }
                }
            };

            return await _componentContext.Actions.RunAction(request);
        }

        /// <summary>
        /// Accepts any non-string enumerable and yields only items that are string-keyed
        /// dictionaries; null, a scalar or a string yields nothing. It is lazy, so each enumeration
        /// walks the data again.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> EnumerateRecords(object data)
        {
            if (data is IEnumerable enumerable && data is not string)
            {
                foreach (object item in enumerable)
                {
                    // Items of any other shape are skipped silently rather than failing the whole
                    // read.
                    Dictionary<string, object> record = ToRecordDictionary(item);
                    if (record != null)
                    {
                        yield return record;
                    }
                }
            }
        }

        private static Dictionary<string, object> ToRecordDictionary(object item)
        {
            // A Dictionary is returned as the same instance, so writing to it changes the row
            // inside the result, which GetProjectRepositories relies on to add ConnectionStatus;
            // other IDictionary types are copied.
            if (item is Dictionary<string, object> dictionary)
            {
                return dictionary;
            }

            if (item is IDictionary<string, object> generic)
            {
                return generic.ToDictionary(pair => pair.Key, pair => pair.Value);
            }

            return null;
        }

        private static bool TryGetRecordGuid(Dictionary<string, object> record, string key, out Guid value)
        {
            // Guid.Empty counts as missing, so callers can treat a true answer as a real id.
            value = Guid.Empty;

            if (!record.TryGetValue(key, out object raw) || raw == null)
            {
                return false;
            }

            // A stored Guid is used directly; anything else, such as a string or JSON value, is
            // parsed from its text.
            if (raw is Guid guid)
            {
                value = guid;
                return value != Guid.Empty;
            }

            return Guid.TryParse(raw.ToString(), out value) && value != Guid.Empty;
        }

        /// <summary>
        /// Each non-empty id given adds one Equal filter on User, Project or Id; with none given
        /// every membership is read. A failed read returns an empty list, so callers cannot tell a
        /// failure from no rows.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetUserProjectAssignments(Guid? userId = null, Guid? projectId = null, Guid? assignmentId = null)
        {
            List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem>();

            if (userId.HasValue && userId.Value != Guid.Empty)
            {
                parameters.Add(new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = userId.Value, CaseSensitive = false });
            }

            if (projectId.HasValue && projectId.Value != Guid.Empty)
            {
                parameters.Add(new DatabaseQuerySearchItem { Name = "Project", Condition = AttributeCondition.Equal, Value = projectId.Value, CaseSensitive = false });
            }

            if (assignmentId.HasValue && assignmentId.Value != Guid.Empty)
            {
                parameters.Add(new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = assignmentId.Value, CaseSensitive = false });
            }

            APIResult result = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_USER_PROJECTS", parameters.Count > 0 ? parameters : null);

            if (!result.Success)
            {
                return new List<Dictionary<string, object>>();
            }

            return EnumerateRecords(result.Data).ToList();
        }

        private async Task<Guid> GetUserId()
        {
            // The resolved caller id is kept for the rest of the request; only a known user is
            // stored, so an unresolved caller is looked up again on every call.
            HttpContext context = _contextAccessor?.HttpContext;

            if (context?.Items.TryGetValue(UserIdItemKey, out object cached) == true && cached is Guid id)
            {
                return id;
            }

            Guid userId = await ResolveUserId();

            if (context != null && userId != Guid.Empty)
            {
                context.Items[UserIdItemKey] = userId;
            }

            return userId;
        }

        /// <summary>
        /// Asks the authentication provider for the id behind the current principal, or behind an
        /// empty principal outside a request; on success Data is unboxed as a Guid, otherwise the
        /// answer is Guid.Empty.
        /// </summary>
        private async Task<Guid> ResolveUserId()
        {
            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
            {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).GetUserId,
                Data = new GetUserIdModel
                {
                    User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal()
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(request);

            if (result.Success && result.Data != null)
            {
                return (Guid)result.Data;
            }

            return Guid.Empty;
        }

        private async Task<bool> MayChangeRecord(string collection, Guid id)
        {
            // Only comments and timesheets are restricted; workspace root may change those too.
            if (!AuthorOnlyCollections.Contains(collection) || IsCurrentUserRoot())
            {
                return true;
            }

            Guid userId = await GetUserId();

            // Work out who actually created the stored record, not whom the
            // request claims it was: that would otherwise lock out the real
            // author and let anybody else through.
            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = collection,
                    Id = id
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(request);

            // Access is granted only when the caller is known, the stored row was found as a
            // string-keyed dictionary and its CreatedBy parses; every other outcome denies.
            if (userId != Guid.Empty && result.Success &&
                result.Data is Dictionary<string, object> record &&
                Guid.TryParse(record.GetValueOrDefault("CreatedBy")?.ToString(), out Guid createdBy))
            {
                return createdBy == userId;
            }

            return false;
        }

        private bool IsCurrentUserRoot()
        {
            // Outside a request the principal is empty and no claim is found.
            System.Security.Claims.ClaimsPrincipal user = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal();
            System.Security.Claims.Claim root = user.Claims.FirstOrDefault(c => c.Type == JWTClaimTypes.IsSystemUser.ToString());

            // The claim value must parse as a boolean and be true; bool.TryParse ignores letter
            // case, so "True" and "true" both count, while a missing claim means not root.
            return root != null && bool.TryParse(root.Value, out bool isRoot) && isRoot;
        }

        private static bool TryParseWorkItemId(string workItemId, out Guid parsedId)
        {
            // Blank input is refused without parsing.
            if (string.IsNullOrWhiteSpace(workItemId))
            {
                parsedId = Guid.Empty;
                return false;
            }

            // A parsed Guid.Empty is refused too, so every true answer carries a real id.
            return Guid.TryParse(workItemId, out parsedId) && parsedId != Guid.Empty;
        }

        // Copies, because the action mutates the data it is given.
        private static Dictionary<string, object> NormalizeInsertData(string collection, Dictionary<string, object> data)
        {
            // A shallow copy: the top-level keys can change freely, but nested objects are still
            // shared with the request.
            Dictionary<string, object> normalized = new Dictionary<string, object>(data);

            // The history Changes column is a string; a JSON body is stored as its text.
            if (collection == "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY" &&
                normalized.TryGetValue("Changes", out object changes))
            {
                // A string is kept as given; any other value is serialized, so an object such as
                // {"Status":{"OldValue":"New","NewValue":"Active"}} is stored as that JSON text.
                normalized["Changes"] = changes as string ?? System.Text.Json.JsonSerializer.Serialize(changes);
            }

            // Comments default to work items.
            if (collection == "OBROVIK_APP_HOURGLASS_COMMENTS")
            {
                // The type is trimmed and lower-cased, so " WorkItem " becomes "workitem"; a
                // missing or blank type also becomes "workitem", which GetWorkItemRelatedRecords
                // and ProjectOfRecord match on.
                normalized["ResourceType"] = NormalizeResourceType(normalized.TryGetValue("ResourceType", out object resourceType) ? resourceType?.ToString() : null);
            }

            if (collection == "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS" &&
                TryGetRecordGuid(normalized, "WorkItem", out Guid linkedId) &&
                TryGetRecordGuid(normalized, "LinkedWorkItem", out Guid otherId) &&
                linkedId == otherId)
            {
                // Sets a marker instead of refusing here, so InsertRecord can answer with a
                // specific message when both ends of a link are the same item.
                normalized["__invalidSelfLink"] = true;
            }

            return normalized;
        }

        private static bool HasInvalidSelfLink(Dictionary<string, object> data)
        {
            // True only when the marker is present and is the boolean true.
            return data.TryGetValue("__invalidSelfLink", out object value) && value is bool invalid && invalid;
        }

        //----------------------------------------------------------------- dispatcher

        private async Task<int> AllocateNextWorkItemIndex(Guid projectId, Guid userId)
        {
            // GetOrAdd returns the one stored semaphore for the project to every caller, even if
            // two callers race to create it.
            SemaphoreSlim gate = IndexLocks.GetOrAdd(projectId, _ => new SemaphoreSlim(1, 1));
            // From here to the release only one allocation per project runs in this process; other
            // inserts into the same project wait.
            await gate.WaitAsync();

            try
            {
                // The index collection holds at most one counter row per project, read by its
                // Project column.
                APIResult indexResult = await FetchCollectionRecords(
                    "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX",
                    new List<DatabaseQuerySearchItem> { Filter("Project", projectId) });

                // The row's own Project is compared again, so only the counter of this project is
                // used.
                Dictionary<string, object> indexRow = EnumerateRecords(indexResult.Success ? indexResult.Data : null)
                    .FirstOrDefault(row => TryGetRecordGuid(row, "Project", out Guid rowProject) && rowProject == projectId);
                // The stored Index is read through its text, so an int, a long or a JSON number
                // all parse; a missing row or value counts as 0.
                int counterValue = indexRow != null && indexRow.TryGetValue("Index", out object rawIndex) && int.TryParse(rawIndex?.ToString(), out int storedIndex)
                    ? storedIndex
                    : 0;

                // Safety net for indexes created before the dispatcher existed:
                // never allocate a number that is already in use.
                int highest = await GetMaxWorkItemIndexForProject(projectId);
                // Takes the larger of the counter and the highest stored Index, plus one: a
                // counter of 7 with items up to 9 gives 10, and a new project with no items gives
                // 1.
                int allocatedIndex = Math.Max(counterValue, highest) + 1;

                APIResult writeResult;
                // Updates the project's counter row when it exists, otherwise creates it with the
                // caller as creator.
                if (indexRow != null && TryGetRecordGuid(indexRow, "Id", out Guid indexRowId))
                {
                    writeResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).UpdateRecordById,
                        Data = new UpdateRecordByIdModel
                        {
                            Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX",
                            Id = indexRowId,
                            Data = new Dictionary<string, object> { { "Index", allocatedIndex } }
                        }
                    });
                }
                else
                {
                    writeResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX",
                            Data = new Dictionary<string, object>
                            {
                                { "Project", projectId },
                                { "Index", allocatedIndex }
                            },
                            UserId = userId
                        }
                    });
                }

                if (!writeResult.Success)
                {
                    // Throwing makes InsertRecord report a generic error, so the work item is not
                    // inserted without a number.
                    throw new InvalidOperationException(writeResult.Message ?? "Failed to allocate work item index");
                }

                return allocatedIndex;
            }
            finally
            {
                // Released in finally, so a failed read or write does not block later inserts into
                // the same project.
                gate.Release();
            }
        }

        /// <summary>
        /// Scans every work item of the project for the highest Index; a failed read gives 0,
        /// leaving the stored counter to decide.
        /// </summary>
        private async Task<int> GetMaxWorkItemIndexForProject(Guid projectId)
        {
            APIResult result = await FetchCollectionRecords(
                "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
                new List<DatabaseQuerySearchItem> { Filter("Project", projectId) });

            if (!result.Success)
            {
                return 0;
            }

            int highest = 0;
            foreach (Dictionary<string, object> row in EnumerateRecords(result.Data))
            {
                // Rows of other projects and rows without a numeric Index are ignored.
                if (TryGetRecordGuid(row, "Project", out Guid rowProject) && rowProject == projectId &&
                    row.TryGetValue("Index", out object rawIndex) && int.TryParse(rawIndex?.ToString(), out int rowIndex) && rowIndex > highest)
                {
                    highest = rowIndex;
                }
            }

            return highest;
        }

        private static string NormalizeResourceType(string resourceType)
        {
            // Blank means "workitem"; any other value is trimmed and lower-cased with the
            // invariant culture.
            return string.IsNullOrWhiteSpace(resourceType) ? "workitem" : resourceType.Trim().ToLowerInvariant();
        }

        public HourglassApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<HourglassApp> logger)
        {
            // The component context is required; without it the app cannot reach any provider, so
            // construction fails at once.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in HourglassApp");
            _contextAccessor = contextAccessor;
            _logger = logger;
        }

        //---------------------------------------------------------------- authorization

        internal const string ManageAllProjectsAction = "OBROVIK_APP_HOURGLASS_MANAGE_ALL_PROJECTS";
        /// <summary>
        /// The action whose ownership, checked through IsActionAllowed, lets a caller read other
        /// users' timesheets in GetHrTimesheets.
        /// </summary>
        internal const string ViewHrTimesheetsAction = "OBROVIK_APP_HOURGLASS_VIEW_HR_TIMESHEETS";
        /// <summary>
        /// HttpContext.Items key for the caller's manager flag, kept for one request.
        /// </summary>
        private const string ManagerItemKey = "OBROVIK_APP_HOURGLASS_IS_MANAGER";
        /// <summary>
        /// HttpContext.Items key for the caller's visible-project set, kept for one request.
        /// </summary>
        private const string VisibleProjectsItemKey = "OBROVIK_APP_HOURGLASS_VISIBLE_PROJECTS";

        // Whether the caller may manage all projects: root, or an owner of the
        // manage-all-projects action. Cached for the request.
        private async Task<bool> IsProjectManager()
        {
            if (IsCurrentUserRoot())
            {
                // A flow's system user is not a member of any group, but must
                // keep the workspace root's reach (the provider never answers
                // ownership questions about root).
                return true;
            }

            HttpContext context = _contextAccessor?.HttpContext;

            // Both true and false are cached, so the authorization provider is asked at most once
            // per request.
            if (context?.Items.TryGetValue(ManagerItemKey, out object cached) == true && cached is bool result)
            {
                return result;
            }

            result = await IsCallerAllowed(ManageAllProjectsAction);

            if (context != null)
            {
                // Outside a request nothing is cached and the provider is asked on every call.
                context.Items[ManagerItemKey] = result;
            }

            return result;
        }

        private async Task<bool> IsCallerAllowed(string actionName)
        {
            // Asks the authorization provider whether the caller owns the named action of this
            // component.
            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
            {
                Action = AuthorizationProviderActionsExtension.Authorization(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).IsActionAllowed,
                Data = new IsActionAllowedModel { ComponentCode = GetCode(), ActionName = actionName }
            };

            APIResult result = await _componentContext.Actions.RunAction(request);

            // Any failure, a denial or a provider error alike, counts as not allowed.
            return result.Success;
        }

        /// <summary>
        /// Does nothing beyond reporting success; as a callable action named by
        /// ManageAllProjectsAction it is what the authorization provider can grant.
        /// </summary>
        public Task<APIResult> ManageAllProjects(object obj)
        {
            return Task.FromResult(TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult());
        }

        /// <summary>
        /// Does nothing beyond reporting success; it is the callable action named by
        /// ViewHrTimesheetsAction.
        /// </summary>
        public Task<APIResult> ViewHrTimesheets(object obj)
        {
            return Task.FromResult(TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult());
        }

        // Null means "no limit": managers see everything. Otherwise the set
        // of projects the caller is a member of or created. Cached for the
        // request on the HttpContext.
        private async Task<HashSet<Guid>> VisibleProjectIds()
        {
            if (await IsProjectManager())
            {
                return null;
            }

            HttpContext context = _contextAccessor?.HttpContext;

            // Later checks in the same request receive this same set instance.
            if (context?.Items.TryGetValue(VisibleProjectsItemKey, out object cached) == true &&
                cached is HashSet<Guid> cachedSet)
            {
                return cachedSet;
            }

            HashSet<Guid> visible = new HashSet<Guid>();
            Guid userId = await GetUserId();

            // An unresolved caller gets an empty set, which is cached and hides every project for
            // the rest of the request.
            if (userId != Guid.Empty)
            {
                // Projects the caller holds a membership row for.
                foreach (Dictionary<string, object> assignment in await GetUserProjectAssignments(userId: userId))
                {
                    if (TryGetRecordGuid(assignment, "Project", out Guid projectId))
                    {
                        visible.Add(projectId);
                    }
                }

                // Projects the caller created count as visible even without a membership row; a
                // failed read adds none.
                APIResult created = await FetchCollectionRecords(
                    "OBROVIK_APP_HOURGLASS_PROJECTS",
                    new List<DatabaseQuerySearchItem> { Filter("CreatedBy", userId) });

                foreach (Dictionary<string, object> project in EnumerateRecords(created.Success ? created.Data : null))
                {
                    if (TryGetRecordGuid(project, "Id", out Guid projectId))
                    {
                        visible.Add(projectId);
                    }
                }
            }

            if (context != null)
            {
                context.Items[VisibleProjectsItemKey] = visible;
            }

            return visible;
        }

        // A work item becomes visible or invisible when its project
        // changes, so the set must not be served stale within a request.
        private void ResetVisibleProjects()
        {
            _contextAccessor?.HttpContext?.Items.Remove(VisibleProjectsItemKey);
        }

        /// <summary>
        /// Managers see every project; for others Guid.Empty is never visible, so a record whose
        /// project cannot be worked out stays hidden.
        /// </summary>
        private async Task<bool> CanSeeProject(Guid projectId)
        {
            HashSet<Guid> visible = await VisibleProjectIds();
            return visible == null || (projectId != Guid.Empty && visible.Contains(projectId));
        }

        /// <summary>
        /// Loads the work item and returns its Project; a missing item, a failed read or a row
        /// without a project all give Guid.Empty.
        /// </summary>
        private async Task<Guid> ProjectOfWorkItem(Guid workItemId)
        {
            if (workItemId == Guid.Empty)
            {
                return Guid.Empty;
            }

            APIResult result = await FetchCollectionRecords(
                "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
                new List<DatabaseQuerySearchItem> { Filter("Id", workItemId) });

            Dictionary<string, object> record = EnumerateRecords(result.Success ? result.Data : null).FirstOrDefault();

            return record != null && TryGetRecordGuid(record, "Project", out Guid projectId) ? projectId : Guid.Empty;
        }

        private async Task<bool> CanSeeWorkItem(Guid workItemId)
        {
            // Managers skip the work item read entirely.
            if (await VisibleProjectIds() == null)
            {
                return true;
            }

            // An unknown work item resolves to Guid.Empty and so counts as not visible.
            return await CanSeeProject(await ProjectOfWorkItem(workItemId));
        }

        // The project a stored record belongs to. Null means the record is
        // not tied to a project at all (a lookup record, for example),
        // which leaves the decision to every other check.
        private async Task<Guid?> ProjectOfRecord(string collection, Dictionary<string, object> record)
        {
            // A project's own Id is its project.
            if (collection == "OBROVIK_APP_HOURGLASS_PROJECTS")
            {
                return TryGetRecordGuid(record, "Id", out Guid projectId) ? projectId : Guid.Empty;
            }

            if (ProjectColumnCollections.Contains(collection))
            {
                // A row of one of these collections that lacks a Project gives Guid.Empty, which
                // CanSeeProject refuses.
                return TryGetRecordGuid(record, "Project", out Guid projectId) ? projectId : Guid.Empty;
            }

            if (WorkItemColumnCollections.Contains(collection))
            {
                // For example a timesheet pointing at a work item belongs to that item's project;
                // without a usable WorkItem the answer is Guid.Empty.
                return TryGetRecordGuid(record, "WorkItem", out Guid workItemId) ? await ProjectOfWorkItem(workItemId) : Guid.Empty;
            }

            if (collection == "OBROVIK_APP_HOURGLASS_COMMENTS")
            {
                // A comment on anything other than a work item returns null, leaving it to the
                // other checks; a missing ResourceType counts as "workitem".
                return !string.Equals(record.GetValueOrDefault("ResourceType")?.ToString() ?? "workitem", "workitem", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : TryGetRecordGuid(record, "ResourceValue", out Guid workItemId) ? await ProjectOfWorkItem(workItemId) : Guid.Empty;
            }

            // Collections listed nowhere above, such as the lookups, are tied to no project.
            return null;
        }

        // A write passing the Authorization provider only says the caller
        // owns the component action; this decides the record itself, judging
        // the stored record and the values the request would make it hold.
        private async Task<bool> MayWriteInProject(string collection, Dictionary<string, object> record)
        {
            // Managers may write anywhere.
            if (await VisibleProjectIds() == null)
            {
                return true;
            }

            // A timesheet row without a work item belongs to no project.
            if (collection == "OBROVIK_APP_HOURGLASS_TIMESHEETS" && !TryGetRecordGuid(record, "WorkItem", out _))
            {
                return true;
            }

            Guid? projectId = await ProjectOfRecord(collection, record);

            // Null, no project involved, allows the write; Guid.Empty, a project that could not be
            // found, denies it.
            return projectId == null || await CanSeeProject(projectId.Value);
        }

        // Work out the project a request is about and decide whether the
        // caller may make it. Null means "let the common handler answer".
        private async Task<APIResult> CheckProjectWrite(string collection, Guid id, Dictionary<string, object> changes, bool delete = false)
        {
            // Managers skip every project rule here.
            if (await IsProjectManager())
            {
                return null;
            }

            // The stored record is loaded by Id; when it is missing, null is returned so the
            // provider's own answer to the update or delete reaches the caller.
            Dictionary<string, object> existing = await GetRecord(collection, id);

            if (existing == null)
            {
                return null;
            }

            // For a non-manager a membership row can only be deleted, and only by its member or
            // the project's creator; every update of a membership is refused.
            if (collection == "OBROVIK_APP_HOURGLASS_USER_PROJECTS")
            {
                bool maySettle = delete && await MayRemoveMembership(existing);
                return maySettle
                    ? null
                    : GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Only a manager, the member or the project's creator can change this membership");
            }

            // The record as it is stored must already belong to a project the caller may see.
            if (!await MayWriteInProject(collection, existing))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Project not found");
            }

            // The changes are laid over the stored record and checked again, so moving a work item
            // from a visible project to one the caller cannot see is refused.
            if (changes != null && changes.Count > 0)
            {
                Dictionary<string, object> result = new Dictionary<string, object>(existing);
                foreach ((string key, object value) in changes)
                {
                    result[key] = value;
                }

                if (!await MayWriteInProject(collection, result))
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Project not found");
                }
            }

            // A member may work on the project but may not erase it.
            if (delete && collection == "OBROVIK_APP_HOURGLASS_PROJECTS" && !await IsProjectCreator(id, await GetUserId()))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Only a manager or the project's creator can delete a project");
            }

            return null;
        }

        /// <summary>
        /// Keeps only the rows whose project the caller may see, matching projects by their own Id
        /// and everything else by a Project column; rows without a usable Guid are dropped. It
        /// filters Data in place and returns the same object, and managers or failed results pass
        /// through untouched.
        /// </summary>
        private async Task<APIResult> KeepVisible(APIResult result, string collection)
        {
            HashSet<Guid> visible = await VisibleProjectIds();

            if (visible == null || !result.Success || result.Data == null)
            {
                return result;
            }

            string column = collection == "OBROVIK_APP_HOURGLASS_PROJECTS" ? "Id" : "Project";
            result.Data = EnumerateRecords(result.Data)
                .Where(row => TryGetRecordGuid(row, column, out Guid projectId) && visible.Contains(projectId))
                .ToList();

            return result;
        }

        // Managers, the member and the project's creator may remove a
        // membership.
        private async Task<bool> MayRemoveMembership(Dictionary<string, object> assignment)
        {
            // Managers may remove any membership.
            if (await IsProjectManager())
            {
                return true;
            }

            Guid userId = await GetUserId();

            // An unresolved caller cannot be the member or the creator, so removal is refused.
            if (userId == Guid.Empty)
            {
                return false;
            }

            // Members may remove their own membership.
            if (TryGetRecordGuid(assignment, "User", out Guid memberId) && memberId == userId)
            {
                return true;
            }

            // Otherwise only the creator of the membership's project may remove it.
            return TryGetRecordGuid(assignment, "Project", out Guid projectId) && await IsProjectCreator(projectId, userId);
        }

        private async Task<bool> IsProjectCreator(Guid projectId, Guid userId)
        {
            // Compares the project's stored CreatedBy with the given user; a missing project or a
            // failed read gives false.
            APIResult result = await FetchCollectionRecords(
                "OBROVIK_APP_HOURGLASS_PROJECTS",
                new List<DatabaseQuerySearchItem> { Filter("Id", projectId) });

            Dictionary<string, object> project = EnumerateRecords(result.Success ? result.Data : null).FirstOrDefault();

            return project != null && TryGetRecordGuid(project, "CreatedBy", out Guid createdBy) && createdBy == userId;
        }

        private async Task<Dictionary<string, object>> GetRecord(string collection, Guid id)
        {
            // Reads through GetRecords with an Id filter and returns the first row, or null when
            // nothing matches or the read fails.
            APIResult result = await FetchCollectionRecords(
                collection,
                new List<DatabaseQuerySearchItem> { Filter("Id", id) });

            return EnumerateRecords(result.Success ? result.Data : null).FirstOrDefault();
        }

        //------------------------------------------------------------ nexus share

        #region Nexus share

        private const string NexusGetChannels = "OBROVIK_APP_NEXUS_GET_CHANNELS";
        /// <summary>
        /// Action of the chat app that returns the current chat user; its Id is used to leave the
        /// caller out of direct-message names.
        /// </summary>
        private const string NexusGetMe = "OBROVIK_APP_NEXUS_GET_ME";
        /// <summary>
        /// Action that posts a card to a conversation; its presence among the registered actions is
        /// what NexusInstalled checks.
        /// </summary>
        private const string NexusShare = "OBROVIK_APP_NEXUS_SHARE_TO_CONVERSATION";

        private bool NexusInstalled()
        {
            // Scans every registered action on each call, so installing or removing the chat app
            // takes effect without a restart.
            return _componentContext.GetAllActions().Any(action => action.Name == NexusShare);
        }

        /// <summary>
        /// Lists the conversations the caller can post to; with CheckOnly, or when the chat app is
        /// missing, it only reports availability with an empty list.
        /// </summary>
        public async Task<APIResult> GetNexusShareTargets(object obj)
        {
            try
            {
                GetNexusShareTargetsModel request = ActionHelper.DeserializeSingleValue<GetNexusShareTargetsModel>(obj)
                    ?? new GetNexusShareTargetsModel();
                bool installed = NexusInstalled();

                if (!installed || request.CheckOnly)
                {
                    return new APIResult { Success = true, Data = new { Available = installed, Conversations = new List<NexusShareTarget>() } };
                }

                // Browsable channels are not requested, only the caller's own conversations.
                APIResult channels = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = NexusGetChannels,
                    Data = new { IncludeBrowsable = false }
                });
                if (!channels.Success)
                {
                    return channels;
                }

                APIResult me = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = NexusGetMe,
                    Data = null
                });
                // Without a current chat user meId stays empty, so no participant is treated as
                // the caller and direct-message names list everyone; a successful reply without an
                // Id property throws and ends as a generic error.
                string meId = me.Success && me.Data != null
                    ? System.Text.Json.JsonSerializer.SerializeToElement(me.Data).GetProperty("Id").ToString()
                    : "";

                List<NexusShareTarget> targets = new List<NexusShareTarget>();
                // The channel data must serialize to a JSON array; any other shape throws and ends
                // as a generic error.
                System.Text.Json.JsonElement array = System.Text.Json.JsonSerializer.SerializeToElement(channels.Data);
                foreach (System.Text.Json.JsonElement channel in array.EnumerateArray())
                {
                    // Conversations the caller is not a member of, archived ones and owners-only
                    // ones where the caller's role is not "owner" are left out.
                    bool isMember = channel.TryGetProperty("IsMember", out System.Text.Json.JsonElement memberElement) && memberElement.GetBoolean();
                    bool archived = channel.TryGetProperty("IsArchived", out System.Text.Json.JsonElement archivedElement) && archivedElement.GetBoolean();
                    bool ownerOnly = channel.TryGetProperty("OwnersOnlyPost", out System.Text.Json.JsonElement ownersOnlyElement) && ownersOnlyElement.ValueKind == System.Text.Json.JsonValueKind.True;
                    string role = channel.TryGetProperty("Role", out System.Text.Json.JsonElement roleElement) && roleElement.ValueKind == System.Text.Json.JsonValueKind.String
                        ? roleElement.GetString() ?? "" : "";

                    if (!isMember || archived || (ownerOnly && role != "owner"))
                    {
                        continue;
                    }

                    // A conversation without a Kind is treated as a channel.
                    string kind = channel.TryGetProperty("Kind", out System.Text.Json.JsonElement kindElement) ? kindElement.GetString() ?? "channel" : "channel";
                    string name = channel.GetProperty("Name").GetString() ?? "";
                    // A direct message is named after its other participants, by DisplayName or
                    // else Username, joined with ", " (two others A and B give "A, B"); if the
                    // caller is the only participant, the caller's own name is used.
                    if (kind == "dm" && channel.TryGetProperty("Participants", out System.Text.Json.JsonElement participants) && participants.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        List<System.Text.Json.JsonElement> people = participants.EnumerateArray().ToList();
                        List<System.Text.Json.JsonElement> others = people.Where(p => p.GetProperty("UserId").ToString() != meId).ToList();
                        name = string.Join(", ", (others.Count > 0 ? others : people)
                            .Select(p => p.TryGetProperty("DisplayName", out System.Text.Json.JsonElement displayName) && !string.IsNullOrWhiteSpace(displayName.GetString())
                                ? displayName.GetString()
                                : p.GetProperty("Username").GetString()));
                    }
                    else
                    {
                        // Channels get a leading "#", so "general" is shown as "#general".
                        name = "#" + name;
                    }

                    targets.Add(new NexusShareTarget
                    {
                        Id = channel.GetProperty("Id").GetGuid(),
                        Name = name,
                        Kind = kind
                    });
                }

                // Channels come before direct messages because false sorts before true, and each
                // group is ordered by name regardless of letter case.
                return new APIResult
                {
                    Success = true,
                    Data = new
                    {
                        Available = true,
                        Conversations = (targets.OrderBy(t => t.Kind == "dm")
                            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)).ToList()
                    }
                };
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Posts a card for a work item into a chat conversation: checks the chat app, the required
        /// fields and the caller's right to see the item, reads the item again and forwards the
        /// card to the share action, whose result is returned as is.
        /// </summary>
        public async Task<APIResult> ShareToNexus(object obj)
        {
            try
            {
                ShareToNexusModel input = ActionHelper.DeserializeSingleValue<ShareToNexusModel>(obj)
                    ?? new ShareToNexusModel();

                if (!NexusInstalled())
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Nexus is not installed");
                }

                // An item id, a conversation and a title are all required before any lookup runs.
                if (string.IsNullOrWhiteSpace(input.ItemId) || input.ChannelId == Guid.Empty || string.IsNullOrWhiteSpace(input.Title))
                {
                    return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Missing item, conversation or title");
                }

                // An unparseable id and an item the caller may not see give the same "Item not
                // found".
                if (!Guid.TryParse(input.ItemId, out Guid itemId) || !await CanSeeWorkItem(itemId))
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Item not found");
                }

                // The item is read again by the id text; the card is sent only when this read
                // returns at least one row.
                APIResult item = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = input.ItemId, CaseSensitive = false }
                        },
                        SelectSettings = new SelectSettings()
                    }
                });
                // The data is serialized to test that it is a non-empty array; any other shape
                // counts as not found.
                if (!item.Success || item.Data == null
                    || System.Text.Json.JsonSerializer.SerializeToElement(item.Data).ValueKind != System.Text.Json.JsonValueKind.Array
                    || System.Text.Json.JsonSerializer.SerializeToElement(item.Data).GetArrayLength() == 0)
                {
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Item not found");
                }

                // The link path is built from the request's ProjectId and the item id, each
                // escaped, so a ProjectId of "p 1" becomes "p%201"; a missing ProjectId leaves an
                // empty segment.
                string link(string i) => "/app/hourglass/project/" + Uri.EscapeDataString(input.ProjectId ?? "")
                    + "/work-items/" + Uri.EscapeDataString(i);
                HttpRequest httpRequest = _contextAccessor?.HttpContext?.Request;
                // The origin comes from the current request's scheme and host; outside a request
                // the card's Url is just the relative path.
                string origin = httpRequest != null ? httpRequest.Scheme + "://" + httpRequest.Host : "";

                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = NexusShare,
                    Data = new
                    {
                        ChannelId = input.ChannelId,
                        Comment = input.Comment,
                        Card = new
                        {
                            Source = "Hourglass",
                            Title = input.Title,
                            Url = origin + link(input.ItemId),
                            Subtitle = input.Subtitle,
                            Icon = input.Icon,
                            Fields = input.Fields ?? new List<NexusCardField>(),
                            Kind = "workitem",
                            Data = input.Data ?? new Dictionary<string, string>(),
                            SourceApp = GetCode()
                        }
                    }
                });
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        private async Task<Guid> NexusCurrentUserId()
        {
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).GetUserId,
                Data = new GetUserIdModel
                {
                    User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal()
                }
            });

            return result.Success && result.Data is Guid id ? id : Guid.Empty;
        }

        #endregion

        //--------------------------------------------------------------- source control

        public async Task<APIResult> HandleSourceControlWebhook(object obj)
        {
            // Handles one delivery from a source-control site: works out the site from which event
            // field is set, lets the source-control provider read and verify the payload, ignores
            // anything but pushes, records the push under PushLock and then reports a status line
            // back.
            SourceControlWebhookModel input = ActionHelper.DeserializeSingleValue<SourceControlWebhookModel>(obj)
                ?? new SourceControlWebhookModel();

            (string site, Dictionary<string, string> headers)? delivery = IdentifySite(input);
            // A delivery carrying no known event field is refused before the provider is called.
            if (delivery == null)
            {
                return Workspace.Abstractions.Providers.SourceControl.SourceControlErrorCodeExtension.SourceControl(Workspace.Abstractions.Core.ErrorCodes.Get()).WEBHOOK_EVENT_PAYLOAD_INVALID.GetAPIResult("Unknown source control site.");
            }

            try
            {
                // The raw payload and the rebuilt headers go to the provider, which decides
                // whether the delivery is valid and what kind of event it is.
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Workspace.Abstractions.Providers.SourceControl.SourceControlProviderActionsExtension.SourceControl(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).ReadWebhook,
                    Data = new Workspace.Abstractions.Providers.SourceControl.ReadWebhookModel
                    {
                        Site = delivery.Value.site,
                        Payload = input.Payload ?? string.Empty,
                        Headers = delivery.Value.headers
                    }
                });

                if (!result.Success)
                {
                    // A missing provider action is reported as "not installed"; every other
                    // failure is returned unchanged.
                    if (result.ErrorCode == "ACTION_NOT_FOUND")
                    {
                        return Workspace.Abstractions.Providers.SourceControl.SourceControlErrorCodeExtension.SourceControl(Workspace.Abstractions.Core.ErrorCodes.Get()).WEBHOOK_EVENT_PAYLOAD_INVALID.GetAPIResult("The Source Control provider is not installed.");
                    }

                    return result;
                }

                // The provider's data may arrive typed or as JSON; ConvertData turns either into
                // the webhook result type.
                Workspace.Abstractions.Providers.SourceControl.SourceControlWebhookResult outcome = ConvertData<Workspace.Abstractions.Providers.SourceControl.SourceControlWebhookResult>(result.Data);
                if (outcome == null)
                {
                    return Workspace.Abstractions.Providers.SourceControl.SourceControlErrorCodeExtension.SourceControl(Workspace.Abstractions.Core.ErrorCodes.Get()).WEBHOOK_EVENT_PAYLOAD_INVALID.GetAPIResult("Unreadable result from the Source Control provider.");
                }

                // Non-push events, and pushes without push details, succeed with Added 0 and the
                // provider's reason or the event kind as the message.
                if (outcome.Kind != Workspace.Abstractions.Providers.SourceControl.SourceControlWebhookKind.Push || outcome.Push == null)
                {
                    return new APIResult { Success = true, Message = outcome.Reason ?? outcome.Kind.ToString(), Data = new { Added = 0 } };
                }

                // Only the recording runs under the lock; the status report afterwards runs
                // outside it.
                await PushLock.WaitAsync();
                PushOutcome recorded;
                try
                {
                    recorded = await RecordPush(outcome.Push);
                }
                finally
                {
                    PushLock.Release();
                }

                // Report the delivery status back to the Source Control provider.
                await ReportPushOutcome(delivery.Value.site, outcome.Push, recorded);

                // The response carries only the number of history entries added.
                return new APIResult { Success = true, Data = new { recorded.Added } };
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                // Unexpected failures are logged before being turned into a generic error.
                _logger.LogWarning(exception, "Source control webhook failed");
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds the site-specific headers from the request fields; the first site whose event
        /// field is non-blank wins, checked in the order GitHub, GitLab, Bitbucket, and null means
        /// no known site.
        /// </summary>
        private static (string site, Dictionary<string, string> headers)? IdentifySite(SourceControlWebhookModel input)
        {
            // Header names compare without regard to case, and Add skips empty values, so absent
            // headers are left out instead of sent empty.
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Add(string name, string value) { if (!string.IsNullOrEmpty(value)) headers[name] = value; }

            // The content type is passed on for every site.
            Add("Content-Type", input.ContentType);

            if (!string.IsNullOrWhiteSpace(input.GitHubEvent))
            {
                Add("X-GitHub-Event", input.GitHubEvent);
                Add("X-GitHub-Delivery", input.GitHubDelivery);
                Add("X-Hub-Signature-256", input.GitHubSignature);
                return ("GitHub", headers);
            }

            if (!string.IsNullOrWhiteSpace(input.GitLabEvent))
            {
                Add("X-Gitlab-Event", input.GitLabEvent);
                Add("X-Gitlab-Event-UUID", input.GitLabDelivery);
                Add("X-Gitlab-Token", input.GitLabToken);
                return ("GitLab", headers);
            }

            if (!string.IsNullOrWhiteSpace(input.BitbucketEvent))
            {
                Add("X-Event-Key", input.BitbucketEvent);
                Add("X-Request-UUID", input.BitbucketDelivery);
                Add("X-Hub-Signature", input.BitbucketSignature);
                return ("Bitbucket", headers);
            }

            return null;
        }

        /// <summary>
        /// Result of recording one push: Linked tells whether the repository matched a project,
        /// Commits counts all commits in the push, Referencing counts distinct commits that mention
        /// at least one OBROVIK# number, and Added counts the history entries written.
        /// </summary>
        private sealed class PushOutcome
        {
            public bool Linked { get; set; }
            public int Commits { get; set; }
            public int Referencing { get; set; }
            public int Added { get; set; }
        }

        /// <summary>
        /// Builds one status line for the push and sends it to the source-control provider; a
        /// failed report is only logged, so it never changes the webhook's result.
        /// </summary>
        private async Task ReportPushOutcome(string site, Workspace.Abstractions.Providers.SourceControl.SourceControlPushEvent push, PushOutcome outcome)
        {
            string status;
            if (!outcome.Linked)
            {
                status = "Push: " + push.Repository.FullName + " is not linked to a project";
            }
            else if (outcome.Referencing == 0)
            {
                // For example a push of 4 commits with no references reads "Push: 4 commit(s),
                // none mention OBROVIK#".
                status = "Push: " + outcome.Commits + " commit(s), none mention OBROVIK#";
            }
            else
            {
                // For example 3 commits of which two items received entries reads "Push: 3
                // commit(s), 2 recorded".
                status = "Push: " + outcome.Commits + " commit(s), " + outcome.Added + " recorded";
            }

            try
            {
                await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Workspace.Abstractions.Providers.SourceControl.SourceControlProviderActionsExtension.SourceControl(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).ReportDelivery,
                    Data = new Workspace.Abstractions.Providers.SourceControl.ReportDeliveryModel
                    {
                        Site = site,
                        ConnectionId = push.ConnectionId,
                        Status = status
                    }
                });
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not report delivery status for {DeliveryId}", push.DeliveryId);
            }
        }

        /// <summary>
        /// Turns the commits of one push into history entries on the work items they mention,
        /// within the project the repository is linked to.
        /// </summary>
        private async Task<PushOutcome> RecordPush(Workspace.Abstractions.Providers.SourceControl.SourceControlPushEvent push)
        {
            // Commits counts every commit of the push, including the non-distinct ones skipped
            // below.
            PushOutcome outcome = new PushOutcome { Commits = push.Commits.Count };

            Dictionary<string, object> link = await FindRepositoryLink(push);

            // A push from a repository with no link, or a link without a project, records nothing
            // and reports Linked false.
            if (link == null || !TryGetRecordGuid(link, "Project", out Guid projectId))
            {
                return outcome;
            }
            outcome.Linked = true;

            // Both caches live for this push only; the work item cache also keeps misses as null,
            // so an unknown number is looked up once.
            Dictionary<int, Guid?> workItemCache = new Dictionary<int, Guid?>();
            Dictionary<string, Guid> userCache = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            int added = 0;

            foreach (Workspace.Abstractions.Providers.SourceControl.SourceControlCommit commit in push.Commits)
            {
                // Merged branches repeat commits the target already has.
                if (!commit.Distinct)
                {
                    continue;
                }

                // Numbers are collected into a set and 0 is dropped: "OBROVIK#3, obrovik#3 and OBROVIK#0"
                // gives {3}. A number too large for int fails to parse, becomes 0 and is dropped
                // as well.
                HashSet<int> indexes = WorkItemReferenceRegex.Matches(commit.Message ?? string.Empty)
                    .Select(m => { int.TryParse(m.Groups[1].Value, out int i); return i; })
                    .Where(i => i > 0)
                    .ToHashSet();

                if (indexes.Count == 0)
                {
                    continue;
                }

                // Counted once per commit, however many items it mentions.
                outcome.Referencing++;

                // The commit author's email is tried first and the pusher's as a fallback; if
                // neither matches a workspace user, the entry is written with Guid.Empty as
                // UserId.
                Guid userId = await ResolveSourceControlUserId(commit.Author.Email, userCache);
                if (userId == Guid.Empty)
                {
                    userId = await ResolveSourceControlUserId(push.Pusher.Email, userCache);
                }

                // The entry has the same OldValue/NewValue shape as other history changes and is
                // serialized once per commit, so every item it mentions gets the same text.
                Dictionary<string, object> changes = new Dictionary<string, object>
                {
                    { "Commit", new Dictionary<string, object> { { "OldValue", null }, { "NewValue", BuildCommitEntry(push, commit) } } }
                };
                string changesJson = System.Text.Json.JsonSerializer.Serialize(changes);

                foreach (int index in indexes)
                {
                    if (!workItemCache.TryGetValue(index, out Guid? workItemId))
                    {
                        workItemId = await FindWorkItemIdByIndex(projectId, index);
                        workItemCache[index] = workItemId;
                    }

                    // An index with no work item, or an item whose history already holds this SHA,
                    // is skipped; together with PushLock this keeps a delivery sent twice from
                    // writing the entry twice.
                    if (!workItemId.HasValue || await CommitAlreadyInHistory(workItemId.Value, commit.Sha))
                    {
                        continue;
                    }

                    APIResult inserted = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY",
                            Data = new Dictionary<string, object>
                            {
                                { "WorkItem", workItemId.Value },
                                { "Changes", changesJson },
                                { "CommitSha", commit.Sha }
                            },
                            UserId = userId
                        }
                    });

                    // A failed insert is logged and not counted, and the remaining items and
                    // commits are still processed.
                    if (inserted.Success)
                    {
                        added++;
                    }
                    else
                    {
                        _logger.LogWarning("Delivery {DeliveryId}: failed to add commit {Sha} to work item OBROVIK#{Index}: {Message}", push.DeliveryId, commit.Sha, index, inserted.Message);
                    }
                }
            }

            _logger.LogInformation("Delivery {DeliveryId}: {Added} commit entr(ies) added", push.DeliveryId, added);
            outcome.Added = added;
            return outcome;
        }

        /// <summary>
        /// Collects the commit and push details stored as NewValue of the history entry; the
        /// display Author falls back to the username and Pusher to the login when no name is given.
        /// </summary>
        private static Dictionary<string, object> BuildCommitEntry(
            Workspace.Abstractions.Providers.SourceControl.SourceControlPushEvent push,
            Workspace.Abstractions.Providers.SourceControl.SourceControlCommit commit)
        {
            return new Dictionary<string, object>
            {
                { "Provider", push.Provider },
                { "Sha", commit.Sha },
                { "ShortSha", commit.ShortSha },
                { "Message", commit.Message },
                { "Url", commit.Url },
                { "Author", commit.Author.Name ?? commit.Author.Username },
                { "AuthorEmail", commit.Author.Email },
                { "AuthorUsername", commit.Author.Username },
                { "AuthorProfileUrl", commit.Author.ProfileUrl },
                { "Pusher", push.Pusher.Name ?? push.Pusher.Login },
                { "PusherLogin", push.Pusher.Login },
                { "PusherId", push.Pusher.Id },
                { "Repository", push.Repository.FullName },
                { "RepositoryUrl", push.Repository.Url },
                { "Ref", push.Ref },
                { "Timestamp", commit.Timestamp }
            };
        }

        // Matches any spelling of an owner/repo name to one canonical form.
        internal static string NormalizeRepositoryFullName(string value)
        {
            string name = (value ?? string.Empty).Trim().ToLowerInvariant().TrimEnd('/');
            int schemeEnd = name.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd >= 0)
            {
                name = name.Substring(schemeEnd + 3);
                int pathStart = name.IndexOf('/');
                name = pathStart >= 0 ? name.Substring(pathStart + 1) : string.Empty;
            }
            else if (name.StartsWith("git@", StringComparison.Ordinal) && name.Contains(':'))
            {
                // An SSH form such as "git@host:Owner/Repo.git" keeps only what follows the colon.
                name = name.Substring(name.IndexOf(':') + 1);
            }

            string[] parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // A single segment is returned as it stands after lower-casing, so callers must check
            // for a slash themselves.
            if (parts.Length < 2)
            {
                return name;
            }

            // Only the first two segments are kept, the second without a trailing ".git", so extra
            // path parts such as "tree/main" are dropped.
            string repository = parts[1].EndsWith(".git", StringComparison.Ordinal)
                ? parts[1].Substring(0, parts[1].Length - 4)
                : parts[1];
            return parts[0] + "/" + repository;
        }

        private static string NormalizeAccountName(string value)
        {
            // Trims and lower-cases with the invariant culture; null becomes an empty string.
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Finds the project link for the pushed repository, first by the site's stable repository
        /// id, then by provider, account and normalized name, and keeps the stored id and name in
        /// line with what the site reports.
        /// </summary>
        private async Task<Dictionary<string, object>> FindRepositoryLink(Workspace.Abstractions.Providers.SourceControl.SourceControlPushEvent push)
        {
            string repositoryName = NormalizeRepositoryFullName(push.Repository.FullName);
            // The account is the owner part of the normalized name; only when the name has no
            // slash is the push's own Account used.
            string account = repositoryName.Contains('/') ? repositoryName.Substring(0, repositoryName.IndexOf('/')) : NormalizeAccountName(push.Account);
            string repositoryId = push.Repository.Id ?? string.Empty;

            Dictionary<string, object> link = null;
            bool matchedById = false;

            // The rename-proof identity is checked first; a repository keeps
            // its project when it is renamed or moved to another account.
            if (!string.IsNullOrEmpty(repositoryId))
            {
                // Matching by RepositoryId and Provider finds the link even after the repository
                // was renamed or moved to another account.
                List<Dictionary<string, object>> byId = await GetRepositoryLinks(new List<DatabaseQuerySearchItem>
                {
                    Filter("Provider", push.Provider),
                    Filter("RepositoryId", repositoryId)
                });
                link = byId.FirstOrDefault();
                matchedById = link != null;
            }

            if (link == null && !string.IsNullOrEmpty(repositoryName))
            {
                // The name match uses the same normalized form that AddProjectRepository stores.
                List<Dictionary<string, object>> byName = await GetRepositoryLinks(new List<DatabaseQuerySearchItem>
                {
                    Filter("Provider", push.Provider),
                    Filter("Account", account),
                    Filter("FullName", repositoryName)
                });
                link = byName.FirstOrDefault();
            }

            if (link == null || !TryGetRecordGuid(link, "Id", out Guid linkId))
            {
                // A missing link, or one without a usable Id, is returned as is with no
                // corrections.
                return link;
            }

            // Keep the stored identity and the display name in step with the
            // source control site.
            Dictionary<string, object> corrections = new Dictionary<string, object>();
            string storedRepositoryId = link.TryGetValue("RepositoryId", out object rawId) ? rawId?.ToString() ?? string.Empty : string.Empty;
            string storedFullName = link.TryGetValue("FullName", out object rawName) ? rawName?.ToString() ?? string.Empty : string.Empty;

            // A link found by name that has no stored RepositoryId gets the site's id, so later
            // pushes match it by id.
            if (!matchedById && string.IsNullOrEmpty(storedRepositoryId) && !string.IsNullOrEmpty(repositoryId))
            {
                corrections["RepositoryId"] = repositoryId;
            }

            // A link found by id whose stored name differs gets the current name and owner, as
            // after a rename or a move.
            if (matchedById && !string.IsNullOrEmpty(repositoryName) && !string.Equals(storedFullName, repositoryName, StringComparison.Ordinal))
            {
                corrections["FullName"] = repositoryName;
                corrections["Account"] = account;
            }

            if (corrections.Count > 0)
            {
                APIResult updated = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
                        Id = linkId,
                        Data = corrections
                    }
                });
                // A failed correction is only logged; the push is still recorded against the link
                // found, which keeps its values from before the correction.
                if (!updated.Success)
                {
                    _logger.LogWarning("Could not update repository link {Id}: {Message}", linkId, updated.Message);
                }
            }

            return link;
        }

        /// <summary>
        /// Finds the work item with the given running Index in the project; a failed read or no
        /// match gives null, which RecordPush treats the same way.
        /// </summary>
        private async Task<Guid?> FindWorkItemIdByIndex(Guid projectId, int index)
        {
            APIResult result = await FetchCollectionRecords(
                "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
                new List<DatabaseQuerySearchItem> { Filter("Project", projectId), Filter("Index", index) });

            if (!result.Success)
            {
                return null;
            }

            foreach (Dictionary<string, object> record in EnumerateRecords(result.Data))
            {
                if (TryGetRecordGuid(record, "Id", out Guid workItemId))
                {
                    return workItemId;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports whether any history entry of the work item already mentions the SHA, by
        /// searching each entry's Changes text regardless of letter case; a blank SHA always reads
        /// as not present, so such commits are never treated as duplicates.
        /// </summary>
        private async Task<bool> CommitAlreadyInHistory(Guid workItemId, string sha)
        {
            if (string.IsNullOrWhiteSpace(sha))
            {
                return false;
            }

            APIResult result = await FetchCollectionRecords(
                "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY",
                new List<DatabaseQuerySearchItem> { Filter("WorkItem", workItemId) });

            return result.Success && EnumerateRecords(result.Data).Any(record =>
            {
                if (record.TryGetValue("Changes", out object changes) && changes != null)
                {
                    // Changes may be stored as text or as a structured value; a structured one is
                    // serialized before searching.
                    string json = changes as string ?? System.Text.Json.JsonSerializer.Serialize(changes);
                    return json.Contains(sha, StringComparison.OrdinalIgnoreCase);
                }

                return false;
            });
        }

        /// <summary>
        /// Maps a commit email to a workspace user through the authentication provider, caching the
        /// answer per push, misses included, so each address is asked about once.
        /// </summary>
        private async Task<Guid> ResolveSourceControlUserId(string email, Dictionary<string, Guid> cache)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return Guid.Empty;
            }

            // The cache ignores letter case of the address, but the key is the email as received
            // while the provider is asked with the trimmed address.
            if (cache.TryGetValue(email, out Guid cached))
            {
                return cached;
            }

            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).FindUserIdByEmail,
                Data = new FindUserIdByEmailModel { Email = email.Trim() }
            });

            // Any failure or unparseable answer gives Guid.Empty.
            Guid userId = result.Success && Guid.TryParse(result.Data?.ToString(), out Guid parsed) ? parsed : Guid.Empty;
            cache[email] = userId;
            return userId;
        }

        /// <summary>
        /// Lists the configured source-control sites; failures of any kind return a successful
        /// empty list, so the caller sees "no sites" rather than an error.
        /// </summary>
        public async Task<APIResult> GetSourceControlSites(object obj)
        {
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_SITES",
                    Data = new { }
                });
                // The provider's list may arrive typed or as JSON; an unconvertible payload also
                // gives an empty list.
                List<string> sites = result.Success ? ConvertData<List<string>>(result.Data) ?? new List<string>() : new List<string>();
                return new APIResult { Success = true, Data = sites };
            }
            catch (Exception)
            {
                return new APIResult { Success = true, Data = new List<string>() };
            }
        }

        /// <summary>
        /// Lists repositories known to the source-control provider and marks each one already
        /// linked with its project id; failures return a successful empty list after logging.
        /// </summary>
        public async Task<APIResult> GetSourceControlRepositories(object obj)
        {
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_REPOSITORIES",
                    Data = new { }
                });
                List<Workspace.Abstractions.Providers.SourceControl.SourceControlRepositoryInfo> repositories =
                    result.Success
                        ? ConvertData<List<Workspace.Abstractions.Providers.SourceControl.SourceControlRepositoryInfo>>(result.Data)
                            ?? new List<Workspace.Abstractions.Providers.SourceControl.SourceControlRepositoryInfo>()
                        : new List<Workspace.Abstractions.Providers.SourceControl.SourceControlRepositoryInfo>();

                // The repositories already linked, so the dialog can mark them.
                Dictionary<string, Guid> linked = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                // An empty filter list reads every repository link of every project.
                foreach (Dictionary<string, object> row in await GetRepositoryLinks(new List<DatabaseQuerySearchItem>()))
                {
                    if (TryGetRecordGuid(row, "Project", out Guid projectId))
                    {
                        // Keyed by "Provider|FullName" without regard to case, so a stored
                        // "github|owner/repo" matches a site repository "GitHub|Owner/Repo".
                        linked[row.GetValueOrDefault("Provider") + "|" + row.GetValueOrDefault("FullName")] = projectId;
                    }
                }

                return new APIResult
                {
                    Success = true,
                    Data = repositories.Select(r => new
                    {
                        r.Site,
                        r.Account,
                        r.FullName,
                        r.Private,
                        r.Url,
                        LinkedProject = linked.TryGetValue(r.Site + "|" + r.FullName, out Guid projectId) ? (Guid?)projectId : null
                    }).ToList()
                };
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not list source control repositories");
                return new APIResult { Success = true, Data = new List<object>() };
            }
        }

        /// <summary>
        /// Returns the repository links of one visible project, each with a ConnectionStatus
        /// describing the source-control account behind it.
        /// </summary>
        public async Task<APIResult> GetProjectRepositories(object obj)
        {
            GetProjectRepositoriesModel request = ActionHelper.DeserializeSingleValue<GetProjectRepositoriesModel>(obj);
            // The project id must parse and must not be Guid.Empty.
            if (!Guid.TryParse(request?.Project, out Guid projectId) || projectId == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Project is required");
            }

            if (!await CanSeeProject(projectId))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Project not found");
            }

            try
            {
                APIResult result = await FetchCollectionRecords(
                    "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
                    new List<DatabaseQuerySearchItem> { Filter("Project", projectId) });

                if (!result.Success)
                {
                    return result;
                }

                // The project page only says whether the account behind the
                // repository is usable; the secret itself is never read here.
                List<Workspace.Abstractions.Providers.SourceControl.SourceControlAccount> accounts = await GetSourceControlAccounts();
                List<Dictionary<string, object>> list = EnumerateRecords(result.Data).ToList();
                // Each row is the dictionary instance held in the list, so adding ConnectionStatus
                // changes the rows that are returned.
                foreach (Dictionary<string, object> row in list)
                {
                    string provider = row.TryGetValue("Provider", out object rawProvider) ? rawProvider?.ToString() ?? "" : "";
                    string account = row.TryGetValue("Account", out object rawAccount) ? rawAccount?.ToString() ?? "" : "";
                    Workspace.Abstractions.Providers.SourceControl.SourceControlAccount configured = accounts?.FirstOrDefault(x =>
                        string.Equals(x.Site, provider, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Account, account, StringComparison.OrdinalIgnoreCase));
                    row["ConnectionStatus"] = accounts == null ? "ProviderMissing"
                        : configured == null ? "Missing"
                        : !configured.IsActive ? "Inactive"
                        : !configured.HasSecret ? "NoSecret" : "Active";
                }

                result.Data = list;
                return result;
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Links a repository to a visible project after normalizing the name and refusing a
        /// repository already linked to any project.
        /// </summary>
        public async Task<APIResult> AddProjectRepository(object obj)
        {
            AddProjectRepositoryModel input = ActionHelper.DeserializeSingleValue<AddProjectRepositoryModel>(obj);

            if (!Guid.TryParse(input?.Project, out Guid projectId) || projectId == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Project is required");
            }

            if (!await CanSeeProject(projectId))
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult("Project not found");
            }

            // The provider is matched without regard to case against the supported list, so
            // "gitlab " becomes "GitLab"; a missing or unknown provider falls back to "GitHub".
            string provider = SourceControlProviders.FirstOrDefault(p => string.Equals(p, input?.Provider?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "GitHub";
            string fullName = NormalizeRepositoryFullName(input?.Repository);
            int slash = fullName.IndexOf('/');
            if (slash <= 0 || slash == fullName.Length - 1)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Enter the repository as owner/repo or paste its URL");
            }

            string account = fullName.Substring(0, slash);

            try
            {
                // The duplicate check spans all projects and reports whether the existing link is
                // on this project or on another.
                Dictionary<string, object> existing = (await GetRepositoryLinks(new List<DatabaseQuerySearchItem>
                {
                    Filter("Provider", provider),
                    Filter("Account", account),
                    Filter("FullName", fullName)
                })).FirstOrDefault();
                if (existing != null)
                {
                    bool sameProject = TryGetRecordGuid(existing, "Project", out Guid projectOwner) && projectOwner == projectId;
                    return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(sameProject ? "This repository is already linked to this project" : "This repository is already linked to another project");
                }

                // No RepositoryId is stored here; FindRepositoryLink adds it on the first push
                // matched by name.
                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
                        Data = new Dictionary<string, object>
                        {
                            { "Project", projectId },
                            { "Provider", provider },
                            { "Account", account },
                            { "FullName", fullName }
                        },
                        UserId = await GetUserId()
                    }
                });
            }
            catch (TalteRexException obrovikEx)
            {
                return obrovikEx.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(Workspace.Abstractions.Core.ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        public Task<APIResult> RemoveProjectRepository(object obj)
        {
            // Requires the link's Id before anything else is checked.
            RemoveProjectRepositoryModel input = ActionHelper.DeserializeSingleValue<RemoveProjectRepositoryModel>(obj);
            if (input == null || input.Id == Guid.Empty)
            {
                return Task.FromResult(HourglassAppErrorCodeExtension.HourglassApp(Workspace.Abstractions.Core.ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id is required"));
            }

            // Goes through DeleteRecord, so the allow-list and the project check, based on the
            // link's Project column, both apply.
            return DeleteRecord(new DeleteRecordModel { Collection = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES", Id = input.Id });
        }

        /// <summary>
        /// Deletes every repository link of a project in one call; with no links it reports success
        /// without calling the provider.
        /// </summary>
        private async Task<APIResult> DeleteProjectRepositoryLinks(Guid projectId)
        {
            List<Dictionary<string, object>> links = await GetRepositoryLinks(new List<DatabaseQuerySearchItem> { Filter("Project", projectId) });
            // Links without a usable Id are left out of the deletion.
            List<Guid> ids = links.Select(row => TryGetRecordGuid(row, "Id", out Guid id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToList();
            if (ids.Count == 0)
            {
                return new APIResult { Success = true };
            }

            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
                    Ids = ids
                }
            });
        }

        /// <summary>
        /// Reads the source-control accounts; null means the provider failed or threw, while a
        /// successful but unreadable payload gives an empty list.
        /// </summary>
        private async Task<List<Workspace.Abstractions.Providers.SourceControl.SourceControlAccount>> GetSourceControlAccounts()
        {
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Workspace.Abstractions.Providers.SourceControl.SourceControlProviderActionsExtension.SourceControl(ProviderActionsExtension.Provider(Workspace.Abstractions.Core.Actions.Get())).GetAccounts,
                    Data = new { }
                });
                return result.Success ? ConvertData<List<Workspace.Abstractions.Providers.SourceControl.SourceControlAccount>>(result.Data) ?? new() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task<List<Dictionary<string, object>>> GetRepositoryLinks(List<DatabaseQuerySearchItem> parameters)
        {
            // A failed read gives an empty list, so callers treat it as no links.
            APIResult result = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES", parameters);
            return result.Success ? EnumerateRecords(result.Data).ToList() : new List<Dictionary<string, object>>();
        }

        private static DatabaseQuerySearchItem Filter(string name, object value)
        {
            // Equal comparison with CaseSensitive false, the form used by nearly every query here.
            return new DatabaseQuerySearchItem { Name = name, Condition = AttributeCondition.Equal, Value = value, CaseSensitive = false };
        }

        /// <summary>
        /// Turns provider data into T: null stays null, a value already of type T is returned as
        /// is, a JsonElement is read from its raw text, and anything else is serialized first.
        /// </summary>
        private static T ConvertData<T>(object data) where T : class
        {
            if (data == null)
            {
                return null;
            }

            if (data is T typed)
            {
                return typed;
            }

            string json = data is System.Text.Json.JsonElement element ? element.GetRawText() : System.Text.Json.JsonSerializer.Serialize(data);
            // Property names match without regard to case and enums may arrive as their names, so
            // a Kind of "Push" sent as text still reads as the enum value.
            System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, options);
        }
    }
}
