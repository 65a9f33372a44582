/*
 * Installs and removes the app's collections and lookup data, and serves its read actions, each
 * scoped by visibility, membership, organization or permission checks. The host drives Install and
 * UnInstall phase by phase, and every phase runs its database actions in a loop, returning the
 * first failed result as soon as it appears. The read methods either pass the request to
 * GetCollectionRecords and then filter the result through KeepVisible, or build their own search
 * items for FetchCollectionRecords. Several of them merge or filter records in memory. Most of
 * them turn TalteRexException and other exceptions into APIResult values instead of
 * letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Hourglass;
using TalteRex.App.Hourglass.Extensions;
using TalteRex.App.Hourglass.Models;

namespace TalteRex.App.Hourglass
{
    public partial class HourglassApp : TalteRexAppBase, IHourglassApp
    {
        #region Life Cycle
        /// <summary>
        /// The Schema phase creates one collection per definition file. PostInstall then registers
        /// the same files' collection information and inserts the built-in lookup records, so it
        /// expects the collections from the Schema phase to exist. PreInstall, and any phase value
        /// not tested below, returns a success code without doing any work.
        /// </summary>
        public async override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            try
            {
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // Each definition file is read from the installation storage and handed to the
                    // database provider as the collection definition.
                    foreach (string file in DefinitionFiles)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file)
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        // A failure stops the loop at that file. Collections created for earlier
                        // files in this loop are not removed here.
                        if (!result.Success) return result;
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.PostInstall)
                {
                    foreach (string file in DefinitionFiles)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file)
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success) return result;
                    }

                    // The installing user, when known, is recorded on the built-in lookup records.
                    Guid userId = Guid.Empty;
                    // The Id may arrive as a Guid or as any value whose ToString parses as one;
                    // for example, a string form of a Guid is parsed here. Anything else leaves
                    // userId as Guid.Empty.
                    if (user != null && user.TryGetValue("Id", out object? idValue) && idValue != null)
                    {
                        if (idValue is Guid guid)
                        {
                            userId = guid;
                        }
                        else if (Guid.TryParse(idValue.ToString(), out Guid parsedId))
                        {
                            userId = parsedId;
                        }
                    }

                    // LookupInstallData yields collection and record-list pairs, and each
                    // collection gets a single InsertMultipleRecords action with all of its
                    // records.
                    foreach (var (collection, records) in LookupInstallData)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                            Data = new InsertMutipleRecordsModel
                            {
                                Collection = collection,
                                Data = records,
                                UserId = userId
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success) return result;
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                // Any exception thrown in any phase ends up here, with its message appended to the
                // generic error.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("App install failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Reverses Install in the mirrored order. The Data phase deletes each collection's
        /// registered information under this app's code, and PostUninstall then drops the
        /// collections themselves.
        /// </summary>
        public async override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    // Iterates Collections by name, not DefinitionFiles as Install does, so both
                    // lists must name the same set of collections for removal to match
                    // installation.
                    foreach (string collection in Collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = GetCode(),
                                CollectionName = collection
                            },
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success) return result;
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.PostUninstall)
                {
                    foreach (string collection in Collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collection
                            },
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        // As with Install, the first failed drop ends the phase, and collections
                        // dropped before it stay dropped.
                        if (!result.Success) return result;
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("App uninstall failed: " + exception.Message);
            }
        }
        #endregion

        #region Hourglass app methods
        public async Task<APIResult> GetProjects(object? obj)
        {
            // The same collection name goes both to the fetch and to KeepVisible, so the
            // visibility filter applies the project rules.
            return await KeepVisible(await GetCollectionRecords(obj, "OBROVIK_APP_HOURGLASS_PROJECTS"), "OBROVIK_APP_HOURGLASS_PROJECTS");
        }

        public async Task<APIResult> GetWorkItems(object? obj)
        {
            return await KeepVisible(await GetCollectionRecords(obj, "OBROVIK_APP_HOURGLASS_WORK_ITEMS"), "OBROVIK_APP_HOURGLASS_WORK_ITEMS");
        }

        public async Task<APIResult> GetSprints(object? obj)
        {
            return await KeepVisible(await GetCollectionRecords(obj, "OBROVIK_APP_HOURGLASS_SPRINTS"), "OBROVIK_APP_HOURGLASS_SPRINTS");
        }

        // History and comments both hang off a work item, so one shared body serves both.
        public Task<APIResult> GetWorkItemComments(object? obj)
        {
            // Comments are requested newest first, while history below is requested in the
            // opposite order.
            return GetWorkItemRelatedRecords(obj, "OBROVIK_APP_HOURGLASS_COMMENTS", commentFilter: true);
        }

        public Task<APIResult> GetWorkItemHistory(object? obj)
        {
            return GetWorkItemRelatedRecords(obj, "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY", commentFilter: false);
        }

        // Item detail reads Outgoing (links it made) and Incoming (links made about it) as two collection calls, then
        // merges them.
        public async Task<APIResult> GetWorkItemLinks(object? obj)
        {
            Guid workItemId;
            // A null obj, or a request without WorkItem, reaches TryParseWorkItemId as null, and
            // the request is rejected before any visibility check or fetch.
            if (!TryParseWorkItemId(obj?.DeserializeSingleValue<GetWorkItemRelatedModel>()?.WorkItem, out workItemId))
            {
                return ErrorCodes.Get().HourglassApp().DATA_NOT_VALID.GetAPIResult("WorkItem is required");
            }
            // A work item the caller cannot see gets the generic "Work item not found" message
            // rather than a permission error.
            if (!await CanSeeWorkItem(workItemId))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Work item not found");
            }
            try
            {
                // No select settings are passed to either query, so both link queries run without
                // a page size.
                APIResult outgoing = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS", new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "WorkItem",
                        Condition = AttributeCondition.Equal,
                        Value = workItemId,
                        CaseSensitive = false
                    }
                }, null);
                // If the outgoing query fails, the incoming query never runs.
                if (!outgoing.Success) return outgoing;

                APIResult incoming = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS", new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "LinkedWorkItem",
                        Condition = AttributeCondition.Equal,
                        Value = workItemId,
                        CaseSensitive = false
                    }
                }, null);
                if (!incoming.Success) return incoming;

                // Dedupe by link id, so a link found by both calls appears once.
                Dictionary<Guid, Dictionary<string, object>> merged = new Dictionary<Guid, Dictionary<string, object>>();
                // Records without a parseable Id are dropped from the merged list. Outgoing
                // records go in first, so when the same link id comes back from both queries, the
                // outgoing copy is kept. For example, a link whose WorkItem and LinkedWorkItem are
                // both this item appears once.
                foreach (Dictionary<string, object> item in EnumerateRecords(outgoing.Data))
                {
                    if (TryGetRecordGuid(item, "Id", out Guid id))
                    {
                        merged[id] = item;
                    }
                }
                foreach (Dictionary<string, object> item in EnumerateRecords(incoming.Data))
                {
                    if (TryGetRecordGuid(item, "Id", out Guid id) && !merged.ContainsKey(id))
                    {
                        merged[id] = item;
                    }
                }
                // The outgoing result object is reused, so everything except Data comes from the
                // first query.
                outgoing.Data = merged.Values.ToList();
                return outgoing;
            }
            catch (TalteRexException hourglassException)
            {
                return hourglassException.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        // The caller's own timesheets in the active organization.
        public async Task<APIResult> GetTimesheets(object? obj)
        {
            GetRecordsRequestModel? request = obj?.DeserializeSingleValue<GetRecordsRequestModel>();
            // When the request carries no select settings, PageSize and Page default to 0.
            SelectSettings selectSettings = request?.SelectSettings ?? new SelectSettings() { PageSize = 0, Page = 0 };
            try
            {
                // The user id is looked up inside the try, so a failure here becomes an APIResult
                // instead of an exception.
                Guid userId = await GetUserId();
                List<DatabaseQuerySearchItem> searchItems = new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem
                    {
                        // The CreatedBy filter on the caller and the Organization filter from
                        // Filter are passed together. A caller can therefore never ask for another
                        // user's sheets through this action.
                        Name = "CreatedBy",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                        CaseSensitive = false
                    },
                    Filter("Organization", await ActiveOrganizationIdAsync())
                };
                return await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_TIMESHEETS", searchItems, selectSettings);
            }
            catch (TalteRexException hourglassException)
            {
                return hourglassException.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        // The HR surface: every member's timesheets, optionally one member's. Deliberately a separate action from
        // GetTimesheets, which only ever returns the caller's own.
        public async Task<APIResult> GetHrTimesheets(object? obj)
        {
            try
            {
                // Root is checked first, and IsCallerAllowed runs only for non-root callers. This
                // try catches only TalteRexException, so any other exception from these
                // checks leaves the method.
                if (!await IsCurrentUserRoot() && !await IsCallerAllowed(ViewHrTimesheetsAction))
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("You do not have permission to view HR timesheets");
                }
            }
            catch (TalteRexException hourglassException)
            {
                return hourglassException.GetAPIResult();
            }
            GetHrTimesheetsRequestModel? recordsRequest = obj?.DeserializeSingleValue<GetHrTimesheetsRequestModel>();
            // Unlike GetTimesheets, an obj that cannot be deserialized still proceeds here, with a
            // default SelectSettings.
            SelectSettings selectSettings = recordsRequest?.SelectSettings ?? new SelectSettings() { PageSize = 0, Page = 0 };
            try
            {
                List<DatabaseQuerySearchItem> searchItems = new List<DatabaseQuerySearchItem>
                {
                    Filter("Organization", await ActiveOrganizationIdAsync())
                };
                // The CreatedBy filter is added only when User is non-blank, parses as a Guid and
                // is not Guid.Empty. For example, User "abc" fails to parse, so the query returns
                // every member's timesheets in the organization rather than an error.
                if (!string.IsNullOrWhiteSpace(recordsRequest?.User) && Guid.TryParse(recordsRequest.User, out Guid userId) && userId != Guid.Empty)
                {
                    searchItems.Add(new DatabaseQuerySearchItem
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                        CaseSensitive = false
                    });
                }
                return await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_TIMESHEETS", searchItems, selectSettings);
            }
            catch (TalteRexException hourglassException)
            {
                return hourglassException.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        public async Task<APIResult> GetUserProjects(object? obj)
        {
            // A missing request, or one without SelectSettings, gets PageSize 0 and Page 0.
            SelectSettings selectSettings = obj?.DeserializeSingleValue<GetRecordsRequestModel>()?.SelectSettings ?? new SelectSettings() { PageSize = 0, Page = 0 };
            try
            {
                // No search items are sent, so which memberships the caller receives depends
                // entirely on KeepVisible for this collection.
                return await KeepVisible(await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_USER_PROJECTS", null, selectSettings), "OBROVIK_APP_HOURGLASS_USER_PROJECTS");
            }
            catch (TalteRexException hourglassException)
            {
                return hourglassException.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        // The projects the caller is a member of, limited to those of the active organization.
        public async Task<APIResult> GetMyProjects(object? obj)
        {
            try
            {
                // Works in three steps: collect the project ids from the caller's memberships,
                // fetch every project without paging, then keep the projects whose Id is in that
                // set.
                Guid userId = await GetUserId();
                APIResult memberships = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_USER_PROJECTS", new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                        CaseSensitive = false
                    }
                }, null);
                if (!memberships.Success) return memberships;

                HashSet<Guid> projectIds = new HashSet<Guid>();
                foreach (Dictionary<string, object> item in EnumerateRecords(memberships.Data))
                {
                    // Memberships whose Project value does not parse as a Guid are skipped.
                    if (TryGetRecordGuid(item, "Project", out Guid projectId)) projectIds.Add(projectId);
                }

                // The full project collection is read unpaged and filtered in memory, so the cost
                // grows with the number of projects, not with the number of memberships.
                APIResult allProjects = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECTS", null, null);
                if (!allProjects.Success) return allProjects;

                // Restricts membership ids to the active organization's projects. For example,
                // memberships in P1 and P2 with organization projects P2 and P3 leave only P2.
                projectIds.IntersectWith(await OrganizationProjectIds());

                List<Dictionary<string, object>> projects = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> item in EnumerateRecords(allProjects.Data))
                {
                    if (TryGetRecordGuid(item, "Id", out Guid id) && projectIds.Contains(id)) projects.Add(item);
                }
                // The allProjects result is reused with Data replaced by the filtered list, so its
                // other fields describe the unfiltered fetch.
                allProjects.Data = projects;
                return allProjects;
            }
            catch (TalteRexException hourglassException)
            {
                return hourglassException.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        // Lookup collections are readable by everyone; any other collection only by a project manager. An unpaged
        // lookup read goes through GetLookupRecords.
        public async Task<APIResult> GetLookup(object? obj)
        {
            GetLookupModel? lookupRequest = obj?.DeserializeSingleValue<GetLookupModel>();
            // The lookup check comes first, so IsProjectManager is awaited only for a collection
            // that is not a lookup. A non-manager asking for any other collection gets the
            // DATA_NOT_VALID message.
            if (!LookupCollections.Contains(lookupRequest?.Collection ?? string.Empty) &&
                !await IsProjectManager())
            {
                return ErrorCodes.Get().HourglassApp().DATA_NOT_VALID.GetAPIResult("Collection is not a lookup collection");
            }

            SelectSettings? selectSettings = lookupRequest?.SelectSettings;
            // A lookup collection read with no select settings, or with PageSize 0, goes to
            // GetLookupRecords. Lookup reads with a page size, and manager reads of other
            // collections, fall through to the generic path below.
            if (LookupCollections.Contains(lookupRequest?.Collection ?? string.Empty) &&
                (selectSettings == null || selectSettings.PageSize == 0))
            {
                try
                {
                    // The null-forgiving operator relies on the Contains test above having matched
                    // the request's Collection.
                    return await GetLookupRecords(lookupRequest!.Collection);
                }
                catch (TalteRexException hourglassException)
                {
                    return hourglassException.GetAPIResult();
                }
                catch (Exception exception)
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
                }
            }

            // No collection name is passed here, unlike the project reads, while KeepVisible below
            // still receives the requested collection name.
            APIResult result = await GetCollectionRecords(obj, null);
            return await KeepVisible(result, lookupRequest?.Collection ?? string.Empty);
        }

        // Only root may change the shared lookups; null lets the write go on.
        private async Task<APIResult?> RefuseSharedLookupWrite(string collection)
        {
            // Root is checked only for lookup collections. A write to any other collection returns
            // null at once, without that await.
            return LookupCollections.Contains(collection) && !await IsCurrentUserRoot()
                ? ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Only root can change the shared lookups")
                : null;
        }

        public async Task<APIResult> GetUsers(object? obj)
        {
            // The request object is ignored, so every caller gets the same directory from
            // GetUserDirectory.
            return await GetUserDirectory();
        }
        #endregion
    }
}
