/*
 * Exposes speech-to-text actions that first confirm the OBROVIK_STT_TIER entitlement. They then gather
 * audio bytes either from an uploaded form file or from a stored media record, and send both into
 * TranscribeBytesAsync. That method posts a multipart request to the configured transcription
 * endpoint and reshapes the verbose JSON reply into a dictionary of text, language, durations and
 * trimmed segments. Stored media comes through the media provider, which returns either raw bytes
 * or a URL that is tried first with the caller's credentials and then anonymously. The endpoint
 * URL and key are read from component config on every call, and one static HttpClient with a
 * ten-minute timeout serves the transcription, configuration test and anonymous media requests.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using TalteRex.App.Dorravel.Stt.Constants;
using TalteRex.App.Dorravel.Stt.Enums;
using TalteRex.App.Dorravel.Stt.Extensions;
using TalteRex.App.Dorravel.Stt.Interfaces;
using TalteRex.App.Dorravel.Stt.Models;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Dorravel.Stt;

/// <summary>
/// Each public action returns an APIResult instead of throwing; the try blocks turn unexpected
/// exceptions into the generic error code carrying the exception message.
/// </summary>
public class SttApp : TalteRexAppBase, ISttApp
{
    /// <summary>
    /// Supplies config, secrets, provider actions and the credentialed HTTP helper; every settings
    /// and storage access in this class goes through it.
    /// </summary>
    private readonly IComponentContext _componentContext;
    /// <summary>
    /// Source of the OBROVIK_STT_TIER entitlement read by GetSttTier, which gates every public action.
    /// </summary>
    private readonly IHWSEntitlements _obrovikEntitlements;
    private readonly ILogger<SttApp> _logger;
    /// <summary>
    /// Used only by CallerId to read the current request's user, and it is not null-checked in the
    /// constructor.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    // Transcriptions of long recordings can take a while, so do not reuse the 100s default.
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Property matching ignores case, so both the transcription reply and the error reply
    /// deserialize however the service capitalizes its field names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Only the component context and the entitlements are required; either one missing throws at
    /// construction, while the accessor and logger are stored as given.
    /// </summary>
    public SttApp(IComponentContext componentContext, IHWSEntitlements obrovikEntitlements,
        IHttpContextAccessor httpContextAccessor,
        ILogger<SttApp> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _componentContext = componentContext
            ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SttApp");
        _obrovikEntitlements = obrovikEntitlements
            ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in SttApp");
        _logger = logger;
    }

    /// <summary>
    /// The code doubles as the scope key for every config and secret read or written below, so
    /// changing it would leave previously saved settings unread.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_APP_DORRAVEL_STT";
    }

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Only non-blank values are written, so an empty or missing entry keeps the stored value
    /// instead of clearing it. The URL goes to plain config and the key to the secret store, both
    /// trimmed, and the async setters are blocked on because this override is synchronous.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // A null dictionary is treated as empty, so nothing is saved and the method still reports
        // success.
        configs ??= new Dictionary<string, object>();

        var apiUrl = configs.GetValueOrDefault("OBROVIK_APP_DORRAVEL_STT_API_URL")?.ToString();
        if (!string.IsNullOrWhiteSpace(apiUrl))
        {
            _componentContext.Config
                .SetConfig(GetCode(), "OBROVIK_APP_DORRAVEL_STT_API_URL", apiUrl.Trim())
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }

        var apiKey = configs.GetValueOrDefault("OBROVIK_APP_DORRAVEL_STT_API_KEY")?.ToString();
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            _componentContext.Config
                .SetSecret(GetCode(), "OBROVIK_APP_DORRAVEL_STT_API_KEY", apiKey.Trim())
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Values passed in take precedence over stored ones, so unsaved settings can be tested; blank
    /// entries fall back to the stored URL and key, and the URL in turn to the built-in default.
    /// </summary>
    public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
    {
        try
        {
            configs ??= new Dictionary<string, object>();

            var apiUrl = configs.GetValueOrDefault("OBROVIK_APP_DORRAVEL_STT_API_URL")?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                apiUrl = GetApiUrl();
            }

            var apiKey = configs.GetValueOrDefault("OBROVIK_APP_DORRAVEL_STT_API_KEY")?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                apiKey = GetApiKey();
            }

            // Checked after the fallback, so the test fails only when neither the request nor the
            // secret store holds a key.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult("An API key is required.");
            }

            // A relative or malformed value, such as a host name without a scheme, is rejected
            // here before any request is sent.
            if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri? transcriptionsUri))
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(
                    $"'{apiUrl}' is not a valid absolute URL.");
            }

            // The test probes the models listing rather than transcribing, so no audio is needed.
            var modelsUrl = BuildModelsUrl(transcriptionsUri);

            using var request = new HttpRequestMessage(HttpMethod.Get, modelsUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            using var response = await HttpClient.SendAsync(request);
            // Only 401 and 403 fail the test. Any other non-success status, such as a 404 from a
            // wrong path, is logged and the method still reports success.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(
                    "The API rejected the key. Check the token and try again.");
            }
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("STT configuration test returned {StatusCode} from {Url}",
                    (int)response.StatusCode, modelsUrl);
            }

            return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and header problems all land here and are reported as an
            // invalid configuration without detail.
            Console.WriteLine($"[Error] {ex}");
            return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult();
        }
    }

    /// <summary>
    /// No schema or data work is done for this app; each phase reports its matching success code,
    /// and any other phase reports the component as installed.
    /// </summary>
    public override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext,
        Dictionary<string, object>? user = null)
    {
        var result = phase switch
        {
            OBROVIKInstallationPhase.PreInstall => SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult(),
            OBROVIKInstallationPhase.Schema => SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult(),
            OBROVIKInstallationPhase.Data => SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult(),
            _ => SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult()
        };

        return Task.FromResult(result);
    }

    /// <summary>
    /// Like Install, every phase succeeds without touching data or schema.
    /// </summary>
    public override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        var result = phase switch
        {
            OBROVIKUnInstallationPhase.PreUninstall => SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult(),
            OBROVIKUnInstallationPhase.Data => SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult(),
            OBROVIKUnInstallationPhase.Schema => SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult(),
            _ => SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult()
        };

        return Task.FromResult(result);
    }

    /// <summary>
    /// Transcribes an uploaded audio file that has not been stored yet.
    /// </summary>
    public async Task<APIResult> TranscribeAudio(TranscribeAudioRequestModel request, IFormFile formFile)
    {
        try
        {
            // The entitlement check runs before any input validation, so a caller without the plan
            // gets the entitlement error even for an empty upload.
            var tierCheck = await CheckSttTier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            if (formFile == null || formFile.Length == 0)
            {
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_AUDIO_IS_REQUIRED.GetAPIResult();
            }

            // 104857600 bytes is 100 × 1024 × 1024, the 100 MB named in the message; the size is
            // read from the form file, so an oversized upload is rejected before it is copied into
            // memory.
            if (formFile.Length > 104857600L)
            {
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_FILE_TOO_LARGE
                    .GetAPIResult($"{100L} MB");
            }

            // A missing request model means no language and no name override, so the language is
            // auto-detected and the upload's own file name is used.
            request ??= new TranscribeAudioRequestModel();

            // Language is validated before the upload is buffered, so an unsupported code costs no
            // copy.
            if (!TryResolveLanguage(request.Language, out var language))
            {
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA
                    .GetAPIResult($"Unsupported language '{request.Language}'.");
            }

            byte[] audioBytes;
            // The whole upload is buffered because the multipart request is built from a byte
            // array.
            await using (var stream = new MemoryStream())
            {
                await formFile.CopyToAsync(stream);
                audioBytes = stream.ToArray();
            }

            // Preference runs from the name in the request to the uploaded file name to the
            // literal audio, each trimmed.
            var fileName = FirstNonEmpty(request.FileName, formFile.FileName, "audio");
            return await TranscribeBytesAsync(audioBytes, fileName, formFile.ContentType, language);
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Transcribes an audio record that has already been stored through the media provider.
    /// </summary>
    public async Task<APIResult> TranscribeMedia(object obj)
    {
        try
        {
            // Same entitlement gate as the upload path.
            var tierCheck = await CheckSttTier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            // An empty MediaId is treated the same as a missing request.
            var request = ActionHelper.DeserializeSingleValue<TranscribeMediaRequestModel>(obj);
            if (request == null || request.MediaId == Guid.Empty)
            {
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA.GetAPIResult();
            }

            if (!TryResolveLanguage(request.Language, out var language))
            {
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA
                    .GetAPIResult($"Unsupported language '{request.Language}'.");
            }

            // Private media may only be transcribed by its owner.
            if (!await CallerMayUseMedia(request.MediaId))
            {
                // A failed lookup and a permission refusal both return not found, so the response
                // does not reveal whether private media exists.
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_NOT_FOUND.GetAPIResult();
            }

            // Runs only after the permission check. A provider failure or unreadable URL yields
            // null, while a rejected anonymous fetch throws HttpRequestException to the first
            // catch below.
            var audioBytes = await DownloadMediaBytesAsync(request.MediaId);
            if (audioBytes == null || audioBytes.Length == 0)
            {
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_NOT_FOUND.GetAPIResult();
            }

            // Unlike the upload path, this limit can only be enforced after the full file is in
            // memory.
            if (audioBytes.Length > 104857600L)
            {
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_FILE_TOO_LARGE
                    .GetAPIResult($"{100L} MB");
            }

            // GetMediaFileNameAsync returns null only when the lookup fails or yields no record;
            // otherwise FirstNonEmpty already falls back to audio.
            var fileName = await GetMediaFileNameAsync(request.MediaId) ?? "audio";
            // No content type is known for stored media, so CallWhisperApiAsync sends it as
            // application/octet-stream.
            return await TranscribeBytesAsync(audioBytes, fileName, null, language);
        }
        catch (HttpRequestException ex)
        {
            // Only download failures reach this handler, because TranscribeBytesAsync catches
            // HttpRequestException from the transcription call itself and returns API_FAILED.
            _logger.LogError(ex, "Could not read media audio from storage");
            Console.WriteLine($"[Error] {ex}");
            return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_UNAVAILABLE.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Lists the caller's audio media records for the "pick from media files" flow.
    /// </summary>
    public async Task<APIResult> GetAudioMedia(object obj)
    {
        try
        {
            // Listing also requires the plan, so the picker stays empty for callers without it.
            var tierCheck = await CheckSttTier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            // The provider is asked for audio records only; visibility filtering happens below,
            // after the records are returned.
            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Media().GetMediaByType,
                Data = new GetMediaByTypeModel { MediaType = "Audio" }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest);
            if (!result.Success)
            {
                _logger.LogWarning("Failed to list audio media: {Message}", result.Message);
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_UNAVAILABLE
                    .GetAPIResult(result.Message);
            }

            // Only expose the fields the UI needs.
            var mediaFiles = new List<Dictionary<string, object?>>();
            // Data that is not an enumerable yields an empty list with the success code rather
            // than an error.
            if (result.Data is IEnumerable<object> records)
            {
                // Resolved once outside the loop; a null id means every private record is filtered
                // out.
                var callerId = CallerId();
                foreach (var record in records.OfType<Dictionary<string, object>>().Where(r => MayUseMedia(r, callerId)))
                {
                    // Records whose Id is missing, empty or unparseable are skipped, since such an
                    // item could not be passed back to TranscribeMedia.
                    var id = TryGetRecordGuid(record, "Id", out var parsedId) ? parsedId : Guid.Empty;
                    if (id == Guid.Empty)
                    {
                        continue;
                    }

                    // The provider's URL key is re-exposed as Url, and absent fields become null
                    // rather than being omitted.
                    mediaFiles.Add(new Dictionary<string, object?>
                    {
                        ["Id"] = id,
                        ["Name"] = GetRecordString(record, "Name"),
                        ["Title"] = GetRecordString(record, "Title"),
                        ["Url"] = GetRecordString(record, "URL"),
                        ["CreatedOn"] = record.TryGetValue("CreatedOn", out var createdOn) ? createdOn : null
                    });
                }
            }

            return SuccessCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_LOADED
                .GetAPIResult(mediaFiles);
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Shared tail of both transcription paths. The key is checked first; the URL always resolves,
    /// to the default when none is configured.
    /// </summary>
    private async Task<APIResult> TranscribeBytesAsync(byte[] audioBytes, string fileName, string? contentType,
        string? language)
    {
        var apiKey = GetApiKey();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_NOT_CONFIGURED.GetAPIResult();
        }

        var apiUrl = GetApiUrl();

        try
        {
            // The catches below map transport failures and non-success statuses, the ten-minute
            // timeout, and unparseable replies to API_FAILED; any other exception propagates to
            // the calling action's generic handler.
            var response = await CallWhisperApiAsync(audioBytes, fileName, contentType, language, apiKey, apiUrl);

            // A reply without segments yields an empty list, so callers always receive a Segments
            // entry; each segment's text is trimmed.
            var segments = (response.Segments ?? new List<WhisperSegment>()).Select(segment => new Dictionary<string, object?>
            {
                ["Id"] = segment.Id,
                ["Start"] = segment.Start,
                ["End"] = segment.End,
                ["Text"] = segment.Text?.Trim() ?? string.Empty
            }).ToList();

            // Language, probability and durations are passed through as the service reported them,
            // possibly null; FileName echoes the name sent to the service.
            var data = new Dictionary<string, object?>
            {
                ["Text"] = response.Text?.Trim() ?? string.Empty,
                ["Language"] = response.Language,
                ["LanguageProbability"] = response.LanguageProbability,
                ["Duration"] = response.Duration,
                ["DurationAfterVad"] = response.DurationAfterVad,
                ["Segments"] = segments,
                ["FileName"] = fileName
            };

            return SuccessCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_TRANSCRIBED.GetAPIResult(data);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Whisper API request failed");
            Console.WriteLine($"[Error] {ex}");
            return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_API_FAILED.GetAPIResult();
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient reports its own timeout as TaskCanceledException, which is why this is
            // caught apart from HttpRequestException.
            _logger.LogError(ex, "Whisper API request timed out");
            return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_API_FAILED
                .GetAPIResult("The transcription request timed out.");
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogError(ex, "Could not parse the Whisper API response");
            Console.WriteLine($"[Error] {ex}");
            return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_API_FAILED.GetAPIResult();
        }
    }

    /// <summary>
    /// Builds the multipart body: the audio under file, response_format set to verbose_json so
    /// segments and durations are returned, and language only when one was resolved, otherwise the
    /// service chooses.
    /// </summary>
    private static async Task<WhisperTranscriptionResponse> CallWhisperApiAsync(byte[] audioBytes, string fileName,
        string? contentType, string? language, string apiKey, string apiUrl)
    {
        using var content = new MultipartFormDataContent();

        var fileContent = new ByteArrayContent(audioBytes);
        // A missing or unparseable content type, such as the null passed for stored media, falls
        // back to application/octet-stream.
        if (!string.IsNullOrWhiteSpace(contentType) && MediaTypeHeaderValue.TryParse(contentType, out var mediaType))
        {
            fileContent.Headers.ContentType = mediaType;
        }
        else
        {
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        content.Add(fileContent, "file", fileName);
        content.Add(new StringContent("verbose_json"), "response_format");
        if (!string.IsNullOrWhiteSpace(language))
        {
            content.Add(new StringContent(language), "language");
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, apiUrl);
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        httpRequest.Content = content;

        using var response = await HttpClient.SendAsync(httpRequest);
        // The body is read before the status check so that error replies can be turned into a
        // readable message.
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var detail = ExtractErrorDetail(responseBody);
            // Thrown as HttpRequestException so TranscribeBytesAsync reports it like a network
            // failure; the message reads, for example, Whisper API returned 400 followed by the
            // extracted detail.
            throw new HttpRequestException($"Whisper API returned {(int)response.StatusCode}: {detail}");
        }

        // A body of the JSON literal null deserializes to null and is turned into a JsonException,
        // which is also reported as API_FAILED.
        return System.Text.Json.JsonSerializer.Deserialize<WhisperTranscriptionResponse>(responseBody, JsonOptions)
            ?? throw new System.Text.Json.JsonException("The Whisper API returned an empty response.");
    }

    /// <summary>
    /// Read on every call, so a saved change applies to the next request; a blank setting falls
    /// back to the built-in endpoint.
    /// </summary>
    private string GetApiUrl()
    {
        var configured = _componentContext.Config.GetConfig(GetCode(), "OBROVIK_APP_DORRAVEL_STT_API_URL")
            .ConfigureAwait(false).GetAwaiter().GetResult()?.ToString();

        return string.IsNullOrWhiteSpace(configured)
            ? "https://whisper-stt.example/v1/audio/transcriptions"
            : configured.Trim();
    }

    /// <summary>
    /// Returns null for a missing or blank secret, so callers test a single condition.
    /// </summary>
    private string? GetApiKey()
    {
        var secret = _componentContext.Config.GetSecret(GetCode(), "OBROVIK_APP_DORRAVEL_STT_API_KEY")
            .ConfigureAwait(false).GetAwaiter().GetResult();

        return string.IsNullOrWhiteSpace(secret) ? null : secret.Trim();
    }

    /// <summary>
    /// Derives the models listing from the transcription endpoint. A path ending in
    /// /v1/audio/transcriptions, in any case and with or without a trailing slash, keeps everything
    /// before that suffix and gains /models, giving /v1/models. Any other path is discarded and
    /// /v1/models is appended to scheme and authority, which keeps a non-default port.
    /// </summary>
    private static string BuildModelsUrl(Uri transcriptionsUrl)
    {
        var url = transcriptionsUrl.ToString().TrimEnd('/');
        const string transcriptionsPath = "/audio/transcriptions";
        if (url.EndsWith(transcriptionsPath, StringComparison.OrdinalIgnoreCase))
        {
            return string.Concat(url.AsSpan(0, url.Length - transcriptionsPath.Length), "/models");
        }

        return $"{transcriptionsUrl.Scheme}://{transcriptionsUrl.Authority}/v1/models";
    }

    /// <summary>
    /// Prefers the detail field of a JSON error reply. A non-JSON body, or one without detail, is
    /// returned raw but cut to its first 500 characters, so a 2000-character HTML page contributes
    /// only 500.
    /// </summary>
    private static string ExtractErrorDetail(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return "no response body";
        }

        try
        {
            var error = System.Text.Json.JsonSerializer.Deserialize<WhisperErrorResponse>(body, JsonOptions);
            if (!string.IsNullOrWhiteSpace(error?.Detail))
            {
                return error.Detail;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Fall through and return the raw body.
        }

        return body.Length > 500 ? body[..500] : body;
    }

    /// <summary>
    /// Returns true with a null language for blank or auto input, meaning no language field is
    /// sent. A value accepted by SttConstants.SupportedLanguages is returned trimmed and in lower
    /// case; any other value returns false and the caller reports it as unsupported.
    /// </summary>
    private static bool TryResolveLanguage(string? requested, out string? language)
    {
        language = null;
        var value = requested?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(value) || value.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!SttConstants.SupportedLanguages.Contains(value))
        {
            return false;
        }

        language = value.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// The entitlement value is trimmed and upper-cased, so basic and Basic both map to BASIC, and
    /// ADVANCE is accepted alongside ADVANCED. A missing entitlement or any unrecognized value
    /// becomes NONE.
    /// </summary>
    private async Task<SttTierLevel> GetSttTier()
    {
        var item = await _obrovikEntitlements.GetEntitlementByCode("OBROVIK_STT_TIER");
        if (item == null)
        {
            return SttTierLevel.NONE;
        }

        var tier = item.Value?.ToString()?.Trim()?.ToUpperInvariant() ?? string.Empty;
        return tier switch
        {
            "BASIC" => SttTierLevel.BASIC,
            "ADVANCED" => SttTierLevel.ADVANCED,
            "ADVANCE" => SttTierLevel.ADVANCED,
            "ENTERPRISE" => SttTierLevel.ENTERPRISE,
            _ => SttTierLevel.NONE
        };
    }

    /// <summary>
    /// Any tier other than NONE passes; this class does not otherwise distinguish tiers, and the
    /// success result carries the tier name as CurrentTier.
    /// </summary>
    private async Task<APIResult> CheckSttTier()
    {
        var tier = await GetSttTier();

        if (tier == SttTierLevel.NONE)
        {
            return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult("Speech to Text is not allowed in your plan.");
        }

        return SuccessCodes.Get().Core().ENTITLEMENT_VERIFIED.GetAPIResult(new { CurrentTier = tier.ToString() });
    }

    /// <summary>
    /// Accepts only a FileContentResult from the provider. Non-empty inline bytes are used
    /// directly; otherwise the returned URL is tried with credentials and then anonymously. Null
    /// means nothing could be read, which TranscribeMedia reports as not found.
    /// </summary>
    private async Task<byte[]?> DownloadMediaBytesAsync(Guid mediaId)
    {
        var mediaByIdRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Media().Download,
            Data = new DownloadMediaModel()
            {
                Id = mediaId
            }
        };

        var result = await _componentContext.Actions.RunAction(mediaByIdRequest);

        if (!result.Success || result.Data is not FileContentResult fileContentResult)
        {
            _logger.LogWarning("Media download for {MediaId} returned no file content: {Message}", mediaId, result.Message);
            return null;
        }

        // The file provider may hand back the raw bytes directly...
        if (fileContentResult.BytesResult is { Length: > 0 } bytes)
        {
            return bytes;
        }

        // ...or a URL to read the file from.
        var url = fileContentResult.UrlResult;
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // A null here covers both refusals and errors, so the anonymous attempt runs after either.
        var authenticated = await FetchMediaUrlWithJwtAsync(url);
        if (authenticated != null)
        {
            return authenticated;
        }

        return await FetchMediaUrlAnonymouslyAsync(url);
    }

    /// <summary>
    /// Reads the media URL, forwarding the caller's JWT.
    /// </summary>
    private async Task<byte[]?> FetchMediaUrlWithJwtAsync(string url)
    {
        // Every failure is logged and swallowed so the anonymous fallback can run; only a success
        // status with a non-empty body is accepted.
        try
        {
            var response = await _componentContext.Http.GetAsync(url, true);
            if (response.IsSuccessStatusCode && response.ContentBytes.Length > 0)
            {
                return response.ContentBytes;
            }

            // Only the host is logged, which keeps paths and query strings out of the log.
            _logger.LogWarning("Authenticated media fetch from {Host} returned {StatusCode}", SafeHost(url),
                response.StatusCode);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning("Authenticated media fetch blocked by permissions: {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Authenticated media fetch from {Host} failed", SafeHost(url));
        }

        return null;
    }

    /// <summary>
    /// Fallback that reads the media URL without sending any credentials.
    /// </summary>
    private async Task<byte[]?> FetchMediaUrlAnonymouslyAsync(string url)
    {
        // Unlike the credentialed attempt, a non-success status here is final: it throws
        // HttpRequestException, which the catch rethrows so TranscribeMedia reports media
        // unavailable. Other failures, such as a malformed URL, are logged and return null.
        try
        {
            using var mediaRequest = new HttpRequestMessage(HttpMethod.Get, url);
            // Sent with a browser-style user agent and a wildcard Accept header; no authorization
            // header is added.
            mediaRequest.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalteRex/1.0)");
            mediaRequest.Headers.TryAddWithoutValidation("Accept", "*/*");

            using var response = await HttpClient.SendAsync(mediaRequest);
            if (response.IsSuccessStatusCode)
            {
                // An empty body with a success status comes back as an empty array, which
                // TranscribeMedia treats as not found.
                return await response.Content.ReadAsByteArrayAsync();
            }

            _logger.LogWarning("Anonymous media fetch from {Host} returned {StatusCode}", SafeHost(url),
                (int)response.StatusCode);
            throw new HttpRequestException(
                $"The media file could not be read from storage ({(int)response.StatusCode} from {SafeHost(url)}). " +
                "The stored URL is not publicly readable and no credentials were accepted.");
        }
        catch (HttpRequestException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Anonymous media fetch from {Host} failed", SafeHost(url));
            return null;
        }
    }

    /// <summary>
    /// A value that does not parse as an absolute URL is logged as storage.
    /// </summary>
    private static string SafeHost(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "storage";

    /// <summary>
    /// The HTTP caller's user id, or null when it cannot be determined.
    /// </summary>
    private Guid? CallerId()
    {
        try
        {
            // A TalteRexException while resolving the user becomes null, which
            // MayUseMedia treats as matching no owner.
            return CurrentUserRecords.GetUserId(_httpContextAccessor?.HttpContext?.User);
        }
        catch (TalteRexException)
        {
            return null;
        }
    }

    /// <summary>
    /// Private media may only be used by the user it was created for.
    /// </summary>
    private static bool MayUseMedia(Dictionary<string, object> media, Guid? callerId)
    {
        // Anything not marked Private, including records with no Visibility value, is usable by
        // every caller.
        if (!string.Equals(GetRecordString(media, "Visibility"), "Private", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Private media needs a known caller and a CreatedBy value that parses as a GUID equal to
        // the caller's id; a missing or malformed CreatedBy denies access.
        return callerId.HasValue
            && Guid.TryParse(GetRecordString(media, "CreatedBy"), out var ownerId)
            && ownerId == callerId;
    }

    /// <summary>
    /// Whether the media file exists and may be used by the calling user.
    /// </summary>
    private async Task<bool> CallerMayUseMedia(Guid mediaId)
    {
        // Looks the record up by id so its Visibility and CreatedBy can be checked.
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = "OBROVIK_PROVIDER_MEDIA_GET_MEDIA_BY_ID",
            Data = new Dictionary<string, object?> { ["Id"] = mediaId }
        });

        // The provider may return a single record or a list; for a list, the first dictionary
        // found is the one checked.
        var media = result.Data as Dictionary<string, object>
            ?? (result.Data as IEnumerable<object>)?.OfType<Dictionary<string, object>>().FirstOrDefault();

        // A failed lookup, an empty result and a refusal all return false.
        return result.Success && media != null && MayUseMedia(media, CallerId());
    }

    /// <summary>
    /// Prefers Name over Title. Returns null only when the lookup fails or yields no dictionary
    /// record; otherwise FirstNonEmpty guarantees a value, falling back to audio.
    /// </summary>
    private async Task<string?> GetMediaFileNameAsync(Guid mediaId)
    {
        var mediaByIdRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Media().GetMedia,
            Data = new GetMediaByIdModel
            {
                Id = mediaId
            }
        };

        var result = await _componentContext.Actions.RunAction(mediaByIdRequest);
        if (!result.Success || result.Data == null)
        {
            return null;
        }

        var record = result.Data as Dictionary<string, object>
            ?? (result.Data as IEnumerable<object>)?.OfType<Dictionary<string, object>>().FirstOrDefault();
        if (record == null)
        {
            return null;
        }

        return FirstNonEmpty(GetRecordString(record, "Name"), GetRecordString(record, "Title"), null);
    }

    private static string? GetRecordString(Dictionary<string, object> record, string key)
    {
        // A missing key and a null value both return null; any other value is converted with
        // ToString.
        return record.TryGetValue(key, out var value) ? value?.ToString() : null;
    }

    /// <summary>
    /// Returns the first non-blank candidate trimmed; when all are blank, including a trailing
    /// null, the result is audio, so this never returns null. For example, null, a single space and
    /// clip.wav yields clip.wav.
    /// </summary>
    private static string FirstNonEmpty(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate.Trim();
            }
        }

        return "audio";
    }

    /// <summary>
    /// Reads a GUID from a provider record. The value may be a <see cref="Guid"/> itself,
    /// a nested record holding an <c>Id</c>, or a string.
    /// </summary>
    private static bool TryGetRecordGuid(Dictionary<string, object> record, string key, out Guid value)
    {
        // An empty GUID counts as absent in every branch, so the method never returns true with
        // Guid.Empty.
        value = Guid.Empty;

        if (!record.TryGetValue(key, out var raw) || raw == null)
        {
            return false;
        }

        if (raw is Guid guid)
        {
            value = guid;
            return value != Guid.Empty;
        }

        // A nested record is copied into a Dictionary so the method can recurse on its Id key,
        // covering records that hold a related object instead of a plain id.
        if (raw is IDictionary<string, object> dict && TryGetRecordGuid(dict.ToDictionary(pair => pair.Key, pair => pair.Value), "Id", out var nestedGuid))
        {
            value = nestedGuid;
            return value != Guid.Empty;
        }

        // The last step parses the value's string form, so a string id, or any object whose
        // ToString yields a GUID, is accepted.
        return Guid.TryParse(raw.ToString(), out value) && value != Guid.Empty;
    }
}
