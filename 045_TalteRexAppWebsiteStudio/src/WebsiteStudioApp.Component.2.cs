/*
 * Implements a website-builder component whose every database, authorization and authentication
 * operation is a TalteRexComponentActionRequest run through the component context's Actions.
 * Install and UnInstall step through phases that create collections from definition files,
 * register their metadata and seed default rows, or remove them again. The record endpoints share
 * one pattern: check that a collection name is present, then forward a create, read, update or
 * delete action and return its result. GetSitePage resolves a request path to a non-draft page
 * through the home role or the pages' route patterns, then attaches navbar, footer and
 * active-theme CSS. ApplyTheme runs under a static semaphore and writes the theme row, its chrome
 * and its pages, which are keyed by theme code and page key so that reapplying a theme edits them
 * in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Constants;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        /// <summary>
        /// Computed once per process from WebsiteStudioAppCollections.All by appending ".json", so
        /// a collection name X becomes "X.json". The Schema and Data install phases both iterate
        /// this list, so they read the same definition files in the same order.
        /// </summary>
        private static readonly List<string> DefinitionFileNames = WebsiteStudioAppCollections.All
            .Select(name => $"{name}.json")
            .ToList();

        /// <summary>
        /// Stored without a null check, so it may be null if the factory passes none.
        /// </summary>
        private readonly ILogger<WebsiteStudioApp> _logger;
        /// <summary>
        /// May be null; GetUserId reads it with null-conditional access and falls back to an empty
        /// ClaimsPrincipal.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// The single gateway for storage reads and action calls; every operation in this class
        /// depends on it.
        /// </summary>
        private readonly IComponentContext _componentContext;

        /// <summary>
        /// Accepts only custom-property names: "--" followed by 1 to 64 letters, digits,
        /// underscores or hyphens. "--brand-color" passes, while "color", "--" and "--a b" fail.
        /// CssDeclaration drops any declaration whose name fails this test.
        /// </summary>
        private static readonly Regex CssVarName = new Regex("^--[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);

        // Older installs get the Themes collection created lazily the first
        // time a theme call needs it.
        private static bool _themesReady;
        /// <summary>
        /// A one-slot semaphore that all instances share because it is static. ApplyTheme takes it
        /// for its whole run and releases it in its finally block; no other method here waits on
        /// it.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim ThemesGate = new System.Threading.SemaphoreSlim(1, 1);

        public WebsiteStudioApp(
            IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor,
            ILogger<WebsiteStudioApp> logger
        )
        {
            // Throws at construction when the context is missing, because every method routes its
            // work through it. The accessor and logger are stored unchecked.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in WebsiteStudioApp");
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// The returned code is the key looked up in the component permission map in GetData and
        /// the Code sent when collection metadata is deleted during uninstall.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_APP_WEBSITE_STUDIO";
        }

        public override void Load()
        {
            // Only sets Status to the loaded result; no storage or database work happens here.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Each phase is a separate call. PreInstall returns at once. Schema creates every
        /// collection and returns the first failing result. Data registers collection metadata,
        /// returning the first failure, then seeds page modes, the home page and settings. Any
        /// other phase returns COMPONENT_INSTALLED. An exception in any phase becomes a GENERIC
        /// error that carries its message.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?> user)
        {
            try
            {
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    foreach (var definitionFileName in DefinitionFileNames)
                    {
                        // The definition file is read through this instance's stored context,
                        // while the action runs on the componentContext passed in by the caller.
                        var createCollection = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFileName),
                            },
                        };

                        var createResult = await componentContext.Actions.RunAction(createCollection);

                        // Processing stops at the first failing collection; collections created
                        // earlier in the loop are left in place and the failing result is returned
                        // as is.
                        if (!createResult.Success)
                        {
                            return createResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Data)
                {
                    // Register the collections with the runtime database metadata.
                    foreach (var definitionFileName in DefinitionFileNames)
                    {
                        // Metadata is registered from the same definition files the Schema phase
                        // used, so both phases must see the same installation files.
                        var insertMetadata = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFileName),
                            },
                        };

                        var insertMetadataResult = await componentContext.Actions.RunAction(insertMetadata);

                        if (!insertMetadataResult.Success)
                        {
                            return insertMetadataResult;
                        }
                    }

                    // Seeded rows are attributed to the installing user, or to Guid.Empty when
                    // that user's id cannot be read.
                    var userId = GetInstallUserId(user);

                    // Seed inserts in this phase do not have their results checked; a failed
                    // insert neither stops the phase nor changes its success result.
                    foreach (var defaultPageMode in WebsiteStudioSchema.DefaultPageModes)
                    {
                        var insertPageMode = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertRecord,
                            Data = new InsertRecordModel
                            {
                                Collection = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_MODES",
                                Data = defaultPageMode,
                                UserId = userId,
                            },
                        };

                        await componentContext.Actions.RunAction(insertPageMode);
                    }

                    var insertPageData = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_APP_WEBSITE_STUDIO_PAGES",
                            Data = WebsiteStudioSchema.DefaultHomePage,
                            UserId = userId,
                        },
                    };

                    // The default home page is inserted as one row after the page modes.
                    await componentContext.Actions.RunAction(insertPageData);

                    foreach (var setting in WebsiteStudioSchema.DefaultSettings)
                    {
                        var insertSetting = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertRecord,
                            Data = new InsertRecordModel
                            {
                                Collection = "OBROVIK_APP_WEBSITE_STUDIO_SETTINGS",
                                Data = setting,
                                UserId = userId,
                            },
                        };

                        await componentContext.Actions.RunAction(insertSetting);
                    }

                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Reached for any phase other than PreInstall, Schema and Data.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Reads the "Id" entry and parses its string form as a Guid. A Guid value or its text
        /// parses; a null dictionary, a missing key, a null value or non-Guid text all yield
        /// Guid.Empty.
        /// </summary>
        private static Guid GetInstallUserId(Dictionary<string, object?> user)
        {
            if (user is not null &&
                user.TryGetValue("Id", out var userId) &&
                Guid.TryParse(userId?.ToString(), out var userGuid))
            {
                return userGuid;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Mirrors Install in reverse concern: the Data phase deletes each collection's metadata
        /// entry, keyed by this app's code and the collection name, and the Schema phase drops each
        /// collection. Both loops return the first failing result. PreUnInstall and unknown phases
        /// only return success codes; exceptions become a GENERIC error with an "App uninstall
        /// failed" prefix.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                if (phase == OBROVIKUnInstallationPhase.PreUnInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    // The same code GetCode returns is used so the metadata entries written at
                    // install are the ones removed.
                    var appCode = GetCode();

                    foreach (var collectionName in WebsiteStudioAppCollections.All)
                    {
                        var deleteMetadata = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = appCode,
                                CollectionName = collectionName,
                            },
                        };

                        var deleteResult = await componentContext.Actions.RunAction(deleteMetadata);

                        if (!deleteResult.Success)
                        {
                            return deleteResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    // Collections are dropped in the order of WebsiteStudioAppCollections.All; a
                    // failure stops the loop and leaves the later collections in place.
                    foreach (var collectionName in WebsiteStudioAppCollections.All)
                    {
                        var deleteCollection = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collectionName,
                            },
                        };

                        var deleteResult = await componentContext.Actions.RunAction(deleteCollection);

                        if (!deleteResult.Success)
                        {
                            return deleteResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"App uninstall failed: {exception.Message}");
            }
        }

        /// <summary>
        /// The argument is not read. Builds {"Permissions": [...]} from this component's entry in
        /// the component authorization map, adding "Read", "Write", "Update" and "Delete" in that
        /// fixed order for each granted flag. For example Read and Delete granted gives ["Read",
        /// "Delete"]. With no entry the list stays empty.
        /// </summary>
        public async Task<APIResult> GetData(object obj)
        {
            try
            {
                var builder = new Dictionary<string, object?>
                {
                    { "Permissions", new List<string>() }
                };

                var permissionsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authorization().GetAuthorizationByResourceType,
                    Data = new GetAuthorizationByResourceTypeModel
                    {
                        ResourceType = ResourceType.Component,
                    },
                });

                // An action result whose Data is not this exact dictionary type, or a null result,
                // is treated as an empty permission map rather than an error.
                var componentPermissions = permissionsResult?.Data as Dictionary<string, AuthorizationPermission>
                                           ?? new Dictionary<string, AuthorizationPermission>();

                if (componentPermissions.TryGetValue(GetCode(), out var permissions) && permissions is not null)
                {
                    // This is the same list instance stored in builder, so adding to it fills the
                    // returned payload directly.
                    var permissionsList = (List<string>)builder["Permissions"]!;

                    if (permissions.Read) permissionsList.Add("Read");
                    if (permissions.Write) permissionsList.Add("Write");
                    if (permissions.Update) permissionsList.Add("Update");
                    if (permissions.Delete) permissionsList.Add("Delete");
                }

                return SuccessCodes.Get().WebsiteStudioApp().DATA_LOADED
                    .GetAPIResult(builder);
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// The argument is not read; the provider's collection list is returned unchanged.
        /// </summary>
        public async Task<APIResult> GetCollectionsList(object obj)
        {
            var loadProvider = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionsList,
            };

            var result = await _componentContext.Actions.RunAction(loadProvider);

            return result;
        }

        /// <summary>
        /// Runs the same database action as GetCollectionsList and returns its result unchanged;
        /// the argument is not read.
        /// </summary>
        public async Task<APIResult> GetForeignCollections(object obj)
        {
            var loadProvider = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionsList,
            };

            var result = await _componentContext.Actions.RunAction(loadProvider);

            return result;
        }

        /// <summary>
        /// Follows the shared record pattern: deserialize, reject a null request or blank
        /// Collection with COLLECTION_IS_REQUIRED, then forward. There is no try/catch here, so an
        /// exception from deserialization or the action reaches the caller.
        /// </summary>
        public async Task<APIResult> GetCollectionAttributes(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<CollectionRequestModel>(obj);

            if (string.IsNullOrWhiteSpace(request?.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp()
                    .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var getCollectionAttributes = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionAttributes,
                Data = new GetCollectionAttributesModel
                {
                    Collection = request.Collection,
                },
            };

            var result = await _componentContext.Actions.RunAction(getCollectionAttributes);

            return result;
        }

        /// <summary>
        /// Two paths. Without FilterText, paging is handed straight to the provider. With
        /// FilterText, records are fetched, filtered in memory and then paged through the
        /// ApplySettings action. Known TalteRexExceptions return their own result; others become
        /// GENERIC.
        /// </summary>
        public async Task<APIResult> GetRecords(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj);

                if (string.IsNullOrWhiteSpace(request?.Collection))
                {
                    return ErrorCodes.Get().WebsiteStudioApp()
                        .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
                }

                // Only Page and PageSize are carried over; this endpoint has no ordering or
                // grouping.
                var selectSettings = new SelectSettings
                {
                    Page = request.Page,
                    PageSize = request.PageSize,
                };

                if (string.IsNullOrWhiteSpace(request.FilterText))
                {
                    var getRecordsWithoutFilter = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = request.Collection,
                            SelectSettings = selectSettings,
                        },
                    };

                    return await _componentContext.Actions.RunAction(getRecordsWithoutFilter);
                }

                // Page settings are left out of this fetch and applied only after filtering, so
                // page numbers count matching rows rather than stored ones.
                var getRecords = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = request.Collection,
                    },
                };

                var result = await _componentContext.Actions.RunAction(getRecords);
                // A failed fetch or an unexpected Data shape is treated as no records, which leads
                // to NO_RECORDS_FOUND instead of the provider's own error.
                var records = result.Data as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>();
                var filter = request.FilterText;
                // A record matches when any non-null value's text contains the filter, ignoring
                // case. Values of every type are compared through ToString, so a numeric 1250
                // matches the filter "25" and "abo" matches a title "About us".
                var filteredRecords = records
                    .Where(item => item.Values.Any(value => value != null && value.ToString()?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();

                // An empty filter result is reported as an error code, not as an empty successful
                // list.
                if (filteredRecords.Count == 0)
                {
                    return ErrorCodes.Get().WebsiteStudioApp()
                        .OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND.GetAPIResult();
                }

                // The filtered rows are wrapped in a success result so ApplySettings can page them
                // the same way the provider pages its own results.
                var filteredResult = SuccessCodes.Get().WebsiteStudioApp()
                    .DATA_LOADED.GetAPIResult(filteredRecords);

                var applySettings = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().ApplySettings,
                    Data = new ApplySettingsModel
                    {
                        Result = filteredResult,
                        SelectSettings = selectSettings,
                    },
                };

                return await _componentContext.Actions.RunAction(applySettings);
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Ordering, descending ordering and grouping are passed through unchanged with the paging
        /// values. A null Parameters list is sent as an empty list rather than null.
        /// </summary>
        public async Task<APIResult> GetRecordsByConditions(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetRecordsByConditionsRequestModel>(obj);

                if (string.IsNullOrWhiteSpace(request?.Collection))
                {
                    return ErrorCodes.Get().WebsiteStudioApp()
                        .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
                }

                var selectSettings = new SelectSettings
                {
                    Page = request.Page,
                    PageSize = request.PageSize,
                    OrderBy = request.OrderBy,
                    OrderDescendingBy = request.OrderDescendingBy,
                    GroupBy = request.GroupBy,
                };

                var getRecordsByConditions = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = request.Collection,
                        Parameters = request.Parameters ?? new List<DatabaseQuerySearchItem>(),
                        SelectSettings = selectSettings,
                    },
                };

                var result = await _componentContext.Actions.RunAction(getRecordsByConditions);

                return result;
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Only Collection is validated; Id is forwarded as deserialized, and the provider decides
        /// what an empty or unknown id returns.
        /// </summary>
        public async Task<APIResult> GetRecordById(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<RecordByIdRequestModel>(obj);

            if (string.IsNullOrWhiteSpace(request?.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp()
                    .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var getRecordById = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = request.Collection,
                    Id = request.Id,
                },
            };

            var result = await _componentContext.Actions.RunAction(getRecordById);

            return result;
        }

        /// <summary>
        /// Finds a page by exact slug, ignoring case, asking for page 1 with size 1 so at most the
        /// first match is read. Unlike GetSitePage it does not exclude drafts. The single row
        /// dictionary is returned, not a list.
        /// </summary>
        public async Task<APIResult> GetPageBySlug(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetPageBySlugRequestModel>(obj);

                if (string.IsNullOrWhiteSpace(request?.Slug))
                {
                    return ErrorCodes.Get().WebsiteStudioApp()
                        .OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED.GetAPIResult();
                }

                var getRecords = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_WEBSITE_STUDIO_PAGES",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Slug",
                                Value = request.Slug,
                                Condition = AttributeCondition.Equal,
                                CaseSensitive = false,
                            }
                        },
                        SelectSettings = new SelectSettings
                        {
                            Page = 1,
                            PageSize = 1,
                        },
                    },
                };

                var result = await _componentContext.Actions.RunAction(getRecords);
                var pages = result.Data as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>();

                // A failed query and an empty result both become PAGE_NOT_FOUND, so the provider's
                // own error code is not passed on.
                if (!result.Success || pages.Count == 0)
                {
                    return ErrorCodes.Get().WebsiteStudioApp()
                        .OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();
                }

                return SuccessCodes.Get().WebsiteStudioApp()
                    .DATA_LOADED.GetAPIResult(pages[0]);
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// A null Parameters list is sent as an empty list; the provider's count result is returned
        /// unchanged.
        /// </summary>
        public async Task<APIResult> GetCountByConditions(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ConditionsRequestModel>(obj);

            if (string.IsNullOrWhiteSpace(request?.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp()
                    .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var getCountByConditions = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCountByConditions,
                Data = new GetCountByConditionsModel
                {
                    Collection = request.Collection,
                    Parameters = request.Parameters ?? new List<DatabaseQuerySearchItem>(),
                },
            };

            var result = await _componentContext.Actions.RunAction(getCountByConditions);

            return result;
        }

        /// <summary>
        /// The new record is attributed to the current HTTP user through GetUserId, or to
        /// Guid.Empty when no id can be resolved. Null Data is sent as an empty dictionary.
        /// </summary>
        public async Task<APIResult> InsertRecord(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<InsertRecordRequestModel>(obj);

            if (string.IsNullOrWhiteSpace(request?.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp()
                    .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var userId = await GetUserId();

            var insertRecord = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = request.Collection,
                    Data = request.Data ?? new Dictionary<string, object?>(),
                    UserId = userId,
                },
            };

            var result = await _componentContext.Actions.RunAction(insertRecord);

            return result;
        }

        public async Task<APIResult> UpdateRecord(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<UpdateRecordRequestModel>(obj);

            if (string.IsNullOrWhiteSpace(request?.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp()
                    .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var updateRecord = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = request.Collection,
                    Id = request.Id,
                    Data = request.Data ?? new Dictionary<string, object>(),
                },
            };

            var result = await _componentContext.Actions.RunAction(updateRecord);

            return result;
        }

        /// <summary>
        /// Both a null Data and a null Parameters are replaced with empty collections before
        /// forwarding; what the provider does with an empty condition list is up to the provider.
        /// </summary>
        public async Task<APIResult> UpdateRecordsByConditions(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<UpdateRecordsByConditionsRequestModel>(obj);

            if (string.IsNullOrWhiteSpace(request?.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp()
                    .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var updateRecords = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = request.Collection,
                    Data = request.Data ?? new Dictionary<string, object?>(),
                    Parameters = request.Parameters ?? new List<DatabaseQuerySearchItem>(),
                },
            };

            var result = await _componentContext.Actions.RunAction(updateRecords);

            return result;
        }

        /// <summary>
        /// Uses the same request model as GetRecordById; only Collection is checked before the
        /// delete is forwarded.
        /// </summary>
        public async Task<APIResult> DeleteRecord(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<RecordByIdRequestModel>(obj);

            if (string.IsNullOrWhiteSpace(request?.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp()
                    .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var deleteRecord = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = request.Collection,
                    Id = request.Id,
                },
            };

            var result = await _componentContext.Actions.RunAction(deleteRecord);

            return result;
        }

        /// <summary>
        /// A null Parameters list is sent as an empty list to the delete-by-conditions action.
        /// </summary>
        public async Task<APIResult> DeleteRecordsByConditions(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ConditionsRequestModel>(obj);

            if (string.IsNullOrWhiteSpace(request?.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp()
                    .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            var deleteRecords = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = request.Collection,
                    Parameters = request.Parameters ?? new List<DatabaseQuerySearchItem>(),
                },
            };

            var result = await _componentContext.Actions.RunAction(deleteRecords);

            return result;
        }

        /// <summary>
        /// Asks the authentication provider to map the current request's principal to a user id.
        /// Without an HTTP context an empty ClaimsPrincipal is sent. A failed action or any Data
        /// that is not a Guid leaves the result at Guid.Empty.
        /// </summary>
        private async Task<Guid> GetUserId()
        {
            var userId = Guid.Empty;

            var idResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = _httpContextAccessor?.HttpContext?.User ?? new ClaimsPrincipal(),
                },
            });

            if (idResult.Success && idResult.Data is Guid id)
            {
                userId = id;
            }

            return userId;
        }

        /// <summary>
        /// Resolves a front-end request to a page: the home role for the root,
        /// otherwise the pages' route patterns.
        /// </summary>
        public async Task<APIResult> GetSitePage(object obj)
        {
            try
            {
                // A missing body becomes a default model, whose null Path normalizes to "/".
                var request = ActionHelper.DeserializeSingleValue<GetSitePageRequestModel>(obj)
                    ?? new GetSitePageRequestModel();

                // For example "blog/post/?x=1" becomes "/blog/post", which matches the stored
                // route format.
                var path = NormalizePath(request.Path);
                // Loads every page and drops drafts. IsDraft counts only when it is a real true
                // value, so a missing or unparsable flag leaves the page published.
                var pages = (await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES")).Where(p => !IsTrue(p.GetValueOrDefault("IsDraft"))).ToList();

                Dictionary<string, object?>? page = null;
                var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // The root path first tries the page named by the "home" role setting. If that
                // page is missing or a draft, lookup falls through to route matching, where a page
                // whose route is "/" can still match.
                if (path == "/")
                {
                    var homeId = await RolePageId("home");
                    page = pages.FirstOrDefault(p => SameId(p.GetValueOrDefault("Id"), homeId));
                }

                if (page == null)
                {
                    // Routes with fewer "{" placeholders are tried first, so a literal
                    // "/blog/latest" wins over "/blog/{slug}". OrderBy is stable, so routes with
                    // equal counts keep query order and the first match wins.
                    foreach (var (candidate, route) in pages
                        .Select(p => (page: p, route: RouteOf(p)))
                        .OrderBy(x => x.route.Count(c => c == '{')))
                    {
                        var match = MatchRoute(route, path);

                        if (match != null)
                        {
                            page = candidate;
                            // The captured placeholder values are returned to the caller as
                            // Params.
                            routeValues = match;
                            break;
                        }
                    }
                }

                // Neither the home role nor any route matched, so the path has no page.
                if (page == null)
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();
                }

                // The page's Variables JSON holds the navbar and footer record ids as strings;
                // ContentById returns null for a missing or non-Guid id, so those keys stay null.
                var variables = ParseObject(page.GetValueOrDefault("Variables"));
                var navbar = await ContentById("OBROVIK_APP_WEBSITE_STUDIO_NAVBARS", variables.Value<string>("navbar"));
                var footer = await ContentById("OBROVIK_APP_WEBSITE_STUDIO_FOOTERS", variables.Value<string>("footer"));

                // Only selected page columns are returned, with ShowInSearchEngine normalized to a
                // bool. Theme is null when no theme row is active.
                return SuccessCodes.Get().WebsiteStudioApp().DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
                {
                    ["Page"] = new Dictionary<string, object?>
                    {
                        ["Id"] = page.GetValueOrDefault("Id"),
                        ["Name"] = page.GetValueOrDefault("Name"),
                        ["Slug"] = page.GetValueOrDefault("Slug"),
                        ["Description"] = page.GetValueOrDefault("Description"),
                        ["Content"] = page.GetValueOrDefault("Content"),
                        ["Variables"] = page.GetValueOrDefault("Variables"),
                        ["ShowInSearchEngine"] = IsTrue(page.GetValueOrDefault("ShowInSearchEngine")),
                    },
                    ["Path"] = path,
                    ["Params"] = routeValues,
                    ["Navbar"] = navbar,
                    ["Footer"] = footer,
                    ["Theme"] = await ActiveThemeInfo(),
                });
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>A theme's CSS variables as a :root block.</summary>
        internal static string ThemeCss(JObject? schema, JObject values)
        {
            // Only the schema's "properties" object is read; a null schema or one without
            // properties yields an empty string.
            var properties = schema?["properties"] as JObject;

            if (properties == null)
            {
                return "";
            }

            var declarations = new List<string>();

            foreach (var property in properties.Properties())
            {
                if (property.Value is not JObject def)
                {
                    continue;
                }

                // A saved value wins over the schema's "default"; a property with neither, or with
                // an explicit null, produces no CSS.
                var value = values[property.Name] ?? def["default"];

                if (value == null || value.Type == JTokenType.Null)
                {
                    continue;
                }

                // A color widget owns several variables that move together; the
                // palette map expands one setting into all of them.
                if (def["x-palettes"] is JObject palettes &&
                    palettes[value.ToString()] is JObject palette)
                {
                    // The value's text selects a palette by exact key. For example the value
                    // "dark" with x-palettes {"dark": {"--bg": "#111", "--fg": "#eee"}} emits
                    // "--bg:#111" and "--fg:#eee". Entries rejected by CssDeclaration are dropped
                    // one by one.
                    foreach (var variable in palette.Properties())
                    {
                        var declaration = CssDeclaration(variable.Name, variable.Value.ToString());

                        if (declaration != null)
                        {
                            declarations.Add(declaration);
                        }
                    }
                }

                // A widget may also name a single variable directly (size, radius).
                if (def.Value<string>("x-css") is { } target && !string.IsNullOrWhiteSpace(target))
                {
                    // Booleans are written as 1 or 0; every other token is written through
                    // ToString.
                    var text = value.Type == JTokenType.Boolean
                        ? (value.Value<bool>() ? "1" : "0")
                        : value.ToString();

                    // Only numeric values gain "px", and only when x-css-scale is true: 8 becomes
                    // "8px" and 1.5 becomes "1.5px". Strings such as "8px" are left unchanged.
                    if (value.Type is JTokenType.Integer or JTokenType.Float && def.Value<bool?>("x-css-scale") == true)
                    {
                        text += "px";
                    }

                    // Font settings name families in schema, not in CSS syntax.
                    if (def.Value<string>("x-widget") == "font" || def.Value<string>("format") == "font")
                    {
                        // For example "Open Sans" becomes "\"Open Sans\",system-ui,sans-serif".
                        text = FontStack(text);
                    }

                    // A property with both x-palettes and x-css emits both sets of declarations.
                    // If two declarations name the same variable, both are kept and the later one
                    // takes effect under normal CSS rules.
                    var declaration = CssDeclaration(target, text);

                    if (declaration != null)
                    {
                        declarations.Add(declaration);
                    }
                }
            }

            // For example two declarations give ":root{--bg:#111;--radius:8px}"; with none the
            // result is an empty string, not an empty block.
            return declarations.Count == 0
                ? ""
                : ":root{" + string.Join(";", declarations) + "}";
        }

        /// <summary>
        /// Returns "name:value", or null when the name fails CssVarName or the trimmed value is
        /// empty, longer than 300 characters, or contains ";", "{", "}", "&lt;" or "&gt;". For
        /// example ("--c", " red ") gives "--c:red", and ("--c", "red}") gives null.
        /// </summary>
        private static string? CssDeclaration(string name, string value)
        {
            if (!CssVarName.IsMatch(name))
            {
                return null;
            }

            value = value.Trim();

            // A stray ';' or '}' must not truncate or break out of the :root block.
            if (value.Length == 0 || value.Length > 300 || value.IndexOfAny(new[] { ';', '{', '}', '<', '>' }) >= 0)
            {
                return null;
            }

            return name + ":" + value;
        }

        /// <summary>
        /// Strips every single and double quote, then quotes the family once and appends generic
        /// fallbacks. A value that is empty after stripping yields only "system-ui,sans-serif".
        /// </summary>
        private static string FontStack(string family)
        {
            var clean = family.Replace("\"", "").Replace("'", "").Trim();

            return clean.Length == 0 ? "system-ui,sans-serif" : $"\"{clean}\",system-ui,sans-serif";
        }

        /// <summary>Upserts a chrome row: add it, and overwrite only on request.</summary>
        private async Task<string?> UpsertChrome(string collection, string name, string content, bool overwrite, Guid userId)
        {
            // Chrome rows are found by Name with a case-insensitive equality condition; the first
            // match is used.
            var existing = (await Query(collection, NameEquals(name))).FirstOrDefault();

            if (existing != null)
            {
                if (overwrite)
                {
                    // Only Content is replaced; Name and Description stay as they were.
                    await Update(collection, existing["Id"], new() { ["Content"] = content });
                }

                // The existing id is returned even when nothing was overwritten, so the pages
                // being installed still link to this chrome.
                return existing["Id"]?.ToString();
            }

            var inserted = await Insert(collection, new()
            {
                ["Name"] = name,
                ["Description"] = "Theme",
                ["Content"] = content,
            }, userId);

            // If the insert result carries no id, the row is looked up again by name. The method
            // returns null only when both ways fail.
            return InsertedId(inserted)?.ToString()
                ?? (await Query(collection, NameEquals(name))).FirstOrDefault()?["Id"]?.ToString();
        }

        /// <summary>A role is a single-row settings entry holding the page's id.</summary>
        private async Task AssignRole(string role, object pageId, Guid userId)
        {
            // Role rows live in the settings collection and are matched by Name, ignoring case, so
            // "Home" and "home" are the same role.
            var existing = (await Query("OBROVIK_APP_WEBSITE_STUDIO_SETTINGS", NameEquals(role))).FirstOrDefault();

            if (existing != null)
            {
                await Update("OBROVIK_APP_WEBSITE_STUDIO_SETTINGS", existing["Id"], new() { ["Page"] = pageId });
            }
            else
            {
                // A new role row gets the role as both Name and Label, with Page holding the page
                // id.
                await Insert("OBROVIK_APP_WEBSITE_STUDIO_SETTINGS", new()
                {
                    ["Name"] = role,
                    ["Label"] = role,
                    ["Page"] = pageId,
                }, userId);
            }
        }

        /// <summary>
        /// Returns the role row's Page value as text, or null when no row exists or Page is empty;
        /// GetSitePage compares it to page ids with SameId.
        /// </summary>
        private async Task<string?> RolePageId(string role)
        {
            var settings = (await Query("OBROVIK_APP_WEBSITE_STUDIO_SETTINGS", NameEquals(role))).FirstOrDefault();

            return settings?.GetValueOrDefault("Page")?.ToString();
        }

        private async Task<string?> ContentById(string collection, string? id)
        {
            // Null or non-Guid ids return null without a database call.
            if (!Guid.TryParse(id, out var guid))
            {
                return null;
            }

            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = collection, Id = guid },
            });

            // A failed lookup, an unexpected Data shape or a missing Content column all give null.
            return result.Success && result.Data is Dictionary<string, object?> row
                ? row.GetValueOrDefault("Content")?.ToString()
                : null;
        }

        /// <summary>Routes are stored with a leading slash and no trailing one.</summary>
        internal static string NormalizePath(string? path)
        {
            // Cuts at the first "?" or "#", then trims. For example null becomes "/", "about/"
            // becomes "/about", and "///" is reduced to "/", because the loop removes trailing
            // slashes until one character remains.
            var rooted = (path ?? "").Split('?', '#')[0].Trim();

            if (!rooted.StartsWith('/'))
            {
                rooted = "/" + rooted;
            }

            while (rooted.Length > 1 && rooted.EndsWith('/'))
            {
                rooted = rooted[..^1];
            }

            return rooted;
        }

        /// <summary>
        /// An explicit Variables.route wins and is normalized. Otherwise the route is "/" plus the
        /// slug text, so slug "About" gives "/About", which still matches "/about" since matching
        /// ignores case. A page with no slug and no route gets "/".
        /// </summary>
        private static string RouteOf(Dictionary<string, object?> page)
        {
            var route = ParseObject(page.GetValueOrDefault("Variables")).Value<string>("route");

            return string.IsNullOrWhiteSpace(route) ? "/" + page.GetValueOrDefault("Slug") : NormalizePath(route);
        }

        /// <summary>Matches a path against a {name} or trailing {*name} pattern.</summary>
        internal static Dictionary<string, string>? MatchRoute(string route, string path)
        {
            // Empty segments are dropped, so "/" splits to nothing and "/a//b" splits to ["a",
            // "b"]; route "/" therefore matches only the path "/", with no values.
            var pattern = route.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var actual = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < pattern.Length; i++)
            {
                var segment = pattern[i];
                // A segment counts as a placeholder only when it both starts with "{" and ends
                // with "}".
                var capture = segment.StartsWith('{') && segment.EndsWith('}');

                if (capture && segment.StartsWith("{*"))
                {
                    // A catch-all takes every remaining path segment, unescaped and joined with
                    // "/", and ends the match at once; pattern segments after it are not checked.
                    // For example "/docs/{*rest}" against "/docs/a/b" gives rest = "a/b", and
                    // against "/docs" gives rest = "".
                    values[segment[2..^1]] = string.Join('/', actual.Skip(i).Select(Uri.UnescapeDataString));

                    return values;
                }

                // A path shorter than the pattern cannot match.
                if (i >= actual.Length)
                {
                    return null;
                }

                if (capture)
                {
                    // The name is the text inside the braces and the value is unescaped:
                    // "/blog/{slug}" against "/blog/hello%20world" gives slug = "hello world".
                    values[segment[1..^1]] = Uri.UnescapeDataString(actual[i]);
                }
                else if (!string.Equals(segment, actual[i], StringComparison.OrdinalIgnoreCase))
                {
                    // Literal segments must be equal, ignoring case.
                    return null;
                }
            }

            // Leftover path segments reject the match: "/blog/{slug}" against "/blog/a/b" returns
            // null.
            return pattern.Length == actual.Length ? values : null;
        }

        /// <summary>Every theme with its schema and values, and the active one.</summary>
        public async Task<APIResult> GetSiteTheme(object obj)
        {
            try
            {
                // Makes sure the Themes collection exists before it is queried.
                await EnsureThemesCollection();

                // The rows are read once and passed to ActiveThemeInfo, which then skips its own
                // query.
                var rows = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES");

                // Settings is returned as any parsed JSON token and Values as an object,
                // defaulting to {} when the stored text is missing or not a JSON object.
                return SuccessCodes.Get().WebsiteStudioApp().DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
                {
                    ["Active"] = await ActiveThemeInfo(rows),

                    ["Themes"] = rows.Select(row => new Dictionary<string, object?>
                    {
                        ["Code"] = row.GetValueOrDefault("Code"),
                        ["Name"] = row.GetValueOrDefault("Name"),
                        ["Version"] = row.GetValueOrDefault("Version"),
                        ["Target"] = row.GetValueOrDefault("Target"),
                        ["IsActive"] = IsTrue(row.GetValueOrDefault("IsActive")),
                        ["Settings"] = ParseToken(row.GetValueOrDefault("Settings")),
                        ["Values"] = ParseObject(row.GetValueOrDefault("Values")),
                    }).ToList(),
                });
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Installs a theme: its schema, values, chrome, and pages. Pages are
        /// matched by theme and key so reapplying a theme updates the pages it owns;
        /// an existing page's content is only replaced on request.
        /// </summary>
        public async Task<APIResult> ApplyTheme(object obj)
        {
            // One application at a time: the lookup, the active theme, and the
            // page map must change together, or two at once race into duplicates.
            await ThemesGate.WaitAsync();

            // The semaphore was taken before the try, so the finally block releases it only after
            // it was actually acquired.
            try
            {
                var request = ActionHelper.DeserializeSingleValue<ApplyThemeRequestModel>(obj);

                // Both Code and Name are required; a theme is identified by Code, compared
                // case-insensitively.
                if (string.IsNullOrWhiteSpace(request?.Code) || string.IsNullOrWhiteSpace(request.Name))
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED.GetAPIResult();
                }

                await EnsureThemesCollection();

                var userId = await GetUserId();

                // All theme rows are loaded because they are needed both to find this theme by
                // code and to switch off the others.
                var existingRows = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES");
                var existing = existingRows.FirstOrDefault(theme => SameText(theme.GetValueOrDefault("Code"), request.Code));

                // Values saved for an existing theme outlive the definition that
                // produced them.
                var values = request.Values as JObject ?? ParseObject(existing?.GetValueOrDefault("Values"));

                // Lists and JSON are stored as compact JSON text: Styles ["css/site.css"] is
                // stored as "[\"css/site.css\"]", and missing Settings as "{}". Missing Version,
                // Target and BaseUrl become empty strings.
                var themeData = new Dictionary<string, object?>
                {
                    ["Code"] = request.Code,
                    ["Name"] = request.Name,
                    ["Version"] = request.Version ?? "",
                    ["Target"] = request.Target ?? "",
                    ["BaseUrl"] = request.BaseUrl ?? "",
                    ["Styles"] = JsonConvert.SerializeObject(request.Styles ?? new List<string>()),
                    ["Fonts"] = JsonConvert.SerializeObject(request.Fonts ?? new List<string>()),
                    ["Settings"] = request.Settings?.ToString(Formatting.None) ?? "{}",
                    ["Values"] = values.ToString(Formatting.None),
                    ["IsActive"] = true,
                };

                // One theme runs at a time; this one takes the site, the rest step aside.
                foreach (var other in existingRows.Where(theme => !ReferenceEquals(theme, existing) && IsTrue(theme.GetValueOrDefault("IsActive"))))
                {
                    // ReferenceEquals excludes the row for the theme being applied, which is
                    // written below with IsActive true.
                    await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", other["Id"], new() { ["IsActive"] = false });
                }

                if (existing != null)
                {
                    // An existing theme row has every field in themeData rewritten, including
                    // IsActive.
                    await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", existing["Id"], themeData);
                }
                else
                {
                    var themeResult = await Insert("OBROVIK_APP_WEBSITE_STUDIO_THEMES", themeData, userId);

                    if (!themeResult.Success)
                    {
                        // A failed insert returns the provider's result; the finally block still
                        // releases the semaphore.
                        return themeResult;
                    }
                }

                // Chrome first, so pages can point at it.
                var navbarId = request.Navbar?.Content == null ? null : await UpsertChrome(
                    "OBROVIK_APP_WEBSITE_STUDIO_NAVBARS", request.Navbar.Name ?? request.Name + " navbar",
                    request.Navbar.Content, request.Overwrite, userId);

                // Chrome is written only when Content is present. A missing name defaults to the
                // theme name plus " navbar" or " footer", so theme "Aurora" gives "Aurora footer".
                // Overwrite decides whether existing chrome content is replaced.
                var footerId = request.Footer?.Content == null ? null : await UpsertChrome(
                    "OBROVIK_APP_WEBSITE_STUDIO_FOOTERS", request.Footer.Name ?? request.Name + " footer",
                    request.Footer.Content, request.Overwrite, userId);

                // Loaded once per call; each page created below is appended to this list, so later
                // pages in the same request see its name and slug when picking unique values and
                // matching keys.
                var pages = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES");
                var report = new List<Dictionary<string, object?>>();

                foreach (var themePage in request.Pages ?? new List<ThemePageModel>())
                {
                    // A page without a key can never be matched on reapply, so it is skipped and
                    // gets no report entry.
                    if (string.IsNullOrWhiteSpace(themePage.Key))
                    {
                        continue;
                    }

                    // String content is stored as given; any other JSON is serialized compactly.
                    // For example [{"type": "hero"}] becomes "[{\"type\":\"hero\"}]", and missing
                    // content becomes "[]".
                    var content = themePage.Content?.Type == JTokenType.String
                        ? themePage.Content.Value<string>() ?? "[]"
                        : themePage.Content?.ToString(Formatting.None) ?? "[]";

                    // A theme owns its pages: look up by theme and key so an installed
                    // page is edited in place. Another owner's page, or a user's own,
                    // with the same wished-for slug is never taken over.
                    var existingPage = pages.FirstOrDefault(p =>
                    {
                        // Ownership is read from the page's Variables: "theme" must equal the
                        // theme code and "themePage" the page key, both ignoring case.
                        var pageVariables = ParseObject(p.GetValueOrDefault("Variables"));

                        return SameText(pageVariables.Value<string>("theme"), request.Code)
                            && SameText(pageVariables.Value<string>("themePage"), themePage.Key);
                    });

                    // An owned page keeps its current variables, and the theme's wished variables
                    // are merged on top.
                    var variables = existingPage != null ? ParseObject(existingPage.GetValueOrDefault("Variables")) : new JObject();

                    if (themePage.Variables is JObject wishedVariables)
                    {
                        // Objects merge key by key, while arrays are replaced whole: existing
                        // {"tags": ["a", "b"]} merged with {"tags": ["c"]} gives ["c"].
                        variables.Merge(wishedVariables, new JsonMergeSettings
                        {
                            MergeArrayHandling = MergeArrayHandling.Replace
                        });
                    }

                    // The ownership markers are written after the merge, so wished variables
                    // cannot change which theme and key own the page.
                    variables["theme"] = request.Code;
                    variables["themePage"] = themePage.Key;

                    if (!string.IsNullOrWhiteSpace(themePage.Route))
                    {
                        // Routes are stored normalized, the form RouteOf and MatchRoute expect.
                        variables["route"] = NormalizePath(themePage.Route);
                    }

                    if (!string.IsNullOrWhiteSpace(themePage.Layout))
                    {
                        variables["layout"] = themePage.Layout;
                    }

                    // Navbar and footer links change only when chrome was supplied in this
                    // request; otherwise an owned page keeps its previous links.
                    if (navbarId != null)
                    {
                        variables["navbar"] = navbarId;
                    }

                    if (footerId != null)
                    {
                        variables["footer"] = footerId;
                    }

                    string outcome;
                    object? pageId;

                    // An owned page always gets its variables updated; its content and published
                    // state change only when Overwrite is set, which the report shows as
                    // "Replaced" or "Kept".
                    if (existingPage != null)
                    {
                        pageId = existingPage["Id"];

                        var update = new Dictionary<string, object?> { ["Variables"] = variables.ToString(Formatting.None) };

                        if (request.Overwrite)
                        {
                            update["Content"] = content;
                            update["IsDraft"] = false;
                        }

                        await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGES", pageId, update);
                        outcome = request.Overwrite ? "Replaced" : "Kept";
                    }
                    else
                    {
                        // New names and slugs are made unique against every page, drafts included.
                        // If "About" and "about" are taken, they become "About 2" and "about-2".
                        var name = Unique(themePage.Name ?? themePage.Key, pages.Select(p => p.GetValueOrDefault("Name")?.ToString()));
                        var slug = Unique(Slugify(themePage.Slug ?? themePage.Key), pages.Select(p => p.GetValueOrDefault("Slug")?.ToString()), "-");

                        var data = new Dictionary<string, object?>
                        {
                            ["Name"] = name,
                            ["Slug"] = slug,
                            ["Description"] = themePage.Description ?? "",
                            ["Content"] = content,
                            ["IsDraft"] = false,
                            ["ShowInSearchEngine"] = themePage.ShowInSearchEngine ?? true,
                            ["PageMode"] = Guid.Parse("25015c8d-7bd8-4c26-a3d6-a9ba0f7d9058"),
                            ["Variables"] = variables.ToString(Formatting.None),
                        };

                        // A failed insert ends the whole call with the provider's result; pages
                        // processed earlier in the loop stay written.
                        var insert = await Insert("OBROVIK_APP_WEBSITE_STUDIO_PAGES", data, userId);

                        if (!insert.Success)
                        {
                            return insert;
                        }

                        // Some stores omit the new row's id from the action's return
                        // value; look it up by its slug rather than record an empty one.
                        pageId = InsertedId(insert)
                            ?? (await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", SlugEquals(slug))).FirstOrDefault()?.GetValueOrDefault("Id");

                        // A local copy of the new row is added to the page list, with Id "" when
                        // unknown, so the uniqueness checks and key lookups for later pages
                        // include it.
                        pages.Add(new Dictionary<string, object?>(data) { ["Id"] = pageId ?? "" });
                        outcome = "Created";
                    }

                    // A role is assigned only when the page id is known; for example role "home"
                    // makes GetSitePage serve this page at "/".
                    if (!string.IsNullOrWhiteSpace(themePage.Role) && pageId != null)
                    {
                        await AssignRole(themePage.Role, pageId, userId);
                    }

                    // Route comes from the page's variables and may be null when neither the theme
                    // nor the existing page set one.
                    report.Add(new Dictionary<string, object?>
                    {
                        ["Key"] = themePage.Key,
                        ["Id"] = pageId,
                        ["Route"] = variables.Value<string>("route"),
                        ["Outcome"] = outcome,
                    });
                }

                // The active theme is queried again here, so the response reflects the rows just
                // written.
                return SuccessCodes.Get().WebsiteStudioApp().THEME_APPLIED.GetAPIResult(new Dictionary<string, object?>
                {
                    ["Theme"] = await ActiveThemeInfo(),
                    ["Pages"] = report,
                });
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
            finally
            {
                ThemesGate.Release();
            }
        }

        /// <summary>
        /// Looks up the theme by code, ignoring case, and replaces its stored Values wholesale with
        /// no merge; missing or non-object values are stored as {}. The response is the active
        /// theme's info, which describes a different theme when the saved one is not active.
        /// </summary>
        public async Task<APIResult> SaveThemeValues(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<SaveThemeValuesRequestModel>(obj);

                if (string.IsNullOrWhiteSpace(request?.Code))
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED.GetAPIResult();
                }

                await EnsureThemesCollection();

                var theme = (await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", CodeEquals(request.Code))).FirstOrDefault();

                if (theme == null)
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND.GetAPIResult();
                }

                var values = request.Values as JObject ?? new JObject();

                await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", theme["Id"], new() { ["Values"] = values.ToString(Formatting.None) });

                return SuccessCodes.Get().WebsiteStudioApp().THEME_APPLIED.GetAPIResult(await ActiveThemeInfo());
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        // ---------- helpers ----------

        private async Task EnsureThemesCollection()
        {
            // The flag is static, so after one success the collection check is skipped for the
            // rest of the process.
            if (_themesReady)
            {
                return;
            }

            // Uses the same definition-file route as the Schema install phase, but only for the
            // Themes collection.
            var definition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_APP_WEBSITE_STUDIO_THEMES.json");

            var create = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition },
            });

            if (create.Success)
            {
                // Metadata is registered only when this call created the collection, and the
                // result of that registration is not checked.
                await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel { CollectionDefinition = definition },
                });
            }
            else if (create.ErrorCode != ErrorCodes.Get().Database().COLLECTION_ALREADY_EXISTS.Code)
            {
                // Already existing is fine; anything else is logged.
                _logger.LogWarning("Website Studio could not create the Themes collection: {Error}", create.ErrorCode);
                // Returning before the flag is set makes the next theme call try again; the
                // calling method carries on either way.
                return;
            }

            _themesReady = true;
        }

        /// <summary>The active theme, with stylesheet paths made absolute and CSS built.</summary>
        private async Task<Dictionary<string, object?>?> ActiveThemeInfo(List<Dictionary<string, object?>>? rows = null)
        {
            // Callers that already hold the theme rows pass them in to skip this load.
            if (rows == null)
            {
                await EnsureThemesCollection();
                rows = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES");
            }

            // The first row with a real true IsActive is used; with none active the method returns
            // null.
            var theme = rows.FirstOrDefault(r => IsTrue(r.GetValueOrDefault("IsActive")));

            if (theme == null)
            {
                return null;
            }

            var baseUrl = theme.GetValueOrDefault("BaseUrl")?.ToString() ?? "";

            // Entries with "://" or a leading "/" are kept; others are prefixed with BaseUrl by
            // plain concatenation, so BaseUrl must carry its own trailing slash. For example
            // "/themes/aurora/" plus "css/site.css" gives "/themes/aurora/css/site.css".
            var styles = ParseStrings(theme.GetValueOrDefault("Styles"))
                .Select(s => s.Contains("://") || s.StartsWith('/') ? s : baseUrl + s)
                .ToList();

            return new Dictionary<string, object?>
            {
                ["Code"] = theme.GetValueOrDefault("Code"),
                ["Name"] = theme.GetValueOrDefault("Name"),
                ["Version"] = theme.GetValueOrDefault("Version"),
                ["BaseUrl"] = baseUrl,
                ["Styles"] = styles,
                ["Fonts"] = ParseStrings(theme.GetValueOrDefault("Fonts")),
                ["Css"] = ThemeCss(ParseToken(theme.GetValueOrDefault("Settings")) as JObject, ParseObject(theme.GetValueOrDefault("Values"))),
                ["Values"] = ParseObject(theme.GetValueOrDefault("Values")),
            };
        }

        /// <summary>
        /// The internal lookup used by the theme and site methods. A failed action and an
        /// unexpected Data shape both give an empty list, so callers cannot tell a failure from an
        /// empty collection.
        /// </summary>
        private async Task<List<Dictionary<string, object?>>> Query(string collection, List<DatabaseQuerySearchItem>? parameters = null)
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = parameters ?? new List<DatabaseQuerySearchItem>(),
                    SelectSettings = new SelectSettings { Page = -1, PageSize = -1 },
                },
            });

            return result.Success
                ? result.Data as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>()
                : new List<Dictionary<string, object?>>();
        }

        /// <summary>
        /// Returns the provider's result unchanged so callers can check Success and read the new id
        /// through InsertedId.
        /// </summary>
        private async Task<APIResult> Insert(string collection, Dictionary<string, object?> data, Guid userId)
        {
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel { Collection = collection, Data = data, UserId = userId },
            });
        }

        /// <summary>
        /// The id's text is parsed as a Guid, so a null or non-Guid id throws here. The calling
        /// methods' catch blocks turn that into a GENERIC error.
        /// </summary>
        private async Task<APIResult> Update(string collection, object? id, Dictionary<string, object?> data)
        {
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = collection,
                    Id = Guid.Parse(id!.ToString()!),
                    Data = data,
                },
            });
        }

        /// <summary>
        /// Reads a new row's id from the three result shapes handled here: a Guid, Guid text, or a
        /// row dictionary's "Id". A failed result and any other shape give null, and the caller
        /// falls back to a query.
        /// </summary>
        private static object? InsertedId(APIResult result)
        {
            if (!result.Success)
            {
                return null;
            }

            return result.Data switch
            {
                Guid guid => guid,
                string text when Guid.TryParse(text, out var parsed) => parsed,
                Dictionary<string, object?> row => row.GetValueOrDefault("Id"),
                _ => null,
            };
        }

        /// <summary>
        /// One case-insensitive equality condition on Name, used for chrome and role lookups.
        /// </summary>
        private static List<DatabaseQuerySearchItem> NameEquals(string name)
        {
            return new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "Name", Value = name, Condition = AttributeCondition.Equal, CaseSensitive = false },
            };
        }

        /// <summary>
        /// One case-insensitive equality condition on Slug, used to find a page just inserted.
        /// </summary>
        private static List<DatabaseQuerySearchItem> SlugEquals(string slug)
        {
            return new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "Slug", Value = slug, Condition = AttributeCondition.Equal, CaseSensitive = false },
            };
        }

        /// <summary>
        /// One case-insensitive equality condition on Code, used to find a theme.
        /// </summary>
        private static List<DatabaseQuerySearchItem> CodeEquals(string? code)
        {
            return new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "Code", Value = code, Condition = AttributeCondition.Equal, CaseSensitive = false },
            };
        }

        /// <summary>
        /// Only a real true counts: the bool true, a string that bool.TryParse reads as true such
        /// as "True", or a JSON boolean true. "yes", 1, a JSON string "true" and null are all
        /// false.
        /// </summary>
        private static bool IsTrue(object? value)
        {
            return value switch
            {
                bool flag => flag,
                string text => bool.TryParse(text, out var parsed) && parsed,
                JValue json => json.Type == JTokenType.Boolean && json.Value<bool>(),
                _ => false,
            };
        }

        /// <summary>
        /// Compares the first value's text with the second, ignoring case, so a Guid column matches
        /// its id string in either case; a null on either side is never equal.
        /// </summary>
        private static bool SameId(object? a, string? b)
        {
            return a != null && b != null && string.Equals(a.ToString(), b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same comparison as SameId, used for codes, keys and other text rather than ids.
        /// </summary>
        private static bool SameText(object? a, string? b)
        {
            return a != null && b != null && string.Equals(a.ToString(), b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A JToken is returned as is. Null, blank text and invalid JSON give null instead of
        /// throwing. Other text is parsed, so "{\"a\":1}" gives an object and "42" gives an integer
        /// token, which ParseObject turns into an empty object.
        /// </summary>
        private static JToken? ParseToken(object? value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is JToken token)
            {
                return token;
            }

            var text = value.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            try
            {
                return JToken.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static JObject ParseObject(object? value)
        {
            // Always returns an object: anything that is not a JSON object, including null,
            // becomes a new empty JObject, which callers may then write to.
            return ParseToken(value) as JObject ?? new JObject();
        }

        /// <summary>
        /// Lowercases and keeps letters and digits; each run of other characters becomes one
        /// hyphen, leading ones are dropped, and edge hyphens are trimmed. "  Hello, World! " gives
        /// "hello-world", "Café" keeps its "é", and "!!!" gives the fallback "page".
        /// </summary>
        private static string Slugify(string text)
        {
            var builder = new System.Text.StringBuilder();

            foreach (var character in text.Trim().ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(character);
                }
                else if (builder.Length > 0 && builder[^1] != '-')
                {
                    builder.Append('-');
                }
            }

            var slug = builder.ToString().Trim('-');

            return slug.Length == 0 ? "page" : slug;
        }

        /// <summary>
        /// Compares names ignoring case and skips nulls; numbering starts at 2. For example wanted
        /// "about" with taken {"About", "about-2"} and joiner "-" gives "about-3".
        /// </summary>
        private static string Unique(string wanted, IEnumerable<string?> taken, string joiner = " ")
        {
            var used = new HashSet<string>(taken.Where(t => t != null)!, StringComparer.OrdinalIgnoreCase);

            if (!used.Contains(wanted))
            {
                return wanted;
            }

            for (var suffix = 2; ; suffix++)
            {
                var candidate = $"{wanted}{joiner}{suffix}";

                if (!used.Contains(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
