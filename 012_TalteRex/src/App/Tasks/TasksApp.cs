/*
 * Connects the task plug-in to the workspace host. The install and uninstall hooks create or
 * remove the task collection through database provider actions. Each task endpoint deserializes
 * its request object, attaches the HTTP request's principal and hands off to CurrentUserRecords
 * for the OBROVIK_APP_TASKS_TASKS collection. The Nexus endpoints first look for the Nexus share
 * action among the registered actions. They then list conversations the caller may post in, or
 * confirm the caller created a task before posting a card for it. Every public method returns
 * failures as an APIResult instead of throwing.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Tasks.Interfaces;
using TalteRex.App.Tasks.Models;
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace TalteRex.App.Tasks;

public class TasksApp : TalteRexAppBase, ITasksApp
{
    /// <summary>
    /// May be null. Every use goes through ?., so outside an HTTP request the task methods pass a
    /// null principal and NexusCurrentUserId passes an empty one.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Set once in the constructor and never null after it. It is used for reading definition files
    /// during install and for every runtime action call.
    /// </summary>
    private readonly IComponentContext _componentContext;

    /// <summary>
    /// Both InsertTask and UpdateTask pass this same list to CurrentUserRecords. A field added here
    /// is added to both paths, while GetTasks and DeleteTask do not receive it.
    /// </summary>
    private static readonly string[] WritableAttributes = new string[] {
        "Type",
        "Title",
        "Notes",
        "Completed",
        "DueDate",
        "Priority",
        "Tags",
        "AssignedTo",
        "SubTasks",
        "Order",
        "Timeline",
        "TaskInProgress"
    };

    /// <summary>
    /// UnInstall also sends this code as the owner code when it deletes collection information.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_APP_TASKS";
    }

    public override void Load()
    {
        // Only a loaded status is recorded; no other state is prepared.
        Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // The dictionary is ignored and success is always returned, even when configs is null or
        // empty.
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Each phase is a separate call from the host. Pre does nothing, Schema creates the
    /// collections, Data registers their information, and any other phase reports the component
    /// installed without doing any work.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
    {
        try
        {
            // Entries are definition file names looked up in the installation storage, processed
            // in list order.
            List<string> collections = new List<string> { "OBROVIK_APP_TASKS_TASKS.json" };
            string code = GetCode();

            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Schema)
            {
                // Stops at the first failing collection and returns that provider result
                // unchanged, so later collections in the list are not created.
                foreach (var collection in collections)
                {
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                        }
                    };

                    // The definition file is read through the constructor's context, but the
                    // action runs through the context passed to this call.
                    APIResult result = await componentContext.Actions.RunAction(request);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Data)
            {
                // Reads the same definition file again so the provider can record the collection's
                // information after the schema phase has created it.
                foreach (var collection in collections)
                {
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                        }
                    };

                    APIResult result = await componentContext.Actions.RunAction(request);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_PHASE_COMPLETED.GetAPIResult();
            }

            return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any exception becomes a generic error whose message is prefixed with "Plugin call
            // failed: ". The host therefore always receives an APIResult.
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors Install with the phases reversed in meaning. Data deletes the collection information
    /// and Schema drops the collection. A failure stops the loop and is returned as is.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // Here the entries are collection names, without the file extension used during
            // install.
            List<string> collections = new List<string> { "OBROVIK_APP_TASKS_TASKS" };
            string code = GetCode();

            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (var collection in collections)
                {
                    // Collection information is addressed by this component's code plus the
                    // collection name.
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel
                        {
                            Code = code,
                            CollectionName = collection
                        }
                    };

                    APIResult result = await componentContext.Actions.RunAction(request);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                foreach (var collection in collections)
                {
                    // Drops the collection itself, which removes the stored tasks along with it.
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel
                        {
                            Collection = collection
                        }
                    };

                    APIResult result = await componentContext.Actions.RunAction(request);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_UN_INSTALLED.GetAPIResult();
            }

            return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    public TasksApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor)
    {
        // A missing component context fails construction at once. A missing accessor is accepted.
        this._componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in TasksApp");
        this._contextAccessor = contextAccessor;
    }

    public async Task<APIResult> GetTasks(object obj)
    {
        try
        {
            GetTasksModel model = ActionHelper.DeserializeSingleValue<GetTasksModel>(obj);
            // A missing request or missing SelectSettings falls back to default select settings
            // rather than failing.
            return await CurrentUserRecords.GetRecords(
                _componentContext.Actions,
                _contextAccessor?.HttpContext?.User,
                "OBROVIK_APP_TASKS_TASKS",
                model?.SelectSettings ?? new SelectSettings());
        }
        catch (TalteRexException ex)
        {
            // Workspace exceptions keep their own code and message. Any other exception becomes a
            // generic error carrying only its message.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> InsertTask(object obj)
    {
        try
        {
            InsertTaskModel model = ActionHelper.DeserializeSingleValue<InsertTaskModel>(obj);
            // A null model or null Data sends an empty dictionary, and what is stored is decided
            // by CurrentUserRecords against WritableAttributes.
            return await CurrentUserRecords.InsertRecord(
                _componentContext.Actions,
                _contextAccessor?.HttpContext?.User,
                "OBROVIK_APP_TASKS_TASKS",
                model?.Data ?? new Dictionary<string, object>(),
                WritableAttributes);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> UpdateTask(object obj)
    {
        try
        {
            UpdateTaskModel model = ActionHelper.DeserializeSingleValue<UpdateTaskModel>(obj);
            // A missing model or TaskId sends Guid.Empty, and a missing Data sends an empty
            // dictionary. How those cases are handled rests with CurrentUserRecords.
            return await CurrentUserRecords.UpdateRecordById(
                _componentContext.Actions,
                _contextAccessor?.HttpContext?.User,
                "OBROVIK_APP_TASKS_TASKS",
                model?.TaskId ?? Guid.Empty,
                model?.Data ?? new Dictionary<string, object>(),
                WritableAttributes);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> DeleteTask(object obj)
    {
        try
        {
            DeleteTaskModel model = ActionHelper.DeserializeSingleValue<DeleteTaskModel>(obj);
            // A missing model or TaskId sends Guid.Empty to DeleteRecordById.
            return await CurrentUserRecords.DeleteRecordById(
                _componentContext.Actions,
                _contextAccessor?.HttpContext?.User,
                "OBROVIK_APP_TASKS_TASKS",
                model?.TaskId ?? Guid.Empty);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    // ---------- Nexus share (optional integration) ----------
    // All Nexus calls go through the action system, so there is no hard
    // dependency on the Nexus component.

    private const string NexusGetChannels = "OBROVIK_APP_NEXUS_GET_CHANNELS";
    private const string NexusGetMe = "OBROVIK_APP_NEXUS_GET_ME";
    private const string NexusShare = "OBROVIK_APP_NEXUS_SHARE_TO_CONVERSATION";

    private bool NexusInstalled()
    {
        // Only the share action's presence is checked. The channel and profile actions are then
        // called without a separate check.
        return _componentContext.GetAllActions().Any(a => a.Name == NexusShare);
    }

    /// <summary>
    /// Conversations the signed-in user can post into (member, not archived,
    /// owner-only-post channels only for owners; DMs labelled by the other
    /// participants).
    /// </summary>
    public async Task<APIResult> GetNexusShareTargets(object obj)
    {
        try
        {
            // A null request becomes a default model, so CheckOnly is false and a full listing is
            // built.
            GetNexusShareTargetsModel model = ActionHelper.DeserializeSingleValue<GetNexusShareTargetsModel>(obj) ?? new GetNexusShareTargetsModel();

            bool installed = NexusInstalled();
            // Without Nexus, or when only a presence check is asked for, the method returns
            // Available plus an empty list and calls no Nexus action.
            if (!installed || model.CheckOnly)
            {
                return new APIResult { Success = true, Data = new { Available = installed, Conversations = new List<NexusShareTarget>() } };
            }

            // Browsable channels are excluded, so only conversations returned by this action are
            // considered.
            APIResult channelsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = NexusGetChannels,
                Data = new { IncludeBrowsable = false }
            });
            if (!channelsResult.Success)
            {
                return channelsResult;
            }

            APIResult meResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = NexusGetMe
            });
            // If the profile call fails, meId is empty and no participant is removed when DM
            // labels are built. If it succeeds, its Data must carry an Id property, or GetProperty
            // throws and the generic error path is taken.
            string meId = meResult.Success && meResult.Data != null
                ? JsonSerializer.SerializeToElement(meResult.Data).GetProperty("Id").ToString()
                : "";

            List<NexusShareTarget> targets = new List<NexusShareTarget>();
            // The channels result must serialize to a JSON array. Anything else makes
            // EnumerateArray throw, which becomes a generic error.
            JsonElement channels = JsonSerializer.SerializeToElement(channelsResult.Data);
            foreach (JsonElement c in channels.EnumerateArray())
            {
                // IsMember and IsArchived must be JSON booleans when present, or GetBoolean
                // throws. OwnersOnlyPost only counts when it is the literal true.
                bool isMember = c.TryGetProperty("IsMember", out JsonElement member) && member.GetBoolean();
                bool isArchived = c.TryGetProperty("IsArchived", out JsonElement archived) && archived.GetBoolean();
                bool ownersOnlyPost = c.TryGetProperty("OwnersOnlyPost", out JsonElement oop) && oop.ValueKind == JsonValueKind.True;
                string role = c.TryGetProperty("Role", out JsonElement roleEl) && roleEl.ValueKind == JsonValueKind.String
                    ? roleEl.GetString() ?? ""
                    : "";

                // Example: a channel with IsMember true, IsArchived false and OwnersOnlyPost true
                // is kept only when Role is exactly "owner", case-sensitive. With Role "admin" it
                // is skipped.
                if (!isMember || isArchived) continue;
                if (ownersOnlyPost && role != "owner") continue;

                // A missing Kind, or a JSON null Kind, is treated as "channel".
                string kind = c.TryGetProperty("Kind", out JsonElement kindEl)
                    ? kindEl.GetString() ?? "channel"
                    : "channel";

                // Name is required on every entry. A missing property throws and aborts the whole
                // listing.
                string name = c.GetProperty("Name").GetString() ?? "";

                // Only a "dm" entry with a Participants array is labelled by its people. A "dm"
                // without that array falls through and gets the "#" prefix like a channel.
                if (kind == "dm" && c.TryGetProperty("Participants", out JsonElement participantsEl) && participantsEl.ValueKind == JsonValueKind.Array)
                {
                    // Participants are compared by the string form of UserId against meId. Each
                    // participant must have a UserId property, or GetProperty throws.
                    List<JsonElement> others = participantsEl.EnumerateArray()
                        .Where(p => p.GetProperty("UserId").ToString() != meId)
                        .ToList();

                    // A DM whose only participant is the caller has no others left, so every
                    // participant is shown instead. The label is then the caller's own name.
                    List<JsonElement> shown = others.Count > 0 ? others : participantsEl.EnumerateArray().ToList();
                    // Example: participants are the caller, Ana with DisplayName "Ana", and a user
                    // with a blank DisplayName and Username "bob". The label becomes "Ana, bob".
                    name = string.Join(", ", shown.Select(p =>
                        p.TryGetProperty("DisplayName", out JsonElement dn) && !String.IsNullOrWhiteSpace(dn.GetString())
                            ? dn.GetString()
                            : p.GetProperty("Username").GetString()));
                }
                else
                {
                    name = "#" + name;
                }

                // Id must be a GUID string, or GetGuid throws.
                targets.Add(new NexusShareTarget
                {
                    Id = c.GetProperty("Id").GetGuid(),
                    Name = name,
                    Kind = kind
                });
            }

            // false sorts before true, so channels come before DMs, each group ordered by label
            // ignoring case. Example: "#general", "Bo" (dm) and "#Alpha" give "#Alpha",
            // "#general", "Bo".
            return new APIResult
            {
                Success = true,
                Data = new
                {
                    Available = true,
                    Conversations = targets
                        .OrderBy(t => t.Kind == "dm")
                        .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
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
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Reads the task to build a card and posts it through Nexus' share action.
    /// </summary>
    public async Task<APIResult> ShareToNexus(object obj)
    {
        try
        {
            // A null request becomes an empty model, which the checks below then reject.
            ShareToNexusModel input = ActionHelper.DeserializeSingleValue<ShareToNexusModel>(obj) ?? new ShareToNexusModel();

            // Returns an error rather than calling an action that is not registered.
            if (!NexusInstalled())
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Nexus is not installed");
            }

            // ItemId, ChannelId and Title are all required. A Guid.Empty channel counts as
            // missing.
            if (string.IsNullOrWhiteSpace(input.ItemId) || input.ChannelId == Guid.Empty || string.IsNullOrWhiteSpace(input.Title))
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Missing item, conversation or title");
            }

            // Check the item belongs to the current user.
            APIResult itemResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_TASKS_TASKS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = input.ItemId, CaseSensitive = false },
                        new DatabaseQuerySearchItem { Name = "CreatedBy", Condition = AttributeCondition.Equal, Value = await NexusCurrentUserId(), CaseSensitive = false }
                    },
                    SelectSettings = new SelectSettings()
                }
            });

            // A default JsonElement has kind Undefined, so a failed query, null data, a non-array
            // result and an empty array all produce "Item not found".
            JsonElement items = itemResult.Success && itemResult.Data != null ? JsonSerializer.SerializeToElement(itemResult.Data) : default;
            if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Item not found");
            }

            // ItemId is escaped for a path segment. For example, an id containing a space yields
            // "/app/tasks/" followed by the id with %20 in place of the space.
            Func<string, string> appLink = item =>
                "/app/tasks/" + Uri.EscapeDataString(item);

            HttpRequest httpRequest = _contextAccessor?.HttpContext?.Request;
            // Without an HTTP request the root is empty, so the card URL is the relative path
            // alone.
            string siteRoot = httpRequest != null ? $"{httpRequest.Scheme}://{httpRequest.Host}" : "";

            // Card title, subtitle, icon, fields and data come from the request, not from the
            // stored record; the record lookup only gates the share. The share action's result is
            // returned unchanged.
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = NexusShare,
                Data = new
                {
                    ChannelId = input.ChannelId,
                    Comment = input.Comment,
                    Card = new
                    {
                        Source = "Tasks",
                        Title = input.Title,
                        Url = siteRoot + appLink(input.ItemId),
                        Subtitle = input.Subtitle,
                        Icon = input.Icon,
                        Fields = input.Fields ?? new List<NexusCardField>(),
                        Kind = "task",
                        Data = input.Data ?? new Dictionary<string, string>(),
                        SourceApp = "OBROVIK_APP_TASKS"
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
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Asks the authentication provider for the caller's id. When there is no HTTP context, an
    /// empty principal is sent instead.
    /// </summary>
    private async Task<Guid> NexusCurrentUserId()
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetUserId,
            Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
        });
        // Guid.Empty is returned when the call fails or when Data is not a boxed Guid.
        return result.Success && result.Data is Guid userId ? userId : Guid.Empty;
    }
}
