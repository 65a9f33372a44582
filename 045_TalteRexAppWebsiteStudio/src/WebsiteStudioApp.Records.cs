/*
 * Handles the studio's data endpoints: it checks each request and passes it on as a database or
 * authorization action through _componentContext.Actions.RunAction, and most handlers return that
 * action's APIResult unchanged. Requests are deserialized from the untyped obj argument. Every
 * endpoint that takes a collection name first runs it through IsStudioCollection, which refuses
 * names under "OBROVIK_" unless they carry the studio's own prefix. GetData turns the caller's
 * allowed actions into permission names, and GetRecords filters in memory when filter text is
 * given. Inserts and single-record updates to the pages collection also await the page hooks.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using System.Linq;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Constants;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Models;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        /// <summary>
        /// Builds the caller's permission names from the authorization provider's allowed-actions
        /// map, in which a "*" key stands for every action. Returns DATA_LOADED with a dictionary
        /// whose "Permissions" entry holds the list.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> GetData(object obj)
        {
            try
            {
                var permissions = new List<string>();
                // The dictionary holds a reference to the same list, so names added below still
                // show up in the returned data.
                var data = new Dictionary<string, object?>
                {
                    { "Permissions", permissions }
                };

                // Asks the authorization provider for the allowed actions with an empty payload,
                // then reads the result as a map from code to action names.
                var campaignsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = AuthorizationProviderActionsExtension.Authorization(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetAllowedActions,
                    Data = new { }
                });

                // If the call fails, returns null, or its Data is not a Dictionary<string,
                // List<string>>, the map is empty, so no group matches and the permission list
                // stays empty.
                var allowedActions = campaignsResult?.Success == true
                    ? campaignsResult.Data as Dictionary<string, List<string>> ?? []
                    : [];
                // With a "*" key, HasAny returns true for all four admin groups, giving Read,
                // Write, Update and Delete. The user branch is then skipped because adminRead is
                // true.
                var hasAll = allowedActions.ContainsKey("*");
                // Only the entries under the code from GetCode() count, and a missing entry gives
                // an empty set. The ordinal comparer means action names must match case exactly.
                var allowed = new HashSet<string>(allowedActions.GetValueOrDefault(GetCode()) ?? [], StringComparer.Ordinal);
                // Kept in a variable because it also decides the user branch below.
                var adminRead = HasAny(AdminReadActions, hasAll, allowed);

                if (adminRead)
                    permissions.Add("Read");

                // Each group is tested on its own. For example, with no "*" and only one of
                // AdminWriteActions allowed, the list ends as ["Write"].
                if (HasAny(AdminWriteActions, hasAll, allowed))
                    permissions.Add("Write");

                if (HasAny(AdminUpdateActions, hasAll, allowed))
                    permissions.Add("Update");

                if (HasAny(AdminDeleteActions, hasAll, allowed))
                    permissions.Add("Delete");

                // User-level access applies only without admin read, and it adds all five names at
                // once. Names already added by the write, update or delete checks are not removed,
                // so one can appear twice.
                if (!adminRead && HasAny(UserActions, hasAll, allowed))
                {
                    permissions.AddRange(new[] { "User", "Read", "Write", "Update", "Delete" });
                }

                return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(data: data);
            }
            catch (TalteRexException ex)
            {
                // An error raised as TalteRexException keeps its own API result, and any other
                // exception becomes the generic error carrying its message.
                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Returns the database's collection list narrowed to the names IsStudioCollection accepts.
        /// It has no try/catch, so an exception reaches the caller.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> GetCollectionsList(object obj)
        {
            var collectionsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetCollectionsList
            });

            // Filtering happens only when the action succeeded and its Data is a string sequence;
            // otherwise the result is returned untouched.
            if (collectionsResult.Success && collectionsResult.Data is IEnumerable<string> collections)
            {
                // Replaces only Data on the same result object, so the rest of the database
                // action's result is returned as it came.
                collectionsResult.Data = collections.Where(IsStudioCollection).ToList();
            }

            return collectionsResult;
        }

        /// <summary>
        /// Accepts names with the studio prefix and any name outside "OBROVIK_". For example,
        /// "OBROVIK_APP_WEBSITE_STUDIO_PAGES" and "Products" pass and "OBROVIK_USERS" fails.
        /// "obrovik_app_website_studio_pages" fails too, because the studio prefix is matched
        /// case-sensitively while the "OBROVIK_" check ignores case.
        /// </summary>
        private static bool IsStudioCollection(string collection)
        {
            // Null, empty or blank names are refused before any prefix test.
            if (string.IsNullOrWhiteSpace(collection))
                return false;

            return collection.StartsWith("OBROVIK_APP_WEBSITE_STUDIO_", StringComparison.Ordinal)
                || !collection.StartsWith("OBROVIK_", StringComparison.OrdinalIgnoreCase);
        }

        // A group counts when every action is allowed ("*") or any one of its actions is.
        private static bool HasAny(string[] actions, bool hasAll, HashSet<string> allowed) =>
            hasAll || actions.Any(allowed.Contains);

        /// <summary>
        /// Sends the same collection-list action as GetCollectionsList but skips the
        /// IsStudioCollection filter, so names under "OBROVIK_" are included.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> GetForeignCollections(object obj)
        {
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetCollectionsList
            });
        }

        public async Task<Abstractions.Core.APIResult> GetCollectionAttributes(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<CollectionRequestModel>(obj);
            // A blank name and an out-of-scope name both yield COLLECTION_IS_REQUIRED, so the
            // caller cannot tell the two cases apart.
            if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetCollectionAttributes,
                Data = new GetCollectionAttributesModel
                {
                    Collection = request.Collection
                }
            });
        }

        public async Task<Abstractions.Core.APIResult> GetRecords(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj);
                if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
                {
                    return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
                }

                // Page and PageSize come straight from the request; this handler sends no ordering
                // or grouping.
                var selectSettings = new SelectSettings
                {
                    Page = request.Page,
                    PageSize = request.PageSize
                };

                // Without filter text, paging is left to the database action and its result is
                // returned directly.
                if (string.IsNullOrWhiteSpace(request.FilterText))
                {
                    return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = request.Collection,
                            SelectSettings = selectSettings
                        }
                    });
                }

                // With filter text, the whole collection is loaded without SelectSettings, so that
                // paging is applied later to the filtered rows rather than the raw ones.
                var recordsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = request.Collection
                    }
                });
                if (!recordsResult.Success)
                {
                    return recordsResult;
                }

                // If Data is not a list of dictionaries the set is empty, which leads to
                // NO_RECORDS_FOUND below.
                var records = recordsResult.Data as List<Dictionary<string, object>> ?? [];
                var filter = request.FilterText;
                // A record matches when the ToString of any of its non-null values contains the
                // filter, ignoring case. For example, "abc" matches {Title: "My ABC page"}, and
                // "3" matches a numeric field holding 3 or 30.
                var filteredRecords = records.Where(item =>
                        item.Values.Any(value => value != null && value.ToString()!.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();

                // Unlike the unfiltered path, no match is reported as an error rather than as an
                // empty list.
                if (filteredRecords.Count == 0)
                {
                    return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND.GetAPIResult();
                }

                // The filtered rows are wrapped in a DATA_LOADED result, and ApplySettings then
                // applies the request's page settings to that result.
                var resultObject = WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(data: filteredRecords);

                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).ApplySettings,
                    Data = new ApplySettingsModel
                    {
                        Result = resultObject,
                        SelectSettings = selectSettings
                    }
                });
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Queries a collection by condition parameters and sends paging, ordering and grouping to
        /// the database.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> GetRecordsByConditions(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetRecordsByConditionsRequestModel>(obj);
                if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
                {
                    return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
                }

                var selectSettings = new SelectSettings
                {
                    Page = request.Page,
                    PageSize = request.PageSize,
                    OrderBy = request.OrderBy,
                    OrderDescendingBy = request.OrderDescendingBy,
                    GroupBy = request.GroupBy
                };

                // Null parameters are sent as an empty list.
                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = request.Collection,
                        Parameters = request.Parameters ?? [],
                        SelectSettings = selectSettings
                    }
                });
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Fetches one record by id. There is no try/catch, so exceptions from deserialization or
        /// from the action reach the caller.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> GetRecordById(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<RecordByIdRequestModel>(obj);
            if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = request.Collection,
                    Id = request.Id
                }
            });
        }

        /// <summary>
        /// Looks up one published page by slug in the fixed pages collection. No IsStudioCollection
        /// check is made, because the collection name does not come from the request.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> GetPageBySlug(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetPageBySlugRequestModel>(obj);
                // Only the slug is checked here; a blank slug returns SLUG_IS_REQUIRED.
                if (string.IsNullOrWhiteSpace(request?.Slug))
                {
                    return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED.GetAPIResult();
                }

                // Page 1 with PageSize 1 means at most one row comes back, so if several pages
                // share a slug only the first one returned is used.
                var pagesResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_WEBSITE_STUDIO_PAGES",
                        Parameters =
                        [
                            new DatabaseQuerySearchItem
                            {
                                // nameof yields "Slug", which ties the queried field to the
                                // model's property name: renaming the property changes the field
                                // searched. The slug match ignores case, and only records whose
                                // IsDraft equals false qualify.
                                Name = nameof(request.Slug),
                                Value = request.Slug,
                                Condition = AttributeCondition.Equal,
                                CaseSensitive = false
                            },
                            new DatabaseQuerySearchItem
                            {
                                Name = "IsDraft",
                                Value = false,
                                Condition = AttributeCondition.Equal
                            }
                        ],
                        SelectSettings = new SelectSettings
                        {
                            Page = 1,
                            PageSize = 1
                        }
                    }
                });

                // Data is read before Success is checked, and a non-list Data gives an empty list.
                // A failed call and a call with no rows both return PAGE_NOT_FOUND.
                var pages = pagesResult.Data as List<Dictionary<string, object>> ?? [];
                if (!pagesResult.Success || pages.Count == 0)
                {
                    return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();
                }

                // An empty list from WithLiveVersions is also reported as PAGE_NOT_FOUND;
                // otherwise its first entry becomes the returned data.
                var resolved = await WithLiveVersions(pages);
                return resolved.Count == 0
                    ? WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult()
                    : WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(data: resolved[0]);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Counts records matching the condition parameters, sending null parameters as an empty
        /// list.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> GetCountByConditions(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ConditionsRequestModel>(obj);
            if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).GetCountByConditions,
                Data = new GetCountByConditionsModel
                {
                    Collection = request.Collection,
                    Parameters = request.Parameters ?? []
                }
            });
        }

        /// <summary>
        /// Inserts one record and passes along the user id from GetUserId, which is awaited before
        /// the insert is sent.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> InsertRecord(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<InsertRecordRequestModel>(obj);
            if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var userId = await GetUserId();
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = request.Collection,
                    Data = request.Data ?? [],
                    UserId = userId
                }
            });

            // The == comparison is ordinal, so only the exact upper-case pages name runs the hook.
            // AfterPageWrite runs whether or not the insert succeeded. It receives the id
            // InsertedId takes from the result, the request data as sent (possibly null) and the
            // result itself.
            if (request.Collection == "OBROVIK_APP_WEBSITE_STUDIO_PAGES")
                await AfterPageWrite(InsertedId(result), request.Data, result);

            return result;
        }

        public async Task<Abstractions.Core.APIResult> UpdateRecord(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<UpdateRecordRequestModel>(obj);
            if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            // Computed once, so both hooks depend on the same check.
            var isPage = request.Collection == "OBROVIK_APP_WEBSITE_STUDIO_PAGES";
            if (isPage)
                await BeforePageUpdate(request.Id, request.Data);

            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = request.Collection,
                    Id = request.Id,
                    Data = request.Data ?? []
                }
            });

            // AfterPageWrite gets request.Data as sent, which may be null even though the database
            // then received an empty dictionary. It runs whatever the update result.
            if (isPage)
                await AfterPageWrite(request.Id, request.Data, result);

            return result;
        }

        /// <summary>
        /// Updates every record matching the parameters. No page hook runs here, even for the pages
        /// collection.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> UpdateRecordsByConditions(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<UpdateRecordsByConditionsRequestModel>(obj);
            if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = request.Collection,
                    Data = request.Data ?? [],
                    Parameters = request.Parameters ?? []
                }
            });
        }

        /// <summary>
        /// Deletes one record by id using the same request model as GetRecordById; no page hook
        /// runs for deletes.
        /// </summary>
        public async Task<Abstractions.Core.APIResult> DeleteRecord(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<RecordByIdRequestModel>(obj);
            if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get())).DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = request.Collection,
                    Id = request.Id
                }
            });
        }
    }
}
