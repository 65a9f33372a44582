/*
 * Exposes record browsing and editing for the database's collections as a plugin app. Every
 * operation builds a TalteRexComponentActionRequest and sends it through the injected component
 * context's Actions.RunAction, so the database, authentication and authorization providers do the
 * actual work. Install's Data phase writes a settings row under the
 * OBROVIK_APP_RECORDS_SHOW_ALL_RW_COLLECTIONS key, and UnInstall's Data phase deletes rows with
 * that key. GetCollectionsInformation reads that setting back to decide whether the current user
 * also sees collections tied to a component. InsertRecord checks the per-collection record
 * entitlement before it inserts anything.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.App.Records.Interfaces;
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.App.Records.Models;
using TalteRex.App.Records.Extensions;
using TalteRex.App.Collections.Studio.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.Records;
public class RecordsApp : TalteRexAppBase, IRecordsApp
{
  /// <summary>
  /// May be null; every read goes through null-conditional access and falls back to an empty
  /// ClaimsPrincipal, so the user id resolves to Guid.Empty rather than throwing.
  /// </summary>
  private readonly IHttpContextAccessor _httpContextAccessor;
  /// <summary>
  /// Used only by CheckMaxRecordsPerCollectionEntitlement, which bounds InsertRecord.
  /// </summary>
  private readonly IHWSEntitlements _obrovikEntitlements;

  /// <summary>
  /// The single channel to all providers; every public method except Load, SaveConfiguration and
  /// the lifecycle phases talks to the backend through its Actions.RunAction.
  /// </summary>
  private readonly IComponentContext _componentContext;
  #region Plugin Metadata
  public override string GetCode() => "OBROVIK_APP_RECORDS";
  #endregion

  #region Plugin Lifecycle Methods
  public override void Load()
  {
    // Load only records a loaded status; it touches no provider and needs no configuration.
    Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
  }

  /// <summary>
  /// Pass the configurations from database to the plugin
  /// </summary>
  public override APIResult SaveConfiguration(Dictionary<string, object> configs)
  {
    // The incoming configs are ignored, so this always reports success whatever is passed.
    return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
  }
  /// <summary>
  /// Improved Install method with proper installation phases
  /// Phase 0: PRE_INSTALL - Called before database schema creation
  /// Phase 1: SCHEMA - Handled by framework (database tables created)
  /// Phase 2: DATA - Called after database schema creation
  /// </summary>
  public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
  {
    // Any exception thrown in any phase is turned into a GENERIC result carrying the message, so
    // the installer always receives an APIResult instead of an exception.
    try
    {
      var code = GetCode();

      // PreInstall and Schema only acknowledge; the Data phase is the only one that writes to the
      // database.
      switch (phase)
      {
        case OBROVIKInstallationPhase.PreInstall:
          return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();

        case OBROVIKInstallationPhase.Schema:
          // Schema installation is handled efficiently by the framework
          return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
        case OBROVIKInstallationPhase.Data:
          // Guid.Empty is kept when no user dictionary, no Id entry or a null Id is supplied, and
          // that empty id is still written as the setting value.
          Guid userId = Guid.Empty;
          if (user != null && user.TryGetValue("Id", out var idValue) && idValue != null)
          {
            if (idValue is Guid g)
            {
              userId = g;
            }
            else
            {
              Guid parsed;
              // Non-Guid ids such as strings are parsed from their ToString form; an unparseable
              // value leaves userId as Guid.Empty.
              if (Guid.TryParse(idValue.ToString(), out parsed))
              {
                userId = parsed;
              }
            }
          }
          // The row stores a single Guid as Value; GetCollectionsInformation later reads this
          // value as a comma-separated list, so one installing user becomes the one unlocked user.
          var settingsRecords = new List<Dictionary<string, object>>
          {
            new Dictionary<string, object>
            {
              { "Key", "OBROVIK_APP_RECORDS_SHOW_ALL_RW_COLLECTIONS" },
              { "Value", userId }
            }
          };

          var settingsRequest = new TalteRexComponentActionRequest()
          {
            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
            Data = new InsertMutipleRecordsModel
            {
              Collection = "OBROVIK_PROVIDER_DATABASE_SETTINGS",
              Data = settingsRecords,
              UserId = userId
            }
          };

          // A failing insert returns the provider's own result unchanged, so the caller sees the
          // database error rather than a generic one.
          var settingsResult = await componentContext.Actions.RunAction(settingsRequest);
          if (!settingsResult.Success)
          {
            return settingsResult;
          }
          return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
        default:
          // Reached for any phase value other than the three handled above.
          return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
      }
    }
    catch (Exception ex)
    {
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
    }
  }

  /// <summary>
  /// Un-Install Phases
  /// Phase 0: PRE_UNINSTALL - Called before database schema is removed
  /// Phase 1: DATA - Called after schema is removed
  /// Phase 2: SCHEMA - Framework handles schema removal
  /// </summary>
  /// <param name="phase">Current uninstallation phase</param>
  /// <returns>APIResult indicating success or failure</returns>
  public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
  {
    try
    {
      var code = GetCode();
      // Only the Data phase does work; the other phases just acknowledge.
      switch (phase)
      {
        case OBROVIKUnInstallationPhase.PreUninstall:
          return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
        case OBROVIKUnInstallationPhase.Data:
          // Remove the settings that were added during installation
          var request = new TalteRexComponentActionRequest()
          {
            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel
            {
              Collection = "OBROVIK_PROVIDER_DATABASE_SETTINGS",
              Parameters = new List<DatabaseQuerySearchItem>()
              {
                new DatabaseQuerySearchItem()
                {
                  // Matching on Key with Equal targets the row written by Install, and also any
                  // rows repeated installs may have added with the same key.
                  Name = "Key",
                  Value = "OBROVIK_APP_RECORDS_SHOW_ALL_RW_COLLECTIONS",
                  Condition = AttributeCondition.Equal
                }
              }
            }
          };

          var result = await componentContext.Actions.RunAction(request);
          if (!result.Success)
          {
            // The provider's failure result is passed through unchanged.
            return result;
          }
          return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
        case OBROVIKUnInstallationPhase.Schema:
          // Schema uninstallation is handled by framework
          return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
        default:
          return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
      }
    }
    catch (Exception ex)
    {
      // Exceptions become a GENERIC result, as in Install.
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin uninstall failed: {ex.Message}");
    }
  }
  #endregion
  #region Constructor
  public RecordsApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, IHWSEntitlements obrovikEntitlements)
  {
    // Context and entitlements are required and fail construction with InvalidOperationException;
    // the HTTP accessor is allowed to be null.
    _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in RecordsApp");
    _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in RecordsApp");
    _httpContextAccessor = contextAccessor;
  }
  #endregion
  public async Task<APIResult> GetCollectionsInformation()
  {
    try
    {
      var resultDictionary = new Dictionary<string, dynamic>();
      // An empty list comes both from a failed provider call and from a database with no
      // collections, and both give the same error.
      var collections = await GetAllCollections();
      if (collections.Count == 0)
      {
        return ErrorCodes.Get().RecordsApp().OBROVIK_APP_RECORDS_ERROR_GETTING_COLLECTION_LIST.GetAPIResult("");
      }
      // Keyed by collection name; collections without an information row are skipped in the loop
      // below even when the user may write to them.
      var collectionInfoList = await LoadAllCollectionInformation();

      var getSettingsRequest = new TalteRexComponentActionRequest()
      {
        Action = Actions.Get().Provider().Database().GetRecords,
        Data = new GetRecordsModel
        {
          Collection = "OBROVIK_PROVIDER_DATABASE_SETTINGS"
        }
      };

      // The settings result is not checked for Success; if its Data is not a list of dictionaries,
      // the setting resolves to null and no user is unlocked.
      var settings = await _componentContext.Actions.RunAction(getSettingsRequest);

      var showAllRwCollectionSetting = (settings.Data as List<Dictionary<string, dynamic>>)?.FirstOrDefault(
          x => x["Key"]?.ToString() == "OBROVIK_APP_RECORDS_SHOW_ALL_RW_COLLECTIONS");

      string showAllRwCollectionValue = showAllRwCollectionSetting?["Value"]?.ToString();
      Guid userId = await GetUserId();

      HashSet<Guid> unlockedUserIds = new HashSet<Guid>();
      // A value "a,b" with two valid Guids gives a set of two; entries that fail to parse become
      // Guid.Empty and are removed, so malformed parts are dropped silently.
      if (!string.IsNullOrWhiteSpace(showAllRwCollectionValue))
        unlockedUserIds = showAllRwCollectionValue
          .Split(',', StringSplitOptions.RemoveEmptyEntries)
          .Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty)
          .Where(g => g != Guid.Empty)
          .ToHashSet();

      // An anonymous user resolves to Guid.Empty, which was filtered out of the set, so such a
      // user never sees every collection.
      bool userCanSeeAll = unlockedUserIds.Contains(userId);

      var authorizationRequest = new TalteRexComponentActionRequest()
      {
        Action = Actions.Get().Provider().Authorization().GetAuthorizationByResourceType,
        Data = new GetAuthorizationByResourceTypeModel
        {
          ResourceType = ResourceType.Collection
        }
      };

      var authorizationResult = await _componentContext.Actions.RunAction(authorizationRequest);
      // A failed call or an unexpected Data type yields an empty permission map, so the loop adds
      // nothing and an empty success result is returned.
      var permissions = authorizationResult?.Data as Dictionary<string, AuthorizationPermission>
          ?? new Dictionary<string, AuthorizationPermission>();

      foreach (var collectionName in collections)
      {
        // Only collections the user can write are listed at all; read-only collections never
        // appear.
        if (permissions.TryGetValue(collectionName, out var p) && p != null && p.Write)
        {
          if (!collectionInfoList.TryGetValue(collectionName, out var info))
            continue;
          bool hasComponent = !string.IsNullOrWhiteSpace(info.Component);
          // A collection whose information row names a Component is shown only to users in the
          // unlocked set.
          if (!userCanSeeAll && hasComponent)
            continue; // Hide system/component collections for regular users

          // Each name is read by reflection as a bool property of the permission; a permission
          // with Read and Write true and the others false gives ["Read", "Write"], and a missing
          // or null property counts as false.
          var permissionList = new[] { "Read", "Write", "Update", "Delete" }
              .Where(permission => (bool?)p.GetType().GetProperty(permission)?.GetValue(p) ?? false)
              .ToList();

          var GetCollectionAttributesActionRequest = new TalteRexComponentActionRequest()
          {
            Action = Actions.Get().Provider().Database().GetCollectionAttributes,
            Data = new GetCollectionAttributesModel
            {
              Collection = collectionName
            }
          };
          // One attribute request is made per visible collection; its success is not checked, so
          // CollectionAttributes may be null.
          var collectionAttributeResult = await _componentContext.Actions.RunAction(GetCollectionAttributesActionRequest);
          // Later visible collections never overwrite earlier ones, because the collection list is
          // iterated once by name.
          resultDictionary[collectionName] = new
          {
            Id = info.Id,
            Collection = info.Collection,
            Label = info.Label,
            Icon = info.Icon,
            Tags = info.Tags,
            I18n = info.I18n,
            LookupAttribute = info.LookupAttribute,
            Cache = info.Cache,
            ExcludeAttributesInGet = info.ExcludeAttributesInGet,
            Component = info.Component,
            CollectionName = collectionName,
            CollectionAttributes = collectionAttributeResult?.Data,
            Permissions = permissionList
          };
        }
      }
      return SuccessCodes.Get().RecordsApp().OBROVIK_APP_RECORDS_DATA_LOADED.GetAPIResult(resultDictionary);
    }
    catch (TalteRexException e)
    {
      // Framework exceptions keep their own error code; anything else becomes GENERIC below,
      // including a duplicate-name ArgumentException from LoadAllCollectionInformation.
      return e.GetAPIResult();
    }
    catch (Exception e)
    {
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
    }
  }
  

  public async Task<APIResult> GetRecordsData(object obj)
  {
    try
    {
      // A null deserialization result is tolerated; every field below falls back to a default.
      var requestData = ActionHelper.DeserializeSingleValue<GetRecordsDataAppModel>(obj);
      string collection = requestData?.Collection ?? "";
      // When page or page size is absent, -1 is passed through to the provider unchanged.
      int pageSize = requestData?.PageSize ?? -1;
      int page = requestData?.Page ?? -1;
      var selectSettings = new SelectSettings()
      {
        PageSize = pageSize,
        Page = page,
        OrderBy = requestData?.OrderBy,
        OrderDescendingBy = requestData?.OrderDescendingBy,
        GroupBy = requestData?.GroupBy
      };
      string filterText = requestData?.FilterText ?? "";
      var parameters = requestData?.Paramteres ?? new List<DatabaseQuerySearchItem>();

      // With a filter text, filtering happens in memory here and paging happens afterwards;
      // without one, the provider does everything in one call.
      if (!string.IsNullOrWhiteSpace(filterText))
      {
        // SelectSettings is left out on purpose, so the full parameter-matched set is fetched and
        // paging cannot cut matches off before filtering.
        var getRecordsActionRequest = new TalteRexComponentActionRequest()
        {
          Action = Actions.Get().Provider().Database().GetRecords,
          Data = new GetRecordsModel()
          {
            Collection = collection,
            Parameters = parameters
          }
        };

        var recordsResult = await _componentContext.Actions.RunAction(getRecordsActionRequest);
        // A non-list Data or a failed call leaves records null, which ends in the no-data error
        // below.
        var records = recordsResult.Data as List<Dictionary<string, object>>;
        var filteredRecords = new List<Dictionary<string, object>>();
        if ((records?.Count ?? 0) > 0)
        {
          filteredRecords = records.Where(record =>
          {
            if (string.IsNullOrWhiteSpace(filterText)) return true;

            return record.Values.Any(v =>
            {              
              if (v == null) return false;
              // If filterText is a date, compare as date(s)
              if (DateTime.TryParse(filterText, out var dtFilterMatch) && DateTime.TryParse(v.ToString(), out var dtRecord))
              {
                bool match = dtRecord.Year == dtFilterMatch.Year && dtRecord.Month == dtFilterMatch.Month && dtRecord.Day == dtFilterMatch.Day;
                // Precision grows with filter length. Date only is 10 characters, so only the day
                // is compared. Past 10 characters the hour is also compared, past 13 the minute,
                // and past 16 the second. A 16-character date plus hour:minute filter compares
                // down to minutes.
                if (filterText.Length > "2000-01-01".Length) match &= dtRecord.Hour == dtFilterMatch.Hour;
                if (filterText.Length > "2000-01-01 10".Length) match &= dtRecord.Minute == dtFilterMatch.Minute;
                if (filterText.Length > "2000-01-01 10:10".Length) match &= dtRecord.Second == dtFilterMatch.Second;
                return match;
              }
              // Otherwise, fallback to string matching
              return v?.ToString()?.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0;
            });
          }).ToList();
        }

        // An empty filter result returns NO_DATA_FOUND instead of an empty success, unlike the
        // unfiltered branch.
        if (filteredRecords?.Count > 0)
        {
          var result = SuccessCodes.Get().RecordsApp().OBROVIK_APP_RECORDS_DATA_LOADED.GetAPIResult(filteredRecords);
          // ApplySettings pages, orders and groups the already filtered list, and its result is
          // returned as the final answer.
          var applySettingsActionRequest = new TalteRexComponentActionRequest()
          {
            Action = Actions.Get().Provider().Database().ApplySettings,
            Data = new ApplySettingsModel
            {
              SelectSettings = selectSettings,
              Result = result
            }
          };
          return await _componentContext.Actions.RunAction(applySettingsActionRequest);
        }
        else
        {
          return ErrorCodes.Get().RecordsApp().OBROVIK_APP_RECORDS_NO_DATA_FOUND.GetAPIResult("");
        }
      }
      else
      {
        // The provider applies the settings itself, and its result, including any empty or failed
        // result, is returned as is.
        var getRecordsActionRequest = new TalteRexComponentActionRequest()
        {
          Action = Actions.Get().Provider().Database().GetRecords,
          Data = new GetRecordsModel()
          {
            SelectSettings = selectSettings,
            Collection = collection,
            Parameters = parameters
          }
        };
        var result = await _componentContext.Actions.RunAction(getRecordsActionRequest);

        return result;
      }
    }
    catch (TalteRexException e)
    {
      return e.GetAPIResult();
    }
    catch (Exception e)
    {
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
    }
  }
  public async Task<APIResult> GetFilterData(object obj)
  {
    try
    {
      var requestData = ActionHelper.DeserializeSingleValue<GetFilterDataAppModel>(obj);
      string collection = requestData?.Collection ?? "";
      var parameters = requestData?.Paramteres ?? new List<DatabaseQuerySearchItem>();
      // Same defaults as GetRecordsData, with -1 for a missing page or page size; no text
      // filtering is offered here.
      var selectSettings = new SelectSettings()
      {
        PageSize = requestData?.PageSize ?? -1,
        Page = requestData?.Page ?? -1,
        OrderBy = requestData?.OrderBy,
        OrderDescendingBy = requestData?.OrderDescendingBy,
        GroupBy = requestData?.GroupBy
      };

      var actionRequest = new TalteRexComponentActionRequest()
      {
        Action = Actions.Get().Provider().Database().GetRecords,
        Data = new GetRecordsModel()
        {
          Collection = collection,
          Parameters = parameters,
          SelectSettings = selectSettings
        }
      };

      // The provider result is returned directly; only thrown exceptions are converted.
      return await _componentContext.Actions.RunAction(actionRequest);
    }
    catch (TalteRexException e)
    {
      return e.GetAPIResult();
    }
    catch (Exception e)
    {
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
    }
  }

  public async Task<APIResult> GetRecordById(object obj)
  {
    // No try block here or in the other CRUD methods below, so deserialization or action
    // exceptions reach the caller; a missing id is sent as Guid.Empty.
    var requestData = ActionHelper.DeserializeSingleValue<GetRecordByIdAppModel>(obj);
    string collection = requestData?.Collection ?? "";
    Guid id = requestData?.Id ??  Guid.Empty;

    var actionRequest = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Database().GetRecordById,
      Data = new GetRecordByIdModel()
      {
        Collection = collection,
        Id = id
      }
    };

    return await _componentContext.Actions.RunAction(actionRequest);
  }

  public async Task<APIResult> InsertRecord(object obj)
  {
    var requestData = ActionHelper.DeserializeSingleValue<InsertRecordAppModel>(obj);
    string collection = requestData?.Collection ?? "";
    // The entitlement check runs first, so a rejected insert never resolves the user or reaches
    // the database.
    var entitlementCheck = await CheckMaxRecordsPerCollectionEntitlement(collection);
    if (!entitlementCheck.Success)
    {
      return entitlementCheck;
    }          
    var data = requestData?.Data ?? new Dictionary<string, object>();
    // The user id is resolved inline with the same request as GetUserId; it stays Guid.Empty when
    // resolution fails or returns no data.
    var user = _httpContextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal();
    Guid userId = Guid.Empty;
    // Get user ID from authentication
    var getUserIdRequest = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Authentication().GetUserId,
      Data = new GetUserIdModel()
      {
        User = user 
      }
    };

    var userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);

    if (userIdResult.Success && userIdResult.Data != null)
    {
      // A direct cast, unlike GetUserId's pattern match, so a non-Guid Data value throws here.
      userId = (Guid)userIdResult.Data;
    }
    var insertRecordActionRequest = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Database().InsertRecord,
      Data = new InsertRecordModel()
      {
        Collection = collection,
        Data = data,
        UserId = userId
      }
    };
    
    // The resolved user id travels with the record so the provider can attribute the insert.
    return await _componentContext.Actions.RunAction(insertRecordActionRequest);
  }

  public async Task<APIResult> UpdateRecord(object obj)
  {
    var requestData = ActionHelper.DeserializeSingleValue<UpdateRecordAppModel>(obj);
    string collection = requestData?.Collection ?? "";
    Guid id = requestData?.Id ?? Guid.Empty;
    // A missing Data payload sends an empty dictionary for the given id.
    var data = requestData?.Data ?? new Dictionary<string, object>();

    var actionRequest = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Database().UpdateRecordById,
      Data = new UpdateRecordByIdModel()
      {
        Collection = collection,
        Id = id,
        Data = data
      }
    };

    return await _componentContext.Actions.RunAction(actionRequest);
  }

  public async Task<APIResult> DeleteRecord(object obj)
  {
    var requestData = ActionHelper.DeserializeSingleValue<DeleteRecordAppModel>(obj);
    string collection = requestData?.Collection ?? "";
    // A missing id is sent as Guid.Empty.
    Guid id = requestData?.Id ?? Guid.Empty;

    var actionRequest = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Database().DeleteRecordById,
      Data = new DeleteRecordByIdModel()
      {
        Collection = collection,
        Id = id
      }
    };

    return await _componentContext.Actions.RunAction(actionRequest);
  }

  public async Task<APIResult> DeleteRecordsByIds(object obj)
  {
    var requestData = ActionHelper.DeserializeSingleValue<DeleteRecordsByIdsAppModel>(obj);
    string collection = requestData?.Collection ?? "";
    // A missing Ids list sends an empty list to the provider.
    List<Guid> ids = requestData?.Ids ?? new List<Guid>();

    var actionRequest = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
      Data = new DeleteRecordsByIdsModel()
      {
        Collection = collection,
        Ids = ids
      }
    };

    return await _componentContext.Actions.RunAction(actionRequest);
  }

  // Helper methods
  private async Task<List<string>> GetAllCollections()
  {
    // The list request carries no Data payload.
    var getCollectionsListActionRequest = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Database().GetCollectionsList,
    };

    var collectionsResult = await _componentContext.Actions.RunAction(getCollectionsListActionRequest);

    // A failed call collapses to an empty list, which GetCollectionsInformation reports as its
    // collection-list error.
    if (!collectionsResult.Success)
    {
      return new List<string>();
    }

    return collectionsResult.Data as List<string> ?? new List<string>();
  }
  private async Task<Dictionary<string, CollectionInformationModel>> LoadAllCollectionInformation()
  {
    var request = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Database().GetRecords,
      Data = new GetRecordsModel()
      {
        Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION"
      }
    };
    var result = await _componentContext.Actions.RunAction(request);

    // A failure or null Data gives an empty map, so GetCollectionsInformation then lists no
    // collections.
    if (!result.Success || result.Data == null)
      return new Dictionary<string, CollectionInformationModel>();

    var records = result.Data as List<Dictionary<string, dynamic>> ?? new List<Dictionary<string, dynamic>>();
    // Rows whose Collection is blank are dropped; two rows naming the same collection make
    // ToDictionary throw ArgumentException.
    return records
        .Select(CollectionInformationModel.FromDictionary)
        .Where(x => !string.IsNullOrWhiteSpace(x.Collection))
        .ToDictionary(x => x.Collection, x => x);
  }
  private async Task<Guid> GetUserId()
  {
    var userId = Guid.Empty;
    var getUserIdRequest = new TalteRexComponentActionRequest()
    {
      Action = Actions.Get().Provider().Authentication().GetUserId,
      Data = new GetUserIdModel()
      {
        User = _httpContextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal()
      }
    };

    var userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);
    // The pattern match makes a non-Guid Data value fall back to Guid.Empty instead of throwing.
    if (userIdResult.Success && userIdResult.Data is Guid uid)
    {
      userId = uid;
    }
    return userId;
  }  
  
      /// <summary>
      /// Returns a success result when an insert is allowed, and an ENTITLEMENT_INSUFICENT result
      /// when the entitlement is missing, non-positive or already reached.
      /// </summary>
      private async Task<APIResult> CheckMaxRecordsPerCollectionEntitlement(string collection)
    {
        // Check max records per collection entitlement
        var maxAllowed = (await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_DATABASE_MAX_RECORDS_PER_COLLECTION"))?.GetInt(int.MaxValue);
        // A missing entitlement gives null, and null, zero or negative values all block inserts.
        if (!maxAllowed.HasValue || maxAllowed.Value <= 0)
        {
            return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult();
        }
        var getRecordsRequest = new TalteRexComponentActionRequest()
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel()
            {
                Collection = collection
            }
        };
        // The existing count is taken by fetching every record; a failed fetch counts as zero
        // records.
        var recordsResult = await _componentContext.Actions.RunAction(getRecordsRequest);
        var existingRecords = recordsResult.Data as List<Dictionary<string, dynamic>> ?? new List<Dictionary<string, dynamic>>();
        int usedRecords = existingRecords.Count;

        // With a maximum of 100, a collection holding 99 records accepts one more insert, while
        // one holding 100 is refused with the limit in the message.
        if (usedRecords >= maxAllowed.Value)
        {          
          return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult($"YOU_CANNOT_ADD_MORE_RECORDS_TO_THIS_COLLECTION_THAN_MAX_RECORDS_PER_COLLECTION : {maxAllowed.Value}");
        }
        return SuccessCodes.Get().Core().ENTITLEMENT_VERIFIED.GetAPIResult();
    }
}
