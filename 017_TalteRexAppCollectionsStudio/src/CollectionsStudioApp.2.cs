/*
 * Collections studio component that fronts the database, authorization and authentication
 * providers, sending each operation as a TalteRexComponentActionRequest through
 * _componentContext.Actions.RunAction. Several public methods only deserialize the payload and
 * forward it; GetCollectionsInformation, CreateCollection, ModifyCollection and ListBindings add
 * filtering on top. Under that filtering, a binding named "system" or a collection owned by a
 * component is hidden or refused unless the current user's Guid appears in the comma-separated
 * show-all setting that SaveConfiguration writes. Collection creation first compares the
 * instance's max-collections entitlement against the number of non-component collection records.
 * Connection strings are stored as one JSON dictionary in this app's config, with "platform"
 * reserved and always listed first.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Configuration;
using TalteRex.App.Collections.Studio.Extensions;
using TalteRex.App.Collections.Studio.Interfaces;
using TalteRex.App.Collections.Studio.Models;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System.Text.Json;


namespace TalteRex.App.Collections.Studio
{
    public class CollectionsStudioApp : TalteRexAppBase, ICollectionsStudioApp
    {
        private readonly ILogger<CollectionsStudioApp> _logger;
        /// <summary>
        /// May be null or have no HttpContext; GetUserId then sends an empty ClaimsPrincipal, which
        /// yields Guid.Empty unless the provider resolves it.
        /// </summary>
        private readonly IHttpContextAccessor? _httpContextAccessor;
        private readonly IHWSEntitlements _obrovikEntitlements;
        /// <summary>
        /// Every provider call and every config read or write goes through this context, so it must
        /// be set before any method runs.
        /// </summary>
        private readonly IComponentContext _componentContext;

        /// <summary>
        /// This code is also the scope passed to GetConfig and SetConfig, so changing it changes
        /// where the show-all list and the connection strings are read and written.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_APP_COLLECTIONS_STUDIO";
        }

        public override void Load()
        {
            // Only sets Status; nothing is loaded or cached here, so every later method fetches
            // its data from the providers on each call.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Of the incoming entries, only the show-all key is read and the rest are ignored. Its
        /// value is trimmed and stored as one string; a missing key stores "", which
        /// GetShowAllRwCollectionUserIdsAsync turns into an empty set, so nobody gets the full
        /// view.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // A null dictionary is treated as empty, so saving with null clears the show-all list
            // rather than throwing.
            configs ??= new Dictionary<string, object>();
            var key = OBROVIKConfiguration.Get().App().CollectionsStudio().CollectionsStudioShowAllRwCollections;
            var showAllRwCollections = configs.GetValueOrDefault(key)?.ToString()?.Trim() ?? "";
            // The override is synchronous, so the async SetConfig is waited on in place and any
            // failure is thrown to the caller.
            _componentContext.Config.SetConfig(GetCode(), key, showAllRwCollections).ConfigureAwait(false).GetAwaiter().GetResult();
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// componentContext and obrovikEntitlements are required and throw
        /// InvalidOperationException when null; the accessor and logger are stored as given.
        /// </summary>
        public CollectionsStudioApp(
            IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor,
            IHWSEntitlements obrovikEntitlements,
            ILogger<CollectionsStudioApp> logger)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in CollectionsStudioApp");
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in CollectionsStudioApp");
        }

        /// <summary>
        /// Does no installation work: each phase maps to its matching success code, and any phase
        /// not listed returns COMPONENT_INSTALLED.
        /// </summary>
        public async override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            try
            {
                return phase switch
                {
                    OBROVIKInstallationPhase.PreInstall => SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult(),
                    OBROVIKInstallationPhase.SchemaInstalled => SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult(),
                    OBROVIKInstallationPhase.Data => SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult(),
                    _ => SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult(),
                };
            }
            catch (Exception exc)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        /// <summary>
        /// Mirrors Install: each uninstall phase maps to a success code, and unlisted phases return
        /// COMPONENT_UNINSTALLED.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                return phase switch
                {
                    OBROVIKUnInstallationPhase.PreUnInstall => SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult(),
                    OBROVIKUnInstallationPhase.Data => SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult(),
                    OBROVIKUnInstallationPhase.SchemaUnInstalled => SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult(),
                    _ => SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult(),
                };
            }
            catch (Exception exc)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin uninstall failed: " + exc.Message);
            }
        }

        /// <summary>
        /// Returns a dictionary keyed by collection name that holds only collections the user may
        /// write, that have an information record and, for users not on the show-all list, that are
        /// neither system-bound nor component-owned.
        /// </summary>
        public async Task<APIResult> GetCollectionsInformation()
        {
            try
            {
                var resultDictionary = new Dictionary<string, object>();

                var collections = await GetAllCollections();
                // GetAllCollections also returns an empty list when the provider call fails, so
                // both a failure and a truly empty list come back as this error rather than as an
                // empty success.
                if (collections.Count == 0)
                {
                    return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_ERROR_GETTING_COLLECTION_LIST.GetAPIResult();
                }

                var collectionInfoList = await LoadAllCollectionInformation();

                // Resolved once per call so the user lookup and config read are not repeated for
                // every collection.
                var userCanSeeAll = await CurrentUserCanSeeAllRwCollectionsAsync();

                var permissionsRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authorization().GetAuthorizationByResourceType,
                    Data = new GetAuthorizationByResourceTypeModel { ResourceType = ResourceType.WorkspaceComponentCollection }
                };
                var permissionsResult = await _componentContext.Actions.RunAction(permissionsRequest);
                // If the provider returns any other data shape, the dictionary is empty, every
                // collection fails the write check, and the call succeeds with an empty result.
                var permissionsDict = permissionsResult?.Data as Dictionary<string, AuthorizationPermission>
                    ?? new Dictionary<string, AuthorizationPermission>();

                foreach (var collectionName in collections)
                {
                    // Write permission is required; a collection the user can only read is left
                    // out entirely.
                    if (!permissionsDict.TryGetValue(collectionName, out var permission) || permission == null || !permission.Write)
                    {
                        continue;
                    }

                    // A collection the provider lists but that has no information record is
                    // skipped, since its metadata can't be shown.
                    if (!collectionInfoList.TryGetValue(collectionName, out var ci) || ci == null)
                    {
                        continue;
                    }

                    if (!userCanSeeAll && IsSystemBinding(ci.Binding))
                    {
                        continue;
                    }

                    // A non-blank Component marks a collection owned by a component; restricted
                    // users never see these.
                    var isComponentCollection = !string.IsNullOrWhiteSpace(ci.Component);
                    if (!userCanSeeAll && isComponentCollection)
                    {
                        continue;
                    }

                    // Reads boolean properties named Read, Write, Update and Delete by reflection,
                    // treating a missing or null property as false. Example: Read=true,
                    // Write=true, Update=false, Delete=true gives ["Read","Write","Delete"]; Write
                    // is always present because of the check above.
                    var availableActions = new[] { "Read", "Write", "Update", "Delete" }
                        .Where(p => (bool?)permission.GetType().GetProperty(p)?.GetValue(permission) ?? false)
                        .ToList();
                    // Projects a fixed set of fields into an anonymous object, so fields not named
                    // here are not returned.
                    resultDictionary[collectionName] = new
                    {
                        ci.Id,
                        ci.Collection,
                        ci.Label,
                        ci.Icon,
                        ci.Tags,
                        ci.I18n,
                        ci.LookupAttribute,
                        ci.Cache,
                        ci.ExcludeAttributesInGet,
                        ci.Component,
                        ci.Binding,
                        AvailableActions = availableActions
                    };
                }

                return SuccessCodes.Get().CollectionsStudioApp().DATA_LOADED.GetAPIResult(resultDictionary);
            }
            catch (TalteRexException exc)
            {
                return exc.GetAPIResult();
            }
            catch (Exception exc)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        /// <summary>
        /// Forwards the deserialized model to the database provider and returns its result
        /// unchanged.
        /// </summary>
        public async Task<APIResult> GetCollectionAttributes(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<GetCollectionAttributesModel>(obj);
            var getCollectionAttributes = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionAttributes,
                Data = request
            };
            return await _componentContext.Actions.RunAction(getCollectionAttributes);
        }

        /// <summary>
        /// Order matters: the user id is resolved, the entitlement is checked, then the
        /// system-binding rule is applied, and only then is the provider called.
        /// </summary>
        public async Task<APIResult> CreateCollection(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<CreateCollectionModel>(obj);
            var userId = await GetUserId();
            var entitlementResult = await CheckMaxCollextionEntitlement();

            if (entitlementResult.Success == false)
            {
                // An entitlement failure is returned before the binding check, so a user over the
                // limit gets the entitlement error even for a system binding.
                return entitlementResult;
            }

            // Check if user is trying to create a collection with system binding
            if (IsSystemBinding(requestData?.Binding) && !await CurrentUserCanSeeAllRwCollectionsAsync())
            {
                // Only a binding equal to "system", ignoring case, is refused; other bindings pass
                // for every user.
                return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Access to the system binding is denied.");
            }

            // A new model is built instead of forwarding requestData, so UserId always comes from
            // the authentication lookup and null fields become "" or an empty list.
            var createCollection = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().CreateCollection,
                Data = new CreateCollectionModel
                {
                    Collection = requestData?.Collection ?? "",
                    Tags = requestData?.Tags ?? "",
                    UserId = userId,
                    Attributes = requestData?.Attributes ?? new List<AttributeInfo>(),
                    Binding = requestData?.Binding,
                    Connection = requestData?.Connection
                }
            };
            return await _componentContext.Actions.RunAction(createCollection);
        }

        public async Task<APIResult> GetCollectionDefinition(object obj)
        {
            // Forwards the deserialized model to the provider unchanged.
            var request = ActionHelper.DeserializeSingleValue<GetCollectionDefinitionModel>(obj);
            var getCollectionDefinition = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionDefinition,
                Data = request
            };
            return await _componentContext.Actions.RunAction(getCollectionDefinition);
        }

        /// <summary>
        /// The entitlement check runs first; then the single uploaded file and the tags are wrapped
        /// together with the caller's user id.
        /// </summary>
        public async Task<APIResult> CreateCollectionUsingDefinitionFile(object obj, IFormFile? file, List<IFormFile>? files)
        {
            var requestData = ActionHelper.DeserializeSingleValue<CreateCollectionUsingDefinitionFileMetaDataModel>(obj);
            var entitlementResult = await CheckMaxCollextionEntitlement();

            if (entitlementResult.Success == false)
            {
                return entitlementResult;
            }

            var request = new CreateCollectionUsingDefinitionFileModel
            {
                Request = new CreateCollectionUsingDefinitionFileRequest()
                {
                    FormFile = file!,
                    Tags = requestData?.Tags ?? "",
                }
            };

            var userId = await GetUserId();

            var createCollection = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFile,
                Data = new CreateCollectionUsingDefinitionFileModel { Request = request.Request, UserId = userId }
            };
            return await _componentContext.Actions.RunAction(createCollection);
        }

        public async Task<APIResult> AddAttribute(object obj)
        {
            // Forwards the deserialized model to the provider unchanged.
            var request = ActionHelper.DeserializeSingleValue<AddAttributeModel>(obj);
            var addAttribute = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().AddAttribute,
                Data = request
            };
            return await _componentContext.Actions.RunAction(addAttribute);
        }

        public async Task<APIResult> DeleteAttribute(object obj)
        {
            // Forwards the deserialized model to the provider unchanged.
            var request = ActionHelper.DeserializeSingleValue<DeleteAttributeModel>(obj);
            var deleteAttribute = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteAttribute,
                Data = request
            };
            return await _componentContext.Actions.RunAction(deleteAttribute);
        }

        public async Task<APIResult> DeleteCollection(object obj)
        {
            // Forwards the deserialized model to the provider unchanged.
            var request = ActionHelper.DeserializeSingleValue<DeleteCollectionModel>(obj);
            var deleteCollection = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteCollection,
                Data = request
            };
            return await _componentContext.Actions.RunAction(deleteCollection);
        }


        /// <summary>
        /// Checks run in sequence: a parsable Id, a matching information record, write permission
        /// on that record's collection, then the system and component rule. Only after all of them
        /// pass is the record updated with the whole data dictionary.
        /// </summary>
        public async Task<APIResult> ModifyCollection(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ModifyCollectionModel>(obj);
            var data = request?.Data ?? new Dictionary<string, object>();

            // A missing or non-Guid Id returns the same failure code as a failed update, so
            // callers can't tell the two apart.
            if (!data.ContainsKey("Id") || !Guid.TryParse(data["Id"]?.ToString(), out Guid id))
            {
                return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION.GetAPIResult();
            }

            // Loads every information record and scans for the Id; Convert.ToString accepts any
            // stored Id type, and the case-insensitive comparison lets upper-case Guid text match.
            var collectionInfo = (await LoadAllCollectionInformation()).Values
                .FirstOrDefault(ci => string.Equals(Convert.ToString(ci.Id), id.ToString(), StringComparison.OrdinalIgnoreCase));
            if (collectionInfo == null)
            {
                return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION.GetAPIResult();
            }

            var permissionsRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authorization().GetAuthorizationByResourceType,
                Data = new GetAuthorizationByResourceTypeModel { ResourceType = ResourceType.WorkspaceComponentCollection }
            };
            var permissionsResult = await _componentContext.Actions.RunAction(permissionsRequest);
            var permissionsDict = permissionsResult?.Data as Dictionary<string, AuthorizationPermission>
                ?? new Dictionary<string, AuthorizationPermission>();
            // Permission is looked up by the record's collection name, since the permissions
            // dictionary is keyed by name and not by Id.
            if (!permissionsDict.TryGetValue(collectionInfo.Collection, out var permission) || permission == null || !permission.Write)
            {
                return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Access to the collection is denied.");
            }

            // Restricted users may not edit a system-bound or component-owned collection, move one
            // to the "system" binding, or give it a non-blank Component; clearing Component to
            // blank is still allowed.
            if (!await CurrentUserCanSeeAllRwCollectionsAsync()
                && (IsSystemBinding(collectionInfo.Binding)
                    || !string.IsNullOrWhiteSpace(collectionInfo.Component)
                    || (data.ContainsKey("Binding") && IsSystemBinding(data["Binding"]?.ToString()))
                    || (data.ContainsKey("Component") && !string.IsNullOrWhiteSpace(data["Component"]?.ToString()))))
            {
                return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Access to the system binding is denied.");
            }

            // Data is sent whole, including its Id entry, as the new field values of the
            // information record.
            var updateRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                    Id = id,
                    Data = data
                }
            };

            var result = await _componentContext.Actions.RunAction(updateRequest);

            // The provider's own error detail is dropped; any failure becomes this app's generic
            // modify failure.
            if (result.Success)
            {
                return SuccessCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_COLLECTION_INFOMATION_MODIFIED.GetAPIResult();
            }

            return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION.GetAPIResult();
        }

        /// <summary>
        /// Sends the same list request as GetAllCollections but returns the provider's result as
        /// is.
        /// </summary>
        public async Task<APIResult> GetForeignCollections()
        {
            var foreignCollections = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionsList,
            };
            return await _componentContext.Actions.RunAction(foreignCollections);
        }

        /// <summary>
        /// Requests every record of the i18n collection; the model sets no filter.
        /// </summary>
        public async Task<APIResult> GetI18n()
        {
            var getI18n = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N",
                }
            };
            return await _componentContext.Actions.RunAction(getI18n);
        }

        /// <summary>
        /// Returns an empty list when the call fails or the data isn't a List&lt;string&gt;, so
        /// callers see no collections rather than an error.
        /// </summary>
        private async Task<List<string>> GetAllCollections()
        {
            var gettingDefinitionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionsList,
            };

            var result = await _componentContext.Actions.RunAction(gettingDefinitionRequest);
            if (!result.Success)
            {
                return new List<string>();
            }

            return result.Data as List<string> ?? new List<string>();
        }

        /// <summary>
        /// Returns information records keyed by collection name, using the default case-sensitive
        /// comparer. Records with a blank name are dropped, and two records with the same name make
        /// ToDictionary throw ArgumentException.
        /// </summary>
        private async Task<Dictionary<string, CollectionInformationModel>> LoadAllCollectionInformation()
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                }
            };
            var result = await _componentContext.Actions.RunAction(request);

            if (!result.Success || result.Data == null)
            {
                return new Dictionary<string, CollectionInformationModel>();
            }

            // Data of any other shape is treated as no records.
            var resultList = result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
            return resultList
                .Select(CollectionInformationModel.FromDictionary)
                .Where(x => !string.IsNullOrWhiteSpace(x.Collection))
                .ToDictionary(x => x.Collection, x => x);
        }

        /// <summary>
        /// Returns Guid.Empty when there is no HTTP user, the provider call fails, or the result
        /// isn't a Guid; callers rely on Empty to mean "unknown user".
        /// </summary>
        private async Task<Guid> GetUserId()
        {
            Guid userId = Guid.Empty;
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = _httpContextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal()
                }
            };
            var result = await _componentContext.Actions.RunAction(action);
            if (result.Success)
            {
                if (result.Data is Guid id)
                {
                    userId = id;
                }
            }
            return userId;
        }

        /// <summary>
        /// Parses the stored comma-separated list into a set. Example: "&lt;A&gt;, junk,,&lt;A&gt;"
        /// drops the empty entry, discards "junk" because it fails to parse, and collapses the two
        /// copies of A into one.
        /// </summary>
        private async Task<HashSet<Guid>> GetShowAllRwCollectionUserIdsAsync()
        {
            var key = OBROVIKConfiguration.Get().App().CollectionsStudio().CollectionsStudioShowAllRwCollections;
            var raw = await _componentContext.Config.GetConfig(GetCode(), key).ConfigureAwait(false);
            var value = raw?.ToString();
            if (string.IsNullOrWhiteSpace(value))
            {
                return new HashSet<Guid>();
            }

            return value
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => Guid.TryParse(x.Trim(), out var g) ? g : Guid.Empty)
                .Where(g => g != Guid.Empty)
                .ToHashSet();
        }

        /// <summary>
        /// An unresolved user returns false before the config is read. The list is read again on
        /// every call, so a change takes effect on the next request.
        /// </summary>
        private async Task<bool> CurrentUserCanSeeAllRwCollectionsAsync()
        {
            var userId = await GetUserId();
            if (userId == Guid.Empty)
            {
                return false;
            }

            return (await GetShowAllRwCollectionUserIdsAsync()).Contains(userId);
        }

        /// <summary>
        /// True only for "system" in any letter case, such as "System" or "SYSTEM"; null or a
        /// longer name like "system2" gives false.
        /// </summary>
        private static bool IsSystemBinding(string? bindingOrSchemaName)
        {
            return string.Equals(bindingOrSchemaName, "system", StringComparison.OrdinalIgnoreCase)
                || string.Equals(bindingOrSchemaName, "system", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Refuses when the entitlement is missing or its value is zero or less, or when the count
        /// of collections without a Component has reached the limit. Example: with a limit of 5,
        /// four user collections pass and a fifth creation is allowed; at five the next attempt is
        /// refused. Component-owned collections are not counted.
        /// </summary>
        private async Task<APIResult> CheckMaxCollextionEntitlement()
        {
            var maxEntitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_DATABASE_MAX_COLLECTIONS");
            int? maxAllowed = maxEntitlement?.GetInt(int.MaxValue);

            if (maxAllowed is null || maxAllowed <= 0)
            {
                return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult();
            }

            var collections = await LoadAllCollectionInformation();
            var count = collections.Values.Where(ci => string.IsNullOrWhiteSpace(ci.Component)).Count();
            if (count >= maxAllowed)
            {
                return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult($"YOU_CANNOT_CREATE_MORE_COLLECTIONS_IN_THIS_PLAN : {maxAllowed}");
            }

            return SuccessCodes.Get().Core().ENTITLEMENT_VERIFIED.GetAPIResult();
        }

        /// <summary>
        /// For users not on the show-all list, a binding is kept only when neither its Name nor its
        /// SchemaName is "system".
        /// </summary>
        public async Task<APIResult> ListBindings(object obj)
        {
            try
            {
                var userCanUseSystemBinding = await CurrentUserCanSeeAllRwCollectionsAsync();

                // Delegate to the Database Provider.
                var bindingsRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().ListBindings,
                    Data = null
                };
                var result = await _componentContext.Actions.RunAction(bindingsRequest);

                // A failed call or an unexpected data shape returns the provider's result
                // unchanged, without filtering.
                if (!result.Success || result.Data is not List<DatabaseBindingRecord> bindingData)
                {
                    return result;
                }

                var filtered = bindingData
                    .Where(b => userCanUseSystemBinding || (!IsSystemBinding(b.Name) && !IsSystemBinding(b.SchemaName)))
                    .ToList();

                return SuccessCodes.Get().Database().BINDINGS_LOADED.GetAPIResult(filtered);
            }
            catch (TalteRexException exc)
            {
                return exc.GetAPIResult();
            }
            catch (Exception exc)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        /// <summary>
        /// Passes the raw payload to the provider without deserializing it and returns the
        /// provider's result.
        /// </summary>
        public async Task<APIResult> CreateBinding(object obj)
        {
            try
            {
                var bindingsRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().CreateBinding,
                    Data = obj
                };
                return await _componentContext.Actions.RunAction(bindingsRequest);
            }
            catch (TalteRexException exc)
            {
                return exc.GetAPIResult();
            }
            catch (Exception exc)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        /// <summary>
        /// Returns names only, never the stored strings. "platform" always comes first with
        /// IsSystem true, and a stored entry named platform in any case is skipped so it is not
        /// listed twice. Example: stored Reports and PLATFORM give [platform, Reports].
        /// </summary>
        public async Task<APIResult> ListConnectionStrings(object obj)
        {
            try
            {
                var connections = await LoadConnectionStringsAsync();
                var names = new List<Dictionary<string, object>>
                {
                    new() { ["Name"] = "platform", ["IsSystem"] = true }
                };
                foreach (var kvp in connections)
                {
                    if (!string.Equals(kvp.Key, "platform", StringComparison.OrdinalIgnoreCase))
                    {
                        names.Add(new Dictionary<string, object> { ["Name"] = kvp.Key, ["IsSystem"] = false });
                    }
                }

                return SuccessCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS_LOADED.GetAPIResult(names);
            }
            catch (Exception exc)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        public async Task<APIResult> CreateConnectionString(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<CreateConnectionStringModel>(obj);
                // Both fields must be non-blank; whitespace-only values are refused the same as
                // missing ones.
                if (request is null || string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.ConnectionString))
                {
                    return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult("Name and ConnectionString are required.");
                }

                var name = request.Name.Trim();
                if (string.Equals(name, "platform", StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult("'platform' is a reserved connection name.");
                }

                var connections = await LoadConnectionStringsAsync();
                // The map ignores case, so "reports" replaces the value stored under an existing
                // "Reports" key, and that key keeps its original spelling.
                connections[name] = request.ConnectionString.Trim();

                // The whole map is serialized back under a single config key, so each save
                // rewrites every stored connection string.
                var updatedJson = System.Text.Json.JsonSerializer.Serialize(connections);
                await _componentContext.Config.SetConfig(GetCode(), "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS", updatedJson).ConfigureAwait(false);

                return SuccessCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRING_CREATED.GetAPIResult();
            }
            catch (Exception exc)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        /// <summary>
        /// Always returns a case-insensitive map. Blank config, null JSON and unparsable JSON all
        /// give an empty map, and so does stored JSON with keys that differ only in case, because
        /// the copy into the case-insensitive map throws and that exception is caught here.
        /// </summary>
        private async Task<Dictionary<string, string>> LoadConnectionStringsAsync()
        {
            var raw = await _componentContext.Config.GetConfig(GetCode(), "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS").ConfigureAwait(false);
            var json = raw?.ToString();
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                return parsed is null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(parsed, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
