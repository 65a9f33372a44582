/*
 * Manages XML sitemaps as an app component: it installs and removes one database collection in
 * phases, builds sitemap XML from submitted URLs, and saves, lists, updates and deletes stored
 * sitemaps. Each sitemap action deserializes its input, checks it with
 * ValidateSitemapBuildRequest, and expands URLs with ResolveUrlEntries before BuildSitemapXml
 * renders them. Generation returns the XML directly, while create and update also flatten it
 * through BuildStorageData into a record. All database and user lookups go through the component
 * context's action runner. Listing, create, update and delete first call
 * EnsureEntriesCollectionAsync, which can install the collection schema on demand, and the record
 * lookups for listing, update and delete match CreatedBy against the current user's id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Sitemap.Extensions;
using TalteRex.App.Sitemap.Interfaces;
using TalteRex.App.Sitemap.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Sitemap
{
    public class SitemapApp : TalteRexAppBase, ISitemapApp
    {
        /// <summary>
        /// Every element is built in this one namespace, so the serialized urlset carries a single
        /// default xmlns and the child elements inherit it without prefixes.
        /// </summary>
        private static readonly XNamespace SitemapNamespace = "http://www.sitemaps.org/schemas/sitemap/0.9";
        /// <summary>
        /// The comparer is OrdinalIgnoreCase, so "Daily" and "DAILY" pass validation even before
        /// ResolveUrlEntries lowercases them.
        /// </summary>
        private static readonly HashSet<string> ValidChangeFreqValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "always",
            "hourly",
            "daily",
            "weekly",
            "monthly",
            "yearly",
            "never"
        };
        /// <summary>
        /// Used both to reject unknown statuses on create and update and to decide whether
        /// NormalizeStatus and the list filter keep a value or fall back to a default.
        /// </summary>
        private static readonly HashSet<string> ValidStatusValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "draft",
            "published"
        };
        private readonly IComponentContext _componentContext;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<SitemapApp> _logger;

        /// <summary>
        /// The context and HTTP accessor are required and throw InvalidOperationException when
        /// null; the logger is stored as given.
        /// </summary>
        public SitemapApp(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor, ILogger<SitemapApp> logger)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SitemapApp");
            _httpContextAccessor = httpContextAccessor ?? throw new InvalidOperationException("HttpContextAccessor must be provided via factory in SitemapApp");
            _logger = logger;
        }

        /// <summary>
        /// UnInstall also passes this code as the owner code when deleting collection information,
        /// so changing it changes which information rows are removed.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_APP_SITEMAP";
        }

        /// <summary>
        /// Only sets the component status to loaded; no collection or configuration work happens
        /// here.
        /// </summary>
        public override void Load()
        {
            Status = SuccessCodes.Get()
                .TalteRex().COMPONENT_LOADED
                .GetAPIResult();
        }

        /// <summary>
        /// The incoming dictionary is not read or stored; the result is success for any input.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            return SuccessCodes.Get()
                .Core().CONFIGURATION_SET_SUCCESSFULLY
                .GetAPIResult();
        }

        /// <summary>
        /// Each call handles one phase. Schema and Data read the same definition file and stop at
        /// the first action that fails, returning that action's result unchanged. Any exception
        /// becomes a generic error carrying the exception message.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
        {
            try
            {
                // Definition files are named with the .json extension here, while UnInstall refers
                // to the same collection by its bare name.
                List<string> collections = new List<string>
                {
                    "OBROVIK_APP_SITEMAP_ENTRIES.json"
                };

                // No work is needed before installation, so this phase only reports success.
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get()
                        .TalteRex().PRE_INSTALLED
                        .GetAPIResult();
                }

                // Creates each collection from its installation definition file.
                // EnsureEntriesCollectionAsync repeats this same step at runtime when the
                // collection has no attributes.
                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    foreach (var item in collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get()
                                .Provider()
                                .Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(item)
                            }
                        };
                        // The definition file is read through the stored _componentContext, but
                        // the action runs through the componentContext argument passed to this
                        // call.
                        APIResult result = await componentContext.Actions.RunAction(actionRequest, null);

                        // Returning early leaves any collections later in the list untouched for
                        // this phase.
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get()
                        .TalteRex().SCHEMA_INSTALLED
                        .GetAPIResult();
                }

                // Registers the collection information from the same definition file once the
                // schema exists.
                if (phase == OBROVIKInstallationPhase.Data)
                {
                    foreach (var item in collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get()
                                .Provider()
                                .Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(item)
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest, null);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return SuccessCodes.Get()
                        .TalteRex().DATA_PHASE_COMPLETED
                        .GetAPIResult();
                }

                // Any phase not matched above falls through to a plain installed result.
                return SuccessCodes.Get()
                    .TalteRex().COMPONENT_INSTALLED
                    .GetAPIResult();
            }
            catch (Exception exception)
            {
                // The exception is not logged here, unlike in the sitemap actions; only its
                // message reaches the caller.
                return ErrorCodes.Get()
                    .Generic().GENERIC
                    .GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Mirrors Install in reverse. The Data phase removes collection information keyed by this
        /// component's code, and the Schema phase drops the collection itself. Each loop stops at
        /// the first failed action.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // Bare collection name, with no .json suffix, as expected by the delete actions.
                List<string> collections = new List<string>
                {
                    "OBROVIK_APP_SITEMAP_ENTRIES"
                };

                // Read once so that every DeleteCollectionInformation request in the loop carries
                // the same owner code.
                string code = GetCode();
                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get()
                        .TalteRex().PRE_UN_INSTALLED
                        .GetAPIResult();
                }

                // Only the information record is deleted here; the collection and its stored
                // sitemaps remain until the Schema phase.
                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    foreach (var item in collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get()
                                .Provider()
                                .Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = code,
                                CollectionName = item
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest, null);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return SuccessCodes.Get()
                        .TalteRex().DATA_UN_INSTALLED
                        .GetAPIResult();
                }

                // Drops the collection, which removes all stored sitemaps for every user.
                if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (var item in collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get()
                                .Provider()
                                .Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = item
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest, null);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return SuccessCodes.Get()
                        .TalteRex().SCHEMA_UN_INSTALLED
                        .GetAPIResult();
                }

                // Phases with no work of their own report the component as uninstalled.
                return SuccessCodes.Get()
                    .TalteRex().COMPONENT_UNINSTALLED
                    .GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get()
                    .Generic().GENERIC
                    .GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Builds sitemap XML without touching the database or the current user, so nothing is
        /// saved and the collection is never ensured. The work is synchronous and wrapped in
        /// Task.FromResult to fit the async action signature.
        /// </summary>
        public Task<APIResult> GenerateSitemap(object obj)
        {
            try
            {
                // A payload that cannot be turned into the request model yields null and is
                // reported as invalid request data.
                var request = ActionHelper.DeserializeSingleValue<GenerateSitemapRequestModel>(obj);
                if (request == null)
                {
                    return Task.FromResult<APIResult>(ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA
                        .GetAPIResult());
                }

                // A null validation result means the request passed; any non-null result is the
                // first rule that failed.
                APIResult validationResult = ValidateSitemapBuildRequest(request);
                if (validationResult != null)
                {
                    return Task.FromResult(validationResult);
                }

                // Entries are resolved again after validation, which resolved them separately;
                // both passes produce the same list for the same request.
                var entries = ResolveUrlEntries(request);
                var xmlContent = BuildSitemapXml(entries);

                var result = BuildSitemapResult(entries, xmlContent, request);

                // The payload holds the XML plus the resolved entries and their URLs, as assembled
                // by BuildSitemapResult.
                return Task.FromResult<APIResult>(SuccessCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_GENERATED
                    .GetAPIResult(result));
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return Task.FromResult<APIResult>(ErrorCodes.Get()
                    .Generic().GENERIC
                    .GetAPIResult(exception.Message));
            }
        }

        /// <summary>
        /// Lists the current user's saved sitemaps. By default only published ones are returned,
        /// and records are sorted newest first by CreatedOn.
        /// </summary>
        public async Task<APIResult> GetSitemaps(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetSitemapsRequestModel>(obj);
                // A null request yields a null status and so the "published" filter. The boolean
                // result is whether to filter at all; "all" turns filtering off.
                var resolvedStatus = ResolveGetSitemapsStatusFilter(request?.Status, out var statusFilter);

                // A non-null result means the collection could not be made ready, and it is
                // returned as the action's error.
                APIResult collectionResult = await EnsureEntriesCollectionAsync();
                if (collectionResult != null)
                {
                    return collectionResult;
                }

                // Arguments are in the order status, then filterByStatus, matching the
                // GetSitemapRecordsAsync signature.
                APIResult recordsResult = await GetSitemapRecordsAsync(statusFilter, resolvedStatus);

                if (!recordsResult.Success)
                {
                    // The database reports an empty match as a failure, so that specific failure
                    // is turned into a successful empty list.
                    if (IsNoDataFound(recordsResult))
                    {
                        return SuccessCodes.Get()
                            .SitemapApp().OBROVIK_APP_SITEMAP_LOADED
                            .GetAPIResult(new List<Dictionary<string, object>>());
                    }

                    return recordsResult;
                }

                // Normalizes whatever shape the provider returns into dictionaries; items that are
                // not dictionaries are dropped.
                var records = CoerceRecordList(recordsResult.Data);
                var result = new List<Dictionary<string, object>>();

                // The key is an object, so the default comparer is used; records without CreatedOn
                // get a null key, which ranks lowest and so sorts last here.
                foreach (var record in records.OrderByDescending(r => r.TryGetValue("CreatedOn", out var createdOn) ? createdOn : null))
                {
                    result.Add(MapRecordToListItem(record));
                }

                return SuccessCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_LOADED
                    .GetAPIResult(result);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return ErrorCodes.Get()
                    .Generic().GENERIC
                    .GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Validates the request, ensures the collection, inserts one record and echoes the saved
        /// values. The name check comes before validation, and validation comes before the
        /// collection check, so bad input never triggers an automatic schema install.
        /// </summary>
        public async Task<APIResult> CreateSitemap(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<CreateSitemapRequestModel>(obj);
                if (request == null)
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA
                        .GetAPIResult();
                }

                // A whitespace-only name such as "   " is rejected here, while GenerateSitemap
                // accepts requests with no name at all.
                if (string.IsNullOrWhiteSpace(request.Name))
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_NAME_REQUIRED
                        .GetAPIResult();
                }

                // This also rejects a Status outside draft and published, because the request is a
                // CreateSitemapRequestModel.
                APIResult validationResult = ValidateSitemapBuildRequest(request);
                if (validationResult != null)
                {
                    return validationResult;
                }

                // Must run before the insert: if the collection has no attributes, it is created
                // from the installation definition first.
                APIResult collectionResult = await EnsureEntriesCollectionAsync();
                if (collectionResult != null)
                {
                    return collectionResult;
                }

                var entries = ResolveUrlEntries(request);
                var xmlContent = BuildSitemapXml(entries);
                // URLs and per-URL metadata are stored as JSON strings, so listing has to parse
                // them back with ParseUrlsFromStoredValue.
                var storageData = BuildStorageData(request, entries, xmlContent);

                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get()
                        .Provider()
                        .Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_SITEMAP_ENTRIES",
                        Data = storageData
                    }
                };

                // Uses the stored _componentContext; Install and UnInstall instead use the context
                // passed in by their caller.
                APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);

                if (!result.Success)
                {
                    _logger.LogWarning("Failed to insert sitemap record into {Collection}: {Message}", "OBROVIK_APP_SITEMAP_ENTRIES", result.Message);
                    return result;
                }

                // Id is null when the insert returns no data, and Guid.Empty when the data holds
                // no recognizable id.
                var recordId = result.Data != null ? ExtractRecordId(result.Data) : (Guid?)null;

                // The echoed ChangeFreq and Priority are the raw request values, while the stored
                // copies are trimmed and the per-entry values are lowercased.
                return SuccessCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_SAVED
                    .GetAPIResult(new Dictionary<string, object>
                    {
                        ["Id"] = recordId,
                        ["Name"] = request.Name.Trim(),
                        ["Description"] = request.Description?.Trim(),
                        ["BaseUrl"] = request.BaseUrl?.Trim(),
                        ["FileName"] = request.FileName?.Trim(),
                        ["Status"] = NormalizeStatus(request.Status),
                        ["Source"] = NormalizeSource(request.Source),
                        ["UrlEntries"] = entries,
                        ["Urls"] = entries.Select(entry => entry.Loc).ToList(),
                        ["XmlContent"] = xmlContent,
                        ["UrlCount"] = entries.Count,
                        ["ChangeFreq"] = request.ChangeFreq,
                        ["Priority"] = request.Priority
                    });
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return ErrorCodes.Get()
                    .Generic().GENERIC
                    .GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Same flow as CreateSitemap, plus an existence check scoped to the current user before
        /// the record is overwritten in full with newly built data.
        /// </summary>
        public async Task<APIResult> UpdateSitemap(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<UpdateSitemapRequestModel>(obj);
                // Guid.Empty counts as missing, because it can never match a stored record.
                if (request == null || request.Id == Guid.Empty)
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA
                        .GetAPIResult();
                }

                if (string.IsNullOrWhiteSpace(request.Name))
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_NAME_REQUIRED
                        .GetAPIResult();
                }

                APIResult validationResult = ValidateSitemapBuildRequest(request);
                if (validationResult != null)
                {
                    return validationResult;
                }

                APIResult collectionResult = await EnsureEntriesCollectionAsync();
                if (collectionResult != null)
                {
                    return collectionResult;
                }

                // The lookup also matches CreatedBy, so another user's sitemap id yields NOT_FOUND
                // instead of being updated.
                APIResult existingRecord = await GetSitemapRecordByIdAsync(request.Id);
                if (!existingRecord.Success || existingRecord.Data == null)
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_NOT_FOUND
                        .GetAPIResult();
                }

                var entries = ResolveUrlEntries(request);
                var xmlContent = BuildSitemapXml(entries);
                // BuildStorageData takes a CreateSitemapRequestModel, so the update model is
                // passed as that type, and Status and Source are normalized the same way as on
                // create.
                var storageData = BuildStorageData(request, entries, xmlContent);

                // The update request matches only by Id; ownership was established by the lookup
                // just above.
                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get()
                        .Provider()
                        .Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_SITEMAP_ENTRIES",
                        Id = request.Id,
                        Data = storageData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);

                if (!result.Success)
                {
                    _logger.LogWarning("Failed to update sitemap record {SitemapId} in {Collection}: {Message}", request.Id, "OBROVIK_APP_SITEMAP_ENTRIES", result.Message);
                    return result;
                }

                // Id is echoed as a string here, whereas CreateSitemap returns it as a nullable
                // Guid.
                return SuccessCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_UPDATED
                    .GetAPIResult(new Dictionary<string, object>
                    {
                        ["Id"] = request.Id.ToString(),
                        ["Name"] = request.Name.Trim(),
                        ["Description"] = request.Description?.Trim(),
                        ["BaseUrl"] = request.BaseUrl?.Trim(),
                        ["FileName"] = request.FileName?.Trim(),
                        ["Status"] = NormalizeStatus(request.Status),
                        ["Source"] = NormalizeSource(request.Source),
                        ["UrlEntries"] = entries,
                        ["Urls"] = entries.Select(entry => entry.Loc).ToList(),
                        ["XmlContent"] = xmlContent,
                        ["UrlCount"] = entries.Count,
                        ["ChangeFreq"] = request.ChangeFreq,
                        ["Priority"] = request.Priority
                    });
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return ErrorCodes.Get()
                    .Generic().GENERIC
                    .GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Deletes one sitemap after confirming that it belongs to the current user. Unlike create
        /// and update, the collection is ensured before the payload is read, so an unready
        /// collection is reported even for bad input.
        /// </summary>
        public async Task<APIResult> DeleteSitemap(object obj)
        {
            try
            {
                APIResult collectionResult = await EnsureEntriesCollectionAsync();
                if (collectionResult != null)
                {
                    return collectionResult;
                }

                var request = ActionHelper.DeserializeSingleValue<DeleteSitemapRequestModel>(obj);
                if (request == null || request.Id == Guid.Empty)
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA
                        .GetAPIResult();
                }

                // All lookup failures, including a record owned by someone else, become NOT_FOUND.
                APIResult existingRecord = await GetSitemapRecordByIdAsync(request.Id);
                if (!existingRecord.Success || existingRecord.Data == null)
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_NOT_FOUND
                        .GetAPIResult();
                }

                // The delete condition uses Id alone; the ownership check above guards it.
                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get()
                        .Provider()
                        .Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_APP_SITEMAP_ENTRIES",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Id",
                                Condition = AttributeCondition.Equal,
                                Value = request.Id,
                                CaseSensitive = false
                            }
                        }
                    }
                };
                APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);

                if (!result.Success)
                {
                    return result;
                }

                return SuccessCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_DELETED
                    .GetAPIResult();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return ErrorCodes.Get()
                    .Generic().GENERIC
                    .GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned: base URL, at least one
        /// entry, then each entry's location, change frequency and priority, then the request-level
        /// defaults, then status. Every entry Loc must itself be absolute, because BaseUrl is only
        /// checked and is never combined with entry locations.
        /// </summary>
        private APIResult ValidateSitemapBuildRequest(SitemapBuildRequestModel request)
        {
            if (!string.IsNullOrWhiteSpace(request.BaseUrl) && !IsValidAbsoluteUrl(request.BaseUrl.Trim()))
            {
                return ErrorCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_BASE_URL
                    .GetAPIResult();
            }

            // Validation runs on the resolved list, so blank locations and case-insensitive
            // duplicates are already gone and an input of only blank URLs fails as URLS_REQUIRED.
            var entries = ResolveUrlEntries(request);
            if (entries.Count == 0)
            {
                return ErrorCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_URLS_REQUIRED
                    .GetAPIResult();
            }

            // Entry defaults are inherited from the request-level ChangeFreq and Priority, so an
            // invalid default is usually reported here first, against the entry.
            foreach (var entry in entries)
            {
                if (!IsValidAbsoluteUrl(entry.Loc))
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_URL
                        .GetAPIResult(entry.Loc);
                }

                // The offending value is passed to the error so the caller can see which frequency
                // was rejected.
                if (!string.IsNullOrWhiteSpace(entry.ChangeFreq) && !ValidChangeFreqValues.Contains(entry.ChangeFreq.Trim()))
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA
                        .GetAPIResult(entry.ChangeFreq);
                }

                if (!string.IsNullOrWhiteSpace(entry.Priority) && !IsValidPriority(entry.Priority))
                {
                    return ErrorCodes.Get()
                        .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_PRIORITY
                        .GetAPIResult();
                }
            }

            // These request-level checks still matter when every entry overrides both values,
            // because the defaults are then never copied into any entry.
            if (!string.IsNullOrWhiteSpace(request.ChangeFreq) && !ValidChangeFreqValues.Contains(request.ChangeFreq.Trim()))
            {
                return ErrorCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA
                    .GetAPIResult(request.ChangeFreq);
            }

            if (!string.IsNullOrWhiteSpace(request.Priority) && !IsValidPriority(request.Priority))
            {
                return ErrorCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_PRIORITY
                    .GetAPIResult();
            }

            // Only create and update requests carry a status. An unknown value like "archived" is
            // rejected here, even though NormalizeStatus would otherwise map it to draft.
            if (request is CreateSitemapRequestModel createRequest
                && !string.IsNullOrWhiteSpace(createRequest.Status)
                && !ValidStatusValues.Contains(createRequest.Status.Trim()))
            {
                return ErrorCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA
                    .GetAPIResult(createRequest.Status);
            }

            // Null is the valid signal that callers test for.
            return null;
        }

        /// <summary>
        /// Turns a request into the final entry list. When UrlEntries has any items it is used and
        /// Urls is ignored; otherwise each plain URL inherits the request defaults. Locations are
        /// trimmed and blanks dropped, and duplicates are compared case-insensitively with the
        /// first occurrence kept.
        /// </summary>
        private static List<SitemapUrlEntryModel> ResolveUrlEntries(SitemapBuildRequestModel request)
        {
            // Request defaults are trimmed and lowercased once here and then copied into every
            // entry that leaves the field blank.
            var defaultChangeFreq = string.IsNullOrWhiteSpace(request.ChangeFreq)
                ? null
                : request.ChangeFreq.Trim().ToLowerInvariant();
            var defaultPriority = string.IsNullOrWhiteSpace(request.Priority) ? null : request.Priority.Trim();

            // A UrlEntries list that holds only blank locations resolves to an empty result; it
            // does not fall back to Urls.
            if (request.UrlEntries != null && request.UrlEntries.Count > 0)
            {
                var resolved = new List<SitemapUrlEntryModel>();
                foreach (var item in request.UrlEntries)
                {
                    // A null Loc becomes an empty string and is skipped by the check below.
                    var loc = item.Loc?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(loc))
                    {
                        continue;
                    }

                    resolved.Add(new SitemapUrlEntryModel
                    {
                        Loc = loc,
                        ChangeFreq = string.IsNullOrWhiteSpace(item.ChangeFreq)
                            ? defaultChangeFreq
                            : item.ChangeFreq.Trim().ToLowerInvariant(),
                        Priority = string.IsNullOrWhiteSpace(item.Priority)
                            ? defaultPriority
                            : item.Priority.Trim()
                    });
                }

                return resolved
                    .GroupBy(entry => entry.Loc, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
            }

            // Each plain URL gets the request-level defaults, which may be null, in which case
            // BuildSitemapXml omits those elements.
            return NormalizeUrls(request.Urls)
                .Select(url => new SitemapUrlEntryModel
                {
                    Loc = url,
                    ChangeFreq = defaultChangeFreq,
                    Priority = defaultPriority
                })
                .ToList();
        }

        /// <summary>
        /// Produces the flat record written to the collection. Missing optional text fields are
        /// stored as empty strings, not null. The URL list and the full entry list are serialized
        /// to JSON strings, and request-level ChangeFreq and Priority are trimmed but keep their
        /// case.
        /// </summary>
        private static Dictionary<string, object> BuildStorageData(
            CreateSitemapRequestModel request,
            List<SitemapUrlEntryModel> entries,
            string xmlContent)
        {
            var urls = entries.Select(entry => entry.Loc).ToList();

            // UrlCount is stored so that listing can report it without re-parsing the URL JSON;
            // MapRecordToListItem falls back to counting parsed URLs when it is absent.
            return new Dictionary<string, object>
            {
                ["Name"] = request.Name.Trim(),
                ["BaseUrl"] = request.BaseUrl?.Trim() ?? string.Empty,
                ["Description"] = request.Description?.Trim() ?? string.Empty,
                ["Urls"] = JsonSerializer.Serialize(urls),
                ["UrlMetadata"] = JsonSerializer.Serialize(entries),
                ["XmlContent"] = xmlContent,
                ["ChangeFreq"] = request.ChangeFreq?.Trim() ?? string.Empty,
                ["Priority"] = request.Priority?.Trim() ?? string.Empty,
                ["FileName"] = request.FileName?.Trim() ?? string.Empty,
                ["UrlCount"] = entries.Count,
                ["Status"] = NormalizeStatus(request.Status),
                ["Source"] = NormalizeSource(request.Source)
            };
        }

        /// <summary>
        /// Response payload for GenerateSitemap; BaseUrl is trimmed, while ChangeFreq and Priority
        /// are returned as they were sent.
        /// </summary>
        private static object BuildSitemapResult(List<SitemapUrlEntryModel> entries, string xmlContent, SitemapBuildRequestModel request)
        {
            return new Dictionary<string, object>
            {
                ["XmlContent"] = xmlContent,
                ["UrlCount"] = entries.Count,
                ["Urls"] = entries.Select(entry => entry.Loc).ToList(),
                ["UrlEntries"] = entries,
                ["BaseUrl"] = request.BaseUrl?.Trim(),
                ["ChangeFreq"] = request.ChangeFreq,
                ["Priority"] = request.Priority
            };
        }

        /// <summary>
        /// Converts a stored record into a list item. Every text field becomes a string, with empty
        /// string for missing or null values, and the stored URL JSON is parsed back into a list.
        /// </summary>
        private static Dictionary<string, object> MapRecordToListItem(Dictionary<string, object> record)
        {
            // A missing or unparsable Id, or Guid.Empty, is shown as an empty string.
            var id = TryGetRecordGuid(record, "Id", out var parsedId) ? parsedId : Guid.Empty;
            // Urls is stored as a JSON string by BuildStorageData; the parser also accepts
            // newline-separated text.
            var urls = ParseUrlsFromStoredValue(record.TryGetValue("Urls", out var urlValue) ? urlValue : null);
            // For example, a stored UrlCount of 3 wins even if the parsed list has 2 items; only a
            // missing or unparsable count uses the parsed list size.
            var urlCount = TryGetInt(record, "UrlCount", urls.Count);

            return new Dictionary<string, object>
            {
                ["Id"] = id != Guid.Empty ? id.ToString() : string.Empty,
                ["Name"] = GetString(record, "Name"),
                ["BaseUrl"] = GetString(record, "BaseUrl"),
                ["Description"] = GetString(record, "Description"),
                ["Urls"] = urls,
                ["UrlCount"] = urlCount,
                ["XmlContent"] = GetString(record, "XmlContent"),
                ["ChangeFreq"] = GetString(record, "ChangeFreq"),
                ["Priority"] = GetString(record, "Priority"),
                ["FileName"] = GetString(record, "FileName"),
                ["Status"] = GetString(record, "Status"),
                ["Source"] = GetString(record, "Source"),
                ["CreatedOn"] = record.TryGetValue("CreatedOn", out var createdOn) ? createdOn : null
            };
        }

        /// <summary>
        /// Blank or unknown statuses become "draft"; for example, " Published " becomes "published"
        /// and "archived" becomes "draft".
        /// </summary>
        private static string NormalizeStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return "draft";
            }

            var normalized = status.Trim().ToLowerInvariant();
            return ValidStatusValues.Contains(normalized) ? normalized : "draft";
        }

        /// <summary>
        /// Returns whether to filter by status at all, and sets the status value to filter on. Only
        /// the literal "all", in any case, disables filtering.
        /// </summary>
        private static bool ResolveGetSitemapsStatusFilter(string status, out string statusFilter)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                statusFilter = "published";
                return true;
            }

            var normalized = status.Trim().ToLowerInvariant();
            // The out value is null here, and GetSitemapRecordsAsync also skips the status
            // condition when filterByStatus is false.
            if (normalized == "all")
            {
                statusFilter = null;
                return false;
            }

            // An unknown status such as "archived" quietly falls back to the published filter; it
            // is not reported as an error.
            statusFilter = ValidStatusValues.Contains(normalized) ? normalized : "published";
            return true;
        }

        /// <summary>
        /// Any non-blank source is kept after trimming and lowercasing, so "Import" is stored as
        /// "import"; blank values become "manual".
        /// </summary>
        private static string NormalizeSource(string source)
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                return source.Trim().ToLowerInvariant();
            }

            return "manual";
        }

        /// <summary>
        /// Only absolute http or https URIs pass. On platforms where Uri treats "/path" as an
        /// absolute file URI, its "file" scheme fails this check.
        /// </summary>
        private static bool IsValidAbsoluteUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Uses invariant culture, so "0.5" passes and "0,5" does not parse as one half. The range
        /// 0 to 1 is inclusive, so "1.0" passes and "1.5" fails.
        /// </summary>
        private static bool IsValidPriority(string priority)
        {
            return decimal.TryParse(priority.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedPriority)
                && parsedPriority >= 0
                && parsedPriority <= 1;
        }

        /// <summary>
        /// Both a missing key and a null value give an empty string; any other value is turned into
        /// text with ToString.
        /// </summary>
        private static string GetString(Dictionary<string, object> record, string key)
        {
            if (!record.TryGetValue(key, out var value))
            {
                return string.Empty;
            }

            return value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Accepts a boxed int directly, and otherwise parses the value's text; a boxed long 5
        /// becomes 5, and a value like "abc" yields the fallback.
        /// </summary>
        private static int TryGetInt(Dictionary<string, object> record, string key, int fallback)
        {
            if (!record.TryGetValue(key, out var value) || value == null)
            {
                return fallback;
            }

            if (value is int intValue) return intValue;
            return int.TryParse(value.ToString(), out var parsedValue) ? parsedValue : fallback;
        }

        /// <summary>
        /// Accepts a boxed bool directly, and otherwise parses text such as "true" or "False";
        /// anything else yields the fallback.
        /// </summary>
        private static bool TryGetBool(Dictionary<string, object> record, string key, bool fallback)
        {
            if (!record.TryGetValue(key, out var value) || value == null)
            {
                return fallback;
            }

            if (value is bool boolValue) return boolValue;
            return bool.TryParse(value.ToString(), out var parsedValue) ? parsedValue : fallback;
        }

        /// <summary>
        /// Trims each URL, drops null and blank ones, and removes case-insensitive duplicates while
        /// keeping the first spelling.
        /// </summary>
        private static List<string> NormalizeUrls(IEnumerable<string> urls)
        {
            return urls
                .Select(url => url?.Trim() ?? string.Empty)
                .Where(url => !string.IsNullOrWhiteSpace(url))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Renders one url element per entry with loc always present, and changefreq and priority
        /// only when non-blank. LINQ to XML escapes the text, so "&amp;" in a URL is written as
        /// "&amp;amp;".
        /// </summary>
        private static string BuildSitemapXml(IReadOnlyList<SitemapUrlEntryModel> entries)
        {
            var urlElements = entries.Select(entry =>
            {
                // The element is built inside the projection, so the optional children can be
                // added before it is returned.
                var urlElement = new XElement(SitemapNamespace + "url",
                    new XElement(SitemapNamespace + "loc", entry.Loc));

                if (!string.IsNullOrWhiteSpace(entry.ChangeFreq))
                {
                    // Lowercased again here so the output is lowercase even for entries that did
                    // not come through ResolveUrlEntries.
                    urlElement.Add(new XElement(SitemapNamespace + "changefreq", entry.ChangeFreq.Trim().ToLowerInvariant()));
                }

                if (!string.IsNullOrWhiteSpace(entry.Priority))
                {
                    urlElement.Add(new XElement(SitemapNamespace + "priority", entry.Priority.Trim()));
                }

                return urlElement;
            });

            // The urlset root receives the lazily evaluated sequence and enumerates it once while
            // the document is built.
            var document = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement(SitemapNamespace + "urlset", urlElements));

            // DisableFormatting writes the whole sitemap on one line with no indentation or line
            // breaks.
            return document.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads the stored Urls value back into a list. It first tries the JSON array written by
        /// BuildStorageData, then falls back to one URL per line.
        /// </summary>
        private static List<string> ParseUrlsFromStoredValue(object value)
        {
            if (value == null)
            {
                return new List<string>();
            }

            var serialized = value.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(serialized))
            {
                return new List<string>();
            }

            try
            {
                // JSON that fails to parse is caught just below, and control falls through to the
                // line-based split.
                var parsed = JsonSerializer.Deserialize<List<string>>(serialized);
                if (parsed != null)
                {
                    return NormalizeUrls(parsed);
                }
            }
            catch (JsonException)
            {
            }

            return serialized
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Either the provider error code or the provider message marks an empty result; a success
        /// result never matches.
        /// </summary>
        private static bool IsNoDataFound(APIResult result)
        {
            return result != null
                   && !result.Success
                   && (result.ErrorCode == "DB712" || result.Message == "OBROVIK_PROVIDER_DATABASE_NO_DATA_FOUND");
        }

        /// <summary>
        /// Returns null when the entries collection has attributes. Otherwise it creates the
        /// collection and registers its information from the installation definition, and returns
        /// an error result if the collection still is not ready. Each failed step is tolerated when
        /// a re-check shows the collection already has attributes.
        /// </summary>
        private async Task<APIResult> EnsureEntriesCollectionAsync()
        {
            // This check runs on every create, update, delete and list call, costing one database
            // action even when the collection is ready.
            if (await CollectionHasAttributesAsync())
            {
                return null;
            }

            _logger.LogWarning("Collection {Collection} is missing or has no attributes. Attempting automatic schema install.", "OBROVIK_APP_SITEMAP_ENTRIES");

            CollectionDefinition definition;
            try
            {
                // The definition is read once and reused for both the create and the information
                // actions below.
                definition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_APP_SITEMAP_ENTRIES.json");
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to read sitemap collection definition from installation files.");
                return ErrorCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_COLLECTION_NOT_READY
                    .GetAPIResult();
            }

            TalteRexComponentActionRequest createRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get()
                    .Provider()
                    .Database().CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel
                {
                    CollectionDefinition = definition
                }
            };

            // Goes through the same create-from-definition action as the Schema install phase.
            APIResult createResult = await _componentContext.Actions.RunAction(createRequest, null);
            // A failed create is not fatal if the collection now has attributes, for example when
            // it already existed.
            if (!createResult.Success && !await CollectionHasAttributesAsync())
            {
                _logger.LogWarning("Automatic schema install failed for {Collection}: {Message}", "OBROVIK_APP_SITEMAP_ENTRIES", createResult.Message);
                return createResult;
            }

            // Mirrors the Data install phase so the collection information is registered too.
            TalteRexComponentActionRequest infoRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get()
                    .Provider()
                    .Database().InsertCollectionInformation,
                Data = new InsertCollectionInformationModel
                {
                    CollectionDefinition = definition
                }
            };

            APIResult infoResult = await _componentContext.Actions.RunAction(infoRequest, null);
            // As with the create step, a failure only stops the process when the collection still
            // has no attributes.
            if (!infoResult.Success && !await CollectionHasAttributesAsync())
            {
                _logger.LogWarning("Automatic collection information install failed for {Collection}: {Message}", "OBROVIK_APP_SITEMAP_ENTRIES", infoResult.Message);
                return infoResult;
            }

            // A final check is needed because both actions can report success while the collection
            // still has no attributes; the caller then gets OBROVIK_APP_SITEMAP_COLLECTION_NOT_READY
            // instead of going on to a write.
            if (!await CollectionHasAttributesAsync())
            {
                return ErrorCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_COLLECTION_NOT_READY
                    .GetAPIResult();
            }

            return null;
        }

        /// <summary>
        /// The collection counts as ready only when the action succeeds and returns a non-empty
        /// List of AttributeInfo; data of any other type counts as not ready.
        /// </summary>
        private async Task<bool> CollectionHasAttributesAsync()
        {
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get()
                    .Provider()
                    .Database().GetCollectionAttributes,
                Data = new GetCollectionAttributesModel
                {
                    Collection = "OBROVIK_APP_SITEMAP_ENTRIES"
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result.Success && result.Data is List<AttributeInfo> attributes && attributes.Count > 0;
        }

        /// <summary>
        /// Defaults filter to published sitemaps. The CreatedBy condition is always added, so
        /// results are limited to the current user's records.
        /// </summary>
        private async Task<APIResult> GetSitemapRecordsAsync(string status = "published", bool filterByStatus = true)
        {
            // When the user id cannot be resolved this is Guid.Empty, and the query then matches
            // only records whose CreatedBy equals that value.
            var currentUserId = await GetCurrentUserIdAsync();
            var queryParameters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "CreatedBy",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Equal,
                    Value = currentUserId
                }
            };

            // The status condition is added only when filtering is on and a status value is
            // present.
            if (filterByStatus && !string.IsNullOrWhiteSpace(status))
            {
                queryParameters.Add(new DatabaseQuerySearchItem
                {
                    Name = "Status",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Equal,
                    Value = status
                });
            }

            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get()
                    .Provider()
                    .Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_SITEMAP_ENTRIES",
                    Parameters = queryParameters,
                    SelectSettings = new SelectSettings()
                }
            };

            // The raw database result is returned, so the caller deals with failures such as the
            // no-data error.
            return await _componentContext.Actions.RunAction(actionRequest, null);
        }

        /// <summary>
        /// Looks up one record by Id and CreatedBy together, so a record owned by another user is
        /// reported as not found. Any failure or empty result becomes NOT_FOUND.
        /// </summary>
        private async Task<APIResult> GetSitemapRecordByIdAsync(Guid id)
        {
            var currentUserId = await GetCurrentUserIdAsync();
            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get()
                    .Provider()
                    .Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_SITEMAP_ENTRIES",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Id",
                            Condition = AttributeCondition.Equal,
                            Value = id,
                            CaseSensitive = false
                        },
                        new DatabaseQuerySearchItem
                        {
                            Name = "CreatedBy",
                            Condition = AttributeCondition.Equal,
                            Value = currentUserId,
                            CaseSensitive = false
                        }
                    },
                    SelectSettings = new SelectSettings()
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(request, null);
            // The records are coerced before Success is checked; failed results with null data
            // produce an empty list, which leads to NOT_FOUND below.
            var record = CoerceRecordList(result.Data).FirstOrDefault();
            if (result.Success && record != null)
            {
                return SuccessCodes.Get()
                    .SitemapApp().OBROVIK_APP_SITEMAP_LOADED
                    .GetAPIResult(record);
            }

            return ErrorCodes.Get()
                .SitemapApp().OBROVIK_APP_SITEMAP_NOT_FOUND
                .GetAPIResult();
        }

        private async Task<Guid> GetCurrentUserIdAsync()
        {
            // With no current HTTP context, an empty ClaimsPrincipal is sent, and the
            // authentication provider decides what id that gives.
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get()
                    .Provider()
                    .Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = _httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal()
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            // A failed lookup or null data gives Guid.Empty. The unboxing cast needs Data to be a
            // boxed Guid; any other type throws, and the calling action's catch turns that into a
            // generic error.
            return result.Success && result.Data != null ? (Guid)result.Data : Guid.Empty;
        }

        /// <summary>
        /// Accepts the shapes a records result may take and returns a list of dictionaries. Null or
        /// unrecognized data gives an empty list, and a string gives an empty list because it is
        /// not a sequence of objects.
        /// </summary>
        private static List<Dictionary<string, object>> CoerceRecordList(object data)
        {
            var result = new List<Dictionary<string, object>>();
            if (data == null)
            {
                return result;
            }

            if (data is List<Dictionary<string, object>> typedList)
            {
                // The same list instance is returned, so changes to it affect the original result
                // data.
                return typedList;
            }

            if (data is IEnumerable<Dictionary<string, object>> directList)
            {
                return directList.ToList();
            }

            // In a mixed sequence, only dictionary items are kept; all other items are dropped.
            if (data is IEnumerable<object> items)
            {
                foreach (var item in items)
                {
                    if (item is Dictionary<string, object> dictionary)
                    {
                        result.Add(dictionary);
                    }
                    else if (item is IDictionary<string, object> genericDictionary)
                    {
                        // Other IDictionary implementations are copied into a new Dictionary so
                        // callers work with one concrete type.
                        result.Add(genericDictionary.ToDictionary(pair => pair.Key, pair => pair.Value));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Tries, in order, a record dictionary with an Id, a boxed Guid, and finally parsing the
        /// value's text. If none gives a non-empty id, the result is Guid.Empty.
        /// </summary>
        private static Guid ExtractRecordId(object data)
        {
            if (data is Dictionary<string, object> record && TryGetRecordGuid(record, "Id", out var value))
            {
                return value;
            }

            if (data is Guid guidValue)
            {
                return guidValue;
            }

            // A dictionary with no usable Id also reaches this line, and its text does not parse,
            // so the result is Guid.Empty.
            return Guid.TryParse(data?.ToString(), out var parsedGuid) ? parsedGuid : Guid.Empty;
        }

        /// <summary>
        /// Reads a Guid from a key. A Guid.Empty value counts as failure, so false always comes
        /// with Guid.Empty.
        /// </summary>
        private static bool TryGetRecordGuid(Dictionary<string, object> record, string key, out Guid value)
        {
            value = Guid.Empty;
            if (!record.TryGetValue(key, out var raw) || raw == null)
            {
                return false;
            }

            if (raw is Guid guidValue)
            {
                value = guidValue;
                // A stored Guid.Empty is treated as absent, not as a valid id.
                return value != Guid.Empty;
            }

            // Handles an Id stored as a nested object by recursing into that object's own "Id"
            // key; for example, {"Id": {"Id": "<guid>"}} yields the inner value.
            if (raw is Dictionary<string, object> nestedDictionary
                && TryGetRecordGuid(nestedDictionary, "Id", out var nestedGuid))
            {
                value = nestedGuid;
                return value != Guid.Empty;
            }

            if (raw is IDictionary<string, object> genericDictionary
                && TryGetRecordGuid(genericDictionary.ToDictionary(pair => pair.Key, pair => pair.Value), "Id", out var genericNestedGuid))
            {
                value = genericNestedGuid;
                return value != Guid.Empty;
            }

            // Last resort: parses the value's text, so a string form of a Guid works, while text
            // like "abc" returns false.
            return Guid.TryParse(raw.ToString(), out value) && value != Guid.Empty;
        }

    }
}
