/*
 * Holds the work-tracking app's shared static configuration and the helpers built on it: starter
 * lookup rows, the install and removal orders of its collections, and sets that group collections
 * by the column that scopes them. The helpers normalize repository and account names, build
 * equality filters, and turn loosely typed action results into typed objects through JSON. A work
 * item keeps one home project in Project and an ordered JSON list of all its projects in
 * WorkItemProjectsColumn, which EnsureWorkItemProjectsColumn adds to the collection lazily.
 * AllocateNextWorkItemIndex hands out one number sequence per organization, under a per-scope
 * semaphore, by reading every counter and work item in scope and storing the highest plus one.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.SourceControl;
using TalteRex.App.Hourglass.Constants;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Hourglass;
public partial class HourglassApp : TalteRexAppBase, IHourglassApp
{
    /// <summary>
    /// One shared error value for a missing attachment. Code and Message carry the same string, and
    /// the instance is reused rather than built per request.
    /// </summary>
    private static readonly ErrorCode AttachmentNotFound = new()
    {
        Code = "MEDIA_NOT_FOUND",
        Message = "MEDIA_NOT_FOUND",
        Type = "Media",
    };

    // How long the cached user list stays fresh.
    private static readonly TimeSpan UsersCacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Works as a thread-safe set: only the keys matter and the byte value carries nothing. Ordinal
    /// comparison makes keys case-sensitive, and being static the set is shared by every instance
    /// in the process and starts empty after a restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> SeededLookups = new(StringComparer.Ordinal);

    // Starter rows for each lookup collection.
    public static readonly List<(string Collection, List<Dictionary<string, object>> Data)> LookupInstallData =
    [
        ("OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS", new List<Dictionary<string, object>>{
            new() { { "Id", HourglassLookupIds.StatusNew }, { "Name", "New" } },
            new() { { "Id", HourglassLookupIds.StatusInSpecification }, { "Name", "In Specification" } },
            new() { { "Id", HourglassLookupIds.StatusOnHold }, { "Name", "On Hold" } },
            new() { { "Id", HourglassLookupIds.StatusActive }, { "Name", "Active" } },
            new() { { "Id", HourglassLookupIds.StatusTestFailed }, { "Name", "Test Failed" } },
            new() { { "Id", HourglassLookupIds.StatusNewArchitecture }, { "Name", "New Architecture" } },
            new() { { "Id", HourglassLookupIds.StatusResolved }, { "Name", "Resolved" } },
            new() { { "Id", HourglassLookupIds.StatusClosed }, { "Name", "Closed" } },
            new() { { "Id", HourglassLookupIds.StatusRemoved }, { "Name", "Removed" } },
        }),
        ("OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES", new List<Dictionary<string, object>>{
            new() { { "Id", HourglassLookupIds.PriorityHighest }, { "Name", "Highest" } },
            new() { { "Id", HourglassLookupIds.PriorityHigh }, { "Name", "High" } },
            new() { { "Id", HourglassLookupIds.PriorityMedium }, { "Name", "Medium" } },
            new() { { "Id", HourglassLookupIds.PriorityLow }, { "Name", "Low" } },
            new() { { "Id", HourglassLookupIds.PriorityLowest }, { "Name", "Lowest" } },
        }),
        ("OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES", new List<Dictionary<string, object>>{
            new() { { "Id", HourglassLookupIds.TypeTask }, { "Name", "Task" } },
            new() { { "Id", HourglassLookupIds.TypeBug }, { "Name", "Bug" } },
            new() { { "Id", HourglassLookupIds.TypeSuggestions }, { "Name", "Suggestions" } },
            new() { { "Id", HourglassLookupIds.TypeGenericBug }, { "Name", "Generic Bug" } },
        }),
        ("OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES", new List<Dictionary<string, object>>{
            new() { { "Id", HourglassLookupIds.CategoryDevelopment }, { "Name", "Development" } },
            new() { { "Id", HourglassLookupIds.CategoryDocumentation }, { "Name", "Documentation" } },
            new() { { "Id", HourglassLookupIds.CategoryImplementation }, { "Name", "Implementation" } },
            new() { { "Id", HourglassLookupIds.CategoryInvestigation }, { "Name", "Investigation" } },
            new() { { "Id", HourglassLookupIds.CategoryTesting }, { "Name", "Testing" } },
        }),
        ("OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES", new List<Dictionary<string, object>>{
            new() { { "Id", HourglassLookupIds.LinkTypeRelated }, { "Name", "Related" }, { "Description", "Related work item" } },
            new() { { "Id", HourglassLookupIds.LinkTypeDuplicate }, { "Name", "Duplicate" }, { "Description", "Duplicate of another work item" } },
            new() { { "Id", HourglassLookupIds.LinkTypeParent }, { "Name", "Parent" }, { "Description", "Parent work item" } },
            new() { { "Id", HourglassLookupIds.LinkTypeChild }, { "Name", "Child" }, { "Description", "Child work item" } },
        }),
    ];

    // Definition files in install order: dependencies before dependents.
    private static readonly List<string> DefinitionFiles =
    [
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
        "OBROVIK_APP_HOURGLASS_TIMESHEETS.json",
    ];

    // The app's collections, dependents before dependencies.
    private static readonly List<string> Collections =
    [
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
        "OBROVIK_APP_HOURGLASS_PROJECTS",
    ];

    // The collections this app owns.
    private static readonly HashSet<string> HourglassOwnCollections = new(StringComparer.Ordinal)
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
        "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
    };

    // Collections whose records only their author may touch.
    private static readonly HashSet<string> AuthorOnlyCollections = new(StringComparer.Ordinal)
    {
        "OBROVIK_APP_HOURGLASS_TIMESHEETS",
        "OBROVIK_APP_HOURGLASS_COMMENTS",
    };

    // Organization isolation per collection: the collection, its
    // organization column and its linked key column.
    private static readonly (string Collection, string Column, string LinkedKeyColumn)[] IsolationDeclarations =
    [
        ("OBROVIK_APP_HOURGLASS_PROJECTS", "Organization", ""),
        ("OBROVIK_APP_HOURGLASS_TIMESHEETS", "Organization", ""),
    ];

    /// <summary>
    /// Collections whose records carry a Project column. WORK_ITEM_INDEX belongs here because
    /// AllocateNextWorkItemIndex writes each counter row with a Project value.
    /// </summary>
    private static readonly HashSet<string> ProjectColumnCollections = new(StringComparer.Ordinal)
    {
        "OBROVIK_APP_HOURGLASS_SPRINTS",
        "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
        "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
        "OBROVIK_APP_HOURGLASS_USER_PROJECTS",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX",
    };

    /// <summary>
    /// Collections whose records refer to a work item. TIMESHEETS is in both this set and
    /// OrganizationCollections, so code that checks these sets one after another finds it in both.
    /// </summary>
    private static readonly HashSet<string> WorkItemColumnCollections = new(StringComparer.Ordinal)
    {
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS",
        "OBROVIK_APP_HOURGLASS_TIMESHEETS",
    };

    /// <summary>
    /// Lists the same collections as IsolationDeclarations, held as a set for fast membership
    /// checks.
    /// </summary>
    private static readonly HashSet<string> OrganizationCollections = new(StringComparer.Ordinal)
    {
        "OBROVIK_APP_HOURGLASS_PROJECTS",
        "OBROVIK_APP_HOURGLASS_TIMESHEETS",
    };

    /// <summary>
    /// The five collections seeded from LookupInstallData; each name here matches one Collection
    /// entry there.
    /// </summary>
    private static readonly HashSet<string> LookupCollections = new(StringComparer.Ordinal)
    {
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES",
    };
    /// <summary>
    /// Matches references such as "OBROVIK#42" in any letter case and captures the digits in group 1.
    /// The lookbehind rejects a match preceded by a letter, digit or underscore, so "xOBROVIK#42" does
    /// not match. The trailing \b rejects digits that run straight into word characters, so
    /// "OBROVIK#12abc" does not match at all, because backtracking to fewer digits still finds no
    /// boundary.
    /// </summary>
    private static readonly Regex WorkItemReferenceRegex = new(@"(?<![A-Za-z0-9_])OBROVIK#(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Supported source control providers.
    private static readonly string[] SourceControlProviders = ["GitHub", "GitLab", "Bitbucket"];

    /// <summary>
    /// A count of one makes this an async mutex shared by every instance in the process. Each
    /// WaitAsync needs exactly one Release, or later waiters block forever.
    /// </summary>
    private static readonly SemaphoreSlim PushLock = new(1, 1);

    // Lazy migration for the Projects column (added on first use, not at
    // install), gated once per app instance - the column persists after the
    // first add.
    private static readonly ConcurrentDictionary<string, byte> ProjectsColumnReady = new(StringComparer.Ordinal);

    // One lock per numbering scope for work item index allocation: the
    // organization, or the project when it has none. Single-host only.
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> IndexLocks = new();

    /// <summary>
    /// Returns null when the action reports failure or throws, and an empty list when it succeeds
    /// with no data. Callers can therefore tell "could not ask" apart from "no accounts", and they
    /// must check for null before iterating.
    /// </summary>
    private async Task<List<SourceControlAccount>> GetSourceControlAccounts()
    {
        try
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().SourceControl().GetAccounts,
                Data = new { },
            }, null);
            if (!result.Success)
            {
                return null;
            }
            // Result data may arrive as a typed list, a JsonElement or another object; ConvertData
            // handles all three.
            return ConvertData<List<SourceControlAccount>>(result.Data) ?? new List<SourceControlAccount>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A failed fetch yields an empty list, which looks the same as a project with no linked
    /// repositories.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> GetRepositoryLinks(List<DatabaseQuerySearchItem> parameters)
    {
        var result = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES", parameters, null);
        return result.Success ? EnumerateRecords(result.Data).ToList() : new List<Dictionary<string, object>>();
    }

    internal static string NormalizeRepositoryFullName(string value)
    {
        // Lowercasing first lets the ordinal ".git" and "git@" checks below also catch upper-case
        // forms. Trailing slashes go first so they cannot leave an empty last segment.
        var name = (value ?? string.Empty).Trim().ToLowerInvariant().TrimEnd('/');
        var schemeIndex = name.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex >= 0)
        {
            name = name.Substring(schemeIndex + 3);
            // Drops the host: everything up to and including the first slash after the scheme.
            var slashIndex = name.IndexOf('/');
            name = slashIndex >= 0 ? name.Substring(slashIndex + 1) : string.Empty;
        }
        else if (name.StartsWith("git@", StringComparison.Ordinal) && name.Contains(':'))
        {
            // SSH form: the owner starts after the colon that follows the host.
            name = name.Substring(name.IndexOf(':') + 1);
        }

        // Only the first two path segments are kept, so deeper paths such as branches or trees are
        // ignored.
        var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return name;
        }

        var repository = parts[1].EndsWith(".git", StringComparison.Ordinal)
            ? parts[1].Substring(0, parts[1].Length - 4)
            : parts[1];
        return parts[0] + "/" + repository;
    }

    /// <summary>
    /// Null becomes an empty string, so account names can be compared without null checks.
    /// </summary>
    private static string NormalizeAccountName(string value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Every filter built here is an equality test that ignores case, whatever the value's type.
    /// </summary>
    private static DatabaseQuerySearchItem Filter(string name, object value)
    {
        return new DatabaseQuerySearchItem
        {
            Name = name,
            Condition = AttributeCondition.Equal,
            Value = value,
            CaseSensitive = false,
        };
    }

    /// <summary>
    /// Returns the same reference when data is already a T, and the raw text when data is a
    /// JsonElement, which avoids re-serializing it; anything else goes through a
    /// serialize-then-deserialize round trip. Property names match regardless of case and enums may
    /// arrive as strings. Null input gives null, and JSON of the wrong shape throws from the
    /// deserializer.
    /// </summary>
    private static T ConvertData<T>(object data) where T : class
    {
        if (data == null)
        {
            return default;
        }
        if (data is T typed)
        {
            return typed;
        }

        var json = data is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(data);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new JsonStringEnumConverter());
        return JsonSerializer.Deserialize<T>(json, options);
    }

    /// <summary>
    /// Marks the column ready only after success or an "already exists" answer, so later calls skip
    /// the database action. Any other failure is only logged and not recorded, so the next call
    /// tries again. Two concurrent first calls may both send AddAttribute; the second one's
    /// "already exists" answer is accepted.
    /// </summary>
    private async Task EnsureWorkItemProjectsColumn()
    {
        // The key is the instance id, so each app instance in the process runs its own one-time
        // check.
        var key = _componentContext.Environment.InstanceId.ToString();
        if (ProjectsColumnReady.ContainsKey(key))
        {
            return;
        }

        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().AddAttribute,
            Data = new AddAttributeModel
            {
                Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
                AttributeInfo = new AttributeInfo
                {
                    Name = WorkItemProjectsColumn,
                    Datatype = AttributeDataType.LongText,
                    IsRequired = false,
                    IsUnique = false,
                    IsForeignKey = false,
                },
            },
        }, null);

        if (result.Success || result.ErrorCode == ErrorCodes.Get().Database().ATTRIBUTE_ALREADY_EXISTS.Code)
        {
            ProjectsColumnReady.TryAdd(key, 0);
        }
        else
        {
            _logger.LogWarning("Could not add the Projects column to work items: {Message}", result.Message);
        }
    }

    /// <summary>
    /// Builds the home project first, then the listed projects in order without duplicates. For
    /// example, Project A with a list of [B, A, C] gives [A, B, C].
    /// </summary>
    private static List<Guid> WorkItemProjectIds(Dictionary<string, object> record)
    {
        var ids = new List<Guid>();
        if (TryGetRecordGuid(record, "Project", out var homeProject))
        {
            ids.Add(homeProject);
        }
        if (record.TryGetValue(WorkItemProjectsColumn, out var raw))
        {
            foreach (var id in ParseProjectList(raw))
            {
                if (!ids.Contains(id))
                {
                    ids.Add(id);
                }
            }
        }
        return ids;
    }

    /// <summary>
    /// Case order matters. A string is also IEnumerable of chars, so the string case must come
    /// before the IEnumerable case to be parsed as text. A Guid is matched before both.
    /// </summary>
    private static List<Guid> ParseProjectList(object raw)
    {
        var ids = new List<Guid>();
        if (raw == null)
        {
            return ids;
        }

        switch (raw)
        {
            case Guid guid:
                AddGuid(guid.ToString(), ref ids);
                break;
            case string text:
                AddFromText(text, ref ids);
                break;
            case JsonElement element:
                AddFromJsonElement(element, ref ids);
                break;
            case IEnumerable items:
                foreach (var item in items)
                {
                    AddGuid(item?.ToString(), ref ids);
                }
                // If no item produced an id, the whole value is tried once more through its text.
                if (ids.Count == 0)
                {
                    AddFromText(raw.ToString() ?? "", ref ids);
                }
                break;
            default:
                AddFromText(raw.ToString() ?? "", ref ids);
                break;
        }
        return ids;
    }

    /// <summary>
    /// Rewrites data so that Project holds the home project and WorkItemProjectsColumn holds a JSON
    /// array of ID strings with the home project first. The home is the incoming Project, else the
    /// first listed project, else the existing record's Project. Returns false and leaves data
    /// untouched when none of these exists.
    /// </summary>
    private static bool NormalizeWorkItemProjects(Dictionary<string, object> data, Dictionary<string, object> existing)
    {
        Guid home;
        var hasProjects = data.TryGetValue(WorkItemProjectsColumn, out var raw);
        // With no incoming list on an update, the existing record's projects carry over, so a
        // partial update keeps its memberships.
        var projects = hasProjects
            ? ParseProjectList(raw)
            : existing != null ? WorkItemProjectIds(existing) : new List<Guid>();

        if (TryGetRecordGuid(data, "Project", out var project))
        {
            home = project;
            // Moving the home without sending a list drops the old home. For example, if the
            // existing record has Project A and list [A, C] and the update sends Project B, the
            // result is [B, C]. When a list is sent, the old home stays only if that list names
            // it.
            if (!hasProjects && existing != null && TryGetRecordGuid(existing, "Project", out var previousHome) && previousHome != project)
            {
                projects.Remove(previousHome);
            }
        }
        else if (projects.Count > 0)
        {
            home = projects[0];
        }
        else if (existing != null && TryGetRecordGuid(existing, "Project", out var existingHome))
        {
            home = existingHome;
        }
        else
        {
            return false;
        }

        var ordered = new List<Guid> { home };
        ordered.AddRange(projects.Where(id => id != home));
        data["Project"] = home;
        data[WorkItemProjectsColumn] = JsonSerializer.Serialize(ordered.Select(id => id.ToString()));
        return true;
    }

    /// <summary>
    /// Numbers are shared by all projects of the project's organization, or belong to the project
    /// alone when it has none. For example, suppose P1 and P2 share an organization, P1's counter
    /// is 7, P2's counter is 9 and a P2 work item has Index 11. The method then returns 12 and
    /// stores 12 in P1's counter.
    /// </summary>
    private async Task<int> AllocateNextWorkItemIndex(Guid projectId, Guid userId)
    {
        var organizationId = await OrganizationOfProject(projectId);
        var organizationProjects = organizationId == Guid.Empty
            ? new HashSet<Guid>()
            : await ProjectIdsOfOrganization(organizationId);
        // Ensures the project itself is in scope even when it is missing from its organization's
        // project list.
        organizationProjects.Add(projectId);

        // The lock key is the same scope used for numbering, so allocations in one organization
        // run one at a time while different organizations proceed in parallel.
        var gate = IndexLocks.GetOrAdd(organizationId == Guid.Empty ? projectId : organizationId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            var highest = 0;
            Dictionary<string, object> ownCounter = null;

            // Both collections are read in full and filtered in memory. A failed fetch aborts the
            // allocation.
            var counters = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX", null, null);
            if (!counters.Success)
            {
                throw new InvalidOperationException("Failed to read work item index counters");
            }
            foreach (var counter in EnumerateRecords(counters.Success ? counters.Data : null))
            {
                if (TryGetRecordGuid(counter, "Project", out var counterProject) && organizationProjects.Contains(counterProject))
                {
                    if (counterProject == projectId)
                    {
                        ownCounter = counter;
                    }
                    highest = Math.Max(highest, ReadIndex(counter));
                }
            }

            // Work items are scanned too, so a new number is never below an index already stored
            // on a work item, even one that no counter recorded.
            var workItems = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEMS", null, null);
            if (!workItems.Success)
            {
                throw new InvalidOperationException("Failed to read work items for index allocation");
            }
            foreach (var workItem in EnumerateRecords(workItems.Success ? workItems.Data : null))
            {
                if (TryGetRecordGuid(workItem, "Project", out var workItemProject) && organizationProjects.Contains(workItemProject))
                {
                    highest = Math.Max(highest, ReadIndex(workItem));
                }
            }

            var allocatedIndex = highest + 1;
            APIResult saveResult;
            // Updates the project's own counter row when one exists with a readable Id; otherwise
            // inserts a new counter row for the project.
            if (ownCounter != null && TryGetRecordGuid(ownCounter, "Id", out var counterId))
            {
                saveResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX",
                        Id = counterId,
                        Data = new Dictionary<string, object> { { "Index", allocatedIndex } },
                    },
                }, null);
            }
            else
            {
                saveResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX",
                        Data = new Dictionary<string, object> { { "Project", projectId }, { "Index", allocatedIndex } },
                        UserId = userId,
                    },
                }, null);
            }

            // Throwing stops the caller from using a number that was never saved. The finally
            // block still releases the lock.
            if (!saveResult.Success)
            {
                throw new InvalidOperationException(saveResult.Message ?? "Failed to allocate work item index");
            }
            return allocatedIndex;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// A missing, null or non-integer Index reads as 0. The value is parsed from its text, so both
    /// 12 and "12" give 12.
    /// </summary>
    private static int ReadIndex(Dictionary<string, object> row)
    {
        if (!row.TryGetValue("Index", out var value) || !int.TryParse(value?.ToString(), out var index))
        {
            return 0;
        }
        return index;
    }

    /// <summary>
    /// Records without a readable Id are dropped. The Organization filter compares without regard
    /// to case, as every Filter does.
    /// </summary>
    private async Task<HashSet<Guid>> ProjectIdsOfOrganization(Guid organizationId)
    {
        var result = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECTS", new List<DatabaseQuerySearchItem> { Filter("Organization", organizationId) }, null);
        return EnumerateRecords(result.Success ? result.Data : null)
            .Select(project => TryGetRecordGuid(project, "Id", out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToHashSet();
    }
}
