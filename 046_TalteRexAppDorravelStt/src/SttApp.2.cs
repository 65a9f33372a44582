/*
 * Exposes speech-to-text as an installable app component: it stores the transcription endpoint and
 * key, tests them, and turns uploaded or media-library audio into a transcript. Every public
 * transcription and listing action first checks the plan tier from entitlements and stops unless
 * the tier maps to something other than NONE. Uploaded files and media downloads both end up as a
 * byte array that goes to a single shared path. That path reads the stored key and URL, posts a
 * multipart request, and reshapes the JSON reply into a dictionary result. Media bytes are taken
 * from the provider directly, or fetched from a URL first with credentials and then without them.
 * The static HttpClient and JSON options are shared by all instances and calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.App.Dorravel.Stt.Constants;
using TalteRex.App.Dorravel.Stt.Enums;
using TalteRex.App.Dorravel.Stt.Extensions;
using TalteRex.App.Dorravel.Stt.Interfaces;
using TalteRex.App.Dorravel.Stt.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Dorravel.Stt
{
    /// <summary>
    /// Settings are read through the component context's config store, keyed by GetCode(), so the
    /// stored URL and key belong to this component's code.
    /// </summary>
    public class SttApp : TalteRexAppBase, ISttApp
    {
        /// <summary>
        /// 100 × 1024 × 1024 = 104,857,600 bytes. Both transcription entry points check against it,
        /// and the error text divides it back to "100 MB".
        /// </summary>
        private const long MaxAudioBytes = 100L * 1024 * 1024;

        /// <summary>
        /// Supplies Config for settings and secrets, Actions for media-provider calls and Http for
        /// the credentialed media fetch. The constructor rejects a null value.
        /// </summary>
        private readonly IComponentContext _componentContext;
        /// <summary>
        /// Only read by GetSttTier; every public transcription or listing action depends on it
        /// through CheckSttTier.
        /// </summary>
        private readonly IHWSEntitlements _obrovikEntitlements;
        private readonly ILogger<SttApp> _logger;

        /// <summary>
        /// One client for the configuration test, the transcription post and the anonymous media
        /// fetch. The 10-minute timeout covers each of them and surfaces as TaskCanceledException.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        /// <summary>
        /// Case-insensitive so reply properties bind whatever the casing; used for both the
        /// transcription reply and the error body.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public SttApp(
            IComponentContext componentContext,
            IHWSEntitlements obrovikEntitlements,
            ILogger<SttApp> logger)
        {
            // The logger is not null-checked here, unlike the two dependencies above.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SttApp");
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in SttApp");
            _logger = logger;
        }

        public override string GetCode()
        {
            // Used as the config namespace in SetConfig, SetSecret, GetConfig and GetSecret, so
            // changing it stops previously saved settings from being found.
            return "OBROVIK_APP_DORRAVEL_STT";
        }

        public override void Load()
        {
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// A partial update: a blank or missing value keeps whatever is already stored, so a saved
        /// key can't be cleared through this method.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
        {
            configs ??= new Dictionary<string, object?>();

            var apiUrl = configs.GetValueOrDefault("OBROVIK_APP_DORRAVEL_STT_API_URL")?.ToString();
            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                _componentContext.Config.SetConfig(GetCode(), "OBROVIK_APP_DORRAVEL_STT_API_URL", apiUrl.Trim());
            }

            var apiKey = configs.GetValueOrDefault("OBROVIK_APP_DORRAVEL_STT_API_KEY")?.ToString();
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // The key goes through SetSecret while the URL goes through SetConfig, and
                // GetApiKey and GetApiUrl read them back the same way.
                _componentContext.Config.SetSecret(GetCode(), "OBROVIK_APP_DORRAVEL_STT_API_KEY", apiKey.Trim());
            }

            // Returns success whether or not either value was present.
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Checks submitted values without saving them, falling back to the stored ones for blank
        /// fields. Any exception, such as a network failure or the client timeout, becomes
        /// INVALID_CONFIGURATION carrying the exception message.
        /// </summary>
        public override async Task<APIResult> TestConfiguration(Dictionary<string, object?> configs)
        {
            try
            {
                configs ??= new Dictionary<string, object?>();

                var apiUrl = configs.GetValueOrDefault("OBROVIK_APP_DORRAVEL_STT_API_URL")?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(apiUrl))
                {
                    // GetApiUrl never returns blank, because it falls back to the built-in
                    // endpoint, so a blank submission tests the stored or default URL.
                    apiUrl = GetApiUrl();
                }

                var apiKey = configs.GetValueOrDefault("OBROVIK_APP_DORRAVEL_STT_API_KEY")?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    apiKey = GetApiKey() ?? string.Empty;
                }

                // Only a key is mandatory. A test with no key anywhere fails before any request is
                // sent.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult("An API key is required.");
                }

                if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var parsedUrl))
                {
                    return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult($"'{apiUrl}' is not a valid absolute URL.");
                }

                // Validate against the service's model list rather than the
                // transcription endpoint so no audio upload is needed.
                var modelsUrl = BuildModelsUrl(parsedUrl);

                using var request = new HttpRequestMessage(HttpMethod.Get, modelsUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

                // 401 and 403 are the only statuses treated as a bad key.
                using var response = await HttpClient.SendAsync(request);
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult("The API rejected the key. Check the token and try again.");
                }

                // Any other failure, such as 404 from a server with no models route, is just
                // logged, and the method still reports success below.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("STT configuration test returned {StatusCode} from {Url}", (int)response.StatusCode, modelsUrl);
                }

                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }

        public override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?>? user = null)
        {
            // Installation has no schema or data work; each phase just reports its success code,
            // and an unlisted phase reports the component as installed.
            APIResult result = phase switch
            {
                OBROVIKInstallationPhase.PRE => SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult(),
                OBROVIKInstallationPhase.SCHEMA => SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult(),
                OBROVIKInstallationPhase.DATA => SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult(),
                _ => SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult()
            };

            return Task.FromResult(result);
        }

        public override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            // Mirrors Install: nothing is removed, and each phase returns its matching success
            // code.
            APIResult result = phase switch
            {
                OBROVIKUnInstallationPhase.PRE => SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult(),
                OBROVIKUnInstallationPhase.DATA => SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult(),
                OBROVIKUnInstallationPhase.SCHEMA => SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult(),
                _ => SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult()
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Transcribes an uploaded audio file.
        /// </summary>
        public async Task<APIResult> TranscribeAudio(TranscribeAudioRequestModel request, IFormFile formFile)
        {
            try
            {
                // The tier check runs before any input validation, so a caller without entitlement
                // gets the entitlement error even for a missing file.
                var tierCheck = await CheckSttTier();
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                // A null file and a zero-byte file both give AUDIO_IS_REQUIRED.
                if (formFile == null || formFile.Length == 0)
                {
                    return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_AUDIO_IS_REQUIRED.GetAPIResult("");
                }

                // The size check uses the declared form length before any bytes are copied. A 150
                // MB upload is rejected here with "100 MB".
                if (formFile.Length > MaxAudioBytes)
                {
                    return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_FILE_TOO_LARGE.GetAPIResult($"{MaxAudioBytes / 1024 / 1024} MB");
                }

                // A null request is replaced so Language and FileName read as unset. Unset
                // language is accepted as auto-detect by TryResolveLanguage.
                request ??= new TranscribeAudioRequestModel();
                if (!TryResolveLanguage(request.Language, out var language))
                {
                    return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA.GetAPIResult($"Unsupported language '{request.Language}'.");
                }

                // The whole upload is buffered in memory, because the shared transcription path
                // takes a byte array.
                byte[] audioBytes;
                await using (var stream = new MemoryStream())
                {
                    await formFile.CopyToAsync(stream);
                    audioBytes = stream.ToArray();
                }

                // Prefers the caller's name, then the uploaded file's name; if both are blank,
                // FirstNonEmpty yields "audio".
                var fileName = FirstNonEmpty(request.FileName, formFile.FileName, "audio");

                // The form's content type is passed on. CallWhisperApiAsync uses it when it parses
                // and otherwise labels the part application/octet-stream.
                return await TranscribeBytesAsync(audioBytes, fileName, formFile.ContentType, language);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                // Any unexpected failure is logged and returned as GENERIC with its message;
                // transport failures from the API are already mapped inside TranscribeBytesAsync.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Transcribes an audio file stored in the media library. The file is
        /// downloaded first and then uploaded as a regular multipart file.
        /// </summary>
        public async Task<APIResult> TranscribeMedia(object? obj)
        {
            try
            {
                var tierCheck = await CheckSttTier();
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                // A missing payload and an empty MediaId both give INVALID_REQUEST_DATA.
                var request = ActionHelper.DeserializeSingleValue<TranscribeMediaRequestModel>(obj);
                if (request == null || request.MediaId == Guid.Empty)
                {
                    return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA.GetAPIResult("");
                }

                if (!TryResolveLanguage(request.Language, out var language))
                {
                    return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA.GetAPIResult($"Unsupported language '{request.Language}'.");
                }

                // Returns null when the provider gives no file content or no usable URL. It throws
                // HttpRequestException when the anonymous fetch gets a non-success status.
                var audioBytes = await DownloadMediaBytesAsync(request.MediaId);
                // Null and an empty array are both reported as MEDIA_NOT_FOUND, including a
                // successful fetch with an empty body.
                if (audioBytes == null || audioBytes.Length == 0)
                {
                    return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_NOT_FOUND.GetAPIResult("");
                }

                // Unlike uploads, the size is only known after the full download, so the limit is
                // checked on the bytes in memory.
                if (audioBytes.Length > MaxAudioBytes)
                {
                    return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_FILE_TOO_LARGE.GetAPIResult($"{MaxAudioBytes / 1024 / 1024} MB");
                }

                // A failed lookup or an unusable record falls back to "audio". No content type is
                // known for media, so the part is sent as application/octet-stream.
                var fileName = await GetMediaFileNameAsync(request.MediaId) ?? "audio";

                return await TranscribeBytesAsync(audioBytes, fileName, null, language);
            }
            catch (HttpRequestException ex)
            {
                // Reached when the anonymous fetch sees a non-success status and rethrows, so
                // storage access problems become MEDIA_UNAVAILABLE rather than GENERIC.
                _logger.LogError(ex, "Could not read media audio from storage");
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_UNAVAILABLE.GetAPIResult(ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Lists audio records from the media library so a UI can offer them
        /// for transcription. Each entry carries the media id, its name and
        /// title, the stored URL and the creation date.
        /// </summary>
        public async Task<APIResult> GetAudioMedia(object? obj)
        {
            try
            {
                var tierCheck = await CheckSttTier();
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                // Asks the media provider for records of type "Audio"; the listing depends on that
                // provider's filtering.
                var request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Media().GetMediaByType,
                    Data = new GetMediaByTypeModel
                    {
                        MediaType = "Audio"
                    }
                };

                var result = await _componentContext.Actions.RunAction(request, null);
                if (!result.Success)
                {
                    _logger.LogWarning("Failed to list audio media: {Message}", result.Message);
                    return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_UNAVAILABLE.GetAPIResult(result.Message);
                }

                var items = new List<Dictionary<string, object?>>();
                // Data that is not a sequence yields an empty list. Entries that are not
                // string-keyed dictionaries are skipped by OfType.
                if (result.Data is IEnumerable<object?> records)
                {
                    foreach (var record in records.OfType<Dictionary<string, object?>>())
                    {
                        // Records without a usable non-empty Id are dropped, because the id is
                        // what TranscribeMedia needs. A record whose Id is {"Id": "<guid>"} is
                        // accepted through the nested lookup.
                        var mediaId = TryGetRecordGuid(record, "Id", out var id) ? id : Guid.Empty;
                        if (mediaId == Guid.Empty)
                        {
                            continue;
                        }

                        // The provider's "URL" key is returned as "Url"; missing Name, Title or
                        // URL values come back as null.
                        items.Add(new Dictionary<string, object?>
                        {
                            ["Id"] = mediaId,
                            ["Name"] = GetRecordString(record, "Name"),
                            ["Title"] = GetRecordString(record, "Title"),
                            ["Url"] = GetRecordString(record, "URL"),
                            ["CreatedOn"] = record.TryGetValue("CreatedOn", out var createdOn) ? createdOn : null
                        });
                    }
                }

                return SuccessCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_MEDIA_LOADED.GetAPIResult(items);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Shared final step for both entry points. The key and URL are read at call time, so saved
        /// settings take effect without reloading the component.
        /// </summary>
        private async Task<APIResult> TranscribeBytesAsync(byte[] audioBytes, string fileName, string? contentType, string? language)
        {
            var apiKey = GetApiKey();
            // A missing key returns NOT_CONFIGURED before any request. The URL is never missing,
            // because GetApiUrl falls back to a default.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_NOT_CONFIGURED.GetAPIResult("");
            }

            var apiUrl = GetApiUrl();

            try
            {
                // Throws HttpRequestException for non-success replies and transport errors,
                // TaskCanceledException when the 10-minute timeout expires, and JsonException for
                // unreadable or null bodies. Each is mapped to API_FAILED below.
                var transcription = await CallWhisperApiAsync(audioBytes, fileName, contentType, language, apiKey, apiUrl);

                // A reply without segments gives an empty list rather than null, and each
                // segment's text is trimmed.
                var segments = (transcription.Segments ?? new List<WhisperSegment>())
                    .Select(segment => new Dictionary<string, object?>
                    {
                        ["Id"] = segment.Id,
                        ["Start"] = segment.Start,
                        ["End"] = segment.End,
                        ["Text"] = segment.Text?.Trim() ?? string.Empty
                    })
                    .ToList();

                // Language, probability and durations are passed through as the service returned
                // them, and may be null if absent. The file name is echoed so the caller can tell
                // which audio the text belongs to.
                var data = new Dictionary<string, object?>
                {
                    ["Text"] = transcription.Text?.Trim() ?? string.Empty,
                    ["Language"] = transcription.Language,
                    ["LanguageProbability"] = transcription.LanguageProbability,
                    ["Duration"] = transcription.Duration,
                    ["DurationAfterVad"] = transcription.DurationAfterVad,
                    ["Segments"] = segments,
                    ["FileName"] = fileName
                };

                return SuccessCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_TRANSCRIBED.GetAPIResult(data);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Whisper API request failed");
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_API_FAILED.GetAPIResult(ex.Message);
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogError(ex, "Whisper API request timed out");
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_API_FAILED.GetAPIResult("The transcription request timed out.");
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Could not parse the Whisper API response");
                return ErrorCodes.Get().DorravelSttApp().OBROVIK_APP_DORRAVEL_STT_API_FAILED.GetAPIResult(ex.Message);
            }
        }

        private static async Task<WhisperTranscriptionResponse> CallWhisperApiAsync(
            byte[] audioBytes,
            string fileName,
            string? contentType,
            string? language,
            string apiKey,
            string apiUrl)
        {
            // Disposing the multipart content also disposes the parts added to it, including the
            // file bytes wrapper.
            using var content = new MultipartFormDataContent();

            var fileContent = new ByteArrayContent(audioBytes);
            // A content type that is blank or does not parse, such as "audio", falls back to
            // application/octet-stream instead of failing the request.
            if (!string.IsNullOrWhiteSpace(contentType) && MediaTypeHeaderValue.TryParse(contentType, out var parsedContentType))
            {
                fileContent.Headers.ContentType = parsedContentType;
            }
            else
            {
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }

            // The file part is named "file" and carries the file name.
            content.Add(fileContent, "file", fileName);
            // verbose_json asks for the detailed reply that supplies segments, language and
            // durations.
            content.Add(new StringContent("verbose_json"), "response_format");
            if (!string.IsNullOrWhiteSpace(language))
            {
                // Omitted for auto-detect, which is when TryResolveLanguage leaves language null.
                content.Add(new StringContent(language), "language");
            }

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, apiUrl);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            httpRequest.Content = content;

            using var response = await HttpClient.SendAsync(httpRequest);
            // The body is read before the status check so that error replies can be summarised in
            // the exception.
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var detail = ExtractErrorDetail(body);
                // The status code and detail end up in the caller's API_FAILED message, for
                // example "Whisper API returned 413: <detail>".
                throw new HttpRequestException($"Whisper API returned {(int)response.StatusCode}: {detail}");
            }

            // The literal JSON null deserialises to null and is turned into a JsonException so it
            // follows the parse-failure path.
            return JsonSerializer.Deserialize<WhisperTranscriptionResponse>(body, JsonOptions)
                ?? throw new JsonException("The Whisper API returned an empty response.");
        }

        private string GetApiUrl()
        {
            var apiUrl = _componentContext.Config.GetConfig(GetCode(), "OBROVIK_APP_DORRAVEL_STT_API_URL")?.ToString();
            // A blank stored value falls back to the built-in endpoint, so this never returns null
            // or whitespace.
            return string.IsNullOrWhiteSpace(apiUrl) ? "https://whisper-stt.example/v1/audio/transcriptions" : apiUrl.Trim();
        }

        private string? GetApiKey()
        {
            var apiKey = _componentContext.Config.GetSecret(GetCode(), "OBROVIK_APP_DORRAVEL_STT_API_KEY");
            // Whitespace-only secrets count as absent, which lets callers test for null alone.
            return string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
        }

        private static string BuildModelsUrl(Uri transcriptionsUrl)
        {
            var path = transcriptionsUrl.ToString().TrimEnd('/');
            const string transcriptionsSuffix = "/audio/transcriptions";
            if (path.EndsWith(transcriptionsSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return path[..^transcriptionsSuffix.Length] + "/models";
            }

            return transcriptionsUrl.Scheme + "://" + transcriptionsUrl.Authority + "/v1/models";
        }

        /// <summary>
        /// Turns an error reply into short text. A JSON body with a non-blank detail gives that
        /// detail; otherwise the raw body is used.
        /// </summary>
        private static string ExtractErrorDetail(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return "no response body";
            }

            try
            {
                var error = JsonSerializer.Deserialize<WhisperErrorResponse>(body, JsonOptions);
                if (!string.IsNullOrWhiteSpace(error?.Detail))
                {
                    return error.Detail;
                }
            }
            catch (JsonException)
            {
                // Not a JSON error body; fall through to the raw content.
            }

            // Raw bodies are capped at 500 characters, so a 2,000-character page contributes only
            // its first 500 to the message.
            return body.Length > 500 ? body[..500] : body;
        }

        /// <summary>
        /// Returns false only for a language outside SttConstants.SupportedLanguages. Blank or
        /// "auto" succeeds with a null language, which means auto-detect.
        /// </summary>
        private static bool TryResolveLanguage(string? requested, out string? language)
        {
            language = null;

            var value = requested?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(value) || value.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The check runs on the trimmed value as given, so whether case matters depends on how
            // SupportedLanguages compares.
            if (!SttConstants.SupportedLanguages.Contains(value))
            {
                return false;
            }

            // Accepted codes are sent lower-cased: " EN " trims to "EN" and, if listed, is sent as
            // "en".
            language = value.ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// A missing entitlement, a null value or any unknown text maps to NONE. Matching ignores
        /// case and surrounding spaces, so " advance " becomes ADVANCED.
        /// </summary>
        private async Task<SttTierLevel> GetSttTier()
        {
            var entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_STT_TIER");
            if (entitlement == null)
            {
                return SttTierLevel.NONE;
            }

            var tier = entitlement.Value?.ToString()?.Trim()?.ToUpperInvariant() ?? string.Empty;
            return tier switch
            {
                "BASIC" => SttTierLevel.BASIC,
                "ADVANCED" => SttTierLevel.ADVANCED,
                "ADVANCE" => SttTierLevel.ADVANCED,
                "ENTERPRISE" => SttTierLevel.ENTERPRISE,
                _ => SttTierLevel.NONE
            };
        }

        private async Task<APIResult> CheckSttTier()
        {
            var currentTier = await GetSttTier();

            // NONE is the only tier that blocks; BASIC, ADVANCED and ENTERPRISE all pass with the
            // same access here.
            if (currentTier == SttTierLevel.NONE)
            {
                return ErrorCodes.Get()
                    .Core()
                    .ENTITLEMENT_INSUFICENT
                    .GetAPIResult("Speech to Text is not allowed in your plan.");
            }

            // Callers only test Success, so the tier payload is informational.
            return SuccessCodes.Get()
                .Core()
                .ENTITLEMENT_VERIFIED
                .GetAPIResult(
                    new
                    {
                        Tier = currentTier.ToString()
                    });
        }

        /// <summary>
        /// Downloads the raw bytes of a media file. The media provider returns
        /// either the file bytes or a URL to fetch them from; this method
        /// uses whichever file content the provider offers.
        /// </summary>
        private async Task<byte[]?> DownloadMediaBytesAsync(Guid mediaId)
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Media().Download,
                Data = new DownloadMediaModel { Id = mediaId }
            };

            var result = await _componentContext.Actions.RunAction(request, null);
            // Anything other than a successful FileContentResult is treated as no content and
            // logged.
            if (!result.Success || result.Data is not FileContentResult fileContent)
            {
                _logger.LogWarning("Media download for {MediaId} returned no file content: {Message}", mediaId, result.Message);
                return null;
            }

            // Bytes from the provider win; the URL is used only when the byte result is null or
            // empty.
            if (fileContent.BytesResult is { Length: > 0 } bytes)
            {
                return bytes;
            }

            var url = fileContent.UrlResult;
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            // Try with the workspace JWT first.
            var authenticated = await FetchMediaUrlWithJwtAsync(url);
            if (authenticated != null)
            {
                return authenticated;
            }

            // Fall back to an anonymous fetch.
            return await FetchMediaUrlAnonymouslyAsync(url);
        }

        /// <summary>
        /// Never throws: every failure, including a permission refusal, is logged and returns null
        /// so the caller can try the anonymous fetch.
        /// </summary>
        private async Task<byte[]?> FetchMediaUrlWithJwtAsync(string url)
        {
            try
            {
                var response = await _componentContext.Http.GetAsync(url, true);
                // A successful status with an empty body also counts as failure, which triggers
                // the fallback.
                if (response.IsSuccessStatusCode && response.ContentBytes.Length > 0)
                {
                    return response.ContentBytes;
                }

                _logger.LogWarning(
                    "Authenticated media fetch from {Host} returned {StatusCode}",
                    SafeHost(url),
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
        /// Fetch with no credentials and fixed User-Agent and Accept headers. A non-success status
        /// throws, while other errors return null.
        /// </summary>
        private async Task<byte[]?> FetchMediaUrlAnonymouslyAsync(string url)
        {
            try
            {
                using var mediaRequest = new HttpRequestMessage(HttpMethod.Get, url);
                mediaRequest.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalteRex/1.0)");
                mediaRequest.Headers.TryAddWithoutValidation("Accept", "*/*");

                using var response = await HttpClient.SendAsync(mediaRequest);
                if (response.IsSuccessStatusCode)
                {
                    // An empty successful body is returned as-is; TranscribeMedia reports it as
                    // MEDIA_NOT_FOUND.
                    return await response.Content.ReadAsByteArrayAsync();
                }

                _logger.LogWarning(
                    "Anonymous media fetch from {Host} returned {StatusCode}",
                    SafeHost(url),
                    (int)response.StatusCode);

                // Thrown so TranscribeMedia can report MEDIA_UNAVAILABLE with this explanation
                // instead of MEDIA_NOT_FOUND.
                throw new HttpRequestException(
                    $"The media file could not be read from storage ({(int)response.StatusCode} from {SafeHost(url)}). " +
                    "The stored URL is not publicly readable and no credentials were accepted.");
            }
            catch (HttpRequestException)
            {
                // Rethrown so the general catch below does not turn this status failure into a
                // null result. Transport-level HttpRequestExceptions take this path too.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Anonymous media fetch from {Host} failed", SafeHost(url));
                // Other failures, including the client timeout, return null and end as
                // MEDIA_NOT_FOUND in TranscribeMedia.
                return null;
            }
        }

        private static string SafeHost(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "storage";
        }

        private async Task<string?> GetMediaFileNameAsync(Guid mediaId)
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Media().GetMedia,
                Data = new GetMediaByIdModel
                {
                    Id = mediaId
                }
            };

            var result = await _componentContext.Actions.RunAction(request, null);
            if (!result.Success || result.Data == null)
            {
                return null;
            }

            // The provider may return one record or a sequence; the first string-keyed dictionary
            // in a sequence is used.
            var record = result.Data as Dictionary<string, object?>
                ?? (result.Data as IEnumerable<object?>)?.OfType<Dictionary<string, object?>>().FirstOrDefault();

            if (record == null)
            {
                return null;
            }

            // Name wins over Title. FirstNonEmpty never returns null, so a record with neither
            // yields "audio" here.
            return FirstNonEmpty(GetRecordString(record, "Name"), GetRecordString(record, "Title"));
        }

        private static string? GetRecordString(Dictionary<string, object?> record, string key)
        {
            return record.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        /// <summary>
        /// Returns the first candidate that is not null or whitespace, trimmed. "  clip.mp3 "
        /// becomes "clip.mp3"; if none qualify, the result is "audio".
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
        /// Accepts a Guid, a nested dictionary holding "Id", or anything whose text parses as a
        /// GUID. In every case an empty GUID counts as failure.
        /// </summary>
        private static bool TryGetRecordGuid(Dictionary<string, object?> record, string key, out Guid value)
        {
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

            if (raw is IDictionary<string, object?> nested)
            {
                // The nested map is copied into a Dictionary because the recursive call takes that
                // concrete type.
                var nestedDictionary = nested.ToDictionary(pair => pair.Key, pair => pair.Value);
                if (TryGetRecordGuid(nestedDictionary, "Id", out var nestedId))
                {
                    value = nestedId;
                    return value != Guid.Empty;
                }
            }

            // Also reached when a nested dictionary has no usable Id; its ToString text then fails
            // to parse and the result is false.
            return Guid.TryParse(raw.ToString(), out value) && value != Guid.Empty;
        }
    }
}
