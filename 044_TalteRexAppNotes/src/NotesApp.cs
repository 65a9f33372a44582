/*
 * Provides a notes plugin for the workspace host: lifecycle hooks create, upgrade and remove the
 * OBROVIK_APP_NOTES_NOTES collection, and request handlers read and write the current user's notes
 * through host actions. Every data operation is built as a TalteRexComponentActionRequest
 * and dispatched through the component context's Actions.RunAction, so the plugin never talks to
 * storage directly. The caller's identity comes from the HTTP context, and each handler turns it
 * into a user id or passes it to CurrentUserRecords. The Nexus handlers first check that the share
 * action is registered, then list the conversations a note may be posted to and post it as a link
 * card. Each handler catches exceptions and returns them as an APIResult instead of throwing.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Notes.Models;
using TalteRex.App.Notes.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace TalteRex.App.Notes
{
    public class NotesApp : TalteRexAppBase, INotesApp
    {
        /// <summary>
        /// Supplies the ClaimsPrincipal of the current request to every user-scoped handler, and
        /// the scheme and host used for share links; null-conditional reads tolerate a missing
        /// accessor or context.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// The single host context this instance was built with, used for installation files,
        /// version lists, the registered action list and action dispatch; the constructor refuses a
        /// null value.
        /// </summary>
        private readonly IComponentContext _componentContext;
        private readonly ILogger<NotesApp> _logger;
        /// <summary>
        /// Action names are plain strings here because they belong to the messaging app, not to the
        /// typed Actions catalog; RunAction dispatches on the string, so a misspelled name simply
        /// finds no handler.
        /// </summary>
        private const string NexusGetChannels = "OBROVIK_APP_NEXUS_GET_CHANNELS";
        private const string NexusGetMe = "OBROVIK_APP_NEXUS_GET_ME";
        private const string NexusShare = "OBROVIK_APP_NEXUS_SHARE_TO_CONVERSATION";

        /// <summary>
        /// Also passed as Code when collection information is deleted during uninstall, so it must
        /// stay equal to the code the collection was registered under.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_APP_NOTES";
        }

        public override void Load()
        {
            // Loading does no work besides marking the component as loaded; the notes collection
            // is created during installation, not here.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// The incoming configuration is ignored and success is always returned, because the app
        /// has no settings of its own.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Called once per installation phase; each phase returns its own success code, and any
        /// phase not matched below falls through to COMPONENT_INSTALLED after the try block.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            try
            {
                // Definition files are read from the installation folder by file name, so the
                // .json suffix is needed here, unlike the uninstall list, which uses bare
                // collection names.
                List<string> collectionDefinitionFiles = ["OBROVIK_APP_NOTES_NOTES.json"];
                string code = GetCode();

                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // The Schema phase creates each collection from its definition file, and the
                    // loop stops at the first failed action and returns that result unchanged, so
                    // later files are not attempted.
                    foreach (string collectionDefinitionFile in collectionDefinitionFiles)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collectionDefinitionFile)
                            }
                        };
                        var actionResult = await componentContext.Actions.RunAction(actionRequest);
                        if (!actionResult.Success)
                            return actionResult;
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Data)
                {
                    // The Data phase sends the same definition file again so the host can record
                    // information about the collection the Schema phase just created.
                    foreach (string collectionDefinitionFile in collectionDefinitionFiles)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collectionDefinitionFile)
                            }
                        };
                        var actionResult = await componentContext.Actions.RunAction(actionRequest);
                        if (!actionResult.Success)
                            return actionResult;
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.PostInstall)
                {
                    return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed file read, becomes a GENERIC error whose
                // message is prefixed with "Plugin call failed: " instead of reaching the
                // installer.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // These are collection names and not file names: they are matched against the
                // stored collection information and then used to drop the collection.
                List<string> collectionDefinitionFiles = ["OBROVIK_APP_NOTES_NOTES"];
                string code = GetCode();

                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }
                // The Data phase removes the host's record for the collection, keyed by the app
                // code plus the collection name, while the Schema phase drops the collection
                // itself; each stops at its first failed action.
                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    foreach (string collectionName in collectionDefinitionFiles)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = code,
                                CollectionName = collectionName
                            }
                        };
                        var actionResult = await componentContext.Actions.RunAction(actionRequest);
                        if (!actionResult.Success)
                        {
                            return actionResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (string collectionName in collectionDefinitionFiles)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collectionName
                            }
                        };
                        var actionResult = await componentContext.Actions.RunAction(actionRequest);
                        if (!actionResult.Success)
                        {
                            return actionResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }

        /// <summary>
        /// Runs one update script per version after the current version, up to and including the
        /// target; a null current version starts at the first known version and a null target runs
        /// to the last.
        /// </summary>
        public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
        {
            Console.WriteLine("[InstallUpdate] Started");
            Console.WriteLine($"[InstallUpdate] CurrentVersion = {currentVersion}");
            Console.WriteLine($"[InstallUpdate] TargetVersion = {targetVersion}");

            // Versions come from the stored context, while each script is run against the
            // componentContext argument.
            var versions = await _componentContext.GetVersions();

            Console.WriteLine($"[InstallUpdate] Retrieved {versions.Count} versions");

            foreach (var v in versions)
            {
                Console.WriteLine($"[InstallUpdate] Found version: {v.Version}");
            }

            // Sorting parses each string as a System.Version so that ordering is numeric: as text
            // "0.0.10" would sort before "0.0.2", but here 0.0.2 comes first. A malformed version
            // string makes Version.Parse throw, and this method has no catch.
            versions = versions.OrderBy(v => Version.Parse(v.Version)).ToList();

            // The start is the version after the current one. Example: sorted versions 0.0.1,
            // 0.0.2, 0.0.3 with current 0.0.1 and no target give start 1 and end 2, so the scripts
            // for 0.0.2 and 0.0.3 run in that order.
            int currentVersionIndex = currentVersion == null ? -1 : versions.FindIndex(v => v.Version == currentVersion);
            int startVersionIndex = currentVersion == null ? 0 : currentVersionIndex == -1 ? -1 : currentVersionIndex + 1;
            // A target that is not in the list gives -1, which the check below reports as
            // VERSION_NOT_FOUND.
            int endVersionIndex = targetVersion == null ? versions.Count - 1 : versions.FindIndex(v => v.Version == targetVersion);

            Console.WriteLine($"[InstallUpdate] StartVersionIndex = {startVersionIndex}");
            Console.WriteLine($"[InstallUpdate] EndVersionIndex = {endVersionIndex}");

            if (startVersionIndex == -1 || endVersionIndex == -1)
            {
                Console.WriteLine("[InstallUpdate] VERSION_NOT_FOUND");
                return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult();
            }
            // When the current version already equals the target, start is the target index plus
            // one, so it is greater than end and nothing runs. Example: current 0.0.2 and target
            // 0.0.2 give start 2 and end 1.
            if (startVersionIndex > endVersionIndex)
            {
                Console.WriteLine("[InstallUpdate] ALREADY_ON_TARGET_VERSION");
                return SuccessCodes.Get().Core().ALREADY_ON_TARGET_VERSION.GetAPIResult();
            }

            // Scripts run strictly in ascending order, and the first failure is returned at once,
            // so the later versions are left unapplied and the next run starts again from the
            // stored current version.
            for (int i = startVersionIndex; i <= endVersionIndex; i++)
            {
                Console.WriteLine($"[InstallUpdate] Running script for version {versions[i].Version}");

                var result = await RunInstallUpdateScript(componentContext, versions[i].Version);

                Console.WriteLine($"[InstallUpdate] Version {versions[i].Version} completed. Success = {result.Success}");

                if (!result.Success)
                {
                    Console.WriteLine($"[InstallUpdate] FAILED on version {versions[i].Version}. Error = {result.ErrorCode}");
                    return result;
                }
            }

            Console.WriteLine("[InstallUpdate] VERSION_UPDATED");


            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        /// <summary>
        /// Only versions with a case here change anything; every other version counts as a
        /// successful no-op, so listing a version without a script is harmless.
        /// </summary>
        public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
        {
            switch (version)
            {
                case "0.0.2":
                    return await InstallUpdate002(componentContext);
                default:
                    return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
            }
        }

        /// <summary>
        /// Adds the optional LongText attribute NewDescription to the notes collection; the same name
        /// appears in WritableAttributes, which is what lets clients set it once this update has
        /// run.
        /// </summary>
        private static async Task<APIResult> InstallUpdate002(IComponentContext componentContext)
        {
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().AddAttribute,
                Data = new AddAttributeModel
                {
                    Collection = "OBROVIK_APP_NOTES_NOTES",
                    AttributeInfo = new TalteRex.Abstractions.Providers.Database.AttributeInfo
                    {
                        Datatype = AttributeDataType.LongText,
                        IsRequired = false,
                        Name = "NewDescription",
                    }
                }
            };

            return await componentContext.Actions.RunAction(actionRequest);
        }

        public NotesApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<NotesApp> logger)
        {
            // A null context is rejected at construction, so every member can use
            // _componentContext without a null check; the accessor and logger are accepted as
            // given.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in NotesApp");
            _contextAccessor = contextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Returns the notes whose CreatedBy equals the caller's user id, which it resolves itself
        /// before querying the collection with the requested select settings.
        /// </summary>
        public async Task<APIResult> GetNotes2(object obj)
        {
            // Deserialization happens before the try, so an exception thrown here reaches the
            // caller instead of being returned as an APIResult.
            GetNotesModel requestData = obj.DeserializeSingleValue<GetNotesModel>();

            try
            {
                Guid userId = Guid.Empty;
                TalteRexComponentActionRequest getUserIdActionRequest = new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authentication().GetUserId,
                    Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
                };
                var userIdResult = await _componentContext.Actions.RunAction(getUserIdActionRequest);
                // When the identity lookup fails or returns no data, userId keeps its Guid.Empty
                // default and the query still runs with that value. A non-Guid payload makes the
                // cast throw, which the generic catch turns into an error result.
                if (userIdResult.Success && userIdResult.Data != null) userId = (Guid)userIdResult.Data;

                // The CreatedBy filter is what limits the result to the caller's own notes;
                // without it GetRecords would return every user's notes in the collection.
                var searchItems = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                        CaseSensitive = false
                    }
                };

                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().GetRecords,
                    Data = new TalteRex.Abstractions.Providers.Database.GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_NOTES_NOTES",
                        Parameters = searchItems,
                        SelectSettings = requestData?.SelectSettings ?? new TalteRex.Abstractions.Core.SelectSettings()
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
        /// Follows the same steps as GetNotes2: it resolves the caller's id, filters on CreatedBy
        /// and passes the request's select settings through.
        /// </summary>
        public async Task<APIResult> GetNotes6(object obj)
        {
            GetNotesModel requestData = obj.DeserializeSingleValue<GetNotesModel>();

            try
            {
                Guid userId = Guid.Empty;
                TalteRexComponentActionRequest getUserIdActionRequest = new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authentication().GetUserId,
                    Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
                };
                var userIdResult = await _componentContext.Actions.RunAction(getUserIdActionRequest);
                if (userIdResult.Success && userIdResult.Data != null) userId = (Guid)userIdResult.Data;

                var searchItems = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                        CaseSensitive = false
                    }
                };

                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().GetRecords,
                    Data = new TalteRex.Abstractions.Providers.Database.GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_NOTES_NOTES",
                        Parameters = searchItems,
                        SelectSettings = requestData?.SelectSettings ?? new TalteRex.Abstractions.Core.SelectSettings()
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
        /// Passes the request's user, the collection and the select settings to CurrentUserRecords
        /// and returns its result unchanged; here deserialization sits inside the try, so bad input
        /// becomes an error result.
        /// </summary>
        public async Task<APIResult> GetUserNotes(object obj)
        {
            try
            {
                GetNotesModel? requestData = obj.DeserializeSingleValue<GetNotesModel>();

                return await CurrentUserRecords.GetRecords(
                    _componentContext.Actions,
                    _contextAccessor?.HttpContext?.User,
                    "OBROVIK_APP_NOTES_NOTES",
                    requestData?.SelectSettings ?? new SelectSettings());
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
        /// Makes the same CurrentUserRecords.GetRecords call as GetUserNotes with the same
        /// arguments, so both return the same records.
        /// </summary>
        public async Task<APIResult> GetAllNotes(object obj)
        {
            try
            {
                GetNotesModel? getNotesModel = obj.DeserializeSingleValue<GetNotesModel>();

                return await CurrentUserRecords.GetRecords(
                    _componentContext.Actions,
                    _contextAccessor?.HttpContext?.User,
                    "OBROVIK_APP_NOTES_NOTES",
                    getNotesModel?.SelectSettings ?? new SelectSettings());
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

        // Attributes a frontend may set when creating or editing a note. Ownership and
        // identity fields (CreatedBy, Id, ...) are system-controlled and deliberately
        // excluded, so a request can never change who owns a note.
        private static readonly string[] WritableAttributes = ["Title", "Content", "Reminder", "Labels", "Archived", "Image", "NewDescription"];

        /// <summary>
        /// A missing body or missing Data becomes an empty collection, and WritableAttributes is
        /// passed along so that the insert is given the list of attributes a client may set.
        /// </summary>
        public async Task<APIResult> InsertNote(object obj)
        {
            try
            {
                InsertNoteModel? data = obj.DeserializeSingleValue<InsertNoteModel>();

                return await CurrentUserRecords.InsertRecord(
                    _componentContext.Actions,
                    _contextAccessor?.HttpContext?.User,
                    "OBROVIK_APP_NOTES_NOTES",
                    data?.Data ?? [],
                    WritableAttributes);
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
        /// A missing NoteId is sent as Guid.Empty and missing Data as an empty collection; the id,
        /// the user and the writable list all go to CurrentUserRecords.UpdateRecordById.
        /// </summary>
        public async Task<APIResult> UpdateNote(object obj)
        {
            try
            {
                UpdateNoteModel? updateNoteModel = obj.DeserializeSingleValue<UpdateNoteModel>();

                return await CurrentUserRecords.UpdateRecordById(
                    _componentContext.Actions,
                    _contextAccessor?.HttpContext?.User,
                    "OBROVIK_APP_NOTES_NOTES",
                    updateNoteModel?.NoteId ?? Guid.Empty,
                    updateNoteModel?.Data ?? [],
                    WritableAttributes);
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
        /// Only the note id and the current user are passed; with no body the id sent is
        /// Guid.Empty.
        /// </summary>
        public async Task<APIResult> DeleteNote(object obj)
        {
            try
            {
                DeleteNoteModel? deleteNoteModel = obj.DeserializeSingleValue<DeleteNoteModel>();

                return await CurrentUserRecords.DeleteRecordById(
                    _componentContext.Actions,
                    _contextAccessor?.HttpContext?.User,
                    "OBROVIK_APP_NOTES_NOTES",
                    deleteNoteModel?.NoteId ?? Guid.Empty);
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

        // ─── Nexus: share a note to a conversation ──────────────────────────────

        private bool NexusInstalled()
        {
            // The messaging app counts as installed exactly when the share action appears in the
            // registered action list; the channel and profile actions are not checked on their
            // own.
            return _componentContext.GetAllActions().Any(a => a.Name == NexusShare);
        }

        /// <summary>
        /// Returns an object with Available and Conversations. CheckOnly, or a missing messaging
        /// app, gives an empty list without calling any messaging action, which lets a client
        /// cheaply decide whether to show the share option.
        /// </summary>
        public async Task<APIResult> GetNexusShareTargets(object obj)
        {
            try
            {
                var model = obj.DeserializeSingleValue<GetNexusShareTargetsModel>() ?? new GetNexusShareTargetsModel();
                bool installed = NexusInstalled();
                if (!installed || model.CheckOnly)
                {
                    return new APIResult
                    {
                        Success = true,
                        Data = new { Available = installed, Conversations = new List<NexusShareTarget>() }
                    };
                }

                var channels = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = NexusGetChannels,
                    Data = new { IncludeBrowsable = false }
                });
                if (!channels.Success) return channels;

                // The caller's own id is used only to drop the caller from DM names; if this
                // lookup fails, meId stays empty and the listing still goes on.
                var me = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest { Action = NexusGetMe });
                string meId = me.Success && me.Data != null
                    ? System.Text.Json.JsonSerializer.SerializeToElement(me.Data).GetProperty("Id").ToString()
                    : "";

                var targets = new List<NexusShareTarget>();
                // The channel payload is untyped, so it is serialized to a JsonElement and read by
                // property name; a non-array payload makes EnumerateArray throw, which the generic
                // catch reports.
                var items = System.Text.Json.JsonSerializer.SerializeToElement(channels.Data);
                foreach (var channel in items.EnumerateArray())
                {
                    // IsMember and IsArchived are read with GetBoolean, which throws if either is
                    // present but not a boolean, while OwnersOnlyPost and Role are checked by
                    // value kind and tolerate other types.
                    bool isMember = channel.TryGetProperty("IsMember", out var memberElement) && memberElement.GetBoolean();
                    bool archived = channel.TryGetProperty("IsArchived", out var archivedElement) && archivedElement.GetBoolean();
                    bool ownersOnly = channel.TryGetProperty("OwnersOnlyPost", out var ownersOnlyElement) && ownersOnlyElement.ValueKind == System.Text.Json.JsonValueKind.True;
                    string role = channel.TryGetProperty("Role", out var roleElement) && roleElement.ValueKind == System.Text.Json.JsonValueKind.String ? roleElement.GetString() ?? "" : "";
                    // Only conversations the caller belongs to and that are not archived are kept,
                    // and owner-only conversations are kept only when the caller's Role is exactly
                    // "owner".
                    if (!isMember || archived) continue;
                    if (ownersOnly && role != "owner") continue;

                    // A missing Kind defaults to "channel", so such an entry is named with a
                    // leading "#".
                    string kind = channel.TryGetProperty("Kind", out var kindElement) ? kindElement.GetString() ?? "channel" : "channel";
                    string name = channel.GetProperty("Name").GetString() ?? "";
                    if (kind == "dm" && channel.TryGetProperty("Participants", out var participantsElement) && participantsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        // A DM is named after its other participants. Example: participants with
                        // user ids me and u2, where u2 has a blank DisplayName and Username "x",
                        // give the name "x". If nobody else is left, as in a DM with oneself, all
                        // participants are named instead.
                        var others = participantsElement.EnumerateArray().Where(p => p.GetProperty("UserId").ToString() != meId).ToList();
                        name = string.Join(", ", (others.Count > 0 ? others : participantsElement.EnumerateArray().ToList())
                            .Select(p => p.TryGetProperty("DisplayName", out var displayNameElement) && !string.IsNullOrWhiteSpace(displayNameElement.GetString())
                                ? displayNameElement.GetString() : p.GetProperty("Username").GetString()));
                    }
                    else
                    {
                        name = "#" + name;
                    }
                    // Id must be a GUID string, since GetGuid throws otherwise, and that exception
                    // is turned into an error result.
                    targets.Add(new NexusShareTarget { Id = channel.GetProperty("Id").GetGuid(), Name = name, Kind = kind });
                }

                return new APIResult
                {
                    Success = true,
                    Data = new { Available = true, Conversations = targets.OrderBy(t => t.Kind == "dm").ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList() }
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
        /// Posts a link card for one of the caller's notes into a conversation, in this order:
        /// check the messaging app is installed, validate the input, confirm the caller owns the
        /// note, then send the card.
        /// </summary>
        public async Task<APIResult> ShareToNexus(object obj)
        {
            try
            {
                var input = obj.DeserializeSingleValue<ShareToNexusModel>() ?? new ShareToNexusModel();
                if (!NexusInstalled())
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Nexus is not installed");
                // ItemId and Title must be non-blank and ChannelId non-empty; the first failing
                // check returns a GENERIC error without calling the database.
                if (string.IsNullOrWhiteSpace(input.ItemId) || input.ChannelId == Guid.Empty || string.IsNullOrWhiteSpace(input.Title))
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Missing item, conversation or title");

                // Guard against sharing another user's item: confirm it belongs to the
                // current user before composing a link the card would expose.
                var lookup = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().GetRecords,
                    Data = new TalteRex.Abstractions.Providers.Database.GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_NOTES_NOTES",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = input.ItemId, CaseSensitive = false },
                            new DatabaseQuerySearchItem { Name = "CreatedBy", Condition = AttributeCondition.Equal, Value = await NexusCurrentUserId(), CaseSensitive = false }
                        },
                        SelectSettings = new SelectSettings()
                    }
                });
                // The lookup succeeds only if a non-empty array comes back. A failed call, null
                // data, a non-array payload and an empty match all give the same "Item not found"
                // result, so the caller cannot tell which one happened.
                if (!lookup.Success || lookup.Data == null ||
                    System.Text.Json.JsonSerializer.SerializeToElement(lookup.Data).ValueKind != System.Text.Json.JsonValueKind.Array ||
                    System.Text.Json.JsonSerializer.SerializeToElement(lookup.Data).GetArrayLength() == 0)
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Item not found");

                // Deep link into the Notes app (served at /app/notes), carried inside the card.
                static string Deep(string item) => "/app/notes?note=" + Uri.EscapeDataString(item);
                var httpRequest = _contextAccessor?.HttpContext?.Request;
                string absolute = httpRequest != null ? $"{httpRequest.Scheme}://{httpRequest.Host}" : "";

                // The card is sent as an anonymous object whose property names are the contract
                // with the share action. Null Fields and Data become empty collections, and the
                // share action's result is returned unchanged.
                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = NexusShare,
                    Data = new
                    {
                        ChannelId = input.ChannelId,
                        Comment = input.Comment,
                        Card = new
                        {
                            Source = "Notes",
                            Title = input.Title,
                            Url = absolute + Deep(input.ItemId),
                            Subtitle = input.Subtitle,
                            Icon = input.Icon,
                            Fields = input.Fields ?? new List<NexusCardField>(),
                            Kind = "note",
                            Data = input.Data ?? new Dictionary<string, string>(),
                            SourceApp = "OBROVIK_APP_NOTES"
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
        /// The same identity lookup as in GetNotes2, but the pattern match returns Guid.Empty
        /// instead of throwing when the lookup fails or returns data that is not a Guid.
        /// </summary>
        private async Task<Guid> NexusCurrentUserId()
        {
            var response = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
            });
            return response.Success && response.Data is Guid id ? id : Guid.Empty;
        }
    }
}
