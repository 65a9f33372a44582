/*
 * Serves a tracker's attachment downloads and listings, checks attachment writes, makes every
 * attached media file private, and builds the caller's startup payload. A download is allowed only
 * if the caller uploaded the media or can see at least one work item that links to it. Any refusal
 * or missing media returns the same not-found result. The startup payload starts all collection
 * reads at once, then filters them through KeepVisible. Lookup lists share one cache entry per
 * collection; that entry is cleared after seeding and after every successful write to a lookup
 * collection.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using TalteRex.App.Hourglass.Extensions;
using TalteRex.App.Hourglass.Models;
using TalteRex.Abstractions.Providers.LayeredCache;
using GetRecordsModel = TalteRex.Abstractions.Providers.Database.GetRecordsModel;
namespace TalteRex.App.Hourglass
{
    public partial class HourglassApp : TalteRexAppBase, IHourglassApp
    {
        /// <summary>
        /// Media provider action codes; the media record is always fetched and changed through
        /// these actions and never read from the database directly.
        /// </summary>
        private const string MediaGetMediaById = "OBROVIK_PROVIDER_MEDIA_GET_MEDIA_BY_ID";
        private const string MediaUpdateMediaDetails = "OBROVIK_PROVIDER_MEDIA_UPDATE_MEDIA_DETAILS";
        private const string MediaDownload = "OBROVIK_PROVIDER_MEDIA_DOWNLOAD";
        private const string UserIdItemKey = "OBROVIK_APP_HOURGLASS_USER_ID";
        private const string UsersCacheKey = "users:directory:v2";
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Gives access to actions, the cache and the environment's InstanceId; every provider call
        /// and cache read in this class goes through it.
        /// </summary>
        private readonly IComponentContext _componentContext;
        private readonly ILogger<HourglassApp> _logger;
        internal const string ManageAllProjectsAction = "OBROVIK_APP_HOURGLASS_MANAGE_ALL_PROJECTS";
        internal const string ViewHrTimesheetsAction = "OBROVIK_APP_HOURGLASS_VIEW_HR_TIMESHEETS";
        private const string ManagerItemKey = "OBROVIK_APP_HOURGLASS_IS_MANAGER";
        private const string VisibleProjectsItemKey = "OBROVIK_APP_HOURGLASS_VISIBLE_PROJECTS";

        private const string NexusGetChannels = "OBROVIK_APP_NEXUS_GET_CHANNELS";
        private const string NexusGetMe = "OBROVIK_APP_NEXUS_GET_ME";
        private const string NexusShare = "OBROVIK_APP_NEXUS_SHARE_TO_CONVERSATION";
        private const string ActiveOrganizationItemKey = "OBROVIK_APP_HOURGLASS_ACTIVE_ORGANIZATION";
        private const string OrganizationProjectsItemKey = "OBROVIK_APP_HOURGLASS_ORGANIZATION_PROJECTS";
        /// <summary>
        /// Also used as the key for the full visible project list in the GetBootstrap payload.
        /// </summary>
        internal const string WorkItemProjectsColumn = "Projects";

        /// <summary>
        /// Checks permission before starting the download, so the media provider never streams a
        /// file the caller may not read.
        /// </summary>
        public async Task<APIResult> DownloadAttachment(object obj)
        {
            try
            {
                // A missing or unreadable payload gives a null input, which becomes Guid.Empty and
                // then the not-found result.
                var input = ActionHelper.DeserializeSingleValue<DownloadAttachmentModel>(obj);
                var mediaId = input?.Id ?? Guid.Empty;

                // An empty id and a forbidden id get the same result, so a caller cannot tell
                // whether a media id exists.
                if (mediaId == Guid.Empty || !await CanReadAttachment(mediaId))
                {
                    return AttachmentNotFound.GetAPIResult();
                }

                // The provider's download result is returned unchanged, including any failure it
                // reports.
                return await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = MediaDownload,
                        Data = new Dictionary<string, object?> { ["Id"] = mediaId }
                    });
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any other exception becomes the generic error, with the exception message passed
                // along.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Lists a work item's attachment links and adds each linked media record's Name as
        /// FileName.
        /// </summary>
        public async Task<APIResult> GetWorkItemAttachments(object obj)
        {
            // With forceVisibility false, the usual visibility checks of GetWorkItemRelatedRecords
            // apply; a failed read is passed straight through.
            var result = await GetWorkItemRelatedRecords(obj, "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS", commentFilter: false);
            if (!result.Success)
            {
                return result;
            }

            var rows = EnumerateRecords(result.Data).ToList();
            foreach (var row in rows)
            {
                // This costs one media provider call per row; a row whose Media is not a Guid, or
                // whose media lookup fails, is returned without FileName.
                if (TryGetRecordGuid(row, "Media", out var mediaId) &&
                    await GetMediaRecord(mediaId) is { } media)
                {
                    // A media record without a Name gets an empty string rather than null.
                    row["FileName"] = media.GetValueOrDefault("Name")?.ToString() ?? "";
                }
            }

            // Data is replaced with the list that was just edited, so the added FileName values
            // reach the caller.
            result.Data = rows;
            return result;
        }

        /// <summary>
        /// Returns true for the uploader, or for anyone who can see any work item linked to the
        /// media.
        /// </summary>
        private async Task<bool> CanReadAttachment(Guid mediaId)
        {
            var userId = await GetUserId();
            // An unknown caller is refused before any media lookup runs.
            if (userId == Guid.Empty)
            {
                return false;
            }

            // MediaUploader returns Guid.Empty for missing media, and that can never equal the
            // non-empty userId checked above.
            if (await MediaUploader(mediaId) == userId)
            {
                return true;
            }

            // Finds every attachment link that points at this media; one file can be attached to
            // several work items.
            var links = await FetchCollectionRecords(
                "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS",
                new List<DatabaseQuerySearchItem> { Filter("Media", mediaId) });
            // A failed link read yields no rows, so only the uploader can read the media.
            var workItemIds = EnumerateRecords(links.Success ? links.Data : null)
                .Select(row => TryGetRecordGuid(row, "WorkItem", out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .Distinct();

            // Stops at the first visible work item. Example: media linked to items A and B, where
            // the caller sees only B, is allowed after A is checked and fails.
            foreach (var workItemId in workItemIds)
            {
                if (await CanSeeWorkItem(workItemId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Enforces the attachment rule on writes: a Work Item Attachment must point at
        /// media the current user uploaded. Returns the refusal result, or null when the
        /// write may proceed.
        /// </summary>
        private async Task<APIResult?> RefuseForeignAttachment(string collection, Dictionary<string, object?>? data)
        {
            // Writes to other collections, and writes whose data does not touch Media, are not
            // checked here.
            if (collection != "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS" || data == null || !data.ContainsKey("Media"))
            {
                return null;
            }

            if (!TryGetRecordGuid(data, "Media", out var mediaId))
            {
                // Media is present but not a readable Guid, so the write is rejected as invalid
                // data and not as not-found.
                return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Media");
            }

            var userId = await GetUserId();
            // A caller with an empty id is always refused. The root check runs only when the
            // caller is not the uploader.
            if (userId != Guid.Empty && (await MediaUploader(mediaId) == userId || await IsCurrentUserRoot()))
            {
                return null;
            }

            // Same result as downloads, so the error cannot be used to enumerate media ids.
            return AttachmentNotFound.GetAPIResult();
        }

        /// <summary>
        /// Gives the CreatedBy Guid of the media record, or Guid.Empty when the record or its field
        /// cannot be read.
        /// </summary>
        private async Task<Guid> MediaUploader(Guid mediaId)
        {
            var media = await GetMediaRecord(mediaId);
            return media is not null && TryGetRecordGuid(media, "CreatedBy", out var createdBy)
                ? createdBy
                : Guid.Empty;
        }

        /// <summary>
        /// Runs the media provider's GetMediaById, accepting either the record itself
        /// or a collection holding it.
        /// </summary>
        private async Task<Dictionary<string, object?>?> GetMediaRecord(Guid mediaId)
        {
            var result = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = MediaGetMediaById,
                    Data = new Dictionary<string, object?> { ["Id"] = mediaId }
                });
            if (!result.Success)
            {
                return null;
            }

            // A result that is not a single record is treated as a list, and its first row is
            // taken; an empty list gives null.
            return result.Data as Dictionary<string, object?> ?? EnumerateRecords(result.Data).FirstOrDefault();
        }

        /// <summary>
        /// Version migration that sets every media file referenced by a work-item attachment link
        /// to Private. It takes the context as a parameter because the method is static.
        /// </summary>
        private static async Task<APIResult> MakeAttachmentsPrivateAsync(IComponentContext componentContext)
        {
            var links = await componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS",
                        Parameters = new List<DatabaseQuerySearchItem>(),
                        SelectSettings = new SelectSettings { PageSize = 0, Page = 0 }
                    }
                });
            if (!links.Success)
            {
                // No attachment collection yet - nothing to migrate.
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult();
            }

            // A HashSet means media attached to several work items is updated once. Rows without a
            // Media Guid are skipped.
            var mediaIds = EnumerateRecords(links.Data)
                .Select(row => TryGetRecordGuid(row, "Media", out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToHashSet();
            var failed = 0;
            foreach (var mediaId in mediaIds)
            {
                var result = await componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = MediaUpdateMediaDetails,
                        Data = new Dictionary<string, object?>
                        {
                            ["MediaId"] = mediaId,
                            ["Visibility"] = "Private"
                        }
                    });
                // A failed update is counted and logged, and the loop goes on. The migration still
                // reports VERSION_UPDATED. Example: 4 distinct media with 1 failure logs "3 of 4".
                if (!result.Success)
                {
                    failed++;
                    Console.WriteLine($"[Hourglass] Could not make attachment {mediaId} private: {result.ErrorCode} {result.Message}");
                }
            }

            Console.WriteLine($"[Hourglass] Attachments made private: {mediaIds.Count - failed} of {mediaIds.Count}");
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult();
        }

        /// <summary>
        /// GetLookupRecords, EnsureLookupSeeded and AfterWrite all build the key here, so eviction
        /// always hits the entry that reads fill. Example:
        /// "lookup:v2:OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS".
        /// </summary>
        private static string LookupCacheKey(string collection) => "lookup:v2:" + collection;

        public async Task<APIResult> GetBootstrap(object obj)
        {
            try
            {
                var userId = await GetUserId();
                // Awaited before any read starts, and its result is discarded. It completes before
                // the concurrent reads below begin.
                await VisibleProjectIds();
                // These tasks are started without being awaited, so all ten reads run at the same
                // time.
                var projectsTask = FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECTS");
                var workItemsTask = FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEMS");
                var sprintsTask = FetchCollectionRecords("OBROVIK_APP_HOURGLASS_SPRINTS");
                var userProjectsTask = FetchCollectionRecords("OBROVIK_APP_HOURGLASS_USER_PROJECTS");
                var usersTask = GetUserDirectory();
                var statusTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS");
                var prioritiesTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES");
                var categoriesTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES");
                var typesTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES");
                var linkTypesTask = GetLookupRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES");
                // Once WhenAll completes, the .Result reads below do not block. An exception from
                // any task is rethrown here and handled by the catch blocks.
                await Task.WhenAll(projectsTask, workItemsTask, sprintsTask, userProjectsTask, usersTask, statusTask, prioritiesTask, categoriesTask, typesTask, linkTypesTask);
                var projects = await KeepVisible(projectsTask.Result, "OBROVIK_APP_HOURGLASS_PROJECTS");
                var userProjects = await KeepVisible(userProjectsTask.Result, "OBROVIK_APP_HOURGLASS_USER_PROJECTS");

                // Projects the caller is an explicit member of.
                var memberOf = new HashSet<Guid>();
                // Membership is read from the unfiltered user-project rows. Only rows whose User
                // is the caller count.
                foreach (var row in EnumerateRecords(userProjectsTask.Result.Success ? userProjectsTask.Result.Data : null))
                {
                    if (TryGetRecordGuid(row, "User", out var rowUserId) && rowUserId == userId && TryGetRecordGuid(row, "Project", out var projectId))
                    {
                        memberOf.Add(projectId);
                    }
                }
                // Because memberOf is matched against the filtered projects, a membership in a
                // project the caller cannot see never appears in MyProjects.
                var myProjects = EnumerateRecords(projects.Success ? projects.Data : null)
                    .Where(project => TryGetRecordGuid(project, "Id", out var projectId) && memberOf.Contains(projectId))
                    .ToList();

                // Each list passes through RowsOrEmpty, so one failed read gives an empty list and
                // does not fail the whole payload.
                return new APIResult
                {
                    Success = true,
                    Data = new Dictionary<string, object?>
                    {
                        [WorkItemProjectsColumn] = RowsOrEmpty(projects),
                        ["MyProjects"] = myProjects,
                        ["WorkItems"] = RowsOrEmpty(await KeepVisible(workItemsTask.Result, "OBROVIK_APP_HOURGLASS_WORK_ITEMS")),
                        ["Sprints"] = RowsOrEmpty(await KeepVisible(sprintsTask.Result, "OBROVIK_APP_HOURGLASS_SPRINTS")),
                        ["UserProjects"] = RowsOrEmpty(userProjects),
                        ["Users"] = RowsOrEmpty(usersTask.Result),
                        ["WorkItemStatus"] = RowsOrEmpty(statusTask.Result),
                        ["WorkItemPriorities"] = RowsOrEmpty(prioritiesTask.Result),
                        ["WorkItemCategories"] = RowsOrEmpty(categoriesTask.Result),
                        ["WorkItemTypes"] = RowsOrEmpty(typesTask.Result),
                        ["WorkItemLinkTypes"] = RowsOrEmpty(linkTypesTask.Result)
                    }
                };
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
        /// Data is returned as it is, so its shape is whatever the read produced; only a failure or
        /// null Data becomes an empty list.
        /// </summary>
        private static object RowsOrEmpty(APIResult result) =>
            result.Success && result.Data != null ? result.Data : new List<Dictionary<string, object?>>();

        /// <summary>
        /// Lookups are instance-wide, so read and returned in full - no visibility filter.
        /// Seeds the collection first when needed.
        /// </summary>
        private async Task<APIResult> GetLookupRecords(string collection)
        {
            // Seeding runs before the cache read, so the first read of an empty lookup can see the
            // seeded rows.
            await EnsureLookupSeeded(collection);
            APIResult? uncached = null;
            var rows = await _componentContext.Cache.GetOrCreateAsync(
                LookupCacheKey(collection),
                async () =>
                {
                    // The factory returns null for a failed or empty read and keeps that read's
                    // result in uncached.
                    var result = await FetchCollectionRecords(collection);
                    var list = result.Success ? EnumerateRecords(result.Data).ToList() : new List<Dictionary<string, object?>>();
                    if (list.Count == 0)
                    {
                        uncached = result; // surface the real read result
                        return null;
                    }
                    return list;
                },
                CacheProfile.Reference);
            // When the factory ran, its own result is returned. If the cache gave back an empty
            // list without running the factory, one fresh read is made. Example: an empty status
            // collection returns its successful empty read.
            if (rows == null || rows.Count == 0)
            {
                return uncached ?? await FetchCollectionRecords(collection);
            }
            return new APIResult { Success = true, Data = rows };
        }

        /// <summary>
        /// Seeds an instance's Work Item lookups at most once per process, clearing the
        /// flag on failure so the seed retries on the next read.
        /// </summary>
        private async Task EnsureLookupSeeded(string collection)
        {
            if (!IsLookupCollection(collection))
            {
                return;
            }
            var key = $"{_componentContext.Environment.InstanceId}:{collection}";
            // Only the first caller per key goes on to seed. Later callers return at once, even
            // while that first seed is still running.
            if (!SeededLookups.TryAdd(key, 0))
            {
                return;
            }
            try
            {
                await EnsureLookupDataExists(collection);
                // Evicts any list cached before seeding, so the next read sees the seeded rows.
                await _componentContext.Cache.RemoveAsync(LookupCacheKey(collection));
            }
            catch
            {
                // The flag is removed so the next read tries again, and the exception is rethrown
                // to the caller's catch blocks.
                SeededLookups.TryRemove(key, out _);
                throw;
            }
        }

        /// <summary>
        /// Only a successful write to a lookup collection evicts that lookup's cached list. The
        /// result is returned unchanged.
        /// </summary>
        private async Task<APIResult> AfterWrite(string collection, APIResult result)
        {
            if (result.Success && LookupCollections.Contains(collection))
            {
                await _componentContext.Cache.RemoveAsync(LookupCacheKey(collection));
            }
            return result;
        }

        private async Task<APIResult> GetUserDirectory()
        {
            string cacheKey;
            try
            {
                // If the key cannot be built, the directory read fails with that error and no
                // cache access is made.
                cacheKey = await UserDirectoryCacheKey();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }

            var cached = await _componentContext.Cache.GetAsync<List<Dictionary<string, object?>>>(cacheKey);
            // An empty cached list counts as a miss.
            if (cached is { Count: > 0 })
            {
                return new APIResult { Success = true, Data = cached };
            }

            var loaded = await LoadUserDirectory();
            if (loaded.Success && loaded.Data is List<Dictionary<string, object?>> users && users.Count > 0)
            {
                // Only a non-empty load is cached, with the Volatile profile and UsersCacheTtl; an
                // empty or failed load is returned but not stored, so the next call loads again.
                await _componentContext.Cache.SetAsync(cacheKey, users, CacheProfile.Volatile, l2TtlOverride: UsersCacheTtl);
            }

            return loaded;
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
                        Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).ListUsers,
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
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        public override string GetCode()
        {
            return "OBROVIK_APP_HOURGLASS";
        }

        public override void Load()
        {
            // Loading only sets Status to COMPONENT_LOADED; nothing else is set up.
            Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
        {
            // The configs are ignored, and the method always reports success.
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }
    }
}
