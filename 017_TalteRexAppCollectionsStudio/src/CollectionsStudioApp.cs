/*
 * Exposes the collections studio as a workspace app. Nearly every operation is packed into a
 * TalteRexComponentActionRequest and run through the component context's action runner,
 * which does the database, authentication and authorization work. Around those calls the app adds
 * its own gates: a cap on collections that no component owns, checked before either create path,
 * and a configured list of user ids that alone may use the system binding or see component-owned
 * collections. The current user is resolved again on each call from the HTTP context through an
 * authentication action. Named connection strings are kept as one JSON map in the app's
 * configuration, which is read and rewritten whole.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Collections.Studio.Extensions;
using TalteRex.App.Collections.Studio.Interfaces;
using TalteRex.App.Collections.Studio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalteRex.App.Collections.Studio
{
	/// <summary>
	/// Holds no per-request state: every method reads the caller, configuration and permissions
	/// through the injected services each time it runs.
	/// </summary>
	public class CollectionsStudioApp : TalteRexAppBase, ICollectionsStudioApp
	{
		private readonly ILogger<CollectionsStudioApp> _logger;
		
		private readonly IHttpContextAccessor _httpContextAccessor;
		/// <summary>
		/// Used only by CheckMaxCollextionEntitlement to read the instance's collection cap.
		/// </summary>
		private readonly IHWSEntitlements _obrovikEntitlements;
		/// <summary>
		/// Carries the action runner, the configuration store, the environment's root check and the
		/// data scope that every method here goes through.
		/// </summary>
		private readonly IComponentContext _componentContext;

		/// <summary>
		/// This code is the component key for all of this app's configuration entries and for the
		/// authorization lookup in GetAppPermissionsAsync, so changing it detaches existing
		/// settings and permissions.
		/// </summary>
		public override string GetCode()
		{
			return "OBROVIK_APP_COLLECTIONS_STUDIO";
		}

		public override void Load()
		{
			Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
		}

		/// <summary>
		/// Persists only the show-all user list; any other key in configs is ignored, and a null
		/// dictionary stores an empty string.
		/// </summary>
		public override APIResult SaveConfiguration(Dictionary<string, object> configs)
		{
			if (configs == null)
			{
				configs = new Dictionary<string, object>();
			}

			var key = OBROVIKConfiguration.Get().App().CollectionsStudio()!.CollectionsStudioShowAllRwCollections!;
			// A missing key or null value becomes "" after trimming, which
			// GetShowAllRwCollectionUserIdsAsync reads as nobody being allowed.
			var value = configs.GetValueOrDefault(key)?.ToString();
			// Blocks on the asynchronous write because this override returns synchronously, so the
			// success result is produced only after the store call finishes.
			_componentContext.Config.SetConfig(GetCode(), key, (value ?? "").Trim())
				.ConfigureAwait(false).GetAwaiter().GetResult();

			return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
		}

		/// <summary>
		/// Every phase only reports its matching success code, because the app has no schema or
		/// data of its own to install.
		/// </summary>
		public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
		{
			try
			{
				switch (phase)
				{
					case OBROVIKInstallationPhase.PreInstall:
						return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();

					case OBROVIKInstallationPhase.Schema:
						return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();

					case OBROVIKInstallationPhase.Data:
						return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();

					default:
						return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
				}
			}
			catch (Exception ex)
			{
				return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
			}
		}

		/// <summary>
		/// Like Install, each phase only reports success and removes nothing.
		/// </summary>
		public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
		{
			try
			{
				switch (phase)
				{
					case OBROVIKUnInstallationPhase.PreUninstall:
						return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();

					case OBROVIKUnInstallationPhase.Data:
						return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();

					case OBROVIKUnInstallationPhase.Schema:
						return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();

					default:
						return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
				}
			}
			catch (Exception ex)
			{
				return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin uninstall failed: " + ex.Message);
			}
		}

		/// <summary>
		/// The component context and entitlements are mandatory and throw at construction; the
		/// logger and HTTP context accessor are stored as given.
		/// </summary>
		public CollectionsStudioApp(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor, IHWSEntitlements obrovikEntitlements, ILogger<CollectionsStudioApp> logger)
		{
			_componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in CollectionsStudioApp");
			_logger = logger;
			_httpContextAccessor = httpContextAccessor;
			_obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in CollectionsStudioApp");
		}

		/// <summary>
		/// Builds a map from collection name to its information plus the caller's permission
		/// groups, filtered by what the caller may see.
		/// </summary>
		public async Task<APIResult> GetCollectionsInformation()
		{
			try
			{
				Dictionary<string, object> resultDictionary = new Dictionary<string, object>();
				var collections = await GetAllCollections();
				// GetAllCollections yields an empty list when the list action fails, so a failed
				// lookup and an empty store both end here as an error.
				if (collections.Count == 0)
				{
					return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_ERROR_GETTING_COLLECTION_LIST.GetAPIResult("");
				}

				var collectionInfoList = await LoadAllCollectionInformation();
				var userCanSeeAll = await CurrentUserCanSeeAllRwCollectionsAsync();

				var allowedActions = await GetAppPermissionsAsync();

				foreach (var collection in collections)
				{
					// The check does not depend on the collection, so a caller without any Read
					// action gets an empty but successful map.
					if (!allowedActions.Contains("Read")){
						continue;
					}
					
					// Only collections that have an information record are listed; names without
					// one are skipped.
					if (!collectionInfoList.TryGetValue(collection, out var model))
					{
						continue;
					}

					// Callers outside the show-all list never see collections on the system
					// binding or collections owned by a component.
					if (!userCanSeeAll && IsSystemBinding(model.Binding)) continue;

					if (!userCanSeeAll && !string.IsNullOrWhiteSpace(model.Component)) continue;

					// Each entry carries the same Permissions list, since permissions are granted
					// per app rather than per collection.
					resultDictionary[collection] = new
					{
						model.Id,
						model.Collection,
						model.Label,
						model.Icon,
						model.Tags,
						model.I18n,
						model.LookupAttribute,
						model.Cache,
						model.ExcludeAttributesInGet,
						model.Component,
						model.Binding,
						model.UserAccess,
						Permissions = allowedActions
					};
				}

				return SuccessCodes.Get().CollectionsStudioApp().DATA_LOADED.GetAPIResult(resultDictionary);
			}
			catch (TalteRexException ex)
			{
				return ex.GetAPIResult();
			}
			catch (Exception ex)
			{
				return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
			}
		}

		/// <summary>
		/// Pass-through: the deserialized request goes to the database provider unchanged.
		/// </summary>
		public async Task<APIResult> GetCollectionAttributes(object obj)
		{
			var model = ActionHelper.DeserializeSingleValue<GetCollectionAttributesModel>(obj)!;
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().GetCollectionAttributes,
				Data = model
			};

			return await _componentContext.Actions.RunAction(action, null);
		}

		/// <summary>
		/// Order matters: the cap is checked first, then the system binding permission, and only
		/// then is the create action built.
		/// </summary>
		public async Task<APIResult> CreateCollection(object obj)
		{
			var requestData = ActionHelper.DeserializeSingleValue<CreateCollectionModel>(obj)!;
			// Resolved before the checks so the new collection is recorded with the authenticated
			// caller, whatever the request body says; Guid.Empty when no user resolves.
			var userId = await GetUserId();

			var collectionsPerUser = await CheckMaxCollextionEntitlement();
			if (!collectionsPerUser.Success)
			{
				return collectionsPerUser;
			}

			// Binding names are compared case-insensitively, so "System" is refused too for a
			// caller outside the show-all list.
			if (IsSystemBinding(requestData?.Binding)
				&& !await CurrentUserCanSeeAllRwCollectionsAsync())
			{
				return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Access to the system binding is denied.");
			}

			// A fresh model is built so only these fields reach the provider; a missing name or
			// tags become "" and missing attributes an empty list.
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().CreateCollection,
				Data = new CreateCollectionModel()
				{
					Collection = requestData?.Collection ?? "",
					Tags = requestData?.Tags ?? "",
					UserId = userId,
					Attributes = requestData?.Attributes ?? new List<AttributeInfo>(),
					Binding = requestData?.Binding,
					Connection = requestData?.Connection
				}
			};

			return await _componentContext.Actions.RunAction(action, null);
		}

		/// <summary>
		/// Pass-through to the provider's definition export.
		/// </summary>
		public async Task<APIResult> GetCollectionDefinition(object obj)
		{
			var model = ActionHelper.DeserializeSingleValue<GetCollectionDefinitionModel>(obj)!;
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().GetCollectionDefinition,
				Data = model
			};

			return await _componentContext.Actions.RunAction(action, null);
		}

		/// <summary>
		/// Only Tags is taken from the metadata; the definition comes from the uploaded file, and
		/// the owner is the resolved caller.
		/// </summary>
		public async Task<APIResult> CreateCollectionUsingDefinitionFile(object obj, IFormFile file, List<IFormFile> files)
		{
			var requestData = ActionHelper.DeserializeSingleValue<CreateCollectionUsingDefinitionFileMetaDataModel>(obj);
			// The same collection cap as CreateCollection is checked before the uploaded file is
			// handed on.
			var collectionsPerUser = await CheckMaxCollextionEntitlement();
			if (!collectionsPerUser.Success)
			{
				return collectionsPerUser;
			}

			var definitionFileModel = new CreateCollectionUsingDefinitionFileModel()
			{
				Request = new CreateCollectionUsingDefinitionFileRequest()
				{
					FormFile = file,
					Tags = requestData?.Tags ?? ""
				}
			};

			var userId = await GetUserId();
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFile,
				Data = new CreateCollectionUsingDefinitionFileModel()
				{
					Request = definitionFileModel.Request,
					UserId = userId
				}
			};

			return await _componentContext.Actions.RunAction(action, null);
		}

		/// <summary>
		/// Pass-through to the provider; no binding or ownership checks are made here.
		/// </summary>
		public async Task<APIResult> AddAttribute(object obj)
		{
			var model = ActionHelper.DeserializeSingleValue<AddAttributeModel>(obj)!;
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().AddAttribute,
				Data = model
			};

			return await _componentContext.Actions.RunAction(action, null);
		}

		/// <summary>
		/// Pass-through to the provider.
		/// </summary>
		public async Task<APIResult> DeleteAttribute(object obj)
		{
			var model = ActionHelper.DeserializeSingleValue<DeleteAttributeModel>(obj)!;
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().DeleteAttribute,
				Data = model
			};

			return await _componentContext.Actions.RunAction(action, null);
		}

		/// <summary>
		/// Pass-through to the provider.
		/// </summary>
		public async Task<APIResult> DeleteCollection(object obj)
		{
			var model = ActionHelper.DeserializeSingleValue<DeleteCollectionModel>(obj)!;
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().DeleteCollection,
				Data = model
			};

			return await _componentContext.Actions.RunAction(action, null);
		}

		/// <summary>
		/// Updates one collection information record, taking user access and the owning component
		/// out of the generic update path.
		/// </summary>
		private async Task<APIResult> ModifyCollectionCore(object obj)
		{
			var model = ActionHelper.DeserializeSingleValue<ModifyCollectionModel>(obj);
			var data = model?.Data ?? new Dictionary<string, object?>();

			// The Id key lookup is case-sensitive, unlike the Binding, Component and UserAccess
			// lookups below; a missing or non-Guid Id fails before anything is read or written.
			if (!data.ContainsKey("Id") || !Guid.TryParse(data["Id"]?.ToString(), out var collectionId))
			{
				return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION.GetAPIResult("");
			}

			// Only a request that names a binding is checked; leaving the key out keeps the stored
			// binding and needs no permission.
			var bindingKey = data.Keys.FirstOrDefault(k => string.Equals(k, "Binding", StringComparison.OrdinalIgnoreCase));
			if (bindingKey is not null
				&& IsSystemBinding(data[bindingKey]?.ToString())
				&& !await CurrentUserCanSeeAllRwCollectionsAsync())
			{
				return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Access to the system binding is denied.");
			}

			// Must run before the update is built, because TakeUserAccess removes the key from
			// data so the generic update never writes it.
			var userAccess = TakeUserAccess(data);

			if (userAccess is not null)
			{
				// Applied through its own action before the record update; an unchanged value
				// returns success without a write.
				var userAccessResult = await SetUserAccessIfChanged(collectionId, userAccess);
				if (!userAccessResult.Success)
				{
					return userAccessResult;
				}
			}

			// The owning component cannot be reassigned through a generic update.
			var componentKey = data.Keys.FirstOrDefault(k => string.Equals(k, "Component", StringComparison.OrdinalIgnoreCase));
			// Example: stored Component "crm" allows a request of "crm" but refuses "CRM" or ""
			// because the comparison is ordinal; an empty stored value allows any request.
			if (componentKey is not null)
			{
				var currentRecordResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
				{
					Action = Actions.Get().Provider().Database().GetRecordById,
					Data = new GetRecordByIdModel()
					{
						Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
						Id = collectionId
					}
				}, null);

				// If the lookup fails or returns another shape, the stored owner reads as "" and
				// the change is allowed.
				var existingComponent = (currentRecordResult.Data as Dictionary<string, object?>)?.GetValueOrDefault("Component")?.ToString() ?? "";
				var requestedComponent = data[componentKey]?.ToString() ?? "";
				if (!string.IsNullOrWhiteSpace(existingComponent) && !string.Equals(existingComponent, requestedComponent, StringComparison.Ordinal))
				{
					return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION.GetAPIResult("The owning component cannot be changed");
				}
			}

			// data still holds every other key from the request, including Id and any Component
			// value that passed the check.
			var updateAction = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().UpdateRecordById,
				Data = new UpdateRecordByIdModel()
				{
					Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
					Id = collectionId,
					Data = data
				}
			};

			var result = await _componentContext.Actions.RunAction(updateAction, null);

			// Any update failure is reported with the generic modify error; the provider's own
			// message is dropped.
			if (result.Success)
				return SuccessCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_COLLECTION_INFOMATION_MODIFIED.GetAPIResult();
			else
				return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION.GetAPIResult("");
		}

		/// <summary>
		/// Finds the UserAccess key case-insensitively, removes it from data and returns its text;
		/// a key whose value is null is still removed and yields null, so no access change is
		/// attempted.
		/// </summary>
		private static string? TakeUserAccess(Dictionary<string, object?> data)
		{
			var key = data.Keys.FirstOrDefault(k => string.Equals(k, "UserAccess", StringComparison.OrdinalIgnoreCase));
			if (key is null)
				return null;

			var value = data[key]?.ToString();
			data.Remove(key);
			return value;
		}

		/// <summary>
		/// Reads the current record and compares normalized values so that an equal request after
		/// normalization causes no write.
		/// </summary>
		private async Task<APIResult> SetUserAccessIfChanged(Guid collectionInformationId, string requestedUserAccess)
		{
			var recordResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().GetRecordById,
				Data = new GetRecordByIdModel()
				{
					Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
					Id = collectionInformationId
				}
			}, null);

			// A missing record or a non-dictionary payload fails the whole modification before the
			// update runs.
			if (!recordResult.Success || recordResult.Data is not Dictionary<string, object?> record)
			{
				return ErrorCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION.GetAPIResult("");
			}

			var normalized = CollectionUserAccess.Normalize(requestedUserAccess);
			if (normalized == CollectionUserAccess.Normalize(record.GetValueOrDefault("UserAccess")?.ToString()))
			{
				return SuccessCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_COLLECTION_INFOMATION_MODIFIED.GetAPIResult();
			}

			// The provider action is addressed by collection name taken from the stored record,
			// not by the information record's id.
			return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().SetCollectionUserAccess,
				Data = new SetCollectionUserAccessModel()
				{
					Collection = record.GetValueOrDefault("Collection")?.ToString() ?? "",
					UserAccess = normalized
				}
			}, null);
		}

		/// <summary>
		/// Runs work under the system data scope only when the caller's "Sub" claim is a non-empty
		/// Guid that the environment reports as root; every other caller, including one with no
		/// context, runs work directly.
		/// </summary>
		private async Task<APIResult> AsRootSystemAsync(string what, object? obj, Func<Task<APIResult>> work)
		{
			var callerSub = _httpContextAccessor.HttpContext?.User?.FindFirst("Sub")?.Value;
			if (!Guid.TryParse(callerSub, out var callerId) || callerId == Guid.Empty || !_componentContext.Environment.IsRoot(callerId))
			{
				return await work();
			}

			var collection = "";
			try
			{
				// The collection name only labels the scope, so a body that cannot be read as a
				// dictionary is ignored and the label just omits it.
				collection = obj is null ? "" : ActionHelper.DeserializeSingleValue<Dictionary<string, object?>>(obj)?.GetValueOrDefault("Collection")?.ToString() ?? "";
			}
			catch { }

			// Example: modify on "orders" gives "collections studio: modify collection orders";
			// with no body the trailing space is trimmed.
			return await _componentContext.DataScope.RunAsSystem($"collections studio: {what} {collection}".TrimEnd(), work);
		}

		/// <summary>
		/// Routed through the root check so a root caller lists collections under the system scope.
		/// </summary>
		public Task<APIResult> GetForeignCollections()
			=> AsRootSystemAsync("get foreign collections", null, GetForeignCollectionsCore);

		/* Full collection modification. */
		public Task<APIResult> ModifyCollection(object obj)
			=> AsRootSystemAsync("modify collection", obj, () => ModifyCollectionCore(obj));

		/* ---------------------------------------------------------------
         *  Helper methods
         * ------------------------------------------------------------- */

		private async Task<APIResult> GetForeignCollectionsCore()
		{
			// Returns the provider's full collection list without the visibility filtering applied
			// in GetCollectionsInformation.
			var r = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().GetCollectionsList
			};
			return await _componentContext.Actions.RunAction(r, null);
		}

		/// <summary>
		/// Returns every stored translation record from the provider's internationalization
		/// collection unfiltered.
		/// </summary>
		public async Task<APIResult> GetI18n()
		{
			var r = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().GetRecords,
				Data = new GetRecordsModel() { Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N" }
			};
			return await _componentContext.Actions.RunAction(r, null);
		}

		/// <summary>
		/// Any failure or unexpected payload shape becomes an empty list, which callers treat as no
		/// collections.
		/// </summary>
		private async Task<List<string>> GetAllCollections()
		{
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().GetCollectionsList
			};

			var result = await _componentContext.Actions.RunAction(action, null);
			if (!result.Success)
			{
				return new List<string>();
			}
			return result.Data as List<string> ?? new List<string>();
		}

		/// <summary>
		/// Keys each information record by its Collection name; records without a name are dropped.
		/// </summary>
		private async Task<Dictionary<string, CollectionInformationModel>> LoadAllCollectionInformation()
		{
			var getAll = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Database().GetRecords,
				Data = new GetRecordsModel() { Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION" }
			};

			var allResult = await _componentContext.Actions.RunAction(getAll, null);
			// A failed read yields an empty map, which makes every collection look unrecorded and
			// lets the cap check count zero.
			if (!allResult.Success || allResult.Data is null)
			{
				return new Dictionary<string, CollectionInformationModel>();
			}

			var ciMaps = (allResult.Data as List<Dictionary<string, object?>>) ?? new List<Dictionary<string, object?>>();
			// A name that occurs twice makes ToDictionary throw, which the public callers' catch
			// blocks turn into an error result.
			return ciMaps
				.Select(CollectionInformationModel.FromDictionary)
				.Where(x => !string.IsNullOrWhiteSpace(x.Collection))
				.ToDictionary(x => x.Collection!, x => x);
		}

		/// <summary>
		/// Asks the authentication provider to map the request's principal to a user id; with no
		/// HTTP context an empty principal is sent, and any failure returns Guid.Empty.
		/// </summary>
		private async Task<Guid> GetUserId()
		{
			Guid userId = Guid.Empty;
			var action = new TalteRexComponentActionRequest()
			{
				Action = Actions.Get().Provider().Authentication().GetUserId,
				Data = new GetUserIdModel() { User = _httpContextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
			};

			var result = await _componentContext.Actions.RunAction(action, null);
			if (result.Success && result.Data is Guid g)
			{
				userId = g;
			}

			return userId;
		}

		/// <summary>Config value <c>CollectionsStudioShowAllRwCollections</c> — comma-separated user ids.</summary>
		private async Task<HashSet<Guid>> GetShowAllRwCollectionUserIdsAsync()
		{
			var key = OBROVIKConfiguration.Get().App().CollectionsStudio()!.CollectionsStudioShowAllRwCollections!;
			var raw = (await _componentContext.Config.GetConfig(GetCode(), key).ConfigureAwait(false))?.ToString();
			if (string.IsNullOrWhiteSpace(raw))
			{
				return new HashSet<Guid>();
			}

			return raw
				.Split(',', StringSplitOptions.RemoveEmptyEntries)
				.Select(x => Guid.TryParse(x.Trim(), out var g) ? g : Guid.Empty)
				.Where(g => g != Guid.Empty)
				.ToHashSet();
		}

		/// <summary>
		/// An unresolved caller returns false before configuration is read, so an anonymous request
		/// never gains the show-all rights.
		/// </summary>
		private async Task<bool> CurrentUserCanSeeAllRwCollectionsAsync()
		{
			var currentUserId = await GetUserId();
			if (currentUserId == Guid.Empty)
			{
				return false;
			}

			var allowed = await GetShowAllRwCollectionUserIdsAsync();
			return allowed.Contains(currentUserId);
		}

		/// <summary>
		/// Case-insensitive, and null compares unequal, so a request without a binding is never
		/// treated as system.
		/// </summary>
		private static bool IsSystemBinding(string? bindingOrSchemaName)
		{
			return string.Equals(bindingOrSchemaName, "system", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(bindingOrSchemaName, "system", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns a success result or an entitlement error that both create paths return to the
		/// caller unchanged.
		/// </summary>
		private async Task<APIResult> CheckMaxCollextionEntitlement()
		{
			var entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_DATABASE_MAX_COLLECTIONS");
			var maxAllowed = entitlement?.GetInt(int.MaxValue);

			// A missing entitlement leaves maxAllowed null, and that or a cap of zero or less
			// refuses every create.
			if (maxAllowed is null || maxAllowed <= 0)
			{
				return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult("");
			}

			var cis = await LoadAllCollectionInformation();
			// Only collections with no owning component count. Example: cap 5 with five such
			// collections gives 5 >= 5 and refuses; with four it passes.
			var count = cis.Values.Count(ci => string.IsNullOrWhiteSpace(ci.Component));
			if (count >= maxAllowed)
			{
				return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult($"YOU_CANNOT_CREATE_MORE_COLLECTIONS_IN_THIS_PLAN : {maxAllowed}");
			}

			return SuccessCodes.Get().Core().ENTITLEMENT_VERIFIED.GetAPIResult();
		}

		/// <summary>
		/// Lists registered database bindings; the system binding is only listed for users allowed to see all collections.
		/// </summary>
		public async Task<APIResult> ListBindings(object obj)
		{
			try
			{
				// Resolved before the list call so that the filter below uses one answer for every
				// binding.
				var userCanUseSystemBinding = await CurrentUserCanSeeAllRwCollectionsAsync();

				var action = new TalteRexComponentActionRequest()
				{
					Action = Actions.Get().Provider().Database().ListBindings,
					Data = null
				};

				var result = await _componentContext.Actions.RunAction(action, null);
				if (!result.Success)
				{
					return result;
				}

				// Any other payload shape is returned as the provider gave it.
				if (result.Data is not List<DatabaseBindingRecord> bindings)
				{
					return result;
				}

				// A binding is hidden when either its Name or its SchemaName is system.
				var filtered = bindings
					.Where(b => userCanUseSystemBinding ||
								(!IsSystemBinding(b.Name) && !IsSystemBinding(b.SchemaName)))
					.ToList();

				return SuccessCodes.Get().Database().BINDINGS_LOADED.GetAPIResult(filtered);
			}
			catch (TalteRexException ex)
			{
				return ex.GetAPIResult();
			}
			catch (Exception ex)
			{
				return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
			}
		}

		/// <summary>Registers a new named binding.</summary>
		public async Task<APIResult> CreateBinding(object obj)
		{
			// obj goes to the provider as received, without deserializing or any binding
			// permission check here.
			try
			{
				var action = new TalteRexComponentActionRequest()
				{
					Action = Actions.Get().Provider().Database().CreateBinding,
					Data = obj
				};
				return await _componentContext.Actions.RunAction(action, null);
			}
			catch (TalteRexException ex)
			{
				return ex.GetAPIResult();
			}
			catch (Exception ex)
			{
				return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
			}
		}

		/// <summary>
		/// Lists the names of available database connections.
		/// Always includes the built-in <c>platform</c> connection first (<c>IsSystem: true</c>),
		/// followed by the connections stored in component configuration.
		/// </summary>
		public async Task<APIResult> ListConnectionStrings(object obj)
		{
			try
			{
				// Only names are put into the result; the stored connection strings never leave
				// this method.
				var additional = await LoadConnectionStringsAsync();
				var result = new List<Dictionary<string, object?>>
				{
					new Dictionary<string, object?> { ["Name"] = "platform", ["IsSystem"] = true }
				};
				foreach (var kvp in additional)
				{
					// A stored entry named "platform" in any letter case is skipped so the
					// built-in one appears once.
					if (!string.Equals(kvp.Key, "platform", StringComparison.OrdinalIgnoreCase))
						result.Add(new Dictionary<string, object?> { ["Name"] = kvp.Key, ["IsSystem"] = false });
				}
				return SuccessCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS_LOADED.GetAPIResult(result);
			}
			catch (Exception ex)
			{
				return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
			}
		}

		/// <summary>
		/// Registers a new named database connection string in component configuration.
		/// The connection strings themselves are never returned by the list endpoint.
		/// </summary>
		public async Task<APIResult> CreateConnectionString(object obj)
		{
			try
			{
				var request = ActionHelper.DeserializeSingleValue<CreateConnectionStringModel>(obj);
				// Whitespace-only values count as missing, and nothing is stored.
				if (request == null || string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.ConnectionString))
					return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult("Name and ConnectionString are required.");

				var name = request.Name.Trim();
				// Case-insensitive, so "Platform" is reserved as well.
				if (string.Equals(name, "platform", StringComparison.OrdinalIgnoreCase))
					return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult("'platform' is a reserved connection name.");

				var existing = await LoadConnectionStringsAsync();
				// The map ignores case, so "Orders" replaces the value stored under "orders" and
				// keeps the existing key's spelling; the whole map is then serialized and saved.
				existing[name] = request.ConnectionString.Trim();
				var json = JsonSerializer.Serialize(existing);

				await _componentContext.Config.SetConfig(GetCode(), "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS", json).ConfigureAwait(false);
				return SuccessCodes.Get().CollectionsStudioApp().OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRING_CREATED.GetAPIResult();
			}
			catch (Exception ex)
			{
				return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
			}
		}

		/// <summary>Loads the additional connection string map from component config (name → raw connection string).</summary>
		private async Task<Dictionary<string, string>> LoadConnectionStringsAsync()
		{
			// An absent, blank or unparsable value yields an empty map, so every caller starts
			// from no extra connections.
			var raw = (await _componentContext.Config.GetConfig(GetCode(), "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS").ConfigureAwait(false))?.ToString();
			if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
				// Copied into a case-insensitive dictionary because the deserialized one compares
				// keys by exact case.
				return parsed != null ? new Dictionary<string, string>(parsed, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}
			catch
			{
				return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}
		}

		private async Task<List<string>> GetAppPermissionsAsync()
		{
			// Maps each permission group to the action codes that grant it; a group counts as held
			// if any one of its codes is allowed.
			var actionsByPermission = new Dictionary<string, string[]>
			{
				["Read"] = new[]
				{
					"OBROVIK_APP_COLLECTIONS_STUDIO_GET_COLLECTIONS_INFORMATION",
					"OBROVIK_APP_COLLECTIONS_STUDIO_GET_COLLECTION_ATTRIBUTES",
					"OBROVIK_APP_COLLECTIONS_STUDIO_GET_COLLECTION_DEFINITION"
				},
				["Write"] = new[]
				{
					"OBROVIK_APP_COLLECTIONS_STUDIO_CREATE_COLLECTION",
					"OBROVIK_APP_COLLECTIONS_STUDIO_ADD_ATTRIBUTE",
					"OBROVIK_APP_COLLECTIONS_STUDIO_CREATE_COLLECTION_USING_DEFINITION_FILE"
				},
				["Update"] = new[]
				{
					"OBROVIK_APP_COLLECTIONS_STUDIO_MODIFY_COLLECTION"
				},
				["Delete"] = new[]
				{
					"OBROVIK_APP_COLLECTIONS_STUDIO_DELETE_COLLECTION",
					"OBROVIK_APP_COLLECTIONS_STUDIO_DELETE_ATTRIBUTE"
				}
			};

			// One authorization call covers all eight codes so the groups can be derived without
			// further round trips.
			var result = await _componentContext.Actions.RunAction(
				new TalteRexComponentActionRequest
				{
					Action = Actions.Get().Provider().Authorization().GetAllowedActions,
					Data = new GetAllowedActionsModel
					{
						Component = GetCode(),
						Actions = actionsByPermission.Values.SelectMany(a => a).ToList()
					}
				},
				null);

			// A failed call or another payload shape becomes an empty map, leaving the caller with
			// no groups.
			var allowedActionsByComponent = result?.Success == true
				? result.Data as Dictionary<string, List<string>> ?? new Dictionary<string, List<string>>()
				: new Dictionary<string, List<string>>();

			// A "*" key grants every group regardless of the listed codes.
			var all = allowedActionsByComponent.ContainsKey("*");

			var allowed = allowedActionsByComponent.GetValueOrDefault(GetCode()) ?? new List<string>();

			// Example: allowed only the modify action gives ["Update"]; allowed the add-attribute
			// and delete-attribute actions gives ["Write", "Delete"].
			return actionsByPermission
				.Where(entry => all || entry.Value.Any(allowed.Contains))
				.Select(entry => entry.Key)
				.ToList();
		}
	}
}
