/*
 * Turns text into WAV speech by posting it to an external speech endpoint and returns the audio to
 * the caller as Base64. Every platform operation (database rows, media upload and download, user
 * lookup) goes through the component context's action runner, while the entitlements service
 * supplies the caller's tier. When the tier reaches ADVANCED and a user id resolves, synthesis
 * also uploads the audio as private media and inserts a history row that points at that media id.
 * The history methods then list, replay and delete those rows, always filtered by the current
 * user, and the install and uninstall phases create and drop the one history collection.
 */
using System.Net.Http;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.App.Dorravel.Tts.Constants;
using TalteRex.App.Dorravel.Tts.Enums;
using TalteRex.App.Dorravel.Tts.Extensions;
using TalteRex.App.Dorravel.Tts.Interfaces;
using TalteRex.App.Dorravel.Tts.Models;

namespace TalteRex.App.Dorravel.Tts;

/// <summary>
/// Stateless apart from its injected services and the static HttpClient, so one instance can serve
/// concurrent calls; every public action takes an untyped payload, returns an APIResult and turns
/// unexpected exceptions into a generic error rather than letting them escape.
/// </summary>
public class TtsApp : TalteRexAppBase, ITtsApp
{
    /// <summary>
    /// Form file content type used when forwarding WAV bytes to the Media component.
    /// </summary>
    private const string WavContentType = "audio/wav";

    /// <summary>
    /// Default file name applied when the stored history row has no <c>FileName</c>.
    /// </summary>
    private const string DefaultWavFileName = "speech.wav";

    /// <summary>
    /// Audio container format produced by this app - always WAV.
    /// </summary>
    private const string WavFormat = "wav";

    /// <summary>
    /// HTTP content key for the prompt text sent to the upstream TTS API.
    /// </summary>
    private const string FormFieldText = "text";

    /// <summary>
    /// HTTP content key for the selected voice URL sent to the TTS API.
    /// </summary>
    private const string FormFieldVoiceUrl = "voice_url";

    /// <summary>
    /// Single shared HTTP client used for every TTS API request. Static
    /// scope reuses the underlying connection pool across all invocations
    /// of the app inside a Workspace process.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Component context bound from the factory. Used to execute Workspace
    /// actions against the database, media, and authentication providers.
    /// </summary>
    private readonly IComponentContext _componentContext;

    /// <summary>
    /// HTTP context accessor used to resolve the authenticated user from
    /// the current request when persisting synthesis history.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// Entitlement service used to resolve the caller's TTS tier level.
    /// </summary>
    private readonly IHWSEntitlements _obrovikEntitlements;

    /// <summary>
    /// Logger bound from the container; emits errors and the warnings of
    /// the best-effort media save and delete flows.
    /// </summary>
    private readonly ILogger<TtsApp> _logger;

    /// <summary>
    /// Initializes the app and binds the injected platform services. The
    /// component context, HTTP context accessor, and entitlements service
    /// are required and a missing service indicates a startup
    /// configuration issue.
    /// </summary>
    /// <param name="componentContext">Workspace component context.</param>
    /// <param name="httpContextAccessor">Current HTTP context accessor.</param>
    /// <param name="obrovikEntitlements">Workspace entitlements service.</param>
    /// <param name="logger">Application logger for this component.</param>
    /// <exception cref="InvalidOperationException">
    /// Thrown when <paramref name="componentContext"/>, <paramref name="httpContextAccessor"/>,
    /// or <paramref name="obrovikEntitlements"/> is <c>null</c>.
    /// </exception>
    public TtsApp(
        IComponentContext componentContext,
        IHttpContextAccessor httpContextAccessor,
        IHWSEntitlements obrovikEntitlements,
        ILogger<TtsApp> logger)
    {
        // The checks run in field order, so when several services are missing the exception names
        // the component context first; all three must be set before any action runs, because every
        // method dereferences them without further checks.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in TtsApp");
        _httpContextAccessor = httpContextAccessor ?? throw new InvalidOperationException("HttpContextAccessor must be provided via factory in TtsApp");
        _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in TtsApp");
        // The logger is stored as given; every catch block and the best-effort save and delete
        // paths write through it.
        _logger = logger;
    }

    /// <summary>
    /// Returns the unique component code used to identify this app in the
    /// Workspace registry.
    /// </summary>
    /// <returns>The component code.</returns>
    public override string GetCode()
    {
        // The same code is passed as the Code of the collection-information delete during data
        // uninstall, so changing it affects which registration that phase removes.
        return "OBROVIK_APP_DORRAVEL_TTS";
    }

    /// <summary>
    /// Marks the component as loaded by populating the status result.
    /// </summary>
    public override void Load()
    {
        // Only the status is set here; no connection or cache is prepared, because every later
        // call resolves what it needs at that moment.
        base.Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Handles post-installation configuration persistence. The Tts app
    /// stores no per-installation configuration, so this method returns a
    /// success result to satisfy the lifecycle contract.
    /// </summary>
    /// <param name="configs">Configuration values supplied by the installer.</param>
    /// <returns>
    /// A success <see cref="APIResult"/>.
    /// </returns>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // The supplied values are ignored entirely, so calling this any number of times, with any
        // input including an empty dictionary, has no effect beyond returning success.
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Runs the install phases for this app. Schema creation creates the
    /// <c>OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY</c> collection through
    /// the database provider; the data phase registers the collection
    /// information from the same definition file.
    /// </summary>
    /// <param name="phase">The installation phase being executed.</param>
    /// <param name="componentContext">Workspace component context.</param>
    /// <param name="user">Optional user context for the install request.</param>
    /// <returns>
    /// A task carrying the API result for the current installation phase.
    /// </returns>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            // Entries here are definition file names read from the installation storage, which is
            // why they carry the .json extension while the uninstall list uses the bare collection
            // name.
            List<string> componentCollections = new List<string> {
                    "OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY.json"
                };
            switch (phase)
            {
                case OBROVIKInstallationPhase.PreInstall:
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();

                case OBROVIKInstallationPhase.Schema:

                    // Collections are processed in list order and the loop returns the provider's
                    // own failed result at the first error, so any collection created before it
                    // stays in place.
                    foreach (var collection in componentCollections)
                    {
                        var createDBCollection = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                            }
                        };
                        // The definition file is read through the injected field's storage, while
                        // the action itself runs through the context passed in by the installer.
                        var response = await componentContext.Actions.RunAction(createDBCollection);
                        if (!response.Success)
                        {
                            return response;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();

                // The data phase reads the same definition file again and hands it to the
                // collection-information insert, so the schema phase and the data phase have to
                // agree on the same file list.
                case OBROVIKInstallationPhase.Data:

                    foreach (var collection in componentCollections)
                    {
                        var createDBCollection = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                            }
                        };
                        var response = await componentContext.Actions.RunAction(createDBCollection);
                        if (!response.Success)
                        {
                            return response;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();

                default:
                    // Any phase not listed above, and any future phase value, falls through to a
                    // plain success, so unknown phases never fail the install.
                    return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
        }
        catch (Exception ex)
        {
            // Exceptions from reading the definition file or running an action become a generic
            // error carrying only the exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
    /// <summary>
    /// Runs the uninstall phases for this app. Schema uninstall drops the
    /// <c>OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY</c> collection through the
    /// database provider; data uninstall removes the component collection
    /// registration.
    /// </summary>
    /// <param name="phase">The uninstall phase being executed.</param>
    /// <param name="componentContext">Workspace component context.</param>
    /// <returns>
    /// A task carrying the API result for the current uninstall phase.
    /// </returns>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // These are collection names, not file names; each one is used both as the
            // registration name to remove and as the collection to drop.
            List<string> componentCollections = new List<string> {
                    "OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY"
                };
            string componentCode = GetCode();
            switch (phase)
            {
                case OBROVIKUnInstallationPhase.PreUninstall:
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();

                case OBROVIKUnInstallationPhase.Data:

                    // As in install, the loop stops at the first failed removal and returns that
                    // provider result unchanged.
                    foreach (var collection in componentCollections)
                    {
                        var deleteDBCollectionInformation = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = componentCode,
                                CollectionName = collection
                            }
                        };
                        var response = await componentContext.Actions.RunAction(deleteDBCollectionInformation);
                        if (!response.Success)
                        {
                            return response;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();

                case OBROVIKUnInstallationPhase.Schema:
                    // Dropping the collection removes every stored history row, but not the media
                    // records those rows pointed to.
                    foreach (var collection in componentCollections)
                    {
                        var deleteDBCollection = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collection
                            }
                        };
                        var response = await componentContext.Actions.RunAction(deleteDBCollection);
                        if (!response.Success)
                        {
                            return response;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();

                default:
                    // Phases outside the three handled above return a plain uninstalled success
                    // without touching the database.
                    return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Synthesizes speech from the supplied text using the pocket-tts API
    /// and returns the resulting WAV audio as a Base64 payload. When the
    /// current user has the advanced TTS entitlement and is signed in,
    /// the audio is also persisted as a media record and a matching
    /// history row is inserted.
    /// </summary>
    /// <param name="obj">
    /// Request object containing the text, voice URL, and optional file
    /// name used to call the API.
    /// </param>
    /// <returns>
    /// A task carrying the synthesized audio, file metadata, and optional
    /// history identifier on success, or an error result when validation
    /// or the API call fails.
    /// </returns>
    public async Task<APIResult> SynthesizeSpeech(object obj)
    {
        try
        {
            // A payload that cannot be read as the request model gives null here and is answered
            // with the invalid-request error before any external call is made.
            SynthesizeSpeechRequestModel? request = obj.DeserializeSingleValue<SynthesizeSpeechRequestModel>();
            if (request == null)
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_INVALID_REQUEST_DATA.GetAPIResult();
            }

            // Trimming happens before the emptiness check, so "  hi  " is sent as "hi", while
            // null, empty or all-space text returns the text-required error.
            string text = request.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_TEXT_IS_REQUIRED.GetAPIResult();
            }

            // The fallback voice applies only when VoiceUrl is null; a whitespace-only value trims
            // to an empty string and is checked against the supported list as is.
            string voiceUrl = request.VoiceUrl?.Trim() ?? "alba";
            if (!TtsConstants.SupportedVoices.Contains(voiceUrl))
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_INVALID_VOICE.GetAPIResult();
            }

            // Synthesis itself is not tier-gated: every caller who passes validation gets audio,
            // and the tier check further down only decides whether that audio is also saved.
            byte[] wavBytes = await CallTtsApiAsync(text, voiceUrl);
            if (wavBytes.Length == 0)
            {
                // A success status with an empty body is treated as a failure, with the fixed
                // message as the reason, so callers never receive a zero-length clip.
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_API_FAILED.GetAPIResult("Empty audio response");
            }

            // InvariantCulture keeps the digits and separators independent of the server culture;
            // the value has second precision, so two requests with the same voice in the same
            // second produce identical generated names.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The file name and title are built even for callers who never save, because the file
            // name is part of the response in every case.
            string fileName = BuildFileName(request.FileName, voiceUrl, timestamp, WavFormat);
            string title = BuildTitle(request.FileName, text);

            Guid? historyId = null;
            Guid? mediaId = null;
            string? mediaUrl = null;
            bool savedToHistory = false;

            // Saving needs three things in turn: an ADVANCED or higher tier, a resolved user id,
            // and a successful upload; missing any of them leaves all four saved-result values at
            // their null or false defaults.
            if (await GetTtsTier() >= TtsTierLevel.ADVANCED)
            {
                Guid userId = await GetCurrentUserIdAsync();
                // An empty id means the authentication provider returned no user, for example with
                // no HTTP context; the audio is still returned but nothing is stored.
                if (userId != Guid.Empty)
                {
                    // The media record is uploaded before the history row is inserted, because the
                    // row needs the media id as its link.
                    APIResult uploadResult = await UploadAudioAsync(wavBytes, fileName, title, text);
                    if (uploadResult.Success && uploadResult.Data != null)
                    {
                        // The upload result's shape varies, so the id is read through the shared
                        // extractor; if it can't be read as a non-empty GUID, no URL lookup or
                        // history insert happens.
                        Guid uploadedMediaId = ExtractRecordId(uploadResult.Data);
                        if (uploadedMediaId != Guid.Empty)
                        {
                            mediaId = uploadedMediaId;
                            // The URL is only informational: a null result from the lookup still
                            // lets the history insert go ahead.
                            mediaUrl = await GetMediaUrlAsync(uploadedMediaId);

                            APIResult historyInsert = await InsertHistoryRecordAsync(
                                text,
                                voiceUrl,
                                WavFormat,
                                fileName,
                                title,
                                uploadedMediaId,
                                userId);

                            // A failed insert, or one whose id can't be read, leaves
                            // SavedToHistory false and adds no log entry, even though the media
                            // record was uploaded.
                            if (historyInsert.Success && historyInsert.Data != null)
                            {
                                historyId = ExtractRecordId(historyInsert.Data);
                                savedToHistory = historyId != Guid.Empty;
                            }
                        }
                    }
                    else
                    {
                        // This branch runs only when the upload failed or returned no data; the
                        // request still succeeds with unsaved audio.
                        _logger.LogWarning(
                            "Failed to save TTS audio to media for user {UserId}: {Message}",
                            userId,
                            uploadResult.Message);
                    }
                }
            }

            // The audio is always returned inline; Base64 grows it by a third, so a 300,000-byte
            // WAV becomes a 400,000-character string in the response.
            return SuccessCodes.Get().DorravelTtsApp()
                .OBROVIK_APP_DORRAVEL_TTS_SPEECH_SYNTHESIZED
                .GetAPIResult(new
                {
                    FileName = fileName,
                    MimeType = WavContentType,
                    ContentBase64 = Convert.ToBase64String(wavBytes),
                    Format = WavFormat,
                    VoiceUrl = voiceUrl,
                    HistoryId = historyId,
                    MediaId = mediaId,
                    MediaUrl = mediaUrl,
                    SavedToHistory = savedToHistory
                });
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "TTS API request failed");
            Console.WriteLine($"[Error] {ex}");
            // The caller gets the API-failed code without the status text or body that went into
            // the exception, which only reaches the logs.
            return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_API_FAILED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns the current user's synthesis history ordered by most recent
    /// first. Requires the advanced TTS entitlement; callers below that
    /// tier receive an entitlement-insufficient error.
    /// </summary>
    /// <param name="obj">Unused request payload kept for action signature parity.</param>
    /// <returns>
    /// A task carrying a list of history rows (each including
    /// <c>MediaId</c> and a current <c>MediaUrl</c>) on success, or an
    /// error result when the tier check fails.
    /// </returns>
    public async Task<APIResult> GetSynthesisHistory(object obj)
    {
        try
        {
            // Listing is refused outright below ADVANCED, unlike synthesis, which only skips
            // saving.
            APIResult tierValidationResult = await CheckTtsTier(TtsTierLevel.ADVANCED);
            if (!tierValidationResult.Success)
            {
                return tierValidationResult;
            }

            // Rows are already limited to the current user by the query; a failed query is
            // returned to the caller unchanged.
            APIResult historyResult = await GetHistoryRecordsAsync();
            if (!historyResult.Success)
            {
                return historyResult;
            }

            // If the provider's data is not an enumerable of objects, this stays empty and the
            // caller gets a success with an empty list rather than an error.
            List<Dictionary<string, object>> historyItems = new List<Dictionary<string, object>>();

            if (historyResult.Data is IEnumerable<object> records)
            {
                // Sorting uses the default object comparer on the raw CreatedOn values, so they
                // must be mutually comparable; rows without CreatedOn compare as null and end up
                // last in descending order.
                foreach (Dictionary<string, object> record in records.Cast<Dictionary<string, object>>().OrderByDescending(r => r.TryGetValue("CreatedOn", out var v) ? v : null))
                {
                    // A row whose Id is missing or unreadable is still listed, with an empty GUID
                    // as its id.
                    Guid recordId = TryGetRecordGuid(record, "Id", out var idValue) ? idValue : Guid.Empty;

                    Guid? itemMediaId = TryGetRecordGuid(record, "MediaId", out var mid) ? mid : null;
                    string? itemMediaUrl = null;
                    // Each row with a media link costs one extra, sequential URL lookup, so a
                    // 50-row history makes 50 provider calls before the list returns.
                    if (itemMediaId != null && itemMediaId.Value != Guid.Empty)
                    {
                        itemMediaUrl = await GetMediaUrlAsync(itemMediaId.Value);
                    }

                    // Missing keys fall back to empty strings (Format falls back to "wav"), while
                    // a key present with a null value comes through as null, because the
                    // null-conditional ToString yields null.
                    historyItems.Add(new Dictionary<string, object>
                    {
                        ["Id"] = recordId,
                        ["Text"] = record.TryGetValue("Text", out var text) ? text?.ToString() : string.Empty,
                        ["VoiceUrl"] = record.TryGetValue("VoiceUrl", out var voiceUrl) ? voiceUrl?.ToString() : string.Empty,
                        ["Format"] = record.TryGetValue("Format", out var format) ? format?.ToString() : WavFormat,
                        ["FileName"] = record.TryGetValue("FileName", out var fileName) ? fileName?.ToString() : string.Empty,
                        ["Title"] = record.TryGetValue("Title", out var title) ? title?.ToString() : string.Empty,
                        ["MediaId"] = itemMediaId,
                        ["MediaUrl"] = itemMediaUrl,
                        ["CreatedOn"] = record.TryGetValue("CreatedOn", out var createdOn) ? createdOn : null
                    });
                }
            }

            return SuccessCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_HISTORY_LOADED.GetAPIResult(historyItems);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Deletes a single history row and, when linked, its backing media
    /// record. The history row is always removed even when media deletion
    /// fails - the warning is logged and the caller still receives a
    /// success result.
    /// </summary>
    /// <param name="obj">Request object with the history identifier and optional media identifier.</param>
    /// <returns>
    /// A task carrying the API result for the delete operation.
    /// </returns>
    public async Task<APIResult> DeleteSynthesisHistory(object obj)
    {
        try
        {
            // Deletion needs the ADVANCED tier even for rows created while the tier was lower.
            APIResult tierValidationResult = await CheckTtsTier(TtsTierLevel.ADVANCED);
            if (!tierValidationResult.Success)
            {
                return tierValidationResult;
            }

            DeleteSynthesisHistoryRequestModel? request = obj.DeserializeSingleValue<DeleteSynthesisHistoryRequestModel>();
            // An empty id is rejected here, so the lookup and delete below never run without a
            // specific row id.
            if (request == null || request.Id == Guid.Empty)
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_INVALID_REQUEST_DATA.GetAPIResult();
            }

            // Fetching the row first, filtered by both id and the current user, is what ties the
            // delete to ownership: another user's id fails here with not-found before anything is
            // removed.
            APIResult historyResult = await GetHistoryRecordByIdAsync(request.Id);
            if (!historyResult.Success || historyResult.Data == null)
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_HISTORY_NOT_FOUND.GetAPIResult();
            }

            Guid mediaId = Guid.Empty;
            // If the row has no readable media link, the id stays empty and only the history row
            // is deleted.
            if (historyResult.Data is Dictionary<string, object> record &&
                TryGetRecordGuid(record, "MediaId", out Guid mId))
            {
                mediaId = mId;
            }

            var deleteHistoryAction = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            // The delete filters on Id alone; it depends on the owner-scoped
                            // lookup above having already confirmed that this row belongs to the
                            // caller.
                            Name = "Id",
                            Condition = AttributeCondition.Equal,
                            Value = request.Id,
                            CaseSensitive = false
                        }
                    }
                }
            };

            // The history row is removed before its media so that a failed media delete can never
            // leave a row pointing at missing media; a failure here returns before any media is
            // touched.
            APIResult historyDeleteResult = await _componentContext.Actions.RunAction(deleteHistoryAction);
            if (!historyDeleteResult.Success)
            {
                return historyDeleteResult;
            }

            // A media delete failure is logged but doesn't change the result, so the caller can
            // get success while the media record remains.
            if (mediaId != Guid.Empty)
            {
                APIResult mediaDeleteResult = await DeleteMediaAsync(mediaId);
                if (!mediaDeleteResult.Success)
                {
                    _logger.LogWarning(
                        "History {HistoryId} deleted but failed to delete linked media {MediaId}: {Message}",
                        request.Id,
                        mediaId,
                        mediaDeleteResult.Message);
                }
            }

            return SuccessCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_HISTORY_DELETED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Deletes every history row belonging to the current user along with
    /// each row's backing media. Requires the advanced TTS entitlement;
    /// other callers receive an entitlement-insufficient error.
    /// </summary>
    /// <param name="obj">Unused request payload kept for action signature parity.</param>
    /// <returns>
    /// A task carrying the API result for the delete operation.
    /// </returns>
    public async Task<APIResult> DeleteAllSynthesisHistory(object obj)
    {
        try
        {
            APIResult tierValidationResult = await CheckTtsTier(TtsTierLevel.ADVANCED);
            if (!tierValidationResult.Success)
            {
                return tierValidationResult;
            }

            APIResult historyResult = await GetHistoryRecordsAsync();
            if (!historyResult.Success)
            {
                return historyResult;
            }

            // Media ids are collected before the rows are deleted, because once the rows are gone
            // there is no other record of which media they owned.
            List<Guid> mediaIds = new List<Guid>();
            if (historyResult.Data is IEnumerable<object> records)
            {
                foreach (Dictionary<string, object> record in records.Cast<Dictionary<string, object>>())
                {
                    // Rows without a usable media id are skipped, and duplicate ids are kept, so a
                    // shared media id would be deleted twice.
                    if (TryGetRecordGuid(record, "MediaId", out Guid mediaId) && mediaId != Guid.Empty)
                    {
                        mediaIds.Add(mediaId);
                    }
                }
            }

            // The user id is resolved again instead of reused from the fetch, so both calls have
            // to resolve to the same user for the set of rows deleted to match the set of media
            // collected.
            Guid userId = await GetCurrentUserIdAsync();
            var deleteHistoryAction = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "CreatedBy",
                            Condition = AttributeCondition.Equal,
                            Value = userId,
                            CaseSensitive = false
                        }
                    }
                }
            };

            // One conditional delete removes all of the user's rows at once; if it fails, no media
            // is deleted and the provider's result is returned.
            APIResult historyDeleteResult = await _componentContext.Actions.RunAction(deleteHistoryAction);
            if (!historyDeleteResult.Success)
            {
                return historyDeleteResult;
            }

            // Media are deleted one at a time after the rows; each failure is logged and the loop
            // continues, so the call still ends in success.
            foreach (Guid mediaId in mediaIds)
            {
                APIResult mediaDeleteResult = await DeleteMediaAsync(mediaId);
                if (!mediaDeleteResult.Success)
                {
                    _logger.LogWarning(
                        "Failed to delete linked media {MediaId} during delete-all history: {Message}",
                        mediaId,
                        mediaDeleteResult.Message);
                }
            }

            return SuccessCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_ALL_HISTORY_DELETED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns the raw audio bytes (Base64-encoded) for a single history
    /// row, downloaded from the linked media record.
    /// </summary>
    /// <param name="obj">Request object with the history identifier.</param>
    /// <returns>
    /// A task carrying the audio payload on success, or an error result
    /// when the request is invalid, tier check fails, or the audio
    /// cannot be located.
    /// </returns>
    public async Task<APIResult> GetSynthesisHistoryAudio(object obj)
    {
        try
        {
            APIResult tierValidationResult = await CheckTtsTier(TtsTierLevel.ADVANCED);
            if (!tierValidationResult.Success)
            {
                return tierValidationResult;
            }

            // The tier is checked before the payload is read, so callers below ADVANCED get the
            // entitlement error even for an invalid request.
            GetSynthesisHistoryAudioRequestModel? request = obj.DeserializeSingleValue<GetSynthesisHistoryAudioRequestModel>();
            if (request == null || request.Id == Guid.Empty)
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_INVALID_REQUEST_DATA.GetAPIResult();
            }

            APIResult historyResult = await GetHistoryRecordByIdAsync(request.Id);
            if (!historyResult.Success || historyResult.Data == null)
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_HISTORY_NOT_FOUND.GetAPIResult();
            }

            // A row with no media link is reported as not-found rather than as an audio failure,
            // because without a media id there is nothing to download.
            if (historyResult.Data is not Dictionary<string, object> record ||
                !TryGetRecordGuid(record, "MediaId", out Guid mediaId) ||
                mediaId == Guid.Empty)
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_HISTORY_NOT_FOUND.GetAPIResult();
            }

            // A null or empty download becomes the API-failed code with the "Audio not found"
            // reason; an HTTP failure while fetching by URL throws and is caught below as a
            // generic error.
            byte[]? audioBytes = await DownloadMediaBytesAsync(mediaId);
            if (audioBytes == null || audioBytes.Length == 0)
            {
                return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_API_FAILED.GetAPIResult("Audio not found");
            }

            // Both a missing key and a stored null fall back to the default file name.
            string fileName = record.TryGetValue("FileName", out var fileNameObj)
                ? fileNameObj?.ToString() ?? DefaultWavFileName
                : DefaultWavFileName;
            string format = record.TryGetValue("Format", out var formatObj)
                ? formatObj?.ToString() ?? WavFormat
                : WavFormat;

            // The MIME type is built from the stored format, so a row with Format "wav" gives
            // "audio/wav", the same value SynthesizeSpeech reports.
            return SuccessCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_HISTORY_LOADED.GetAPIResult(new Dictionary<string, object>
            {
                ["ContentBase64"] = Convert.ToBase64String(audioBytes),
                ["MimeType"] = $"audio/{format}",
                ["FileName"] = fileName,
                ["Format"] = format
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Inserts a synthesis-history row through the database provider,
    /// recording the resolved user identifier as the row owner.
    /// </summary>
    /// <param name="text">Text that was synthesized.</param>
    /// <param name="voiceUrl">Voice URL used for synthesis.</param>
    /// <param name="format">Audio format identifier.</param>
    /// <param name="fileName">Generated file name.</param>
    /// <param name="title">Display title for the row.</param>
    /// <param name="mediaId">Identifier of the backing media record.</param>
    /// <param name="userId">Identifier of the user who owns the row.</param>
    /// <returns>
    /// A task carrying the database insert result.
    /// </returns>
    private async Task<APIResult> InsertHistoryRecordAsync(
        string text,
        string voiceUrl,
        string format,
        string fileName,
        string title,
        Guid mediaId,
        Guid userId
    )
    {
        // The row's owner is not among the data fields; it travels separately as UserId on the
        // insert model, and the history queries filter on CreatedBy.
        var data = new Dictionary<string, object>
        {
            { "Text", text },
            { "VoiceUrl", voiceUrl },
            { "Format", format },
            { "FileName", fileName },
            { "Title", title },
            { "MediaId", mediaId }
        };

        var dbAction = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY",
                Data = data,
                UserId = userId
            }
        };

        // The provider's result is returned unchanged; SynthesizeSpeech reads the new row id from
        // its data.
        return await _componentContext.Actions.RunAction(dbAction);
    }

    /// <summary>
    /// Fetches the history rows created by the current user.
    /// </summary>
    /// <returns>
    /// A task carrying the database get-records result.
    /// </returns>
    private async Task<APIResult> GetHistoryRecordsAsync()
    {
        // With no resolved user the filter compares CreatedBy against an empty GUID instead of
        // being dropped.
        Guid userId = await GetCurrentUserIdAsync();

        DatabaseQuerySearchItem checkDataAction = new DatabaseQuerySearchItem
        {
            Name = "CreatedBy",
            CaseSensitive = false,
            Condition = AttributeCondition.Equal,
            Value = userId
        };

        List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem> { checkDataAction };

        var dbAction = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY",
                Parameters = conditions,
                SelectSettings = new SelectSettings()
            }
        };

        // Both GetSynthesisHistory and DeleteAllSynthesisHistory start from this result, so any
        // change to its filter changes what is listed and what is bulk-deleted.
        return await _componentContext.Actions.RunAction(dbAction);
    }

    /// <summary>
    /// Fetches a single history row by identifier scoped to the current
    /// user so other users' rows are never returned.
    /// </summary>
    /// <param name="id">Identifier of the history row to retrieve.</param>
    /// <returns>
    /// A task carrying the matching row on success, or an error result
    /// when no row is found.
    /// </returns>
    private async Task<APIResult> GetHistoryRecordByIdAsync(Guid id)
    {
        Guid userId = await GetCurrentUserIdAsync();

        var dbAction = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_APP_DORRAVEL_TTS_SYNTHESIS_HISTORY",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        // Both conditions go into one query, so a row is returned only when its id
                        // matches and it was created by the current user.
                        Name = "Id",
                        Condition = AttributeCondition.Equal,
                        Value = id,
                        CaseSensitive = false
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                        CaseSensitive = false
                    }
                },
                SelectSettings = new SelectSettings()
            }
        };

        APIResult result = await _componentContext.Actions.RunAction(dbAction);
        // A success with no rows, or with data of another shape, falls through to the not-found
        // error, so callers never receive a success with null data.
        if (result.Success && result.Data is IEnumerable<object> enumerable)
        {
            // The cast throws if an element is not a string-keyed dictionary; callers catch that
            // and return a generic error.
            var record = enumerable.Cast<Dictionary<string, object>>().FirstOrDefault();
            if (record != null)
            {
                return SuccessCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_HISTORY_LOADED.GetAPIResult(record);
            }
        }

        return ErrorCodes.Get().DorravelTtsApp().OBROVIK_APP_DORRAVEL_TTS_HISTORY_NOT_FOUND.GetAPIResult();
    }

    /// <summary>
    /// Resolves the identifier of the current authenticated user via the
    /// authentication provider. Returns <see cref="Guid.Empty"/> when the
    /// provider returns no user identifier.
    /// </summary>
    /// <returns>A task carrying the current user identifier.</returns>
    private async Task<Guid> GetCurrentUserIdAsync()
    {
        var getUserAction = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetUserId,
            Data = new GetUserIdModel
            {
                User = _httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal()
            }
        };

        APIResult result = await _componentContext.Actions.RunAction(getUserAction);
        if (result.Success && result.Data != null)
        {
            // The data is unboxed directly, so it must be a boxed Guid; any other type throws an
            // invalid-cast exception, which the public methods turn into a generic error.
            return (Guid)result.Data;
        }
        return Guid.Empty;
    }

    /// <summary>
    /// Resolves the caller's TTS entitlement by reading the
    /// <c>OBROVIK_TTS_TIER</c> entitlement through the platform entitlements
    /// service and projecting its value onto <see cref="TtsTierLevel"/>.
    /// Unknown values default to <see cref="TtsTierLevel.NONE"/>.
    /// </summary>
    /// <returns>
    /// A task carrying the resolved <see cref="TtsTierLevel"/>.
    /// </returns>
    private async Task<TtsTierLevel> GetTtsTier()
    {
        // The tier is fetched from the entitlements service on every call rather than cached, so a
        // plan change takes effect on the next request.
        var entitlement = await _obrovikEntitlements.GetEntitlementByCode("OBROVIK_TTS_TIER");
        if (entitlement == null)
        {
            return TtsTierLevel.NONE;
        }

        // Normalizing first makes the match tolerant of case and padding: " advance " trims and
        // uppercases to "ADVANCE", which maps to ADVANCED.
        string tierValue = entitlement.Value?.ToString()?.Trim()?.ToUpperInvariant() ?? string.Empty;
        return tierValue switch
        {
            "BASIC" => TtsTierLevel.BASIC,
            "ADVANCED" => TtsTierLevel.ADVANCED,
            "ADVANCE" => TtsTierLevel.ADVANCED,
            _ => TtsTierLevel.NONE
        };
    }

    /// <summary>
    /// Verifies that the resolved tier is at least the required level.
    /// Blocks when no entitlement exists or when the resolved tier is
    /// lower than the required level.
    /// </summary>
    /// <param name="requiredTier">Minimum tier required for the caller.</param>
    /// <param name="featureName">
    /// Optional label for the feature being gated; used in the
    /// rejection message when the caller is blocked.
    /// </param>
    /// <returns>
    /// A task carrying a success result with the resolved tier data when
    /// the check passes, or an entitlement-insufficient error result
    /// otherwise.
    /// </returns>
    private async Task<APIResult> CheckTtsTier(TtsTierLevel requiredTier, string? featureName = null)
    {
        TtsTierLevel currentTier = await GetTtsTier();
        // NONE is handled before the comparison so that callers with no plan at all get a distinct
        // message rather than an upgrade prompt.
        if (currentTier == TtsTierLevel.NONE)
        {
            return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult("Text to Speech is not allowed in your plan.");
        }

        // The comparison relies on the numeric order of the TtsTierLevel values, the same order
        // that SynthesizeSpeech's >= check relies on.
        if (currentTier < requiredTier)
        {
            // With no feature name, as in every call in this class, a BASIC caller needing
            // ADVANCED reads "Your plan does not allow this feature. Upgrade to ADVANCED or
            // higher."
            string featureLabel = string.IsNullOrWhiteSpace(featureName) ? "this feature" : featureName;
            return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult(
                $"Your plan does not allow {featureLabel}. Upgrade to {requiredTier} or higher.");
        }

        // Callers only check Success, so the resolved tier in the data is informational.
        return SuccessCodes.Get().Core().ENTITLEMENT_VERIFIED.GetAPIResult(new { CurrentTier = currentTier.ToString() });
    }

    /// <summary>
    /// Extracts a record identifier from a database action result. The
    /// Media and Database providers may return the value wrapped in a
    /// dictionary, as a bare <see cref="Guid"/>, or as a string - this
    /// helper normalizes all three shapes.
    /// </summary>
    /// <param name="data">Raw action result payload.</param>
    /// <returns>The normalized identifier, or <see cref="Guid.Empty"/>.</returns>
    private static Guid ExtractRecordId(object data)
    {
        // A dictionary is checked first, so an upload or insert result shaped like a row yields
        // its Id; an empty Id there falls through to the next checks.
        if (data is Dictionary<string, object> record &&
            TryGetRecordGuid(record, "Id", out Guid id))
        {
            return id;
        }

        // A boxed Guid is returned as is, even when it is empty.
        if (data is Guid guidValue)
        {
            return guidValue;
        }

        // Anything else is read through its string form; a result that doesn't parse, such as a
        // status message, gives an empty GUID, which every caller treats as no id.
        return Guid.TryParse(data?.ToString(), out Guid parsed)
            ? parsed
            : Guid.Empty;
    }

    /// <summary>
    /// Extracts a GUID from a record dictionary, handling three shapes the
    /// database provider may emit:
    /// native <see cref="Guid"/> values, nested dictionaries with an
    /// <c>Id</c> key, and string-form values that <see cref="Guid.TryParse(string?, out Guid)"/>
    /// can convert.
    /// </summary>
    /// <param name="record">Source record.</param>
    /// <param name="key">Name of the attribute to read.</param>
    /// <param name="value">Output GUID value when the helper returns <c>true</c>.</param>
    /// <returns>
    /// <c>true</c> when a non-empty identifier was found; <c>false</c>
    /// otherwise.
    /// </returns>
    private static bool TryGetRecordGuid(Dictionary<string, object> record, string key, out Guid value)
    {
        // The out value is reset first so that every false return leaves it empty, even when
        // parsing fails part-way.
        value = Guid.Empty;
        if (!record.TryGetValue(key, out object? obj) || obj == null)
        {
            return false;
        }

        // A stored empty GUID counts as absent: the value is set but false is returned.
        if (obj is Guid guid)
        {
            value = guid;
            return value != Guid.Empty;
        }

        // Nested values are followed only through their Id key, recursively, so {"MediaId": {"Id":
        // "<guid>"}} resolves to that inner GUID.
        if (obj is Dictionary<string, object> nestedRecord &&
            TryGetRecordGuid(nestedRecord, "Id", out Guid nestedId))
        {
            value = nestedId;
            return value != Guid.Empty;
        }

        // Dictionary implementations other than Dictionary<string, object> are copied into one so
        // the same recursive lookup can read them.
        if (obj is IDictionary<string, object> nestedDict &&
            TryGetRecordGuid(nestedDict.ToDictionary(pair => pair.Key, pair => pair.Value), "Id", out Guid nestedDictId))
        {
            value = nestedDictId;
            return value != Guid.Empty;
        }

        // The final fallback parses the value's string form, which covers GUIDs stored as text;
        // any other value returns false.
        return Guid.TryParse(obj.ToString(), out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Builds the final file name, sanitizing the optional custom name
    /// and falling back to a generated <c>tts_&lt;voice&gt;_&lt;timestamp&gt;.&lt;ext&gt;</c> pattern.
    /// </summary>
    /// <param name="customFileName">Optional caller-provided base name.</param>
    /// <param name="voiceUrl">URL of the synthesis voice.</param>
    /// <param name="timestamp">UTC timestamp of the synthesis (formatted as <c>yyyyMMdd-HHmmss</c>).</param>
    /// <param name="extension">File-system extension without the dot (e.g. <c>wav</c>).</param>
    /// <returns>The final file name with extension.</returns>
    private static string BuildFileName(string? customFileName, string voiceUrl, string timestamp, string extension)
    {
        // A custom name overrides the generated pattern; " my/clip " trims and sanitizes to
        // "my_clip", giving "my_clip.wav".
        if (!string.IsNullOrWhiteSpace(customFileName))
        {
            string safeBase = SanitizeFileName(customFileName.Trim());
            if (!string.IsNullOrWhiteSpace(safeBase))
            {
                // The extension is always appended, so a custom name that already ends in ".wav"
                // becomes "name.wav.wav".
                return $"{safeBase}.{extension}";
            }
        }

        // The voice value goes into the name unsanitized; with voice "alba" the result is
        // "tts_alba_" followed by the timestamp and ".wav".
        return $"tts_{voiceUrl}_{timestamp}.{extension}";
    }

    /// <summary>
    /// Builds the display title stored against the media record and
    /// history row, preferring the caller-provided file name when present.
    /// Truncates long text passages at 80 characters with an ellipsis.
    /// </summary>
    /// <param name="customFileName">Optional caller-provided display name.</param>
    /// <param name="text">Synthesized text used as the fallback title.</param>
    /// <returns>The resolved display title.</returns>
    private static string BuildTitle(string? customFileName, string text)
    {
        if (!string.IsNullOrWhiteSpace(customFileName))
        {
            // A custom name wins over the text and is sanitized but not truncated, so the title
            // never carries an extension.
            return SanitizeFileName(customFileName.Trim());
        }

        string cleanText = text.Trim();
        // The 80-character cut is exact: an 80-character text is kept whole, while a 100-character
        // text becomes its first 80 characters plus "...", 83 in all.
        return cleanText.Length <= 80
            ? cleanText
            : cleanText[..80] + "...";
    }

    /// <summary>
    /// Replaces every invalid file-name character with an underscore and
    /// returns the trimmed result.
    /// </summary>
    /// <param name="value">Raw candidate name.</param>
    /// <returns>The sanitized name.</returns>
    private static string SanitizeFileName(string value)
    {
        // The invalid set depends on the platform: on Unix only '/' and the null character are
        // replaced, so "a:b" stays "a:b" there but becomes "a_b" on Windows.
        foreach (char invalidChar in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidChar, '_');
        }

        // The final trim removes only whitespace that the replacements left at either end;
        // underscores are kept.
        return value.Trim();
    }

    /// <summary>
    /// Wraps the WAV bytes in a multipart <see cref="Microsoft.AspNetCore.Http.FormFile"/>
    /// and forwards it to the Media component for persistence.
    /// </summary>
    /// <param name="wavBytes">Synthesized audio content.</param>
    /// <param name="fileName">Generated file name.</param>
    /// <param name="title">Display title stored with the media record.</param>
    /// <param name="description">Media description (reuses the source text).</param>
    /// <returns>
    /// A task carrying the media-upload result.
    /// </returns>
    private async Task<APIResult> UploadAudioAsync(byte[] wavBytes, string fileName, string title, string description)
    {
        // The stream is disposed when this method returns, which happens only after the awaited
        // upload, so the media provider must finish reading it within that call.
        using var localStream = new MemoryStream(wavBytes);
        // "FormFile" is the form field name and fileName is the name the media record receives;
        // the length covers the whole byte array.
        var file = new FormFile(localStream, 0, wavBytes.Length, "FormFile", fileName)
        {
            Headers = new HeaderDictionary(),
            ContentType = WavContentType
        };

        // The upload marks the media as private and reuses the full, untruncated source text as
        // its description.
        var uploadData = new Dictionary<string, object>
        {
            ["FileName"] = fileName,
            ["Title"] = title,
            ["Description"] = description,
            ["Caption"] = string.Empty,
            ["Visibility"] = "Private"
        };

        var uploadAction = new TalteRexComponentFormActionRequest
        {
            Action = Actions.Get().Provider().Media().UploadMedia,
            Data = uploadData,
            FormFile = file
        };

        // Form actions go through a separate runner from the plain database and media actions,
        // because the request carries the file itself.
        return await _componentContext.Actions.RunFormAction(uploadAction);
    }

    /// <summary>
    /// Fetches the media provider's URL for a media record.
    /// </summary>
    /// <param name="mediaId">Identifier of the media record.</param>
    /// <returns>
    /// A task carrying the URL, or <c>null</c> when the media record
    /// cannot be resolved.
    /// </returns>
    private async Task<string?> GetMediaUrlAsync(Guid mediaId)
    {
        var getUrlAction = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Media().GetMediaUrlById,
            Data = new GetMediaUrlByIdModel
            {
                Id = mediaId
            }
        };

        APIResult result = await _componentContext.Actions.RunAction(getUrlAction);
        // Any failure, or data that isn't a string, gives null, which callers pass on as a missing
        // URL rather than an error.
        return result.Success ? result.Data as string : null;
    }

    /// <summary>
    /// Deletes the backing media record via the media provider.
    /// </summary>
    /// <param name="mediaId">Identifier of the media record.</param>
    /// <returns>A task carrying the API result of the delete call.</returns>
    private async Task<APIResult> DeleteMediaAsync(Guid mediaId)
    {
        var deleteAction = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Media().DeleteMedia,
            Data = new DeleteMediaModel
            {
                Id = mediaId
            }
        };

        // The provider's result is returned unchanged; both delete flows treat its failure as a
        // warning only.
        return await _componentContext.Actions.RunAction(deleteAction);
    }

    /// <summary>
    /// Downloads raw media bytes via the media provider, preferring inline
    /// bytes when present and falling back to a URL download over HTTP.
    /// </summary>
    /// <param name="mediaId">Identifier of the media record.</param>
    /// <returns>
    /// A task carrying the downloaded bytes, or <c>null</c> when the
    /// download fails or the returned content is empty.
    /// </returns>
    private async Task<byte[]?> DownloadMediaBytesAsync(Guid mediaId)
    {
        var downloadAction = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Media().Download,
            Data = new DownloadMediaModel
            {
                Id = mediaId
            }
        };

        APIResult downloadResult = await _componentContext.Actions.RunAction(downloadAction);
        if (!downloadResult.Success)
        {
            return null;
        }

        // Any other shape of download data counts as no audio and returns null, not an error.
        if (downloadResult.Data is not FileContentResult fileResult)
        {
            return null;
        }

        // Inline bytes take priority, and an empty array is treated as absent so that the URL can
        // still be tried.
        if (fileResult.BytesResult is not null && fileResult.BytesResult.Length > 0)
        {
            return fileResult.BytesResult;
        }

        if (!string.IsNullOrWhiteSpace(fileResult.UrlResult))
        {
            // The URL is fetched with the shared client and its five-minute timeout; a non-success
            // status throws instead of returning null.
            return await HttpClient.GetByteArrayAsync(fileResult.UrlResult);
        }

        return null;
    }

    /// <summary>
    /// Posts the supplied text and voice to the pocket-tts endpoint as a
    /// multipart form and returns the resulting WAV bytes.
    /// </summary>
    /// <param name="text">Text to synthesize.</param>
    /// <param name="voiceUrl">Selected voice URL.</param>
    /// <returns>A task carrying the WAV bytes returned by the API.</returns>
    /// <exception cref="HttpRequestException">
    /// Thrown when the API responds with a non-success status code.
    /// </exception>
    private async Task<byte[]> CallTtsApiAsync(string text, string voiceUrl)
    {
        // Disposing the multipart content also disposes the two string parts added to it.
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(text), FormFieldText);
        content.Add(new StringContent(voiceUrl), FormFieldVoiceUrl);

        // Every synthesis request goes to this single endpoint; the environment setting can point it elsewhere.
        string apiUrl = _componentContext.Environment.GetEnv("OBROVIK_APP_DORRAVEL_TTS_API_URL") ?? "https://speech-api.example/tts";

        // The response is disposed at method end, after its body has been read either into the
        // error message or into the returned bytes.
        using var response = await HttpClient.PostAsync(apiUrl, content);

        if (!response.IsSuccessStatusCode)
        {
            // The error body is read in full and embedded in the exception message, together with
            // the numeric status code.
            string errorContent = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException(
                $"TTS API returned {(int)response.StatusCode}: {errorContent}");
        }

        // The body is returned without any check that it is WAV data; only an empty body is
        // rejected, by SynthesizeSpeech.
        return await response.Content.ReadAsByteArrayAsync();
    }
}
