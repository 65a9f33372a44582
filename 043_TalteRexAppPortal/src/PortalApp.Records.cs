using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.App.Portal.Models;
using TalteRex.App.Portal.Constants;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using InsertRecordModel = TalteRex.Abstractions.Providers.Database.InsertRecordModel;

namespace TalteRex.App.Portal
{
  public partial class PortalApp: TalteRexAppBase, IPortalApp
  {
#if false // repeat: the build takes these members from PortalApp.cs
    private readonly IHttpContextAccessor _contextAccessor;
    new private readonly TalteRex.Abstractions.Core.IComponentContext _componentContext;
    private readonly ILogger<PortalApp> _logger;

    public override string GetCode()
    {
      return "OBROVIK_APP_PORTAL";
    }
    public override void Load()
    {
      Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
      return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, TalteRex.Abstractions.Core.IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
      try
      {
        var portalCollections = new List<string>
        {
          "OBROVIK_APP_PORTAL_CHECKIN.json",
          "OBROVIK_APP_PORTAL_CHECKOUT.json",
          "OBROVIK_APP_PORTAL_LEAVE_TYPES.json",
          "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES.json",
          "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES.json",
          "OBROVIK_APP_PORTAL_LEAVES.json",
          "OBROVIK_APP_PORTAL_LEAVE_STATUSES.json",
          "OBROVIK_APP_PORTAL_HOLIDAYS.json"
        };

        if (phase == OBROVIKInstallationPhase.Pre)
        {
          return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
        }
        else if (phase == OBROVIKInstallationPhase.Schema)
        {
          foreach (var fileName in portalCollections)
          {
            var action = new TalteRexComponentActionRequest
            {
              Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
              Data = new CreateCollectionUsingDefinitionFileObjectModel
              {
                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName)
              }
            };
            var result = await _componentContext.Actions.RunAction(action);
            if (!result.Success)
              return result;
          }
          return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
        }
        else if (phase == OBROVIKInstallationPhase.Data)
        {
          foreach (var fileName in portalCollections)
          {
            var action = new TalteRexComponentActionRequest
            {
              Action = Actions.Get().Provider().Database().InsertCollectionInformation,
              Data = new InsertCollectionInformationModel
              {
                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName)
              }
            };
            var result = await _componentContext.Actions.RunAction(action);
            if (!result.Success)
              return result;
          }

          Guid userId = Guid.Empty;
          if (user != null && user.TryGetValue("Id", out var userIdVal))
          {
            if (userIdVal is Guid g) userId = g;
            else if (Guid.TryParse(userIdVal?.ToString(), out g)) userId = g;
          }

          foreach (var seedEntry in LookupInstallData)
          {
            var seedAction = new TalteRexComponentActionRequest
            {
              Action = Actions.Get().Provider().Database().InsertMultipleRecords,
              Data = new InsertMutipleRecordsModel
              {
                Collection = seedEntry.Collection,
                Data = seedEntry.Rows,
                UserId = userId
              }
            };
            var seedResult = await _componentContext.Actions.RunAction(seedAction);
            if (!seedResult.Success)
              return seedResult;
          }

          return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
        }
        return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
      }
      catch (Exception ex)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
      }
    }

    #region Dorravel Workspace Component Client
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, TalteRex.Abstractions.Core.IComponentContext componentContext)
    {
      try
      {
        var portalCollections = new List<string>
        {
          "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
          "OBROVIK_APP_PORTAL_LEAVES",
          "OBROVIK_APP_PORTAL_CHECKIN",
          "OBROVIK_APP_PORTAL_CHECKOUT",
          "OBROVIK_APP_PORTAL_HOLIDAYS",
          "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES",
          "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES",
          "OBROVIK_APP_PORTAL_LEAVE_TYPES",
        };

        if (phase == OBROVIKUnInstallationPhase.Pre)
        {
          return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
        }
        else if (phase == OBROVIKUnInstallationPhase.Data)
        {
          foreach (var collection in portalCollections)
          {
            var action = new TalteRexComponentActionRequest
            {
              Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
              Data = new DeleteCollectionInformationModel { Code = GetCode(), CollectionName = collection }
            };
            var result = await _componentContext.Actions.RunAction(action);
            if (!result.Success)
              return result;
          }
          return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
        }
        else if (phase == OBROVIKUnInstallationPhase.Schema)
        {
          foreach (var collection in portalCollections)
          {
            var action = new TalteRexComponentActionRequest
            {
              Action = Actions.Get().Provider().Database().DeleteCollection,
              Data = new DeleteCollectionModel { Collection = collection }
            };
            var result = await _componentContext.Actions.RunAction(action);
            if (!result.Success)
              return result;
          }
          return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
        }
        return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
      }
      catch (Exception ex)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
      }
    }
    #endregion

    public async Task<APIResult> GetCheckIns(object obj)
    {
      return await GetUserScopedRecords(obj, "OBROVIK_APP_PORTAL_CHECKIN");
    }

    public async Task<APIResult> InsertCheckIn(object obj)
    {
      return await InsertUserScopedRecord(obj, "OBROVIK_APP_PORTAL_CHECKIN");
    }

    public async Task<APIResult> GetCheckOuts(object obj)
    {
      return await GetUserScopedRecords(obj, "OBROVIK_APP_PORTAL_CHECKOUT");
    }

    public async Task<APIResult> InsertCheckOut(object obj)
    {
      return await InsertUserScopedRecord(obj, "OBROVIK_APP_PORTAL_CHECKOUT");
    }

    public async Task<APIResult> GetLeaves(object obj)
    {
      return await GetUserScopedRecords(obj, "OBROVIK_APP_PORTAL_LEAVES");
    }

    public async Task<APIResult> InsertLeave(object obj)
    {
      var requestData = obj.DeserializeSingleValue<Models.InsertRecordModel>();

      var insertResult = await InsertUserScopedRecord(obj, "OBROVIK_APP_PORTAL_LEAVES");
      if (!insertResult.Success || insertResult.Data == null)
      {
        return insertResult;
      }

      try
      {
        var leaveId = ExtractRecordId(insertResult.Data);
        if (leaveId == Guid.Empty)
        {
          return insertResult;
        }

        var userId = await GetUserId();
        var waitingStatusTypeId = await ResolveLeaveStatusTypeId("Waiting");
        if (waitingStatusTypeId == Guid.Empty)
        {
          waitingStatusTypeId = PortalLeaveStatusTypeIds.Waiting;
        }

        var statusInsert = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().InsertRecord,
          Data = new InsertRecordModel
          {
            Collection = "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
            Data = new Dictionary<string, object>
            {
              { "Leave", leaveId },
              { "Status", waitingStatusTypeId }
            },
            UserId = userId
          }
        };

        var statusResult = await _componentContext.Actions.RunAction(statusInsert);
        if (!statusResult.Success)
        {
          _logger.LogWarning("Leave created but waiting status could not be inserted: {Message}", statusResult.Message);
        }
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Leave created but waiting status could not be inserted");
      }

      return insertResult;
    }

    public async Task<APIResult> GetLookup(object obj)
    {
      return await GetCollectionRecords(obj, null);
    }

    public async Task<APIResult> GetLookups(object obj)
    {
      try
      {
        var selectSettings = new SelectSettings
        {
          PageSize = 0,
          Page = 0
        };

        var lookups = new Dictionary<string, object?>();

        string[] lookupCollections = new[]
        {
          "OBROVIK_APP_PORTAL_LEAVE_TYPES",
          "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES",
          "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES",
          "OBROVIK_APP_PORTAL_HOLIDAYS"
        };

        foreach (var collection in lookupCollections)
        {
          var request = new
          {
            Collection = collection,
            SelectSettings = selectSettings
          };

          var result = await GetCollectionRecords(request, null);
          lookups[collection] = result.Success ? result.Data : new List<object>();
        }

        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(data: lookups);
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

    public async Task<APIResult> GetAllCheckIns(object obj)
    {
      return await GetCollectionRecords(obj, "OBROVIK_APP_PORTAL_CHECKIN");
    }

    public async Task<APIResult> GetAllCheckOuts(object obj)
    {
      return await GetCollectionRecords(obj, "OBROVIK_APP_PORTAL_CHECKOUT");
    }

    public async Task<APIResult> GetAllLeaves(object obj)
    {
      return await GetCollectionRecords(obj, "OBROVIK_APP_PORTAL_LEAVES");
    }

    public async Task<APIResult> GetLeaveStatuses(object obj)
    {
      return await GetCollectionRecords(obj, "OBROVIK_APP_PORTAL_LEAVE_STATUSES");
    }

    public async Task<APIResult> GetUsers(object obj)
    {
      var requestData = obj.DeserializeSingleValue<GetRecordsRequestModel>();
      try
      {
        var getActionRequest = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().GetRecords,
          Data = new GetRecordsModel
          {
            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
            Parameters = new List<DatabaseQuerySearchItem>(),
            SelectSettings = requestData?.SelectSettings ?? new SelectSettings()
          }
        };
        return await _componentContext.Actions.RunAction(getActionRequest);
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

#endif
    public async Task<APIResult> UpdateRecord(object obj)
    {
      var requestData = obj.DeserializeSingleValue<UpdateRecordModel>();
      var collection = requestData?.Collection ?? "";
      var recordId = requestData?.Id ?? Guid.Empty;
      if (string.IsNullOrWhiteSpace(collection) || recordId == Guid.Empty)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Collection and Id are required");
      }
      if (!IsPortalCollection(collection))
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Collection is not supported");
      }

      try
      {
        var updateActionRequest = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().UpdateRecordById,
          Data = new UpdateRecordByIdModel
          {
            Collection = collection,
            Id = recordId,
            Data = NormalizeRecordData(requestData?.Data)
          }
        };
        return await _componentContext.Actions.RunAction(updateActionRequest);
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

    public async Task<APIResult> InsertAdminRecord(object obj)
    {
      var requestData = obj.DeserializeSingleValue<AdminInsertRecordModel>();
      var collection = requestData?.Collection ?? "";
      if (string.IsNullOrWhiteSpace(collection))
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Collection is required");
      }
      if (!IsPortalCollection(collection))
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Collection is not supported");
      }

      try
      {
        var userId = await GetUserId();
        var insertActionRequest = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().InsertRecord,
          Data = new InsertRecordModel
          {
            Collection = collection,
            Data = NormalizeRecordData(requestData?.Data, omitNullValues: true),
            UserId = userId
          }
        };
        return await _componentContext.Actions.RunAction(insertActionRequest);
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

    public async Task<APIResult> DeleteRecord(object obj)
    {
      var requestData = obj.DeserializeSingleValue<DeleteByIdModel>();
      var collection = requestData?.Collection ?? "";
      var recordId = requestData?.Id ?? Guid.Empty;

      if (string.IsNullOrWhiteSpace(collection) || recordId == Guid.Empty)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Collection and Id are required");
      }
      if (!IsPortalCollection(collection))
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Collection is not supported");
      }

      try
      {
        var deleteActionRequest = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
          Data = new DeleteRecordsByIdsModel
          {
            Collection = collection,
            Ids = new List<Guid> { recordId }
          }
        };
        return await _componentContext.Actions.RunAction(deleteActionRequest);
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

#if false // repeat: the build takes these members from PortalApp.cs
    public async Task<APIResult> UpdateLeaveStatus(object obj)
    {
      var requestData = obj.DeserializeSingleValue<UpdateLeaveStatusModel>();
      var leaveId = requestData?.LeaveId ?? Guid.Empty;
      var statusName = requestData?.StatusName?.Trim() ?? "";

      if (leaveId == Guid.Empty || string.IsNullOrWhiteSpace(statusName))
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("LeaveId and StatusName are required");
      }

      try
      {
        var statusTypeId = await ResolveLeaveStatusTypeId(statusName);
        if (statusTypeId == Guid.Empty)
        {
          return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Leave status type not found");
        }

        var userId = await GetUserId();
        var existingStatusesResult = await GetLeaveStatusesForLeave(leaveId);
        var statusId = GetFirstRecordId(existingStatusesResult.Data);
        var statusData = new Dictionary<string, object>
        {
          { "Leave", leaveId },
          { "Status", statusTypeId }
        };

        if (statusId != Guid.Empty)
        {
          var updateAction = new TalteRexComponentActionRequest
          {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
              Collection = "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
              Id = statusId,
              Data = statusData
            }
          };
          return await _componentContext.Actions.RunAction(updateAction);
        }

        var insertAction = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().InsertRecord,
          Data = new InsertRecordModel
          {
            Collection = "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
            Data = statusData,
            UserId = userId
          }
        };
        return await _componentContext.Actions.RunAction(insertAction);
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

    private async Task<APIResult> GetCollectionRecords(object obj, string? fixedCollection)
    {
      var lookupRequest = fixedCollection == null ? obj.DeserializeSingleValue<GetLookupModel>() : null;
      var listRequest = fixedCollection != null ? obj.DeserializeSingleValue<GetRecordsRequestModel>() : null;
      var collection = fixedCollection ?? lookupRequest?.Collection ?? "";
      if (string.IsNullOrWhiteSpace(collection))
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Collection is required");
      }
      if (!IsPortalCollection(collection))
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Collection is not supported");
      }

      var selectSettings = lookupRequest?.SelectSettings
        ?? listRequest?.SelectSettings
        ?? new SelectSettings { PageSize = 0, Page = 0 };

      try
      {
        var getRecordsActionRequest = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().GetRecords,
          Data = new GetRecordsModel
          {
            Collection = collection,
            Parameters = new List<DatabaseQuerySearchItem>(),
            SelectSettings = selectSettings
          }
        };
        var result = await _componentContext.Actions.RunAction(getRecordsActionRequest);

        if (IsLookupCollection(collection))
        {
          await EnsureLookupDataExists(collection);

          if (IsEmptyRecords(result))
          {
            result = await _componentContext.Actions.RunAction(getRecordsActionRequest);
          }
        }

        return result;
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

    private static bool IsEmptyRecords(APIResult result)
    {
      if (!result.Success || result.Data == null) return true;
      return result.Data is System.Collections.IList list && list.Count == 0;
    }

    private static bool IsLookupCollection(string collection)
    {
      return LookupInstallData.Any(entry => entry.Collection == collection);
    }
#endif

    private static readonly string[] PortalCollections = new[]
    {
      "OBROVIK_APP_PORTAL_CHECKIN",
      "OBROVIK_APP_PORTAL_CHECKOUT",
      "OBROVIK_APP_PORTAL_LEAVE_TYPES",
      "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES",
      "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES",
      "OBROVIK_APP_PORTAL_LEAVES",
      "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
      "OBROVIK_APP_PORTAL_HOLIDAYS"
    };

    private static bool IsPortalCollection(string collection)
    {
      return PortalCollections.Contains(collection.Trim(), StringComparer.OrdinalIgnoreCase);
    }
#if false // repeat: the build takes these members from PortalApp.cs

    private async Task EnsureLookupDataExists(string collection)
    {
      var seedEntry = LookupInstallData.FirstOrDefault(x => x.Collection == collection);
      if (string.IsNullOrWhiteSpace(seedEntry.Collection) || seedEntry.Rows.Count == 0)
        return;

      var existingRecordsResult = await FetchCollectionRecords(collection);
      var existingIds = GetRecordIdSet(existingRecordsResult.Data);
      var userId = await GetUserId();

      foreach (var record in seedEntry.Rows)
      {
        if (!record.TryGetValue("Id", out var idObj) || idObj == null) continue;
        var id = idObj is Guid g0 ? g0 : Guid.TryParse(idObj.ToString(), out var pg) ? pg : Guid.Empty;
        if (id == Guid.Empty || existingIds.Contains(id)) continue;

        var insertAction = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().InsertRecord,
          Data = new InsertRecordModel
          {
            Collection = collection,
            Data = record,
            UserId = userId
          }
        };

        var insertResult = await _componentContext.Actions.RunAction(insertAction);
        if (!insertResult.Success)
        {
          var name = record.TryGetValue("Name", out var n) ? n?.ToString() ?? "" : "";
          _logger.LogWarning(
            "Failed to seed lookup record {Name} in {Collection}: {Message}",
            name,
            collection,
            insertResult.Message);
          continue;
        }

        existingIds.Add(id);
      }
    }

    private async Task EnsureLeaveStatusTypesExist()
    {
      await EnsureLookupDataExists("OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES");
    }

    private async Task<Guid> ResolveLeaveStatusTypeId(string statusName)
    {
      await EnsureLeaveStatusTypesExist();

      var normalized = statusName.Trim();
      var candidateNames = normalized.ToLowerInvariant() switch
      {
        "approved" => new[] { "Approved" },
        "declined" => new[] { "Declined", "Rejected" },
        "rejected" => new[] { "Declined", "Rejected" },
        "waiting" => new[] { "Waiting", "Pending" },
        "pending" => new[] { "Waiting", "Pending" },
        _ => new[] { normalized }
      };

      var statusTypesResult = await FetchCollectionRecords("OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES");
      foreach (var record in EnumerateRecords(statusTypesResult.Data))
      {
        if (!TryGetRecordString(record, "Name", out var recordName) || string.IsNullOrWhiteSpace(recordName))
        {
          continue;
        }

        if (candidateNames.Any(candidate => string.Equals(candidate, recordName, StringComparison.OrdinalIgnoreCase)) &&
            TryGetRecordGuid(record, "Id", out var matchedId))
        {
          return matchedId;
        }
      }

      return Guid.Empty;
    }

    private async Task<APIResult> GetLeaveStatusesForLeave(Guid leaveId)
    {
      var parameters = new List<DatabaseQuerySearchItem>
      {
        new DatabaseQuerySearchItem
        {
          Name = "Leave",
          Condition = AttributeCondition.Equal,
          Value = leaveId
        }
      };

      return await FetchCollectionRecords("OBROVIK_APP_PORTAL_LEAVE_STATUSES", parameters);
    }

    private async Task<APIResult> FetchCollectionRecords(string collection, List<DatabaseQuerySearchItem>? parameters = null)
    {
      var getRecordsRequest = new TalteRexComponentActionRequest
      {
        Action = Actions.Get().Provider().Database().GetRecords,
        Data = new GetRecordsModel
        {
          Collection = collection,
          Parameters = parameters ?? new List<DatabaseQuerySearchItem>(),
          SelectSettings = new SelectSettings { PageSize = 0, Page = 0 }
        }
      };

      return await _componentContext.Actions.RunAction(getRecordsRequest);
    }

    private static HashSet<Guid> GetRecordIdSet(object? data)
    {
      var ids = new HashSet<Guid>();
      foreach (var record in EnumerateRecords(data))
      {
        if (TryGetRecordGuid(record, "Id", out var id))
        {
          ids.Add(id);
        }
      }

      return ids;
    }

    private static HashSet<string> GetRecordNameSet(object? data)
    {
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var record in EnumerateRecords(data))
      {
        if (TryGetRecordString(record, "Name", out var name) && !string.IsNullOrWhiteSpace(name))
        {
          names.Add(name);
        }
      }

      return names;
    }

    private static Guid GetFirstRecordId(object? data)
    {
      foreach (var record in EnumerateRecords(data))
      {
        if (TryGetRecordGuid(record, "Id", out var id))
        {
          return id;
        }
      }

      return Guid.Empty;
    }

    private static IEnumerable<Dictionary<string, object?>> EnumerateRecords(object? data)
    {
      if (data is not System.Collections.IEnumerable enumerable || data is string)
      {
        yield break;
      }

      foreach (var item in enumerable)
      {
        var record = ToRecordDictionary(item);
        if (record != null)
        {
          yield return record;
        }
      }
    }

    private static Dictionary<string, object?>? ToRecordDictionary(object? item)
    {
      if (item is Dictionary<string, object?> dict)
      {
        return dict;
      }

      if (item is IDictionary<string, object?> idict)
      {
        return idict.ToDictionary(pair => pair.Key, pair => pair.Value);
      }

      return null;
    }

    private static bool TryGetRecordString(Dictionary<string, object?> record, string key, out string? value)
    {
      value = null;
      if (!record.TryGetValue(key, out var rawValue) || rawValue == null)
      {
        return false;
      }

      value = rawValue.ToString();
      return !string.IsNullOrWhiteSpace(value);
    }

    private static bool TryGetRecordGuid(Dictionary<string, object?> record, string key, out Guid value)
    {
      value = Guid.Empty;
      if (!record.TryGetValue(key, out var rawValue) || rawValue == null)
      {
        return false;
      }

      if (rawValue is Guid g)
      {
        value = g;
        return value != Guid.Empty;
      }

      return Guid.TryParse(rawValue.ToString(), out value) && value != Guid.Empty;
    }

    private async Task<APIResult> GetUserScopedRecords(object obj, string collection)
    {
      var requestData = obj.DeserializeSingleValue<GetRecordsRequestModel>();
      try
      {
        var userId = await GetUserId();
        var parameters = new List<DatabaseQuerySearchItem>
        {
          new DatabaseQuerySearchItem
          {
            Name = "CreatedBy",
            Condition = AttributeCondition.Equal,
            Value = userId
          }
        };
        var getActionRequest = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().GetRecords,
          Data = new GetRecordsModel
          {
            Collection = collection,
            Parameters = parameters,
            SelectSettings = requestData?.SelectSettings ?? new SelectSettings()
          }
        };
        return await _componentContext.Actions.RunAction(getActionRequest);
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

    private async Task<APIResult> InsertUserScopedRecord(object obj, string collection)
    {
      var requestData = obj.DeserializeSingleValue<Models.InsertRecordModel>();
      try
      {
        var userId = await GetUserId();
        var insertActionRequest = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Database().InsertRecord,
          Data = new InsertRecordModel
          {
            Collection = collection,
            Data = NormalizeRecordData(requestData?.Data, omitNullValues: true),
            UserId = userId
          }
        };
        return await _componentContext.Actions.RunAction(insertActionRequest);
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

    private static Guid ExtractRecordId(object data)
    {
      if (data is Guid directGuid)
      {
        return directGuid;
      }

      if (data is Dictionary<string, object> dict && dict.TryGetValue("Id", out var idValue))
      {
        if (Guid.TryParse(idValue?.ToString(), out var parsed))
        {
          return parsed;
        }
      }

      return Guid.TryParse(data?.ToString(), out var id) ? id : Guid.Empty;
    }

    private static Dictionary<string, object> NormalizeRecordData(
      Dictionary<string, object>? data,
      bool omitNullValues = false)
    {
      if (data == null)
      {
        return new Dictionary<string, object>();
      }

      var normalized = new Dictionary<string, object>();
      foreach (var pair in data)
      {
        if (omitNullValues && IsNullLikeValue(pair.Value))
        {
          continue;
        }

        var normalizedValue = NormalizeRecordValue(pair.Value);
        if (omitNullValues && IsNullLikeValue(normalizedValue))
        {
          continue;
        }

        normalized[pair.Key] = normalizedValue;
      }

      return normalized;
    }

    private static object? NormalizeRecordValue(object? value)
    {
      if (IsNullLikeValue(value))
      {
        return null;
      }

      if (value is JValue jValue)
      {
        return jValue.Type switch
        {
          JTokenType.Null => null,
          JTokenType.Boolean => jValue.Value<bool>(),
          JTokenType.String => NormalizeStringValue(jValue.Value<string>()),
          JTokenType.Integer => jValue.Value<long>(),
          JTokenType.Float => jValue.Value<double>(),
          _ => jValue.ToObject<object>() ?? string.Empty
        };
      }

      if (value is JsonElement element)
      {
        if (element.ValueKind == JsonValueKind.String)
        {
          return NormalizeStringValue(element.GetString());
        }

        return element.ValueKind switch
        {
          JsonValueKind.Number => element.TryGetInt64(out var longValue) ? (object)longValue : element.GetDouble(),
          JsonValueKind.True => true,
          JsonValueKind.False => false,
          JsonValueKind.Null => null,
          _ => element.ToString() ?? string.Empty
        };
      }

      if (value is string stringValue)
      {
        return NormalizeStringValue(stringValue);
      }

      if (value is bool boolValue)
      {
        return boolValue;
      }

      if (value is DateTime dateTimeValue)
      {
        return ToUtcDateTime(dateTimeValue);
      }

      return value;
    }

    private static bool IsNullLikeValue(object? value)
    {
      if (value == null) return true;
      if (value is JsonElement element && element.ValueKind == JsonValueKind.Null) return true;
      if (value is JValue jValue && jValue.Type == JTokenType.Null) return true;
      return false;
    }

    private static readonly Regex DateOnlyPattern = new Regex(
      @"^\d{4}-\d{2}-\d{2}$",
      RegexOptions.Compiled);

    private static readonly Regex DateTimePattern = new Regex(
      @"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}",
      RegexOptions.Compiled);

    private static object NormalizeStringValue(string? stringValue)
    {
      if (stringValue == null)
      {
        return null!;
      }

      if (TryNormalizeUtcDateTime(stringValue, out var normalizedDateTime))
      {
        return normalizedDateTime;
      }

      if (bool.TryParse(stringValue, out var boolValue))
      {
        return boolValue;
      }

      return stringValue;
    }

    private static bool TryNormalizeUtcDateTime(string raw, out DateTime utcDateTime)
    {
      var trimmed = raw.Trim();
      if (string.IsNullOrEmpty(trimmed))
      {
        utcDateTime = default;
        return false;
      }

      if (DateOnlyPattern.IsMatch(trimmed))
      {
        if (DateTime.TryParseExact(
          trimmed,
          "yyyy-MM-dd",
          System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.None,
          out var dateOnly))
        {
          utcDateTime = new DateTime(dateOnly.Year, dateOnly.Month, dateOnly.Day, 12, 0, 0, DateTimeKind.Utc);
          return true;
        }

        utcDateTime = default;
        return false;
      }

      if (!DateTimePattern.IsMatch(trimmed) && !trimmed.Contains('T', StringComparison.Ordinal))
      {
        utcDateTime = default;
        return false;
      }

      if (!DateTime.TryParse(
        trimmed,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.RoundtripKind,
        out var parsed))
      {
        utcDateTime = default;
        return false;
      }

      utcDateTime = ToUtcDateTime(parsed);
      return true;
    }

    private static DateTime ToUtcDateTime(DateTime value)
    {
      return value.Kind switch
      {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
      };
    }

    private async Task<Guid> GetUserId()
    {
      var userIdAction = new TalteRexComponentActionRequest
      {
        Action = Actions.Get().Provider().Authentication().GetUserId,
        Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
      };
      var userIdResult = await _componentContext.Actions.RunAction(userIdAction);
      return userIdResult.Success && userIdResult.Data != null ? (Guid)userIdResult.Data : Guid.Empty;
    }

    public PortalApp(TalteRex.Abstractions.Core.IComponentContext? componentContext, IHttpContextAccessor contextAccessor, ILogger<PortalApp> logger)
    {
      _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in PortalApp");
      _contextAccessor = contextAccessor;
      _logger = logger;
    }

    public static readonly List<(string Collection, List<Dictionary<string, object>> Rows)> LookupInstallData = new List<(string Collection, List<Dictionary<string, object>> Rows)>
    {
      ("OBROVIK_APP_PORTAL_LEAVE_TYPES", new List<Dictionary<string, object>>
      {
        new Dictionary<string, object> { { "Id", Guid.Parse("8f3a1c2d-4b5e-4f67-9a01-2c3d4e5f6a71") }, { "Name", "Multiple Days" } },
        new Dictionary<string, object> { { "Id", Guid.Parse("9e4b2d3c-5c6f-4078-8b12-3d4e5f6a7b82") }, { "Name", "Full Day" } },
        new Dictionary<string, object> { { "Id", Guid.Parse("7d5c3e4f-6d7a-4189-9c23-4e5f6a7b8c93") }, { "Name", "Hours" } }
      }),
      ("OBROVIK_APP_PORTAL_LEAVE_CATEGORIES", new List<Dictionary<string, object>>
      {
        new Dictionary<string, object> { { "Id", PortalLeaveCategoryIds.Annual }, { "Name", "Annual" } },
        new Dictionary<string, object> { { "Id", PortalLeaveCategoryIds.Sick }, { "Name", "Sick" } },
        new Dictionary<string, object> { { "Id", PortalLeaveCategoryIds.Casual }, { "Name", "Casual" } },
        new Dictionary<string, object> { { "Id", PortalLeaveCategoryIds.Unpaid }, { "Name", "Unpaid" } }
      }),
      ("OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES", new List<Dictionary<string, object>>
      {
        new Dictionary<string, object> { { "Id", PortalLeaveStatusTypeIds.Waiting }, { "Name", "Waiting" } },
        new Dictionary<string, object> { { "Id", PortalLeaveStatusTypeIds.Approved }, { "Name", "Approved" } },
        new Dictionary<string, object> { { "Id", PortalLeaveStatusTypeIds.Declined }, { "Name", "Declined" } }
      })
    };
#endif
  }
}
