using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Hourglass.Constants;
using TalteRex.App.Hourglass.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Text.Json;
using InsertRecordModel = TalteRex.Abstractions.Providers.Database.InsertRecordModel;

namespace TalteRex.App.Hourglass;

public class HourglassApp : TalteRexAppBase, IHourglassApp
{
    public const string COMPONENT_CODE = "OBROVIK_APP_HOURGLASS";

    public const string PROJECT_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_PROJECTS";
    public const string USER_PROJECT_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_USER_PROJECTS";
    public const string WORK_ITEM_STATUS_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS";
    public const string WORK_ITEM_PRIORITY_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES";
    public const string WORK_ITEM_CATEGORY_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES";
    public const string WORK_ITEM_TYPE_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES";
    public const string WORK_ITEM_LINK_TYPE_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES";
    public const string SPRINT_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_SPRINTS";
    public const string WORK_ITEM_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEMS";
    public const string WORK_ITEM_INDEX_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX";
    public const string COMMENT_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_COMMENTS";
    public const string WORK_ITEM_HISTORY_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY";
    public const string WORK_ITEM_ATTACHMENT_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS";
    public const string WORK_ITEM_LINK_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS";
    public const string TIMESHEET_COLLECTION_CODE = "OBROVIK_APP_HOURGLASS_TIMESHEETS";

    public static readonly List<(string Collection, List<Dictionary<string, object?>> Data)> LookupInstallData =
    [
        (
            WORK_ITEM_STATUS_COLLECTION_CODE,
            [
                new() { ["Id"] = HourglassLookupIds.StatusNew, ["Name"] = "New" },
                new() { ["Id"] = HourglassLookupIds.StatusInSpecification, ["Name"] = "In Specification" },
                new() { ["Id"] = HourglassLookupIds.StatusOnHold, ["Name"] = "On Hold" },
                new() { ["Id"] = HourglassLookupIds.StatusActive, ["Name"] = "Active" },
                new() { ["Id"] = HourglassLookupIds.StatusTestFailed, ["Name"] = "Test Failed" },
                new() { ["Id"] = HourglassLookupIds.StatusNewArchitecture, ["Name"] = "New Architecture" },
                new() { ["Id"] = HourglassLookupIds.StatusResolved, ["Name"] = "Resolved" },
                new() { ["Id"] = HourglassLookupIds.StatusClosed, ["Name"] = "Closed" },
                new() { ["Id"] = HourglassLookupIds.StatusRemoved, ["Name"] = "Removed" }
            ]
        ),
        (
            WORK_ITEM_PRIORITY_COLLECTION_CODE,
            [
                new() { ["Id"] = HourglassLookupIds.PriorityHighest, ["Name"] = "Highest" },
                new() { ["Id"] = HourglassLookupIds.PriorityHigh, ["Name"] = "High" },
                new() { ["Id"] = HourglassLookupIds.PriorityMedium, ["Name"] = "Medium" },
                new() { ["Id"] = HourglassLookupIds.PriorityLow, ["Name"] = "Low" },
                new() { ["Id"] = HourglassLookupIds.PriorityLowest, ["Name"] = "Lowest" }
            ]
        ),
        (
            WORK_ITEM_TYPE_COLLECTION_CODE,
            [
                new() { ["Id"] = HourglassLookupIds.TypeTask, ["Name"] = "Task" },
                new() { ["Id"] = HourglassLookupIds.TypeBug, ["Name"] = "Bug" },
                new() { ["Id"] = HourglassLookupIds.TypeSuggestions, ["Name"] = "Suggestions" },
                new() { ["Id"] = HourglassLookupIds.TypeGenericBug, ["Name"] = "Generic Bug" }
            ]
        ),
        (
            WORK_ITEM_CATEGORY_COLLECTION_CODE,
            [
                new() { ["Id"] = HourglassLookupIds.CategoryDevelopment, ["Name"] = "Development" },
                new() { ["Id"] = HourglassLookupIds.CategoryDocumentation, ["Name"] = "Documentation" },
                new() { ["Id"] = HourglassLookupIds.CategoryImplementation, ["Name"] = "Implementation" },
                new() { ["Id"] = HourglassLookupIds.CategoryInvestigation, ["Name"] = "Investigation" },
                new() { ["Id"] = HourglassLookupIds.CategoryTesting, ["Name"] = "Testing" }
            ]
        ),
        (
            WORK_ITEM_LINK_TYPE_COLLECTION_CODE,
            [
                new() { ["Id"] = HourglassLookupIds.LinkTypeRelated, ["Name"] = "Related", ["Description"] = "Related work item" },
                new() { ["Id"] = HourglassLookupIds.LinkTypeDuplicate, ["Name"] = "Duplicate", ["Description"] = "Duplicate of another work item" },
                new() { ["Id"] = HourglassLookupIds.LinkTypeParent, ["Name"] = "Parent", ["Description"] = "Parent work item" },
                new() { ["Id"] = HourglassLookupIds.LinkTypeChild, ["Name"] = "Child", ["Description"] = "Child work item" }
            ]
        )
    ];

    private static readonly List<string> DefinitionFiles =
    [
        "OBROVIK_APP_HOURGLASS_PROJECTS.json",
        "OBROVIK_APP_HOURGLASS_USER_PROJECTS.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES.json",
        "OBROVIK_APP_HOURGLASS_SPRINTS.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEMS.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX.json",
        "OBROVIK_APP_HOURGLASS_COMMENTS.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS.json",
        "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS.json",
        "OBROVIK_APP_HOURGLASS_TIMESHEETS.json"
    ];

    private static readonly List<string> Collections =
    [
        TIMESHEET_COLLECTION_CODE,
        WORK_ITEM_LINK_COLLECTION_CODE,
        WORK_ITEM_ATTACHMENT_COLLECTION_CODE,
        WORK_ITEM_HISTORY_COLLECTION_CODE,
        COMMENT_COLLECTION_CODE,
        WORK_ITEM_INDEX_COLLECTION_CODE,
        WORK_ITEM_COLLECTION_CODE,
        SPRINT_COLLECTION_CODE,
        WORK_ITEM_LINK_TYPE_COLLECTION_CODE,
        WORK_ITEM_TYPE_COLLECTION_CODE,
        WORK_ITEM_CATEGORY_COLLECTION_CODE,
        WORK_ITEM_PRIORITY_COLLECTION_CODE,
        WORK_ITEM_STATUS_COLLECTION_CODE,
        USER_PROJECT_COLLECTION_CODE,
        PROJECT_COLLECTION_CODE
    ];

    private static readonly SemaphoreSlim WorkItemIndexLock = new(1, 1);

    private readonly IHttpContextAccessor? _contextAccessor;
    private readonly IComponentContext _componentContext;
    private readonly ILogger<HourglassApp> _logger;

    public HourglassApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<HourglassApp> logger)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in HourglassApp");
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    public override string GetCode()
    {
        return COMPONENT_CODE;
    }

    public override void Load()
    {
        this.Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.SchemaInstall)
            {
                foreach (string definitionFile in DefinitionFiles)
                {
                    TalteRexComponentActionRequest actionRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile)
                        }
                    };

                    APIResult result = await _componentContext.Actions.RunAction(actionRequest);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.DataInstall)
            {
                foreach (string definitionFile in DefinitionFiles)
                {
                    TalteRexComponentActionRequest actionRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile)
                        }
                    };

                    APIResult result = await _componentContext.Actions.RunAction(actionRequest);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                Guid userId = Guid.Empty;
                if (user != null && user.TryGetValue("Id", out var userIdValue) && userIdValue != null)
                {
                    if (userIdValue is Guid guid)
                    {
                        userId = guid;
                    }
                    else if (Guid.TryParse(userIdValue.ToString(), out Guid parsedGuid))
                    {
                        userId = parsedGuid;
                    }
                }

                foreach ((string collection, List<Dictionary<string, object?>> data) in LookupInstallData)
                {
                    TalteRexComponentActionRequest actionRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                        Data = new InsertMutipleRecordsModel
                        {
                            Collection = collection,
                            Data = data,
                            UserId = userId
                        }
                    };

                    APIResult result = await _componentContext.Actions.RunAction(actionRequest);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"App install failed: {exception.Message}");
        }
    }

    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            if (phase == OBROVIKUnInstallationPhase.PreUnInstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.DataUnInstall)
            {
                foreach (string collectionName in Collections)
                {
                    TalteRexComponentActionRequest actionRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel
                        {
                            Code = this.GetCode(),
                            CollectionName = collectionName
                        }
                    };

                    APIResult result = await _componentContext.Actions.RunAction(actionRequest);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.SchemaUnInstall)
            {
                foreach (string collectionName in Collections)
                {
                    TalteRexComponentActionRequest actionRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel { Collection = collectionName }
                    };

                    APIResult result = await _componentContext.Actions.RunAction(actionRequest);
                    if (!result.Success)
                    {
                        return result;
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

    public Task<APIResult> GetProjects(object obj)
    {
        return this.GetCollectionRecords(obj, PROJECT_COLLECTION_CODE);
    }

    public Task<APIResult> GetWorkItems(object obj)
    {
        return this.GetCollectionRecords(obj, WORK_ITEM_COLLECTION_CODE);
    }

    public Task<APIResult> GetSprints(object obj)
    {
        return this.GetCollectionRecords(obj, SPRINT_COLLECTION_CODE);
    }

    public Task<APIResult> GetWorkItemComments(object obj)
    {
        return this.GetWorkItemRelatedRecords(obj, COMMENT_COLLECTION_CODE, true);
    }

    public Task<APIResult> GetWorkItemHistory(object obj)
    {
        return this.GetWorkItemRelatedRecords(obj, WORK_ITEM_HISTORY_COLLECTION_CODE);
    }

    public Task<APIResult> GetWorkItemAttachments(object obj)
    {
        return this.GetWorkItemRelatedRecords(obj, WORK_ITEM_ATTACHMENT_COLLECTION_CODE);
    }

    public async Task<APIResult> GetWorkItemLinks(object obj)
    {
        Guid workItemId = Guid.Empty;
        GetWorkItemRelatedModel? requestData = ActionHelper.DeserializeSingleValue<GetWorkItemRelatedModel>(obj);
        if (!TryParseWorkItemId(requestData?.WorkItem, out workItemId))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "WorkItem is required");
        }

        try
        {
            APIResult outgoing = await this.FetchCollectionRecords(
                WORK_ITEM_LINK_COLLECTION_CODE,
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "WorkItem",
                        Condition = AttributeCondition.EqualTo,
                        CaseSensitive = false,
                        Value = workItemId
                    }
                ]
            );

            if (!outgoing.Success)
            {
                return outgoing;
            }

            APIResult incoming = await this.FetchCollectionRecords(
                WORK_ITEM_LINK_COLLECTION_CODE,
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "LinkedWorkItem",
                        Condition = AttributeCondition.EqualTo,
                        CaseSensitive = false,
                        Value = workItemId
                    }
                ]
            );

            if (!incoming.Success)
            {
                return incoming;
            }

            Dictionary<Guid, Dictionary<string, object>> mergedLinks = [];
            foreach (Dictionary<string, object> record in EnumerateRecords(outgoing.Data))
            {
                if (TryGetRecordGuid(record, "Id", out Guid recordId))
                {
                    mergedLinks[recordId] = record;
                }
            }

            foreach (Dictionary<string, object> record in EnumerateRecords(incoming.Data))
            {
                if (TryGetRecordGuid(record, "Id", out Guid recordId) && !mergedLinks.ContainsKey(recordId))
                {
                    mergedLinks[recordId] = record;
                }
            }

            outgoing.Data = mergedLinks.Values.ToList();
            return outgoing;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> GetTimesheets(object obj)
    {
        GetRecordsRequestModel? requestModel = ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj);
        SelectSettings selectSettings = requestModel?.SelectSettings ?? new SelectSettings
        {
            PageSize = 0,
            Page = 0
        };

        try
        {
            Guid userId = await this.GetUserId();
            List<DatabaseQuerySearchItem> parameters =
            [
                new DatabaseQuerySearchItem
                {
                    Name = "CreatedBy",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId,
                    CaseSensitive = false
                }
            ];

            return await this.FetchCollectionRecords(TIMESHEET_COLLECTION_CODE, parameters, selectSettings);
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> GetHrTimesheets(object obj)
    {
        if (!this.IsCurrentUserRoot())
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "You do not have permission to view HR timesheets");
        }

        GetHrTimesheetsRequestModel? requestModel = ActionHelper.DeserializeSingleValue<GetHrTimesheetsRequestModel>(obj);
        SelectSettings selectSettings = requestModel?.SelectSettings ?? new SelectSettings
        {
            PageSize = 0,
            Page = 0
        };

        try
        {
            List<DatabaseQuerySearchItem>? parameters = null;
            if (!string.IsNullOrWhiteSpace(requestModel?.User) && Guid.TryParse(requestModel.User, out Guid userId) && userId != Guid.Empty)
            {
                parameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.EqualTo,
                        Value = userId,
                        CaseSensitive = false
                    }
                ];
            }

            return await this.FetchCollectionRecords(TIMESHEET_COLLECTION_CODE, parameters, selectSettings);
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> GetUserProjects(object obj)
    {
        GetRecordsRequestModel? requestModel = ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj);
        SelectSettings selectSettings = requestModel?.SelectSettings ?? new SelectSettings
        {
            PageSize = 0,
            Page = 0
        };

        try
        {
            Guid userId = await this.GetUserId();
            List<DatabaseQuerySearchItem>? parameters = null;
            if (!this.IsCurrentUserRoot())
            {
                parameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.EqualTo,
                        Value = userId,
                        CaseSensitive = false
                    }
                ];
            }

            return await this.FetchCollectionRecords(USER_PROJECT_COLLECTION_CODE, parameters, selectSettings);
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> GetMyProjects(object obj)
    {
        try
        {
            Guid userId = await this.GetUserId();
            APIResult userProjects = await this.FetchCollectionRecords(
                USER_PROJECT_COLLECTION_CODE,
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.EqualTo,
                        Value = userId,
                        CaseSensitive = false
                    }
                ]
            );

            if (!userProjects.Success)
            {
                return userProjects;
            }

            HashSet<Guid> projectIds = [];
            foreach (Dictionary<string, object> record in EnumerateRecords(userProjects.Data))
            {
                if (TryGetRecordGuid(record, "Project", out Guid projectId))
                {
                    projectIds.Add(projectId);
                }
            }

            APIResult projects = await this.FetchCollectionRecords(PROJECT_COLLECTION_CODE);
            if (!projects.Success)
            {
                return projects;
            }

            List<Dictionary<string, object>> filteredProjects = [];
            foreach (Dictionary<string, object> record in EnumerateRecords(projects.Data))
            {
                if (TryGetRecordGuid(record, "Id", out Guid projectId) && projectIds.Contains(projectId))
                {
                    filteredProjects.Add(record);
                }
            }

            projects.Data = filteredProjects;
            return projects;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public Task<APIResult> GetLookup(object obj)
    {
        if (!this.IsCurrentUserRoot())
        {
            string? lookupCollection = ActionHelper.DeserializeSingleValue<GetLookupModel>(obj)?.Collection;
            if (lookupCollection == TIMESHEET_COLLECTION_CODE)
            {
                return this.GetTimesheets(obj);
            }

            if (lookupCollection == USER_PROJECT_COLLECTION_CODE)
            {
                return this.GetUserProjects(obj);
            }
        }

        return this.GetCollectionRecords(obj);
    }

    public async Task<APIResult> GetUsers(object obj)
    {
        GetRecordsRequestModel? requestData = ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj);

        try
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    Parameters = [],
                    SelectSettings = requestData?.SelectSettings ?? new SelectSettings()
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);
            return result;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> InsertRecord(object obj)
    {
        Models.InsertRecordModel? requestData = ActionHelper.DeserializeSingleValue<Models.InsertRecordModel>(obj);
        string collection = requestData?.Collection ?? string.Empty;
        if (string.IsNullOrWhiteSpace(collection))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Collection is required");
        }

        if (!IsAppCollection(collection))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Unknown collection");
        }

        try
        {
            Guid userId = await this.GetUserId();
            Dictionary<string, object?> data = NormalizeInsertData(collection, requestData?.Data ?? new Dictionary<string, object?>());
            if (HasInvalidSelfLink(data))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "A work item cannot be linked to itself");
            }

            if (collection == USER_PROJECT_COLLECTION_CODE && !this.IsCurrentUserRoot()
                && (!TryGetRecordGuid(data, "User", out Guid assignedUserId) || assignedUserId != userId))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "You can only assign projects to yourself");
            }

            if (collection == WORK_ITEM_COLLECTION_CODE && TryGetRecordGuid(data, "Project", out Guid projectId))
            {
                await WorkItemIndexLock.WaitAsync();
                try
                {
                    data["Index"] = await this.AllocateNextWorkItemIndex(projectId, userId);
                }
                finally
                {
                    WorkItemIndexLock.Release();
                }
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = collection,
                    Data = data,
                    UserId = userId
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);
            return result;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> UpdateRecord(object obj)
    {
        UpdateRecordModel? requestData = ActionHelper.DeserializeSingleValue<UpdateRecordModel>(obj);
        string collection = requestData?.Collection ?? string.Empty;
        Guid id = requestData?.Id ?? Guid.Empty;
        if (string.IsNullOrWhiteSpace(collection) || id == Guid.Empty)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Collection and Id are required");
        }

        if (!IsAppCollection(collection))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Unknown collection");
        }

        try
        {
            Guid userId = await this.GetUserId();
            if (!await this.CanModifyRecord(collection, id, userId)
                || (collection == USER_PROJECT_COLLECTION_CODE && !this.IsCurrentUserRoot()
                    && requestData?.Data != null && requestData.Data.TryGetValue("User", out object? newUser)
                    && !(Guid.TryParse(newUser?.ToString(), out Guid newUserId) && newUserId == userId)))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "You do not have permission to modify this record");
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = collection,
                    Id = id,
                    Data = requestData?.Data ?? new Dictionary<string, object?>()
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);
            return result;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> DeleteRecord(object obj)
    {
        DeleteRecordModel? requestData = ActionHelper.DeserializeSingleValue<DeleteRecordModel>(obj);
        string collection = requestData?.Collection ?? string.Empty;
        Guid id = requestData?.Id ?? Guid.Empty;
        if (string.IsNullOrWhiteSpace(collection) || id == Guid.Empty)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Collection and Id are required");
        }

        if (!IsAppCollection(collection))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Unknown collection");
        }

        try
        {
            if (!await this.CanModifyRecord(collection, id, await this.GetUserId()))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "You do not have permission to modify this record");
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = collection,
                    Ids = [id]
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);
            return result;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> AssignUserProject(object obj)
    {
        AssignUserProjectModel? requestData = ActionHelper.DeserializeSingleValue<AssignUserProjectModel>(obj);
        if (requestData == null || requestData.User == Guid.Empty || requestData.Project == Guid.Empty)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "User and Project are required");
        }

        try
        {
            Guid currentUserId = await this.GetUserId();
            if (currentUserId == Guid.Empty)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "User is required");
            }

            if (requestData.User != currentUserId && !this.IsCurrentUserRoot())
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "You can only assign projects to yourself");
            }

            List<Dictionary<string, object>> existingAssignments = await this.GetUserProjectAssignments(requestData.User, requestData.Project);
            if (existingAssignments.Count > 0)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "This project is already assigned to this user");
            }

            TalteRexComponentActionRequest insertRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = USER_PROJECT_COLLECTION_CODE,
                    Data = new Dictionary<string, object?>
                    {
                        { "User", requestData.User },
                        { "Project", requestData.Project }
                    },
                    UserId = currentUserId
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(insertRequest);
            return result;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    public async Task<APIResult> RemoveUserProject(object obj)
    {
        RemoveUserProjectModel? requestData = ActionHelper.DeserializeSingleValue<RemoveUserProjectModel>(obj);
        if (requestData == null || requestData.Id == Guid.Empty)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Id is required");
        }

        try
        {
            Guid currentUserId = await this.GetUserId();
            if (currentUserId == Guid.Empty)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "User is required");
            }

            List<Dictionary<string, object>> assignments = await this.GetUserProjectAssignments(assignmentId: requestData.Id);
            if (assignments.Count == 0)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Assignment not found");
            }

            bool hasAssignmentUser = TryGetRecordGuid(assignments[0], "User", out Guid assignmentUserId);
            if (!hasAssignmentUser)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Assignment not found");
            }

            if (assignmentUserId != currentUserId && !this.IsCurrentUserRoot())
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "You can only unassign your own projects");
            }

            return await this.DeleteRecord(new DeleteRecordModel
            {
                Collection = USER_PROJECT_COLLECTION_CODE,
                Id = requestData.Id
            });
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    private async Task<APIResult> GetWorkItemRelatedRecords(object obj, string collection, bool commentFilter = false)
    {
        Guid workItemId = Guid.Empty;
        GetWorkItemRelatedModel? requestData = ActionHelper.DeserializeSingleValue<GetWorkItemRelatedModel>(obj);
        if (!TryParseWorkItemId(requestData?.WorkItem, out workItemId))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "WorkItem is required");
        }

        try
        {
            List<DatabaseQuerySearchItem> parameters = commentFilter
                ? [
                    new DatabaseQuerySearchItem
                    {
                        Name = "ResourceType",
                        Condition = AttributeCondition.EqualTo,
                        CaseSensitive = false,
                        Value = "workitem"
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "ResourceValue",
                        Condition = AttributeCondition.EqualTo,
                        CaseSensitive = false,
                        Value = workItemId
                    }
                ]
                : [
                    new DatabaseQuerySearchItem
                    {
                        Name = "WorkItem",
                        Condition = AttributeCondition.EqualTo,
                        CaseSensitive = false,
                        Value = workItemId
                    }
                ];

            return await this.FetchCollectionRecords(collection, parameters);
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    private async Task<APIResult> GetCollectionRecords(object obj, string? fixedCollection = null)
    {
        GetLookupModel? requestData = fixedCollection == null
            ? ActionHelper.DeserializeSingleValue<GetLookupModel>(obj)
            : null;
        GetRecordsRequestModel? requestModel = fixedCollection != null
            ? ActionHelper.DeserializeSingleValue<GetRecordsRequestModel>(obj)
            : null;
        string collection = fixedCollection ?? requestData?.Collection ?? string.Empty;
        if (string.IsNullOrWhiteSpace(collection))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Collection is required");
        }

        if (!IsAppCollection(collection))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: "Unknown collection");
        }

        SelectSettings selectSettings = requestData?.SelectSettings
            ?? requestModel?.SelectSettings
            ?? new SelectSettings
            {
                PageSize = 0,
                Page = 0
            };

        try
        {
            APIResult result = await this.FetchCollectionRecords(collection, selectSettings: selectSettings);
            if (IsLookupCollection(collection))
            {
                await this.EnsureLookupDataExists(collection);
                if (IsEmptyRecords(result))
                {
                    result = await this.FetchCollectionRecords(collection, selectSettings: selectSettings);
                }
            }

            return result;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: exception.Message);
        }
    }

    private static bool IsLookupCollection(string collection)
    {
        return LookupInstallData.Any(entry => entry.Collection == collection);
    }

    private static bool IsAppCollection(string collection)
    {
        return Collections.Contains(collection);
    }

    private async Task<bool> CanModifyRecord(string collection, Guid id, Guid userId)
    {
        string ownerField = collection == USER_PROJECT_COLLECTION_CODE
            ? "User"
            : collection == TIMESHEET_COLLECTION_CODE ? "CreatedBy" : string.Empty;
        if (ownerField.Length == 0 || this.IsCurrentUserRoot())
        {
            return true;
        }

        APIResult result = await this.FetchCollectionRecords(
            collection,
            [
                new DatabaseQuerySearchItem
                {
                    Name = "Id",
                    Condition = AttributeCondition.EqualTo,
                    CaseSensitive = false,
                    Value = id
                }
            ]
        );

        Dictionary<string, object>? record = result.Success ? EnumerateRecords(result.Data).FirstOrDefault() : null;
        return record != null && TryGetRecordGuid(record, ownerField, out Guid ownerId) && ownerId == userId;
    }

    private static bool IsEmptyRecords(APIResult result)
    {
        if (!result.Success || result.Data == null)
        {
            return true;
        }

        return result.Data is System.Collections.IList list && list.Count == 0;
    }

    private async Task EnsureLookupDataExists(string collection)
    {
        (string Collection, List<Dictionary<string, object?>> Data) entry = LookupInstallData.FirstOrDefault(x => x.Collection == collection);
        if (string.IsNullOrWhiteSpace(entry.Collection) || entry.Data.Count == 0)
        {
            return;
        }

        APIResult currentState = await this.FetchCollectionRecords(collection);
        HashSet<Guid> existingIds = GetRecordIdSet(currentState.Data);
        Guid userId = await this.GetUserId();

        foreach (Dictionary<string, object?> record in entry.Data)
        {
            if (!record.TryGetValue("Id", out object? rawId) || rawId == null)
            {
                continue;
            }

            Guid id = rawId is Guid guid
                ? guid
                : Guid.TryParse(rawId.ToString(), out Guid parsedGuid)
                    ? parsedGuid
                    : Guid.Empty;

            if (id == Guid.Empty || existingIds.Contains(id))
            {
                continue;
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = collection,
                    Data = record,
                    UserId = userId
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);
            if (!result.Success)
            {
                string recordName = record.TryGetValue("Name", out object? name) ? name?.ToString() ?? string.Empty : string.Empty;
                _logger.LogWarning("Failed to seed lookup record {Name} in {Collection}: {Message}", recordName, collection, result.Message);
                continue;
            }

            existingIds.Add(id);
        }
    }

    private static HashSet<Guid> GetRecordIdSet(object? data)
    {
        HashSet<Guid> ids = [];
        foreach (Dictionary<string, object> record in EnumerateRecords(data))
        {
            if (TryGetRecordGuid(record, "Id", out Guid id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    private async Task<APIResult> FetchCollectionRecords(
        string collection,
        List<DatabaseQuerySearchItem>? parameters = null,
        SelectSettings? selectSettings = null)
    {
        TalteRexComponentActionRequest actionRequest = new()
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = collection,
                Parameters = parameters ?? [],
                SelectSettings = selectSettings ?? new SelectSettings
                {
                    PageSize = 0,
                    Page = 0
                }
            }
        };

        return await _componentContext.Actions.RunAction(actionRequest);
    }

    private static IEnumerable<Dictionary<string, object>> EnumerateRecords(object? data)
    {
        if (data is not System.Collections.IEnumerable enumerable || data is string)
        {
            yield break;
        }

        foreach (object item in enumerable)
        {
            Dictionary<string, object>? record = ToRecordDictionary(item);
            if (record != null)
            {
                yield return record;
            }
        }
    }

    private static Dictionary<string, object>? ToRecordDictionary(object item)
    {
        if (item is Dictionary<string, object> dictionary)
        {
            return dictionary;
        }

        if (item is IDictionary<string, object> readOnlyDictionary)
        {
            return readOnlyDictionary.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        return null;
    }

    private static bool TryGetRecordGuid(Dictionary<string, object> record, string key, out Guid value)
    {
        value = Guid.Empty;
        if (!record.TryGetValue(key, out object? rawValue) || rawValue == null)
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

    private async Task<List<Dictionary<string, object>>> GetUserProjectAssignments(
        Guid? userId = null,
        Guid? projectId = null,
        Guid? assignmentId = null)
    {
        List<DatabaseQuerySearchItem> parameters = [];
        if (userId.HasValue && userId.Value != Guid.Empty)
        {
            parameters.Add(new DatabaseQuerySearchItem
            {
                Name = "User",
                Condition = AttributeCondition.EqualTo,
                CaseSensitive = false,
                Value = userId.Value
            });
        }

        if (projectId.HasValue && projectId.Value != Guid.Empty)
        {
            parameters.Add(new DatabaseQuerySearchItem
            {
                Name = "Project",
                Condition = AttributeCondition.EqualTo,
                CaseSensitive = false,
                Value = projectId.Value
            });
        }

        if (assignmentId.HasValue && assignmentId.Value != Guid.Empty)
        {
            parameters.Add(new DatabaseQuerySearchItem
            {
                Name = "Id",
                Condition = AttributeCondition.EqualTo,
                CaseSensitive = false,
                Value = assignmentId.Value
            });
        }

        APIResult result = await this.FetchCollectionRecords(USER_PROJECT_COLLECTION_CODE, parameters);
        return result.Success ? EnumerateRecords(result.Data).ToList() : [];
    }

    private async Task<Guid> GetUserId()
    {
        TalteRexComponentActionRequest actionRequest = new()
        {
            Action = Actions.Get().Provider().Authentication().GetUserId,
            Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal() }
        };

        APIResult result = await _componentContext.Actions.RunAction(actionRequest);
        if (result.Success && result.Data != null)
        {
            return (Guid)result.Data;
        }

        return Guid.Empty;
    }

    private bool IsCurrentUserRoot()
    {
        ClaimsPrincipal currentUser = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal();
        Claim? isRootClaim = currentUser.Claims.FirstOrDefault(c => c.Type == JWTClaimTypes.IS_ROOT.ToString());
        return isRootClaim != null && bool.TryParse(isRootClaim.Value, out bool isRoot) && isRoot;
    }

    private static bool TryParseWorkItemId(string? workItemId, out Guid parsedId)
    {
        parsedId = Guid.Empty;
        if (string.IsNullOrWhiteSpace(workItemId))
        {
            return false;
        }

        return Guid.TryParse(workItemId, out parsedId) && parsedId != Guid.Empty;
    }

    private static Dictionary<string, object?> NormalizeInsertData(string collection, Dictionary<string, object?> data)
    {
        Dictionary<string, object?> normalizedData = new(data);

        if (collection == WORK_ITEM_HISTORY_COLLECTION_CODE && normalizedData.TryGetValue("Changes", out object? changes))
        {
            normalizedData["Changes"] = changes as string ?? JsonSerializer.Serialize(changes);
        }

        if (collection == COMMENT_COLLECTION_CODE)
        {
            normalizedData["ResourceType"] = NormalizeResourceType(normalizedData.TryGetValue("ResourceType", out object? resourceType)
                ? resourceType?.ToString()
                : null);
        }

        if (collection == WORK_ITEM_LINK_COLLECTION_CODE
            && TryGetRecordGuid(normalizedData, "WorkItem", out Guid workItemId)
            && TryGetRecordGuid(normalizedData, "LinkedWorkItem", out Guid linkedWorkItemId)
            && workItemId == linkedWorkItemId)
        {
            normalizedData["__invalidSelfLink"] = true;
        }

        return normalizedData;
    }

    private static bool HasInvalidSelfLink(Dictionary<string, object?> data)
    {
        return data.TryGetValue("__invalidSelfLink", out object? value) && value is bool invalidSelfLink && invalidSelfLink;
    }

    private async Task<int> AllocateNextWorkItemIndex(Guid projectId, Guid userId)
    {
        APIResult existingIndexResult = await this.FetchCollectionRecords(
            WORK_ITEM_INDEX_COLLECTION_CODE,
            [
                new DatabaseQuerySearchItem
                {
                    Name = "Project",
                    Condition = AttributeCondition.EqualTo,
                    CaseSensitive = false,
                    Value = projectId
                }
            ]
        );

        List<Dictionary<string, object>> indexRecords = existingIndexResult.Success
            ? EnumerateRecords(existingIndexResult.Data).ToList()
            : [];

        if (indexRecords.Count == 0)
        {
            int maxExistingIndex = await this.GetMaxWorkItemIndexForProject(projectId);
            int nextIndex = maxExistingIndex + 1;

            TalteRexComponentActionRequest insertRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = WORK_ITEM_INDEX_COLLECTION_CODE,
                    Data = new Dictionary<string, object?>
                    {
                        { "Project", projectId },
                        { "Index", nextIndex }
                    },
                    UserId = userId
                }
            };

            APIResult insertResult = await _componentContext.Actions.RunAction(insertRequest);
            if (!insertResult.Success)
            {
                throw new InvalidOperationException(insertResult.Message ?? "Failed to allocate work item index");
            }

            return nextIndex;
        }

        Dictionary<string, object> record = indexRecords[0];
        int currentIndex = record.TryGetValue("Index", out object? indexValue) ? Convert.ToInt32(indexValue) : 0;
        int newIndex = currentIndex + 1;

        if (!TryGetRecordGuid(record, "Id", out Guid recordId))
        {
            return newIndex;
        }

        TalteRexComponentActionRequest updateRequest = new()
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
                Collection = WORK_ITEM_INDEX_COLLECTION_CODE,
                Id = recordId,
                Data = new Dictionary<string, object?>
                {
                    { "Index", newIndex }
                }
            }
        };

        APIResult updateResult = await _componentContext.Actions.RunAction(updateRequest);
        if (!updateResult.Success)
        {
            throw new InvalidOperationException(updateResult.Message ?? "Failed to update work item index");
        }

        return newIndex;
    }

    private async Task<int> GetMaxWorkItemIndexForProject(Guid projectId)
    {
        APIResult result = await this.FetchCollectionRecords(
            WORK_ITEM_COLLECTION_CODE,
            [
                new DatabaseQuerySearchItem
                {
                    Name = "Project",
                    Condition = AttributeCondition.EqualTo,
                    CaseSensitive = false,
                    Value = projectId
                }
            ]
        );

        if (!result.Success)
        {
            return 0;
        }

        int maxIndex = 0;
        foreach (Dictionary<string, object> record in EnumerateRecords(result.Data))
        {
            if (record.TryGetValue("Index", out object? indexValue) &&
                int.TryParse(indexValue != null ? indexValue.ToString() : null, out int parsed) &&
                parsed > maxIndex)
            {
                maxIndex = parsed;
            }
        }

        return maxIndex;
    }

    private static string NormalizeResourceType(string? resourceType)
    {
        if (string.IsNullOrWhiteSpace(resourceType))
        {
            return "workitem";
        }

        return resourceType.Trim().ToLowerInvariant();
    }
}
