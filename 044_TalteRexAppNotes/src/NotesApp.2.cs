/*
 * Provides a notes component for the TalteRex host: it installs and removes its one database
 * collection in phases, steps through version update scripts, and serves per-user note reads,
 * inserts, updates and deletes. Each database or authentication operation is built as a
 * TalteRexComponentActionRequest and passed to a component context's RunAction. The resulting
 * APIResult is either returned or checked for Success. The note actions share one pattern: they
 * resolve the caller's user id from the current HTTP user through the authentication provider,
 * then query or change OBROVIK_APP_NOTES_NOTES. Updates and deletes first call
 * IsNoteOwnedByCurrentUser, so they go ahead only when a record matching both the note id and the
 * caller's id is found.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Notes.Interfaces;
using TalteRex.App.Notes.Models;

namespace TalteRex.App.Notes;

/// <summary>
/// Derives from TalteRexAppBase, overriding its lifecycle hooks, and implements INotesApp for the
/// note actions.
/// </summary>
public class NotesApp : TalteRexAppBase, INotesApp
{
    /// <summary>
    /// Source of the current HTTP user. Every read goes through ?., so a null accessor or a call
    /// without an HttpContext falls back to a newly constructed user object.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Context captured at construction. The note actions send all provider calls through it, and
    /// the install code uses it to read definition files and the version list even when a different
    /// context is passed in.
    /// </summary>
    private readonly IComponentContext _componentContext;
    /// <summary>
    /// Used only by GetNotes, to log the incoming request.
    /// </summary>
    private readonly ILogger<NotesApp> _logger;

    /// <summary>
    /// Returns the component code. UnInstall sends it as the Code of the collection-information
    /// record to delete.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_APP_NOTES";
    }

    /// <summary>
    /// Marks the component as loaded by storing the COMPONENT_LOADED result in the inherited
    /// Status.
    /// </summary>
    public override void Load()
    {
        Status = SuccessCodes
                .Get()
                .TalteRex()
                .COMPONENT_LOADED
                .GetAPIResult();
    }

    /// <summary>
    /// Returns the configuration-set success result directly, with no provider call.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        return SuccessCodes
            .Get()
            .Core()
            .CONFIGURATION_SET_SUCCESSFULLY
            .GetAPIResult();
    }

    /// <summary>
    /// Runs one installation phase per call, chosen by phase. Pre does no work, Data creates each
    /// collection from its definition file, and Post registers each collection's information from
    /// the same file. Any other phase value reports COMPONENT_INSTALLED. An exception in any phase
    /// becomes a GENERIC error whose message is prefixed with "Plugin call failed: ".
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            // Definition files to process, in order. Each is read from the installation through
            // the constructor-supplied context.
            List<string> definitionFilesName = new()
            {
                "OBROVIK_APP_NOTES_NOTES.json",
            };

            string code = GetCode();

            if (phase == OBROVIKInstallationPhase.Pre)
            {
                return SuccessCodes
                   .Get()
                   .TalteRex()
                   .PRE_INSTALLED
                   .GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Data)
            {
                // Files are processed in list order, and the loop stops at the first failing
                // result and returns it as is, so files after a failure are not created.
                foreach (var fileName in definitionFilesName)
                {
                    var request = new TalteRexComponentActionRequest()
                    {
                        Action = Actions
                            .Get()
                            .Provider()
                            .Database()
                            .CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel()
                        {
                            CollectionDefinition = _componentContext.ReadFileFromInstallation(fileName),
                        }
                    };

                    // The action runs through the componentContext argument, not the stored field.
                    var result = await componentContext.RunAction(request);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes
                   .Get()
                   .TalteRex()
                   .SCHEMA_INSTALLED
                   .GetAPIResult();

            }
            else if (phase == OBROVIKInstallationPhase.Post)
            {
                // Reads the same definition files again and sends them to
                // InsertCollectionInformation. As in the Data phase, the first failure is returned
                // and ends the loop.
                foreach (var fileName in definitionFilesName)
                {
                    var request = new TalteRexComponentActionRequest()
                    {
                        Action = Actions
                            .Get()
                            .Provider()
                            .Database()
                            .InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel()
                        {
                            CollectionDefinition = _componentContext.ReadFileFromInstallation(fileName),
                        }
                    };

                    var result = await componentContext.RunAction(request);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes
                   .Get()
                   .TalteRex()
                   .DATA_PHASE_COMPLETED
                   .GetAPIResult();
            }
            // Reached for a phase value that matches none of the three branches above.
            return SuccessCodes
               .Get()
               .TalteRex()
               .COMPONENT_INSTALLED
               .GetAPIResult();
        }
        catch (Exception ex)
        {
            // Exception messages are wrapped into an APIResult instead of propagating to the host.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                "Plugin call failed: " + ex.Message);
        }

    }

    /// <summary>
    /// Runs one uninstall phase per call. Data deletes each collection's information record,
    /// matched by this component's code and the collection name, and Post deletes the collection
    /// itself. Each loop returns the first failing result unchanged. Other phase values report
    /// COMPONENT_UNINSTALLED, and exceptions become a GENERIC error with the same prefix as
    /// Install.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // Collection names here match the definition file names in Install without the .json
            // suffix.
            List<string> collections = new()
            {
                "OBROVIK_APP_NOTES_NOTES",
            };

            string code = GetCode();

            if (phase == OBROVIKUnInstallationPhase.Pre)
            {
                return SuccessCodes
                    .Get()
                    .TalteRex()
                    .PRE_UN_INSTALLED
                    .GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (var collection in collections)
                {
                    var request = new TalteRexComponentActionRequest
                    {
                        Action = Actions
                            .Get()
                            .Provider()
                            .Database()
                            .DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel()
                        {
                            Code = code,
                            CollectionName = collection
                        }
                    };

                    var result = await componentContext.RunAction(request);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes
                   .Get()
                   .TalteRex()
                   .DATA_UN_INSTALLED
                   .GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Post)
            {
                // Deleting the collection needs only its name, unlike the information delete
                // above, which also sends the component code.
                foreach (var collection in collections)
                {
                    var request = new TalteRexComponentActionRequest
                    {
                        Action = Actions
                            .Get()
                            .Provider()
                            .Database()
                            .DeleteCollection,
                        Data = new DeleteCollectionModel
                        {
                            Collection = collection
                        }
                    };

                    var result = await componentContext.RunAction(request);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes
                   .Get()
                   .TalteRex()
                   .SCHEMA_UN_INSTALLED
                   .GetAPIResult();
            }

            return SuccessCodes
                   .Get()
                   .TalteRex()
                   .COMPONENT_UNINSTALLED
                   .GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                        "Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the update scripts for every known version after currentVersion, up to and including
    /// targetVersion, in ascending version order. The version list comes from the stored context,
    /// while the scripts run through the passed one. Example with known versions 0.0.1 to 0.0.5:
    /// current 0.0.2 and no target gives start 2 and end 4, so the scripts for 0.0.3, 0.0.4 and
    /// 0.0.5 run. The first failing script's result is returned and later versions are skipped.
    /// </summary>
    public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {
        Console.WriteLine("[InstallUpdate] Started");
        Console.WriteLine($"[InstallUpdate] CurrentVersion = {currentVersion}");
        Console.WriteLine($"[InstallUpdate] TargetVersion = {targetVersion}");

        var versions = await _componentContext.GetVersions();
        Console.WriteLine($"[InstallUpdate] Retrieved {versions.Count} versions");

        foreach (var v in versions)
            Console.WriteLine($"[InstallUpdate] Found version: {v.Version}");

        // Sorting by System.Version rather than by string keeps numeric order, so 0.0.10 sorts
        // after 0.0.9. A version string that Version.Parse cannot read throws, and this method has
        // no catch.
        versions = versions
            .OrderBy(v => Version.Parse(v.Version))
            .ToList();

        // A null currentVersion starts from the first version, a known one starts just after it,
        // and an unknown one yields -1. For example, current 0.0.5 in a five-item list is at index
        // 4, giving start 5.
        int startVersionIndex = currentVersion == null ? 0 :
            versions.FindIndex(v => v.Version == currentVersion) is int currentIndex and >= 0 ? currentIndex + 1 : -1;

        // A null targetVersion means the last version. With an empty list that gives -1, which the
        // next check reports as VERSION_NOT_FOUND.
        int endVersionIndex = targetVersion == null ? versions.Count - 1 :
            versions.FindIndex(v => v.Version == targetVersion);

        Console.WriteLine($"[InstallUpdate] StartVersionIndex = {startVersionIndex}");
        Console.WriteLine($"[InstallUpdate] EndVersionIndex = {endVersionIndex}");

        // An index of -1 on either side means a named version is not in the list.
        if (startVersionIndex == -1 || endVersionIndex == -1)
        {
            Console.WriteLine("[InstallUpdate] VERSION_NOT_FOUND");
            return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult();
        }

        // Start passes end when current is already the last version or later than the target, for
        // example start 5 and end 4.
        if (startVersionIndex > endVersionIndex)
        {
            Console.WriteLine("[InstallUpdate] ALREADY_ON_TARGET_VERSION");
            return SuccessCodes.Get().Core().ALREADY_ON_TARGET_VERSION.GetAPIResult();
        }

        // The bounds are inclusive, so the target version's own script runs.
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
    /// Maps a version to its update step. Only 0.0.2 does any work, and the other listed versions
    /// return VERSION_UPDATED directly. Any unlisted version returns VERSION_NOT_FOUND, which makes
    /// InstallUpdate stop at that version.
    /// </summary>
    public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
    {
        return version switch
        {
            "0.0.1" => SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult(),
            "0.0.2" => await InstallUpdate002(componentContext),
            "0.0.3" => SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult(),
            "0.0.4" => SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult(),
            "0.0.5" => SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult(),
            _ => ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult()
        };
    }

    /// <summary>
    /// Adds an optional STRING attribute named NewDescription to the notes collection and returns
    /// the provider's result unchanged.
    /// </summary>
    private static async Task<APIResult> InstallUpdate002(IComponentContext componentContext)
    {
        var insertAttributeRequest = new TalteRexComponentActionRequest()
        {
            Action = Actions
                .Get()
                .Provider()
                .Database()
                .AddAttribute,
            Data = new AddAttributeModel()
            {
                Collection = "OBROVIK_APP_NOTES_NOTES",
                AttributeInfo = new AttributeInfo()
                {
                    Datatype = AttributeDataType.STRING,
                    IsRequired = false,
                    Name = "NewDescription"
                }
            }
        };

        var result = await componentContext.RunAction(insertAttributeRequest);
        return result;
    }

    #region Constructors

    /// <summary>
    /// Only componentContext is checked for null; contextAccessor and logger are stored as given.
    /// </summary>
    public NotesApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<NotesApp> logger)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in NotesApp");
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    #endregion

    #region Actions

    /// <summary>
    /// Builds the same per-user notes query as GetNotes, without the logging.
    /// </summary>
    public async Task<APIResult> GetNotes2(object obj)
    {
        // Deserialization happens before the try, so its exceptions are not turned into an
        // APIResult here.
        var requestData = obj.DeserializeSingleValue<GetNotesModel>();
        try
        {
            var userId = Guid.Empty;

            var getUserIdRequest = new TalteRexComponentActionRequest
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Authentication()
                    .GetUserId,
                Data = new GetUserIdModel
                {
                    User = _contextAccessor?.HttpContext?.User ?? new()
                }
            };

            // If the lookup fails or has no data, userId keeps its initial value and the query
            // below still runs with it.
            var userIdResult = await _componentContext.RunAction(getUserIdRequest);
            if (userIdResult.Success && userIdResult.Data != null)
            {
                // The cast needs Data to be a boxed Guid. Anything else throws and is caught by
                // the generic handler below.
                userId = (Guid)userIdResult.Data;
            }


            var conditions = new List<DatabaseQuerySearchItem>
                {
                    new()
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.EQUALS,
                        Value = userId,
                        CaseSensitive = false
                    },
                };


            // Caller-supplied select settings pass through to the provider; without them a default
            // SelectSettings is sent.
            var getRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Database()
                    .GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_APP_NOTES_NOTES",
                    Parameters = conditions,
                    SelectSettings =  requestData?.SelectSettings ?? new SelectSettings()
                }
            };
            var result = await _componentContext.RunAction(getRecordsActionRequest);
            return result;
        }
        catch (TalteRexException e)
        {
            // A TalteRexException carries its own API result. All other exceptions become GENERIC
            // with the exception message.
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult(e.Message);
        }
    }


    /// <summary>
    /// Same query path as GetNotes2 and GetNotes, without the logging.
    /// </summary>
    public async Task<APIResult> GetNotes6(object obj)
    {
        var requestData = obj.DeserializeSingleValue<GetNotesModel>();
        try
        {
            var userId = Guid.Empty;

            var getUserIdRequest = new TalteRexComponentActionRequest
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Authentication()
                    .GetUserId,
                Data = new GetUserIdModel
                {
                    User = _contextAccessor?.HttpContext?.User ?? new()
                }
            };

            var userIdResult = await _componentContext.RunAction(getUserIdRequest);
            if (userIdResult.Success && userIdResult.Data != null)
            {
                userId = (Guid)userIdResult.Data;
            }


            var conditions = new List<DatabaseQuerySearchItem>
            {
                new()
                {
                    Name = "CreatedBy",
                    Condition = AttributeCondition.EQUALS,
                    Value = userId,
                    CaseSensitive = false
                },
            };


            var getRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Database()
                    .GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_APP_NOTES_NOTES",
                    Parameters = conditions,
                    SelectSettings = requestData?.SelectSettings ?? new SelectSettings()
                }
            };
            var result = await _componentContext.RunAction(getRecordsActionRequest);
            return result;
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Returns the caller's notes. It resolves the user id, then asks the database provider for
    /// notes records whose CreatedBy equals that id, applying the request's select settings if any.
    /// </summary>
    public async Task<APIResult> GetNotes(object obj)
    {
        // Logs the raw request, serialized to JSON, at Information level before it is
        // deserialized.
        _logger.LogInformation("GetNotes called with data: {Data}", System.Text.Json.JsonSerializer.Serialize(obj));
        var requestData = obj.DeserializeSingleValue<GetNotesModel>();
        try
        {
            var userId = Guid.Empty;

            var getUserIdRequest = new TalteRexComponentActionRequest
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Authentication()
                    .GetUserId,
                Data = new GetUserIdModel
                {
                    User = _contextAccessor?.HttpContext?.User ?? new()
                }
            };

            var userIdResult = await _componentContext.RunAction(getUserIdRequest);

            if (userIdResult.Success && userIdResult.Data != null)
            {
                userId = (Guid)userIdResult.Data;
            }


            // A single condition limits results to records created by the resolved user, with
            // CaseSensitive set to false.
            var conditions = new List<DatabaseQuerySearchItem>
                {
                    new()
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.EQUALS,
                        Value = userId,
                        CaseSensitive = false
                    },
                };


            var getRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Database()
                    .GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_APP_NOTES_NOTES",
                    Parameters = conditions,
                    SelectSettings = requestData?.SelectSettings ?? new SelectSettings()
                }
            };
            var result = await _componentContext.RunAction(getRecordsActionRequest);
            return result;
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Inserts a note for the caller with no try/catch. A failed deserialization or a user id
    /// result that is not a Guid therefore throws to the caller instead of returning an error
    /// result.
    /// </summary>
    public async Task<APIResult> InsertNote(object obj)
    {
        var requestData = obj.DeserializeSingleValue<InsertNoteModel>();

        var userId = Guid.Empty;

        var getUserIdRequest = new TalteRexComponentActionRequest
        {
            Action = Actions
                .Get()
                .Provider()
                .Authentication()
                .GetUserId,
            Data = new GetUserIdModel
            {
                User = _contextAccessor?.HttpContext?.User ?? new()
            }
        };

        var userIdResult = await _componentContext.RunAction(getUserIdRequest);

        if (userIdResult.Success && userIdResult.Data != null)
        {
            // As in GetNotes, the cast needs Data to be a boxed Guid; here a mismatch is not
            // caught.
            userId = (Guid)userIdResult.Data;
        }


        // A null request or missing Data inserts an empty field dictionary, and the resolved user
        // id is sent with it as UserId.
        var insertRecordActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions
                .Get()
                .Provider()
                .Database()
                .InsertRecord,
            Data = new InsertRecordModel()
            {
                Collection = "OBROVIK_APP_NOTES_NOTES",
                Data = requestData?.Data ?? new Dictionary<string, object>(),
                UserId = userId
            }
        };
        var result = await _componentContext.RunAction(insertRecordActionRequest);
        return result;

    }

    /// <summary>
    /// Updates a note only after the ownership check passes. A note that does not exist and a note
    /// owned by another user both get the same "Note not found." result.
    /// </summary>
    public async Task<APIResult> UpdateNote(object obj)
    {
        var requestData = obj.DeserializeSingleValue<UpdateNoteModel>();

        if (!await IsNoteOwnedByCurrentUser(requestData?.NoteId ?? Guid.Empty))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Note not found.");
        }

        // The id sent for the update is the same one that passed the ownership check, and only the
        // fields in Data are sent.
        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions
                .Get()
                .Provider()
                .Database()
                .UpdateRecordById,

            Data = new UpdateRecordByIdModel()
            {
                Collection = "OBROVIK_APP_NOTES_NOTES",
                Id = requestData?.NoteId ?? Guid.Empty,
                Data = requestData?.Data ?? new Dictionary<string, object>(),
            }
        };

        var result = await _componentContext.RunAction(actionRequest);
        return result;
    }

    /// <summary>
    /// Deletes a note under the same ownership gate and the same "Note not found." message as
    /// UpdateNote.
    /// </summary>
    public async Task<APIResult> DeleteNote(object obj)
    {
        var requestData = obj.DeserializeSingleValue<DeleteNoteModel>();

        if (!await IsNoteOwnedByCurrentUser(requestData?.NoteId ?? Guid.Empty))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Note not found.");
        }

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions
                .Get()
                .Provider()
                .Database()
                .DeleteRecordById,

            Data = new DeleteRecordByIdModel()
            {
                Collection = "OBROVIK_APP_NOTES_NOTES",
                Id = requestData?.NoteId ?? Guid.Empty,
            }
        };

        // Returns the provider's delete result unchanged.
        var result = await _componentContext.RunAction(actionRequest);
        return result;
    }

    /// <summary>
    /// Returns true only when the user id lookup succeeds and a records query with both the note id
    /// and that user id as conditions returns a non-empty enumerable. Unlike GetNotes, a failed
    /// lookup here stops with false instead of querying.
    /// </summary>
    private async Task<bool> IsNoteOwnedByCurrentUser(Guid noteId)
    {
        var getUserIdRequest = new TalteRexComponentActionRequest
        {
            Action = Actions
                .Get()
                .Provider()
                .Authentication()
                .GetUserId,
            Data = new GetUserIdModel
            {
                User = _contextAccessor?.HttpContext?.User ?? new()
            }
        };

        var userIdResult = await _componentContext.RunAction(getUserIdRequest);
        if (!userIdResult.Success || userIdResult.Data == null)
        {
            return false;
        }

        var conditions = new List<DatabaseQuerySearchItem>
        {
            new() { Name = "Id", Condition = AttributeCondition.EQUALS, Value = noteId, CaseSensitive = false },
            new() { Name = "CreatedBy", Condition = AttributeCondition.EQUALS, Value = (Guid)userIdResult.Data, CaseSensitive = false },
        };

        var getRecordsActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions
                .Get()
                .Provider()
                .Database()
                .GetRecords,
            Data = new GetRecordsModel()
            {
                Collection = "OBROVIK_APP_NOTES_NOTES",
                Parameters = conditions,
                SelectSettings = new SelectSettings()
            }
        };

        var result = await _componentContext.RunAction(getRecordsActionRequest);
        // MoveNext checks for a first record without counting the rest. A failed query, or a Data
        // value that is not IEnumerable, gives false.
        return result.Success && result.Data is System.Collections.IEnumerable records && records.GetEnumerator().MoveNext();
    }
    #endregion



}
