/*
 * Stores uploaded media in object storage and serves it back. Every storage call is a component
 * action run through the injected context, and each one names the fixed storage plugin code with
 * an empty bucket. Upload writes the file under a fresh flat key and records that key in the media
 * data's "URL" entry. Download, delete and URL lookup read that entry back, reduce it to a bare
 * key and act on it. Downloads and URL lookups first ask for a presigned link; when none comes
 * back they fall back to streamed bytes or a relative media path.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Abstractions.Providers.Object.Storage;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Media.Bunny
{
    /// <summary>
    /// Bunny media plugin. Stores files under a flat key
    /// <c>{guid}-{base64(name)}.{ext}</c> through the Object Storage plugin,
    /// and serves them by minting a short-lived ~15-minute download URL,
    /// falling back to byte streaming.
    /// </summary>
    public class BunnyMediaPlugin : TalteRexPluginBase, IMediaProviderPlugin
    {
        /// <summary>
        /// Plugin code set on every upload, delete, download and presign request this class sends.
        /// </summary>
        public const string ObjectStoragePluginCode = "OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY";

        // Lifetime of minted download URLs, in seconds.
        private const int DownloadUrlSeconds = 900;

        /// <summary>
        /// Runs every storage action. The constructor guarantees it is never null, so the methods
        /// below use it without checks.
        /// </summary>
        private readonly IComponentContext _componentContext;

        public BunnyMediaPlugin(IComponentContext componentContext)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in BunnyMediaPlugin");
        }

        public override string GetCode()
        {
            return "OBROVIK_PLUGIN_MEDIA_BUNNY";
        }

        public override string GetProvider()
        {
            return "OBROVIK_PROVIDER_MEDIA";
        }

        public override void Load()
        {
            // Only marks the component as loaded; nothing is read or prepared here.
            Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // The given values are neither checked nor kept, and the result is always success.
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            return Task.FromResult(TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult());
        }

        public override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            return Task.FromResult(TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED.GetAPIResult());
        }

        public async Task<APIResult> UploadFile(MediaUploadRequest request, Dictionary<string, object> mediaData)
        {
            try
            {
                // Works on a copy, so the caller's dictionary is not changed. A null mediaData
                // makes this copy throw, and the catch below turns that into MEDIA_NOT_FOUND.
                var updatedMediaData = new Dictionary<string, object>(mediaData);

                // Flat-key design: id-base64(name).ext
                var guidFileName = Guid.NewGuid().ToString();

                // When the name is null or blank, no encoding happens. The key ends as the guid, a
                // dash, and the raw name or an empty string.
                var encodedFileName = request?.FileName ?? "";
                if (!string.IsNullOrWhiteSpace(request?.FileName))
                {
                    // The extension is whatever follows the last dot. For "report.v2.pdf" it is
                    // "pdf". A name with no dot, such as "README", gives a key ending in base64 of
                    // "README" plus ".README".
                    var fileNameParts = request.FileName.Split('.');
                    var fileType = fileNameParts.Last();
                    encodedFileName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(request.FileName)) + "." + fileType;
                }

                // The whole file is buffered in memory. A missing FormFile leaves the stream
                // empty, so an empty object is sent.
                using var ms = new MemoryStream();
                request?.FormFile?.CopyTo(ms);
                // Rewinds after the copy so the storage action reads from the first byte. Without
                // it the stream would be read from its end.
                ms.Position = 0;

                // The fresh guid keeps keys distinct even when the same file name is uploaded
                // twice.
                var objectKey = guidFileName + "-" + encodedFileName;

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = ObjectStorageProviderActionsExtension.ObjectStorage(ProviderActionsExtension.Provider(Actions.Get())).UploadObject,
                    Data = new UploadObjectRequestModel
                    {
                        Plugin = ObjectStoragePluginCode,
                        Bucket = "",
                        ObjectKey = objectKey,
                        Stream = ms
                    }
                };

                // The stream is disposed when this method returns, so the action must finish
                // reading it before its task completes.
                var result = await _componentContext.Actions.RunAction(actionRequest);
                if (!result.Success)
                {
                    // A failing storage result is passed back unchanged, so the caller sees the
                    // storage plugin's own error.
                    return result;
                }

                // Stores the bare key, not a link, under "URL". GetObjectKey reads this entry back
                // when downloading, deleting or looking up the URL.
                updatedMediaData["URL"] = objectKey;
                return MediaSuccessCodeExtension.Media(SuccessCodes.Get()).MEDIA_CREATED.GetAPIResult(data: updatedMediaData);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error] {ex}");
                // Any exception, including one from the upload itself, is reported as
                // MEDIA_NOT_FOUND after being printed to the console.
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).MEDIA_NOT_FOUND.GetAPIResult();
            }
        }

        /// <summary>
        /// Downloads a file. Mints a short-lived direct URL and returns it;
        /// falls back to streaming bytes if none could be minted.
        /// </summary>
        public async Task<APIResult> Download(Dictionary<string, object> mediaData)
        {
            try
            {
                // A null mediaData throws here, and the catch below reports it as MEDIA_NOT_FOUND.
                var objectKey = GetObjectKey(mediaData);
                if (string.IsNullOrWhiteSpace(objectKey))
                {
                    return MediaErrorCodesExtension.Media(ErrorCodes.Get()).MEDIA_NOT_FOUND.GetAPIResult();
                }

                // Hand back a short-lived direct URL
                var presigned = await MintDownloadUrl(objectKey);
                // A failed mint and a successful mint with no usable URL both lead to byte
                // streaming.
                var urlResult = presigned.Success ? ExtractUrl(presigned.Data) : null;

                if (string.IsNullOrWhiteSpace(urlResult))
                {
                    // Escape hatch: stream bytes through the backend
                    return await StreamBytes(objectKey, mediaData);
                }

                var urlFileContent = new FileContentResult
                {
                    UrlResult = urlResult,
                    UrlExpiresAt = ExtractExpiry(presigned.Data) ?? DateTimeOffset.UtcNow.AddSeconds(DownloadUrlSeconds),
                    FileName = mediaData.GetValueOrDefault("Name")?.ToString() ?? ""
                };

                return MediaSuccessCodeExtension.Media(SuccessCodes.Get()).MEDIA_LOADED.GetAPIResult(data: urlFileContent);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error] {ex}");
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).MEDIA_NOT_FOUND.GetAPIResult();
            }
        }

        public async Task<bool> DeleteFile(Dictionary<string, object> mediaData)
        {
            try
            {
                // Reads the key as GetObjectKey does, but through dynamic binding.
                var objectKey = GetObjectKeyFromDynamic(mediaData);
                if (string.IsNullOrWhiteSpace(objectKey))
                {
                    return false;
                }

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = ObjectStorageProviderActionsExtension.ObjectStorage(ProviderActionsExtension.Provider(Actions.Get())).DeleteObject,
                    Data = new DeleteObjectRequestModel()
                    {
                        Plugin = ObjectStoragePluginCode,
                        Bucket = "",
                        ObjectKey = objectKey
                    }
                };

                var result = await _componentContext.Actions.RunAction(actionRequest);
                // True only when the storage action reports success. A missing key or any
                // exception gives false instead of an error result.
                return result.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Task<APIResult> GetMediaStorageInfo()
        {
            // Always succeeds and carries no storage data.
            return Task.FromResult(MediaSuccessCodeExtension.Media(SuccessCodes.Get()).MEDIA_STORAGE_INFO_LOADED.GetAPIResult());
        }

        /// <summary>
        /// Returns the direct URL for the media using a short-lived presigned URL.
        /// Falls back to the /media/{id} endpoint when presigning fails.
        /// </summary>
        public async Task<APIResult> GetMediaUrlById(Dictionary<string, object> mediaData)
        {
            // There is no try/catch here. This check stops a null dictionary, but exceptions from
            // minting or URL extraction reach the caller.
            if (mediaData == null)
            {
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).MEDIA_NOT_FOUND.GetAPIResult();
            }

            var objectKey = GetObjectKey(mediaData);
            if (string.IsNullOrWhiteSpace(objectKey))
            {
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).MEDIA_NOT_FOUND.GetAPIResult();
            }

            var presigned = await MintDownloadUrl(objectKey);
            var url = presigned.Success ? ExtractUrl(presigned.Data) : null;

            if (string.IsNullOrWhiteSpace(url))
            {
                // Fallback example: an "Id" of 42 gives "/media/42". That is a relative path, not
                // a storage link.
                var mediaId = mediaData.GetValueOrDefault("Id")?.ToString();
                if (!string.IsNullOrEmpty(mediaId))
                {
                    url = $"/media/{mediaId}";
                }
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).MEDIA_NOT_FOUND.GetAPIResult();
            }

            return MediaSuccessCodeExtension.Media(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(data: url);
        }

        // =========================================================
        // PRIVATE HELPERS
        // =========================================================

        /// <summary>
        /// Streams the object's bytes through the backend (escape hatch when no URL can be minted).
        /// </summary>
        private async Task<APIResult> StreamBytes(string objectKey, Dictionary<string, object> mediaData)
        {
            var downloadResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = ObjectStorageProviderActionsExtension.ObjectStorage(ProviderActionsExtension.Provider(Actions.Get())).DownloadObject,
                Data = new DownloadObjectRequestModel
                {
                    Plugin = ObjectStoragePluginCode,
                    Bucket = "",
                    ObjectKey = objectKey
                }
            });

            // A failed action, a payload that is not a byte array, and an empty byte array are all
            // reported as not found.
            if (!downloadResult.Success || downloadResult.Data is not byte[] bytes || bytes.Length == 0)
            {
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).MEDIA_NOT_FOUND.GetAPIResult();
            }

            // Content type comes from "MimeType", then from "ContentType", and stays null when
            // neither entry is present.
            var fileContent = new FileContentResult
            {
                BytesResult = bytes,
                FileName = mediaData.GetValueOrDefault("Name")?.ToString() ?? "",
                ContentType = mediaData.GetValueOrDefault("MimeType")?.ToString()
                              ?? mediaData.GetValueOrDefault("ContentType")?.ToString()
            };

            return MediaSuccessCodeExtension.Media(SuccessCodes.Get()).MEDIA_LOADED.GetAPIResult(data: fileContent);
        }

        /// <summary>
        /// Mints a short-lived (~15 minute) presigned download URL for an object through
        /// the Object Storage plugin.
        /// </summary>
        private async Task<APIResult> MintDownloadUrl(string objectKey)
        {
            // Asks the storage plugin for a link valid for DownloadUrlSeconds, which is 900
            // seconds.
            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = ObjectStorageProviderActionsExtension.ObjectStorage(ProviderActionsExtension.Provider(Actions.Get())).GetPresignedUrl,
                Data = new GetPresignedUrlRequestModel
                {
                    Plugin = ObjectStoragePluginCode,
                    Bucket = "",
                    ObjectKey = objectKey,
                    Expiry = DownloadUrlSeconds
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }

        private static string? GetObjectKey(Dictionary<string, object> mediaData)
        {
            // A missing "URL" entry or a null value gives null, which callers treat as not found.
            if (!mediaData.TryGetValue("URL", out var urlObj) || urlObj == null)
            {
                return null;
            }

            return NormalizeObjectKey(Convert.ToString(urlObj));
        }

        private static string? GetObjectKeyFromDynamic(Dictionary<string, object> mediaData)
        {
            if (!mediaData.TryGetValue("URL", out var urlObj) || (dynamic)urlObj == null)
            {
                return null;
            }

            return NormalizeObjectKey(Convert.ToString((dynamic)urlObj));
        }

        private static string? NormalizeObjectKey(string? value)
        {
            value = value?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // For an http or https address only the last path segment is kept, and escapes are
            // undone. A path of /folder/a%20b.pdf yields "a b.pdf", and any query string is
            // ignored.
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                var segments = uri.AbsolutePath.Trim('/').Split('/');
                var result = segments.LastOrDefault() ?? "";
                return string.IsNullOrWhiteSpace(result) ? null : Uri.UnescapeDataString(result);
            }

            // A plain key only loses its leading slashes, so "/abc.pdf" becomes "abc.pdf".
            return value.TrimStart('/');
        }

        private static string? ExtractUrl(object? data)
        {
            if (data == null)
            {
                return null;
            }

            // A string payload is taken to be the URL itself.
            if (data is string s)
            {
                return s;
            }

            // {"Url": "...", "ExpiresAt": "..."} from the Object Storage GetPresignedUrl
            var json = System.Text.Json.JsonSerializer.Serialize(data);
            using var document = System.Text.Json.JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("Url", out var urlElement))
            {
                return urlElement.GetString();
            }
            if (document.RootElement.TryGetProperty("DownloadUrl", out var downloadUrlElement))
            {
                return downloadUrlElement.GetString();
            }

            return null;
        }

        private static DateTimeOffset? ExtractExpiry(object? data)
        {
            // A string payload holds only the URL, so it carries no expiry.
            if (data == null || data is string)
            {
                return null;
            }

            var json = System.Text.Json.JsonSerializer.Serialize(data);
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // A timestamp without an offset is read as UTC, and one with an offset is converted to
            // UTC. A missing, non-string or unparsable value gives null, so Download falls back to
            // its own expiry.
            if (document.RootElement.TryGetProperty("ExpiresAt", out var expiresAt)
                && expiresAt.ValueKind == System.Text.Json.JsonValueKind.String
                && DateTimeOffset.TryParse(expiresAt.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                return parsed;
            }

            return null;
        }
    }
}
