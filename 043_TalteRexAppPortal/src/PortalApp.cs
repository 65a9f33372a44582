/*
 * Serves a portal's check-ins, check-outs, leave requests and their statuses, holidays and leave
 * lookups, and also runs the component's install, uninstall and update phases and shares records
 * to conversations through separately registered actions. Each read and write is built as a
 * TalteRexComponentActionRequest and sent through _componentContext.Actions.RunAction, and the
 * caller's user id and active organization are fetched the same way on each call. Reads of
 * collections in OrganizationCollections get an Organization condition, and writes to them get an
 * Organization value. Admin paths first call RequireOrganizationAdminAsync and turn its
 * TalteRexException into an APIResult. Record values sent by clients pass through
 * NormalizeRecordData, which unwraps JSON tokens and turns date-like strings into UTC DateTime
 * values.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.App.Portal.Constants;
using TalteRex.App.Portal.Extensions;
using TalteRex.App.Portal.Models;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using InsertRecordModel = TalteRex.Abstractions.Providers.Database.InsertRecordModel;
using GetRecordsModel = TalteRex.Abstractions.Providers.Database.GetRecordsModel;

namespace TalteRex.App.Portal;

public partial class PortalApp : TalteRexAppBase, IPortalApp
{
    /// <summary>
    /// GetUserId reads the signed-in principal from here, and ShareToNexus reads the request scheme
    /// and host. With no HttpContext, GetUserId sends an empty ClaimsPrincipal and the shared card
    /// URL has no scheme or host.
    /// </summary>
    private readonly IHttpContextAccessor? _contextAccessor;
    /// <summary>
    /// Every database, authentication and sharing action in this class runs through this context's
    /// Actions, and NexusInstalled scans its registered actions. The constructor throws when it is
    /// null, so it is never null afterwards.
    /// </summary>
    private readonly IComponentContext _componentContext;
    private readonly ILogger<PortalApp> _logger;

    /// <summary>
    /// Action names for the conversation features. NexusInstalled checks only whether NexusShare is
    /// registered before these are called.
    /// </summary>
    private const string NexusGetChannels = "OBROVIK_APP_NEXUS_GET_CHANNELS";
    private const string NexusGetMe = "OBROVIK_APP_NEXUS_GET_ME";
    private const string NexusShare = "OBROVIK_APP_NEXUS_SHARE_TO_CONVERSATION";

    /// <summary>
    /// Admin-only: SetAttendanceApproval goes through UpdateInOrganization, so only a check-in row
    /// in the caller's active organization can be flagged.
    /// </summary>
    public Task<APIResult> ApproveCheckIn(object obj)
        => SetAttendanceApproval("OBROVIK_APP_PORTAL_CHECKIN", obj);

    public Task<APIResult> ApproveCheckOut(object obj)
        => SetAttendanceApproval("OBROVIK_APP_PORTAL_CHECKOUT", obj);

    /// <summary>
    /// Validates the name and date, then derives the Year column from the parsed date. The raw date
    /// string is passed on, and NormalizeRecordData in InsertOrUpdate later turns that yyyy-MM-dd
    /// string into a DateTime at 12:00 UTC. The Year string does not match either date pattern, so
    /// it stays a string.
    /// </summary>
    public async Task<APIResult> SaveHoliday(object obj)
    {
        var input = ActionHelper.DeserializeSingleValue<SaveHolidayModel>(obj);
        var holiday = input?.Holiday?.Trim() ?? "";
        var holidayDateRaw = input?.HolidayDate?.Trim() ?? "";
        // TryParseExact with no styles rejects single-digit months or days and any time part, so
        // only the exact ten-character form gets through.
        if (holiday.Length == 0 || !DateTime.TryParseExact(holidayDateRaw, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var holidayDate))
        {
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Holiday and HolidayDate (yyyy-MM-dd) are required");
        }

        var data = new Dictionary<string, object?>
        {
            ["Holiday"] = holiday,
            ["Year"] = holidayDate.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["HolidayDate"] = holidayDateRaw
        };

        // Holidays are in OrganizationCollections, so this save requires an organization admin.
        // Inserts get the admin's organization, and updates match only rows in that organization.
        return await InsertOrUpdate("OBROVIK_APP_PORTAL_HOLIDAYS", input?.Id, data);
    }

    public async Task<APIResult> DeleteHoliday(object obj)
    {
        var input = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);
        // A missing body or Id becomes Guid.Empty, which DeleteById rejects with DATA_NOT_VALID
        // before it touches the database.
        return await DeleteById("OBROVIK_APP_PORTAL_HOLIDAYS", input?.Id ?? Guid.Empty);
    }

    /// <summary>
    /// Checks instance-level access before the input is even read. The target must be one of
    /// EditableLookupCollections. None of those is organization-scoped, so InsertOrUpdate updates
    /// by Id alone or inserts without an Organization value.
    /// </summary>
    public async Task<APIResult> SaveLookup(object obj)
    {
        try
        {
            await RequireInstanceAccessAsync("OBROVIK_APP_PORTAL_SAVE_LOOKUP");
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }

        var input = ActionHelper.DeserializeSingleValue<SaveLookupModel>(obj);
        var collection = input?.Collection ?? "";
        // Holidays are left out of EditableLookupCollections, so they can only be changed through
        // SaveHoliday and its admin and date checks.
        if (!EditableLookupCollections.Contains(collection))
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Collection is not a leave lookup collection");

        var name = input?.Name?.Trim() ?? "";
        if (name.Length == 0)
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Name is required");

        // A missing Description is sent as an empty string rather than left out, so an update also
        // writes an empty Description.
        var data = new Dictionary<string, object?> { ["Name"] = name, ["Description"] = input?.Description?.Trim() ?? "" };
        return await InsertOrUpdate(collection, input?.Id, data);
    }

    /// <summary>
    /// Same access check and collection gate as SaveLookup. The delete then goes by Id alone,
    /// because these collections carry no Organization.
    /// </summary>
    public async Task<APIResult> DeleteLookup(object obj)
    {
        try
        {
            await RequireInstanceAccessAsync("OBROVIK_APP_PORTAL_DELETE_LOOKUP");
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }

        var input = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);
        var collection = input?.Collection ?? "";
        if (!EditableLookupCollections.Contains(collection))
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Collection is not a leave lookup collection");
        return await DeleteById(collection, input?.Id ?? Guid.Empty);
    }

    /// <summary>
    /// Writes only IsApproved. A non-empty id means input was deserialized, so the null-forgiving
    /// access below cannot hit a null input.
    /// </summary>
    private async Task<APIResult> SetAttendanceApproval(string collection, object obj)
    {
        var input = ActionHelper.DeserializeSingleValue<AttendanceApprovalModel>(obj);
        var id = input?.Id ?? Guid.Empty;
        if (id == Guid.Empty)
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Id is required");

        return await UpdateInOrganization(collection, id, new Dictionary<string, object?>
        {
            ["IsApproved"] = input!.IsApproved
        });
    }

    /// <summary>
    /// Requires an organization admin and updates by both Id and Organization. A row owned by
    /// another organization therefore matches nothing and cannot be edited. Removing Organization
    /// from the data stops the update from moving a row to another organization.
    /// </summary>
    private async Task<APIResult> UpdateInOrganization(string collection, Guid id, Dictionary<string, object?> data)
    {
        try
        {
            var organizationId = await RequireOrganizationAdminAsync();
            data.Remove("Organization");
            var result = await RunDatabaseAction(new TalteRexComponentActionRequest()
            {
                Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel()
                {
                    Collection = collection,
                    Data = data,
                    Parameters = [IdIs(id), OrganizationIs(organizationId)]
                }
            });
            // MatchedNothing turns the provider's bare RECORDS_UPDATION_FAILED into NO_RESULT. Any
            // other failure or success is returned unchanged.
            return MatchedNothing(result) ? ErrorCodes.Get().Database().NO_RESULT.GetAPIResult() : result;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
    }

    /// <summary>
    /// A non-empty id means update, and anything else means insert. Scoped collections update
    /// through UpdateInOrganization, and others update by Id alone. Updates keep explicit nulls so
    /// a field can be cleared, while inserts drop null-like values.
    /// </summary>
    private async Task<APIResult> InsertOrUpdate(string collection, Guid? id, Dictionary<string, object?> data)
    {
        var scoped = OrganizationCollections.Contains(collection);
        if (id.HasValue && id.Value != Guid.Empty)
        {
            return scoped
                ? await UpdateInOrganization(collection, id.Value, NormalizeRecordData(data))
                : await RunDatabaseAction(new TalteRexComponentActionRequest()
                {
                    Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordById,
                    Data = new UpdateRecordByIdModel() { Collection = collection, Id = id.Value, Data = NormalizeRecordData(data) }
                });
        }

        // For scoped collections the Organization value is set after normalization, so it replaces
        // any Organization sent in the data.
        var insertData = NormalizeRecordData(data, omitNullValues: true);
        if (scoped)
        {
            try
            {
                insertData["Organization"] = await RequireOrganizationAdminAsync();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
        }
        // The creator passed to the insert comes from the current principal and is Guid.Empty when
        // the user cannot be resolved.
        var userId = await GetUserId();
        return await RunDatabaseAction(new TalteRexComponentActionRequest()
        {
            Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
            Data = new InsertRecordModel() { Collection = collection, Data = insertData, UserId = userId }
        });
    }

    /// <summary>
    /// The delete itself matches only by Id. For organization-scoped collections, a lookup by Id
    /// plus the admin's Organization runs first, and that lookup is what keeps deletes inside the
    /// organization.
    /// </summary>
    private async Task<APIResult> DeleteById(string collection, Guid id)
    {
        if (id == Guid.Empty)
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Id is required");

        if (OrganizationCollections.Contains(collection))
        {
            try
            {
                var organizationId = await RequireOrganizationAdminAsync();
                var check = await FetchCollectionRecords(collection, [IdIs(id), OrganizationIs(organizationId)]);
                // A failed lookup passes null, so GetFirstRecordId returns Guid.Empty, which never
                // equals the non-empty id and gives NO_RESULT.
                if (GetFirstRecordId(check.Success ? check.Data : null) != id)
                    return ErrorCodes.Get().Database().NO_RESULT.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
        }

        return await RunDatabaseAction(new TalteRexComponentActionRequest()
        {
            Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByIds,
            Data = new DeleteRecordsByIdsModel() { Collection = collection, Ids = [id] }
        });
    }

    /// <summary>
    /// Converts any exception from the action into a failed APIResult: TalteRexException keeps its
    /// own code, and anything else becomes GENERIC with the exception message.
    /// </summary>
    private async Task<APIResult> RunDatabaseAction(TalteRexComponentActionRequest request)
    {
        try
        {
            return await _componentContext.Actions.RunAction(request);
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
    /// Also sent as the Code when UnInstall removes collection information.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_APP_PORTAL";
    }

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Accepts and ignores the configuration values and always reports success.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Each phase is handled on its own call. PreInstall does nothing. Schema creates each
    /// collection from its definition file. Data registers collection information for the same
    /// files and then seeds the lookup records. Any other phase just reports COMPONENT_INSTALLED.
    /// Any unexpected exception becomes GENERIC with a prefixed message.
    /// </summary>
    public override async Task<APIResult> Install(
        OBROVIKInstallationPhase phase,
        IComponentContext componentContext,
        Dictionary<string, object?>? user = null)
    {
        try
        {
            // Both the Schema and Data phases walk this list in order and stop at the first failed
            // action. Collections already handled stay in place.
            var lookups = new List<string>
            {
                "OBROVIK_APP_PORTAL_CHECKIN.json", "OBROVIK_APP_PORTAL_CHECKOUT.json",
                "OBROVIK_APP_PORTAL_LEAVE_TYPES.json", "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES.json", "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES.json",
                "OBROVIK_APP_PORTAL_LEAVES.json", "OBROVIK_APP_PORTAL_LEAVE_STATUSES.json",
                "OBROVIK_APP_PORTAL_HOLIDAYS.json"
            };

            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Schema)
            {
                foreach(var lookup in lookups)
                {
                    var createCollectionActionRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel()
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(lookup),
                        }
                    };

                    var createCollectionResult = await componentContext.Actions.RunAction(createCollectionActionRequest);
                    if (!createCollectionResult.Success)
                    {
                        return createCollectionResult;
                    }
                }
                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Data)
            {
                foreach(var lookup in lookups)
                {
                    var createCollectionInformationActionRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel()
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(lookup),
                        }
                    };

                    var createCollectionInformationResult = await componentContext.Actions.RunAction(createCollectionInformationActionRequest);
                    if (!createCollectionInformationResult.Success)
                    {
                        return createCollectionInformationResult;
                    }
                }

                // Seed lookup records.
                var installUserId = Guid.Empty;
                if (user != null && user.TryGetValue("Id", out var userIdObject) && userIdObject != null)
                {
                    if (userIdObject is Guid guid)
                        installUserId = guid;
                    else if (Guid.TryParse(userIdObject.ToString(), out var parsedGuid))
                        installUserId = parsedGuid;
                }

                // Seeds only the collections in LookupInstallData: leave types, categories and
                // status types. Holidays get no seed rows.
                foreach (var (collection, records) in LookupInstallData)
                {
                    var installLookupRecordsActionRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertMultipleRecords,
                        Data = new InsertMutipleRecordsModel()
                        {
                            Collection = collection,
                            Data = records,
                            UserId = installUserId,
                        }
                    };

                    var installLookupRecordsResult = await componentContext.Actions.RunAction(installLookupRecordsActionRequest);
                    if (!installLookupRecordsResult.Success)
                    {
                        return installLookupRecordsResult;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC
                .GetAPIResult($"Plugin call failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Mirrors Install. Data removes the collection information for each collection, and Schema
    /// deletes the collections themselves. Each loop stops at its first failure. Any other phase
    /// reports COMPONENT_UNINSTALLED.
    /// </summary>
    public override async Task<APIResult> UnInstall(
        OBROVIKUnInstallationPhase phase,
        IComponentContext componentContext)
    {
        try
        {
            // Listed with leave statuses and leaves ahead of the lookup collections that their
            // rows point to. Both phases walk this order.
            var collections = new List<string>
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

            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (var collection in collections)
                {
                    var deleteCollectionInformationActionRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel()
                        {
                            Code = GetCode(),
                            CollectionName = collection,
                        }
                    };

                    var deleteCollectionInformationResult = await componentContext.Actions.RunAction(deleteCollectionInformationActionRequest);
                    if (!deleteCollectionInformationResult.Success)
                    {
                        return deleteCollectionInformationResult;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
            }
            if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                foreach (var collection in collections)
                {
                    var deleteDatabaseActionRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteCollection,
                        Data = new DeleteCollectionModel()
                        {
                            Collection = collection,
                        }
                    };

                    var deleteDatabaseResult = await componentContext.Actions.RunAction(deleteDatabaseActionRequest);
                    if (!deleteDatabaseResult.Success)
                    {
                        return deleteDatabaseResult;
                    }
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
            }
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC
                .GetAPIResult($"Plugin call failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns only rows created by the caller in the caller's active organization, through
    /// GetUserScopedRecords. The CheckOut and Leave readers below work the same way.
    /// </summary>
    public async Task<APIResult> GetCheckIns(object obj)
        => await GetUserScopedRecords(obj, "OBROVIK_APP_PORTAL_CHECKIN");

    /// <summary>
    /// CreatedBy comes from the server-side user id, and Organization, Id and IsApproved are
    /// stripped from the client data.
    /// </summary>
    public async Task<APIResult> InsertCheckIn(object obj)
        => await InsertUserScopedRecord(obj, "OBROVIK_APP_PORTAL_CHECKIN");

    public async Task<APIResult> GetCheckOuts(object obj)
        => await GetUserScopedRecords(obj, "OBROVIK_APP_PORTAL_CHECKOUT");

    public async Task<APIResult> InsertCheckOut(object obj)
        => await InsertUserScopedRecord(obj, "OBROVIK_APP_PORTAL_CHECKOUT");

    public async Task<APIResult> GetLeaves(object obj)
        => await GetUserScopedRecords(obj, "OBROVIK_APP_PORTAL_LEAVES");

    /// <summary>
    /// Inserts the leave, then tries to add a Waiting status row for it. Problems with the status
    /// row are only logged, and the original insert result is returned either way, so a leave can
    /// exist without a status.
    /// </summary>
    public async Task<APIResult> InsertLeave(object obj)
    {
        _ = ActionHelper.DeserializeSingleValue<Models.InsertRecordModel>(obj);
        var insertResult = await InsertUserScopedRecord(obj, "OBROVIK_APP_PORTAL_LEAVES");
        if (!insertResult.Success || insertResult.Data == null)
        {
            return insertResult;
        }

        try
        {
            // The insert result may carry the new Id as a Guid, as a record dictionary or as text.
            // If none of these yields an Id, no status row is added.
            var leaveId = ExtractRecordId(insertResult.Data);
            if (leaveId == Guid.Empty)
            {
                return insertResult;
            }

            var userId = await GetUserId();
            // ResolveLeaveStatusTypeId first re-seeds any missing status types. If no Waiting-like
            // name is found, the seeded Waiting Id constant is used instead.
            var waitingStatusTypeId = await ResolveLeaveStatusTypeId("Waiting");
            if (waitingStatusTypeId == Guid.Empty)
            {
                waitingStatusTypeId = PortalLeaveStatusTypeIds.Waiting;
            }

            var waitingStatusActionRequest = new TalteRexComponentActionRequest()
            {
                Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
                    Data = new Dictionary<string, object?>
                    {
                        ["Leave"] = leaveId,
                        ["Status"] = waitingStatusTypeId,
                    },
                    UserId = userId,
                }
            };

            var waitingStatusResult = await _componentContext.Actions.RunAction(waitingStatusActionRequest);
            if (!waitingStatusResult.Success)
            {
                _logger.LogWarning("Leave created but waiting status could not be inserted: {Message}", waitingStatusResult.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Leave created but waiting status could not be inserted");
        }

        return insertResult;
    }

    public async Task<APIResult> GetLookup(object obj)
        => await GetCollectionRecords(obj);

    /// <summary>
    /// Reads the four lookup collections into one dictionary keyed by collection name. A failed
    /// read gives that key an empty list instead of failing the whole call. Holidays are
    /// organization-scoped, so a caller without an active organization gets an empty holiday list
    /// here.
    /// </summary>
    public async Task<APIResult> GetLookups(object obj)
    {
        try
        {
            var selectSettings = new SelectSettings { PageSize = 0, Page = 0 };
            var lookups = new Dictionary<string, object?>();

            foreach (var collection in new[]
            {
                "OBROVIK_APP_PORTAL_LEAVE_TYPES",
                "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES",
                "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES",
                "OBROVIK_APP_PORTAL_HOLIDAYS"
            })
            {
                var result = await GetCollectionRecords(new { Collection = collection, SelectSettings = selectSettings });
                lookups[collection] = result.Success ? result.Data : new List<object>();
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(lookups);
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
    /// Admin-only and not limited to the caller's own rows. GetCollectionRecords still adds the
    /// active organization filter. Check-outs and leaves below work the same way.
    /// </summary>
    public async Task<APIResult> GetAllCheckIns(object obj)
        => await GetOrganizationAdminRecords(obj, "OBROVIK_APP_PORTAL_CHECKIN");

    public async Task<APIResult> GetAllCheckOuts(object obj)
        => await GetOrganizationAdminRecords(obj, "OBROVIK_APP_PORTAL_CHECKOUT");

    public async Task<APIResult> GetAllLeaves(object obj)
        => await GetOrganizationAdminRecords(obj, "OBROVIK_APP_PORTAL_LEAVES");

    /// <summary>
    /// Status rows carry no Organization, so they are filtered through the organization's leave Ids
    /// with an Includes condition. An organization with no leaves returns an empty list without
    /// querying statuses.
    /// </summary>
    public async Task<APIResult> GetLeaveStatuses(object obj)
    {
        try
        {
            var organizationId = await RequireOrganizationAdminAsync();
            var leaveIds = await OrganizationLeaveIdsAsync(organizationId);
            if (leaveIds.Count == 0)
            {
                return new APIResult { Success = true, Data = new List<Dictionary<string, object?>>() };
            }

            return await FetchCollectionRecords("OBROVIK_APP_PORTAL_LEAVE_STATUSES", new List<DatabaseQuerySearchItem>
            {
                new()
                {
                    Name = "Leave",
                    Condition = AttributeCondition.Includes,
                    Value = leaveIds,
                    CaseSensitive = false
                }
            });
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

    // Organization-wide reads, unscoped by CreatedBy.
    private async Task<APIResult> GetOrganizationAdminRecords(object obj, string collection)
    {
        // The organization id returned by the admin check is not reused; GetCollectionRecords
        // fetches the active organization again to build its filter.
        try
        {
            await RequireOrganizationAdminAsync();
            return await GetCollectionRecords(obj, collection);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
    }

    public async Task<APIResult> GetUserLeaveStatuses(object obj)
    {
        // Resolve the caller's own leaves in-app.
        var leavesResult = await GetUserScopedRecords(obj, "OBROVIK_APP_PORTAL_LEAVES");

        List<Guid> leaveIds;
        // Only rows shaped as Dictionary<string, object?> with a parsable Id count. Other row
        // shapes or a failed read give an empty list, and the method then returns success with no
        // statuses.
        if (leavesResult.Success && leavesResult.Data is IEnumerable<object?> leaveRows)
        {
            leaveIds = leaveRows
                .OfType<Dictionary<string, object?>>()
                .Select(row => row.TryGetValue("Id", out var id) && Guid.TryParse(id?.ToString(), out var guid) ? guid : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToList();
        }
        else
        {
            leaveIds = [];
        }

        if (leaveIds.Count == 0)
        {
            return new APIResult { Success = true, Data = new List<Dictionary<string, object?>>() };
        }

        var actionRequest = new TalteRexComponentActionRequest()
        {
            Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
            Data = new GetRecordsModel()
            {
                Collection = "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
                Parameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "Leave",
                        Condition = AttributeCondition.Includes,
                        Value = leaveIds,
                        CaseSensitive = false
                    }
                ],
                SelectSettings = new SelectSettings()
            }
        };

        // Unlike most public methods here, exceptions from this action are not caught.
        return await _componentContext.Actions.RunAction(actionRequest);
    }

    /// <summary>
    /// Admin-only. Pages through ListUsers 1000 at a time and maps each user to Id, Username,
    /// Fullname and Email. The payload is re-read as JSON, so only property names matter, and
    /// fields that are not strings become empty strings.
    /// </summary>
    public async Task<APIResult> GetUsers(object obj)
    {
        try
        {
            await RequireOrganizationAdminAsync();

            const int PageSize = 1000;
            var users = new List<Dictionary<string, object?>>();
            var skip = 0;
            while (true)
            {
                var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).ListUsers,
                    Data = new ListUsersModel()
                    {
                        Skip = skip,
                        Take = PageSize,
                    }
                });
                if (!result.Success)
                {
                    return result;
                }

                var payload = System.Text.Json.JsonSerializer.SerializeToElement(result.Data);
                if (payload.TryGetProperty("Users", out var usersElement) && usersElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var user in usersElement.EnumerateArray())
                    {
                        string field(string name)
                            => user.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
                                ? value.GetString() ?? ""
                                : "";

                        // Users whose Id is missing or not a GUID are skipped rather than failing
                        // the whole list.
                        if (!Guid.TryParse(field("Id"), out var id))
                        {
                            continue;
                        }

                        users.Add(new Dictionary<string, object?>
                        {
                            ["Id"] = id,
                            ["Username"] = field("Username"),
                            ["Fullname"] = field("DisplayName"),
                            ["Email"] = field("Email"),
                        });
                    }

                    var total = payload.TryGetProperty("Total", out var totalElement) && totalElement.TryGetInt32(out var totalValue)
                        ? totalValue
                        : 0;
                    // Stops on a short page or once skip plus the page size reaches Total. With
                    // Total 2500 the pages start at skip 0, 1000 and 2000, and the third page's
                    // 500 rows end the loop. A missing Total counts as 0, so only the first page
                    // is read.
                    if (usersElement.GetArrayLength() < PageSize || skip + PageSize >= total)
                    {
                        break;
                    }

                    skip += PageSize;
                }
                else
                {
                    // A payload without a Users array ends the loop and returns whatever has been
                    // collected, which is an empty list on the first page.
                    break;
                }
            }

            return new APIResult { Success = true, Data = users };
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
    /// Admin-only. Checks that the leave belongs to the active organization, resolves the status
    /// name through its aliases, then keeps one status row per leave. The first existing row is
    /// updated, or a new one is inserted.
    /// </summary>
    public async Task<APIResult> UpdateLeaveStatus(object obj)
    {
        var input = ActionHelper.DeserializeSingleValue<UpdateLeaveStatusModel>(obj);
        var leaveId = input?.LeaveId ?? Guid.Empty;
        var statusName = input?.StatusName?.Trim() ?? "";

        if (leaveId == Guid.Empty || string.IsNullOrWhiteSpace(statusName))
        {
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("LeaveId and StatusName are required");
        }

        try
        {
            var organizationId = await RequireOrganizationAdminAsync();

            // Verify that the leave belongs to the organization
            var organizationLeaveIds = await OrganizationLeaveIdsAsync(organizationId);
            if (!organizationLeaveIds.Contains(leaveId))
            {
                return ErrorCodes.Get().Database().NO_RESULT.GetAPIResult();
            }

            var statusTypeId = await ResolveLeaveStatusTypeId(statusName);
            if (statusTypeId == Guid.Empty)
            {
                // Status names that match no stored status type return GENERIC rather than
                // DATA_NOT_VALID.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Leave status type not found");
            }

            var userId = await GetUserId();
            var existingStatuses = await GetLeaveStatusesForLeave(leaveId);
            // If the status read fails or returns no row with an Id, statusId is Guid.Empty and a
            // new row is inserted. When several rows exist, only the first one returned is
            // changed.
            var statusId = GetFirstRecordId(existingStatuses.Data);
            var data = new Dictionary<string, object?>
            {
                ["Leave"] = leaveId,
                ["Status"] = statusTypeId
            };

            if (statusId != Guid.Empty)
            {
                var updateStatusActionRequest = new TalteRexComponentActionRequest()
                {
                    Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordById,
                    Data = new UpdateRecordByIdModel()
                    {
                        Collection = "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
                        Id = statusId,
                        Data = data
                    }
                };

                return await _componentContext.Actions.RunAction(updateStatusActionRequest);
            }

            var insertStatusActionRequest = new TalteRexComponentActionRequest()
            {
                Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = "OBROVIK_APP_PORTAL_LEAVE_STATUSES",
                    Data = data,
                    UserId = userId
                }
            };

            return await _componentContext.Actions.RunAction(insertStatusActionRequest);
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
    /// Works in two modes. With no fixedCollection, the client names the collection and it must be
    /// in LookupCollections. With fixedCollection set, the client only supplies SelectSettings.
    /// Scoped collections get the active organization filter, and seeded lookup collections are
    /// topped up from LookupInstallData after each read.
    /// </summary>
    private async Task<APIResult> GetCollectionRecords(object obj, string? fixedCollection = null)
    {
        var requestData = fixedCollection == null ? ActionHelper.DeserializeSingleValue<GetLookupModel>(obj) : null;
        var recordsRequest = fixedCollection != null ? ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj) : null;
        var collection = fixedCollection ?? requestData?.Collection ?? "";

        // The lookup check runs before the empty check, so a blank collection name gets the
        // not-a-lookup error.
        if (fixedCollection == null && !LookupCollections.Contains(collection))
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Collection is not a lookup collection");

        if (string.IsNullOrWhiteSpace(collection))
            return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Collection is required");

        // Client paging is used when supplied; otherwise PageSize 0 and Page 0 are sent, matching
        // FetchCollectionRecords.
        var selectSettings = requestData?.SelectSettings
            ?? recordsRequest?.SelectSettings
            ?? new SelectSettings { PageSize = 0, Page = 0 };

        try
        {
            // Check-in/out, leaves and holidays belong to the active organization only.
            var parameters = new List<DatabaseQuerySearchItem>();
            if (OrganizationCollections.Contains(collection))
            {
                parameters.Add(OrganizationIs((await ActiveOrganizationAsync()).Id));
            }

            var getRecordsActionRequest = new TalteRexComponentActionRequest()
            {
                Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = collection,
                    Parameters = parameters,
                    SelectSettings = selectSettings
                }
            };

            var result = await _componentContext.Actions.RunAction(getRecordsActionRequest);
            // Runs on every read of a seeded lookup collection and costs another read plus any
            // inserts. The query is repeated only when the first result failed or was an empty
            // list, so seeds added there appear in the same response.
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

    /// <summary>
    /// A failed result or null data counts as empty. Data that is not an IList counts as non-empty,
    /// so no re-read is made for it.
    /// </summary>
    private static bool IsEmptyRecords(APIResult result)
    {
        if (!result.Success || result.Data == null)
        {
            return true;
        }

        return result.Data is System.Collections.IList list && list.Count == 0;
    }

    /// <summary>
    /// Collections a client may read by name through GetLookup. Holidays are readable here but are
    /// not in EditableLookupCollections.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> LookupCollections = new(StringComparer.Ordinal)
    {
        "OBROVIK_APP_PORTAL_LEAVE_TYPES",
        "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES",
        "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES",
        "OBROVIK_APP_PORTAL_HOLIDAYS"
    };

    /// <summary>
    /// Checks the seed data, not LookupCollections, so holidays are never auto-seeded.
    /// </summary>
    private static bool IsLookupCollection(string collection)
        => LookupInstallData.Any(entry => entry.Collection == collection);

    /// <summary>
    /// Adds each seed record whose Id is not already stored. Matching is by Id only, so a renamed
    /// seed is left alone and a deleted one is recreated on the next read. Failed inserts are
    /// logged rather than thrown. The static seed dictionary itself is passed as the insert data.
    /// </summary>
    private async Task EnsureLookupDataExists(string collection)
    {
        var entry = LookupInstallData.FirstOrDefault(x => x.Collection == collection);
        if (string.IsNullOrWhiteSpace(entry.Collection) || entry.Records.Count == 0)
        {
            return;
        }

        var existing = await FetchCollectionRecords(collection);
        var existingIds = GetRecordIdSet(existing.Data);
        var userId = await GetUserId();
        foreach (var record in entry.Records)
        {
            if (!record.TryGetValue("Id", out var recordIdObj) || recordIdObj == null)
            {
                continue;
            }

            // A seed Id may be stored as a Guid or as text. Seeds with no usable Id are skipped.
            var recordId = recordIdObj is Guid guid
                ? guid
                : Guid.TryParse(recordIdObj.ToString(), out var parsedGuid) ? parsedGuid : Guid.Empty;
            if (recordId == Guid.Empty || existingIds.Contains(recordId))
            {
                continue;
            }

            var insertLookupActionRequest = new TalteRexComponentActionRequest()
            {
                Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = collection,
                    Data = record,
                    UserId = userId
                }
            };

            var result = await _componentContext.Actions.RunAction(insertLookupActionRequest);

            if (!result.Success)
            {
                var lookupName = record.TryGetValue("Name", out var nameObj) ? nameObj?.ToString() ?? "" : "";
                _logger.LogWarning("Failed to seed lookup record {Name} in {Collection}: {Message}", lookupName, collection, result.Message);
            }
            else
            {
                // Adding the Id keeps the set in step with the collection as records are inserted.
                existingIds.Add(recordId);
            }
        }
    }

    private async Task EnsureLeaveStatusTypesExist()
    {
        await EnsureLookupDataExists("OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES");
    }

    /// <summary>
    /// Maps a status name to a status-type Id after re-seeding missing types. Known names widen to
    /// aliases compared case-insensitively. For example, "Rejected" becomes the candidates declined
    /// and rejected and matches the seeded "Declined". Unknown names are matched as typed. The
    /// first matching record in read order wins, and no match returns Guid.Empty.
    /// </summary>
    private async Task<Guid> ResolveLeaveStatusTypeId(string statusName)
    {
        await EnsureLeaveStatusTypesExist();

        var normalizedStatus = statusName.Trim();
        var candidates = normalizedStatus.ToLowerInvariant() switch
        {
            "approved" => new[] { "approved" },
            "declined" or "rejected" => new[] { "declined", "rejected" },
            "waiting" or "pending" => new[] { "waiting", "pending" },
            _ => [normalizedStatus]
        };

        var statusTypesResult = await FetchCollectionRecords("OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES");
        foreach (var record in EnumerateRecords(statusTypesResult.Data))
        {
            if (!TryGetRecordString(record, "Name", out var name) || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            if (candidates.Any(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
                && TryGetRecordGuid(record, "Id", out var id))
            {
                return id;
            }
        }

        return Guid.Empty;
    }

    /// <summary>
    /// Returns every status row for one leave. UpdateLeaveStatus uses only the first of them.
    /// </summary>
    private async Task<APIResult> GetLeaveStatusesForLeave(Guid leaveId)
    {
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Leave",
                Condition = AttributeCondition.Equal,
                Value = leaveId,
                CaseSensitive = false
            }
        };

        return await FetchCollectionRecords("OBROVIK_APP_PORTAL_LEAVE_STATUSES", parameters);
    }

    /// <summary>
    /// Reads with no organization filter of its own; callers that need scoping pass the conditions.
    /// </summary>
    private async Task<APIResult> FetchCollectionRecords(string collection, List<DatabaseQuerySearchItem>? parameters = null)
    {
        var actionRequest = new TalteRexComponentActionRequest()
        {
            Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
            Data = new GetRecordsModel()
            {
                Collection = collection,
                Parameters = parameters ?? [],
                SelectSettings = new SelectSettings { PageSize = 0, Page = 0 }
            }
        };

        return await _componentContext.Actions.RunAction(actionRequest);
    }

    /// <summary>
    /// Rows without a usable Id are ignored, so the set holds only non-empty GUIDs.
    /// </summary>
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

    /// <summary>
    /// Returns the first row with a non-empty Id. Data that is null or not enumerable gives
    /// Guid.Empty, which callers read as no record.
    /// </summary>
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

    /// <summary>
    /// A string is IEnumerable of chars, so it is excluded. Items that are not string-keyed
    /// dictionaries, such as JSON elements, are skipped silently.
    /// </summary>
    private static IEnumerable<Dictionary<string, object?>> EnumerateRecords(object? data)
    {
        if (data is System.Collections.IEnumerable enumerable && data is not string)
        {
            foreach (var item in enumerable)
            {
                var record = ToRecordDictionary(item);
                if (record != null)
                {
                    yield return record;
                }
            }
        }
    }

    /// <summary>
    /// A Dictionary is returned as the same instance. Any other IDictionary is copied, so changes
    /// to the copy do not reach the source.
    /// </summary>
    private static Dictionary<string, object?>? ToRecordDictionary(object? item)
    {
        if (item is Dictionary<string, object?> dictionary)
        {
            return dictionary;
        }

        if (item is IDictionary<string, object?> readOnlyDictionary)
        {
            return readOnlyDictionary.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        return null;
    }

    /// <summary>
    /// The value is still set for whitespace text, but the method reports false, so blank names
    /// count as absent.
    /// </summary>
    private static bool TryGetRecordString(Dictionary<string, object?> record, string key, out string value)
    {
        value = null!;
        if (!record.TryGetValue(key, out var rawValue) || rawValue == null)
        {
            return false;
        }

        value = rawValue.ToString()!;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Guid.Empty is treated the same as a missing value, both for stored Guids and for parsed
    /// text.
    /// </summary>
    private static bool TryGetRecordGuid(Dictionary<string, object?> record, string key, out Guid value)
    {
        value = Guid.Empty;
        if (!record.TryGetValue(key, out var rawValue) || rawValue == null)
        {
            return false;
        }

        if (rawValue is Guid guid)
        {
            value = guid;
            return value != Guid.Empty;
        }

        return Guid.TryParse(rawValue.ToString(), out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Filters on CreatedBy equal to the caller's id, plus the active organization for scoped
    /// collections. If the user cannot be resolved, the filter uses Guid.Empty. Without client
    /// paging this uses a default SelectSettings rather than the PageSize 0 form used elsewhere.
    /// </summary>
    private async Task<APIResult> GetUserScopedRecords(object obj, string collection)
    {
        var requestData = ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj);

        try
        {
            var userId = await GetUserId();
            var conditions = new List<DatabaseQuerySearchItem>
            {
                new()
                {
                    Name = "CreatedBy",
                    Condition = AttributeCondition.Equal,
                    Value = userId,
                    CaseSensitive = false
                }
            };

            // Check-in/out, leaves and holidays are scoped to the active organization.
            if (OrganizationCollections.Contains(collection))
            {
                conditions.Add(OrganizationIs((await ActiveOrganizationAsync()).Id));
            }

            var actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = collection,
                    Parameters = conditions,
                    SelectSettings = requestData?.SelectSettings ?? new SelectSettings()
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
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

    // Check-ins and leaves are org-scoped and carry Organization; CreatedBy is system-set from
    // Authentication.GetUserId(). Any client-supplied Organization is overridden with the active org.
    private async Task<APIResult> InsertUserScopedRecord(object obj, string collection)
    {
        var requestData = ActionHelper.DeserializeSingleValue<Models.InsertRecordModel>(obj);

        try
        {
            var userId = await GetUserId();
            var data = NormalizeRecordData(requestData?.Data, omitNullValues: true);
            data.Remove("Organization");
            // Dropping IsApproved and Id keeps clients from approving their own rows or choosing
            // the record Id.
            data.Remove("IsApproved");
            data.Remove("Id");
            if (OrganizationCollections.Contains(collection))
            {
                data["Organization"] = (await ActiveOrganizationAsync()).Id;
            }

            var actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = collection,
                    Data = data,
                    UserId = userId
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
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
    /// Accepts a bare Guid, a record dictionary with an Id, or any value whose text is a GUID.
    /// Anything else gives Guid.Empty.
    /// </summary>
    private static Guid ExtractRecordId(object? data)
    {
        if (data is Guid guid)
        {
            return guid;
        }

        if (data is Dictionary<string, object?> recordData && recordData.TryGetValue("Id", out var idObj) && Guid.TryParse(idObj?.ToString(), out var parsed))
        {
            return parsed;
        }

        return Guid.TryParse(data?.ToString(), out var parsedGuid) ? parsedGuid : Guid.Empty;
    }

    /// <summary>
    /// Copies the data into a new dictionary with each value normalized, so the caller's dictionary
    /// is left unchanged. Null-like values are tested both before and after normalization, because
    /// a string-typed token holding null only becomes null during normalization.
    /// </summary>
    private static Dictionary<string, object?> NormalizeRecordData(
        Dictionary<string, object?>? data,
        bool omitNullValues = false)
    {
        if (data == null)
        {
            return new Dictionary<string, object?>();
        }

        var normalized = new Dictionary<string, object?>();
        foreach (var property in data)
        {
            if (omitNullValues && IsNullLikeValue(property.Value))
            {
                continue;
            }

            var normalizedValue = NormalizeRecordValue(property.Value);
            if (omitNullValues && IsNullLikeValue(normalizedValue))
            {
                continue;
            }

            normalized[property.Key] = normalizedValue;
        }

        return normalized;
    }

    /// <summary>
    /// JSON tokens become plain values: integers as long, other numbers as double, booleans as
    /// bool, and strings through NormalizeStringValue. JsonElement numbers that fit in Int64 stay
    /// integral, and arrays or objects become their JSON text. DateTime values are made UTC, and
    /// other types pass through unchanged.
    /// </summary>
    private static object? NormalizeRecordValue(object? value)
    {
        if (IsNullLikeValue(value))
        {
            return null;
        }

        if (value is Newtonsoft.Json.Linq.JValue jValue)
        {
            return jValue.Type switch
            {
                Newtonsoft.Json.Linq.JTokenType.Null => null,
                Newtonsoft.Json.Linq.JTokenType.Boolean => jValue.Value<bool>(),
                Newtonsoft.Json.Linq.JTokenType.String => NormalizeStringValue(jValue.Value<string>()),
                Newtonsoft.Json.Linq.JTokenType.Integer => jValue.Value<long>(),
                Newtonsoft.Json.Linq.JTokenType.Float => jValue.Value<double>(),
                _ => jValue.ToObject<object>() ?? string.Empty
            };
        }

        if (value is System.Text.Json.JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return NormalizeStringValue(jsonElement.GetString());
            }

            return jsonElement.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Number when jsonElement.TryGetInt64(out var intValue) => intValue,
                System.Text.Json.JsonValueKind.Number => jsonElement.GetDouble(),
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.Null => null,
                _ => jsonElement.ToString()
            };
        }

        if (value is string stringValue)
        {
            return NormalizeStringValue(stringValue);
        }

        if (value is bool)
        {
            return value;
        }

        if (value is DateTime dateTime)
        {
            return ToUtcDateTime(dateTime);
        }

        return value;
    }

    /// <summary>
    /// Treats a C# null, a JsonElement null and a Newtonsoft null token alike.
    /// </summary>
    private static bool IsNullLikeValue(object? value)
    {
        if (value == null)
        {
            return true;
        }

        if (value is System.Text.Json.JsonElement jsonElement && jsonElement.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return true;
        }

        return value is Newtonsoft.Json.Linq.JToken token && token.Type == Newtonsoft.Json.Linq.JTokenType.Null;
    }

    /// <summary>
    /// DateOnlyPattern matches exactly four digits, dash, two, dash, two. DateTimePattern matches
    /// the same date followed by a space or T and an HH:mm time, with anything allowed after it.
    /// </summary>
    private static readonly Regex DateOnlyPattern = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);
    private static readonly Regex DateTimePattern = new(@"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}", RegexOptions.Compiled);

    private static bool TryNormalizeUtcDateTime(string raw, out DateTime utcDateTime)
    {
        var stringValue = raw.Trim();
        if (string.IsNullOrEmpty(stringValue))
        {
            utcDateTime = default;
            return false;
        }

        // A date-only value becomes 12:00 UTC on that day. Shifting noon by any offset up to
        // twelve hours stays on the same calendar day.
        if (DateOnlyPattern.IsMatch(stringValue))
        {
            if (DateTime.TryParseExact(
                    stringValue,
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

        // Any string containing a capital T, such as a word, also goes on to parsing. It usually
        // fails there and stays text.
        if (!DateTimePattern.IsMatch(stringValue) && !stringValue.Contains('T', StringComparison.Ordinal))
        {
            utcDateTime = default;
            return false;
        }

        // RoundtripKind keeps the zone. A trailing Z gives a UTC value, and an offset gives local
        // time that ToUtcDateTime converts back, so 10:00 at +02:00 becomes 08:00 UTC.
        if (!DateTime.TryParse(
                stringValue,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var dateTime))
        {
            utcDateTime = default;
            return false;
        }

        utcDateTime = ToUtcDateTime(dateTime);
        return true;
    }

    /// <summary>
    /// Values with no zone are stamped as UTC without shifting the clock time. Only Local values
    /// are converted.
    /// </summary>
    private static DateTime ToUtcDateTime(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// Date-like text becomes a UTC DateTime. Text that bool.TryParse accepts, which ignores letter
    /// case, becomes a bool, so a free-text field holding "true" is stored as a boolean.
    /// </summary>
    private static object NormalizeStringValue(string? stringValue)
    {
        if (stringValue == null)
        {
            return null!;
        }

        if (TryNormalizeUtcDateTime(stringValue, out var utcDateTime))
        {
            return utcDateTime;
        }

        return bool.TryParse(stringValue, out var boolValue) ? boolValue : stringValue;
    }

    /// <summary>
    /// Asks the authentication provider for the current principal's user id. A failed call or null
    /// data gives Guid.Empty, which callers use as the creator or filter value.
    /// </summary>
    private async Task<Guid> GetUserId()
    {
        var actionRequest = new TalteRexComponentActionRequest()
        {
            Action = Abstractions.Providers.Authentication.AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUserId,
            Data = new GetUserIdModel()
            {
                User = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal(),
            },
        };

        var getUserIdResult = await _componentContext.Actions.RunAction(actionRequest);
        if (getUserIdResult.Success && getUserIdResult.Data != null)
        {
            return (Guid)getUserIdResult.Data;
        }

        return Guid.Empty;
    }

    /// <summary>
    /// Only a missing component context is rejected. A missing accessor is tolerated through the
    /// null-conditional reads elsewhere.
    /// </summary>
    public PortalApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<PortalApp> logger)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in PortalApp");
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Fixed Ids let EnsureLookupDataExists tell which seeds already exist by Id alone. The Install
    /// Data phase inserts these same records.
    /// </summary>
    public static readonly List<(string Collection, List<Dictionary<string, object?>> Records)> LookupInstallData =
    [
        ("OBROVIK_APP_PORTAL_LEAVE_TYPES", new()
        {
            new() { ["Id"] = Guid.Parse("8f3a1c2d-4b5e-4f67-9a01-2c3d4e5f6a71"), ["Name"] = "Multiple Days" },
            new() { ["Id"] = Guid.Parse("9e4b2d3c-5c6f-4078-8b12-3d4e5f6a7b82"), ["Name"] = "Full Day" },
            new() { ["Id"] = Guid.Parse("7d5c3e4f-6d7a-4189-9c23-4e5f6a7b8c93"), ["Name"] = "Hours" }
        }),
        ("OBROVIK_APP_PORTAL_LEAVE_CATEGORIES", new()
        {
            new() { ["Id"] = PortalLeaveCategoryIds.Annual, ["Name"] = "Annual" },
            new() { ["Id"] = PortalLeaveCategoryIds.Sick, ["Name"] = "Sick" },
            new() { ["Id"] = PortalLeaveCategoryIds.Casual, ["Name"] = "Casual" },
            new() { ["Id"] = PortalLeaveCategoryIds.Unpaid, ["Name"] = "Unpaid" }
        }),
        ("OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES", new()
        {
            new() { ["Id"] = PortalLeaveStatusTypeIds.Waiting, ["Name"] = "Waiting" },
            new() { ["Id"] = PortalLeaveStatusTypeIds.Approved, ["Name"] = "Approved" },
            new() { ["Id"] = PortalLeaveStatusTypeIds.Declined, ["Name"] = "Declined" }
        }),
    ];

    /// <summary>
    /// Lookups an admin may create/edit/delete: leave options,
    /// not holidays.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> EditableLookupCollections = new(StringComparer.Ordinal)
    {
        "OBROVIK_APP_PORTAL_LEAVE_TYPES",
        "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES",
        "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES",
    };

    /// <summary>
    /// Sends a collection-isolation declaration for each entry in IsolationDeclarations. A failed
    /// result or exception is written to the console, and the loop moves on, so one failure never
    /// blocks the other declarations or the update.
    /// </summary>
    private static async Task DeclareIsolationAsync(IComponentContext componentContext)
    {
        foreach (var (collection, isolation, reason) in IsolationDeclarations)
        {
            try
            {
                var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = "OBROVIK_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION",
                    Data = new Dictionary<string, object?>
                    {
                        ["Collection"] = collection,
                        ["Isolation"] = isolation,
                        ["IsolationReason"] = reason,
                    },
                });

                if (!result.Success)
                {
                    Console.WriteLine($"[Isolation] {collection}: {result.ErrorCode} {result.AdditionalErrorInformation}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Isolation] {collection}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Rescans the full action list on every call.
    /// </summary>
    private bool NexusInstalled()
        => _componentContext.GetAllActions().Any(action => action.Name == NexusShare);

    /// <summary>
    /// Reports whether sharing is available and, unless CheckOnly is set, lists the conversations
    /// the caller can post to. These are conversations where the caller is a member, that are not
    /// archived, and where owner-only posting requires the role "owner". Direct messages are named
    /// after the other participants, and all other kinds get a # prefix.
    /// </summary>
    public async Task<APIResult> GetNexusShareTargets(object obj)
    {
        try
        {
            var input = ActionHelper.DeserializeSingleValue<GetNexusShareTargetsModel>(obj) ?? new GetNexusShareTargetsModel();
            var available = NexusInstalled();
            if (!available || input.CheckOnly)
            {
                return new APIResult { Success = true, Data = new { Available = available, Conversations = new List<NexusShareTarget>() } };
            }

            var channels = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = NexusGetChannels,
                Data = new { IncludeBrowsable = false }
            });
            if (!channels.Success)
            {
                return channels;
            }

            var me = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = NexusGetMe,
                Data = null
            });
            // If the caller's own record cannot be read, meId is empty, so every participant
            // counts as another person.
            var meId = !me.Success || me.Data == null
                ? ""
                : System.Text.Json.JsonSerializer.SerializeToElement(me.Data).GetProperty("Id").ToString();

            var targets = new List<NexusShareTarget>();
            foreach (var channel in System.Text.Json.JsonSerializer.SerializeToElement(channels.Data).EnumerateArray())
            {
                var isMember = channel.TryGetProperty("IsMember", out var memberElement) && memberElement.GetBoolean();
                var isArchived = channel.TryGetProperty("IsArchived", out var archivedElement) && archivedElement.GetBoolean();
                var ownersOnlyPost = channel.TryGetProperty("OwnersOnlyPost", out var ownersOnlyElement)
                    && ownersOnlyElement.ValueKind == System.Text.Json.JsonValueKind.True;
                var role = channel.TryGetProperty("Role", out var roleElement) && roleElement.ValueKind == System.Text.Json.JsonValueKind.String
                    ? roleElement.GetString() ?? ""
                    : "";

                if (!isMember || isArchived)
                {
                    continue;
                }

                if (ownersOnlyPost && role != "owner")
                {
                    continue;
                }

                var kind = channel.TryGetProperty("Kind", out var kindElement) ? kindElement.GetString() ?? "channel" : "channel";
                var name = channel.GetProperty("Name").GetString() ?? "";
                if (kind == "dm" && channel.TryGetProperty("Participants", out var participantsElement)
                    && participantsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var participants = participantsElement.EnumerateArray().ToList();
                    var others = participants.Where(participant => participant.GetProperty("UserId").ToString() != meId).ToList();
                    // When the caller is the only participant, all participants are used, so a
                    // conversation with oneself shows the caller's own name. DisplayName is
                    // preferred, and Username is the fallback when it is blank.
                    name = string.Join(", ", (others.Count > 0 ? others : participants).Select(participant =>
                        participant.TryGetProperty("DisplayName", out var displayName) && !string.IsNullOrWhiteSpace(displayName.GetString())
                            ? displayName.GetString()
                            : participant.GetProperty("Username").GetString()));
                }
                else
                {
                    name = "#" + name;
                }

                targets.Add(new NexusShareTarget
                {
                    Id = channel.GetProperty("Id").GetGuid(),
                    Name = name,
                    Kind = kind
                });
            }

            // Sorting on the dm flag puts false first, so channels come before direct messages,
            // each group ordered by name ignoring case.
            return new APIResult
            {
                Success = true,
                Data = new
                {
                    Available = true,
                    Conversations = targets
                        .OrderBy(target => target.Kind == "dm")
                        .ThenBy(target => target.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                }
            };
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
    /// Validates the request, maps the item type to its collection and checks that the item exists
    /// as the caller's own row in the active organization. It then sends a card linking back to the
    /// portal through the NexusShare action. Item types are matched ignoring letter case.
    /// </summary>
    public async Task<APIResult> ShareToNexus(object obj)
    {
        try
        {
            var input = ActionHelper.DeserializeSingleValue<ShareToNexusModel>(obj) ?? new ShareToNexusModel();
            if (!NexusInstalled())
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Nexus is not installed");
            }

            if (string.IsNullOrWhiteSpace(input.ItemId) || input.ChannelId == Guid.Empty || string.IsNullOrWhiteSpace(input.Title))
            {
                return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Missing item, conversation or title");
            }

            var itemType = (input.ItemType ?? "").ToLowerInvariant();
            var collection = itemType switch
            {
                "leave" => "OBROVIK_APP_PORTAL_LEAVES",
                "checkin" => "OBROVIK_APP_PORTAL_CHECKIN",
                "checkout" => "OBROVIK_APP_PORTAL_CHECKOUT",
                _ => null
            };
            if (collection == null)
            {
                return ErrorCodes.Get().PortalApp().DATA_NOT_VALID.GetAPIResult("Unknown item type");
            }

            // The item must be the caller's own record in the active organization.
            var itemResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = collection,
                    Parameters =
                    [
                        new DatabaseQuerySearchItem
                        {
                            Name = "Id",
                            Condition = AttributeCondition.Equal,
                            Value = input.ItemId,
                            CaseSensitive = false
                        },
                        new DatabaseQuerySearchItem
                        {
                            Name = "CreatedBy",
                            Condition = AttributeCondition.Equal,
                            Value = await GetUserId(),
                            CaseSensitive = false
                        },
                        OrganizationIs((await ActiveOrganizationAsync()).Id)
                    ],
                    SelectSettings = new SelectSettings()
                }
            });

            var found = false;
            if (itemResult.Success && itemResult.Data != null)
            {
                var items = System.Text.Json.JsonSerializer.SerializeToElement(itemResult.Data);
                // Found means the read returned a non-empty JSON array. A failure or any other
                // shape gives Item not found.
                found = items.ValueKind == System.Text.Json.JsonValueKind.Array && items.GetArrayLength() != 0;
            }

            if (!found)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Item not found");
            }

            // Leaves link to the leaves page, and check-ins and check-outs both link to the
            // history page. Without an HttpContext the URL is just this path.
            var itemPath = itemType == "leave" ? "/app/portal/leaves" : "/app/portal/history";
            var request = _contextAccessor?.HttpContext?.Request;
            var baseUrl = request != null ? $"{request.Scheme}://{request.Host}" : "";

            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = NexusShare,
                Data = new
                {
                    ChannelId = input.ChannelId,
                    Comment = input.Comment,
                    Card = new
                    {
                        Source = "Portal",
                        Title = input.Title,
                        Url = baseUrl + itemPath,
                        Subtitle = input.Subtitle,
                        Icon = input.Icon,
                        Fields = input.Fields ?? new List<NexusCardField>(),
                        Kind = itemType == "leave" ? "leave" : "attendance",
                        Data = input.Data ?? new Dictionary<string, string>(),
                        SourceApp = "OBROVIK_APP_PORTAL"
                    }
                }
            });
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
    /// Loads the caller's active organization or throws. If the provider reported
    /// NOT_ORGANIZATION_MEMBER, that error is kept. Any other failure, or a missing or empty Id,
    /// becomes ORGANIZATION_REQUIRED.
    /// </summary>
    private async Task<OrganizationSummary> ActiveOrganizationAsync()
    {
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
        {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetActiveOrganization
        });

        var organization = result.Success ? ActionHelper.DeserializeSingleValue<OrganizationSummary>(result.Data) : null;
        if (organization == null || organization.Id == Guid.Empty)
        {
            var authenticationErrors = ErrorCodes.Get().Authentication();
            throw new TalteRexException(
                result.ErrorCode == authenticationErrors.NOT_ORGANIZATION_MEMBER.Code
                    ? authenticationErrors.NOT_ORGANIZATION_MEMBER
                    : authenticationErrors.ORGANIZATION_REQUIRED,
                null);
        }

        return organization;
    }

    /// <summary>
    /// Returns the active organization's Id only when its role passes CanManageMembers; otherwise
    /// it throws ORGANIZATION_PERMISSION_DENIED.
    /// </summary>
    private async Task<Guid> RequireOrganizationAdminAsync()
    {
        var organization = await ActiveOrganizationAsync();
        return OrganizationRoles.CanManageMembers(organization.Role)
            ? organization.Id
            : throw new TalteRexException(ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED, null);
    }

    /// <summary>
    /// An unresolved user is refused before the instance-access check runs. A refusal is thrown as
    /// ORGANIZATION_PERMISSION_DENIED for the callers to convert.
    /// </summary>
    private async Task RequireInstanceAccessAsync(string actionName)
    {
        var userId = await GetUserId();
        if (userId == Guid.Empty || !await InstanceAccess.HasAsync(_componentContext, userId, actionName, "OBROVIK_APP_PORTAL"))
        {
            throw new TalteRexException(ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED, null);
        }
    }

    private static DatabaseQuerySearchItem OrganizationIs(Guid organizationId)
        => new()
        {
            Name = "Organization",
            Condition = AttributeCondition.Equal,
            Value = organizationId,
            CaseSensitive = false
        };

    private static DatabaseQuerySearchItem IdIs(Guid id)
        => new()
        {
            Name = "Id",
            Condition = AttributeCondition.Equal,
            Value = id,
            CaseSensitive = false
        };

    /// <summary>
    /// Only a failure with RECORDS_UPDATION_FAILED and no extra information counts as no match.
    /// Failures carrying details keep their own error.
    /// </summary>
    private static bool MatchedNothing(APIResult result)
        => !result.Success
           && result.ErrorCode == ErrorCodes.Get().Database().RECORDS_UPDATION_FAILED.Code
           && string.IsNullOrEmpty(result.AdditionalErrorInformation);

    /// <summary>
    /// A failed read gives an empty list, which UpdateLeaveStatus treats as the leave not being in
    /// the organization.
    /// </summary>
    private async Task<List<Guid>> OrganizationLeaveIdsAsync(Guid organizationId)
    {
        var result = await FetchCollectionRecords("OBROVIK_APP_PORTAL_LEAVES", [OrganizationIs(organizationId)]);
        return EnumerateRecords(result.Success ? result.Data : null)
            .Select(row => TryGetRecordGuid(row, "Id", out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();
    }

    /// <summary>
    /// Only callers of type User qualify. Their ComponentCode must parse as a user id that has
    /// instance access. The organization migration script is then run on demand, the same one
    /// InstallUpdate runs.
    /// </summary>
    public async Task<APIResult> SetupOrganizations(object obj, ActionCallerContext caller)
    {
        var callerId = caller?.Type == CallerType.User && Guid.TryParse(caller.ComponentCode, out var parsedCallerId)
            ? parsedCallerId
            : Guid.Empty;
        if (callerId == Guid.Empty
            || !await InstanceAccess.HasAsync(_componentContext, callerId, "OBROVIK_APP_PORTAL_SETUP_ORGANIZATIONS", "OBROVIK_APP_PORTAL"))
        {
            return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
        }

        return await RunInstallUpdateScript(_componentContext, "0.0.13");
    }

    /// <summary>
    /// These collections carry an Organization column. Membership decides organization filters on
    /// reads, the Organization value on inserts, the org-checked update and delete paths, and which
    /// collections the migration backfills.
    /// </summary>
    private static readonly HashSet<string> OrganizationCollections = new(StringComparer.Ordinal)
    {
        "OBROVIK_APP_PORTAL_CHECKIN",
        "OBROVIK_APP_PORTAL_CHECKOUT",
        "OBROVIK_APP_PORTAL_LEAVES",
        "OBROVIK_APP_PORTAL_HOLIDAYS"
    };

    /// <summary>
    /// Declares organization isolation for the same four collections as OrganizationCollections,
    /// each with an empty reason.
    /// </summary>
    private static readonly (string Collection, string Isolation, string Reason)[] IsolationDeclarations =
    [
        ("OBROVIK_APP_PORTAL_CHECKIN", "Organization", ""),
        ("OBROVIK_APP_PORTAL_CHECKOUT", "Organization", ""),
        ("OBROVIK_APP_PORTAL_HOLIDAYS", "Organization", ""),
        ("OBROVIK_APP_PORTAL_LEAVES", "Organization", ""),
    ];

    /// <summary>
    /// Isolation is declared on every update, whatever the versions. UpdateScriptRange then chooses
    /// which of the listed script versions to run between currentVersion and targetVersion.
    /// </summary>
    public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {
        await DeclareIsolationAsync(componentContext);

        return await UpdateScriptRange.RunAsync(currentVersion, targetVersion, ["0.0.13"], v => RunInstallUpdateScript(componentContext, v));
    }

    public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
    {
        if (version == "0.0.13")
        {
            // Backfills each row to the deployment's single organization; when the
            // deployment has one, existing data is assigned automatically.
            return await OrganizationColumnMigration.AddAndBackfillAsync(
                componentContext.Actions,
                componentContext.Environment,
                OrganizationCollections);
        }
        // Versions without a script report VERSION_UPDATED and change nothing.
        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }
}
