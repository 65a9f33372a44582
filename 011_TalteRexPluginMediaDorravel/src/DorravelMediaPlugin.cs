/*
 * Stores media files as objects in the "hos" bucket through the object storage plugin, keyed by a
 * GUID kept in the media record's URL entry. Upload, delete and link requests are all built as
 * component action requests and run through the injected component context, so every operation
 * depends on the context given to the constructor. Upload reuses the record's GUID or mints a new
 * one and returns a copy of the record holding the final key. Download and GetMediaUrlById both go
 * through MintDownloadUrl and then pull the link out of the action's result data. Storage usage
 * comes from an HTTP call on the context's client and is converted from bytes to megabytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Abstractions.Providers.Object.Storage;

namespace TalteRex.Plugin.Media.Dorravel
{
    /// Media provider: files in HOS; <c>Media.URL</c> is the HOS object GUID.
    public class DorravelMediaPlugin : TalteRexPluginBase, IMediaProviderPlugin
    {
        /// <summary>Must match installed HOS plugin code (<c>hos-c#/plugin.json</c>).</summary>
        public const string ObjectStoragePluginCode = "OBROVIK_PLUGIN_OBJECT_STORAGE_DORRAVEL";

        /// <summary>
        /// Supplies both the action runner and the HTTP client. It is set once in the constructor
        /// and is never null afterwards.
        /// </summary>
        private readonly IComponentContext _componentContext;

        public DorravelMediaPlugin(IComponentContext componentContext)
            : base()
        {
            // Throwing here, rather than at first use, lets every later method use the context
            // without checking it.
            _componentContext =
                componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DorravelMediaPlugin");
        }

        public override string GetCode()
  {
    return "OBROVIK_PLUGIN_MEDIA_DORRAVEL";
        }

  public override string GetProvider()
  {
    return "OBROVIK_PROVIDER_MEDIA";
    }

    public override void Load()
    {
            // Load only sets Status. It does no I/O and opens no connection to storage.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Install and UnInstall report success for every phase and create or remove nothing.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
      return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
    }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
      return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }

        public async Task<APIResult> UploadFile(MediaUploadRequest request, Dictionary<string, object> mediaData)
        {
            try
            {
                // Works on a copy, so the caller's dictionary is left unchanged and only the
                // returned result carries the new URL.
                var updated = new Dictionary<string, object>(mediaData);

                // owned is the only stream this method creates, so it is the only one the finally
                // block disposes.
                MemoryStream? owned = null;
                Stream? uploadStream = null;
                string? uploadContentType = null;
                try
                {
                    if (request.FormFile != null)
                    {
                        // The form file is buffered fully in memory and rewound to position 0.
                        // Without the rewind, the upload would read from the end of the buffer.
                        owned = new MemoryStream();
                        await request.FormFile.CopyToAsync(owned);
                        owned.Position = 0;

                        uploadStream = owned;
                        uploadContentType = request.FormFile.ContentType;
                    }
                    else if (string.IsNullOrWhiteSpace(request.Path) || !File.Exists(request.Path))
                    {
                        // Reached only when there is no form file and the path is blank or names
                        // no existing file. A valid path falls through with uploadStream left
                        // null.
                        return ErrorCodes.Get().Media().NO_FILE_PROVIDED.GetAPIResult();
                    }

                    // If the record's URL already parses as a GUID, its normalized form is kept,
                    // so a re-upload writes to the same key that download and delete use. A
                    // missing, blank or non-GUID value gets a fresh GUID instead; for example, a
                    // URL of "report.pdf" fails TryParse and is replaced.
                    var existingObjectId = updated.ContainsKey("URL") ? updated["URL"]?.ToString() : null;
                    if (string.IsNullOrWhiteSpace(existingObjectId) || !Guid.TryParse(existingObjectId, out var parsedObjectId))
                    {
                        parsedObjectId = Guid.NewGuid();
                    }
                    existingObjectId = parsedObjectId.ToString();

                    // Only one source is sent: the buffered stream for a form file, otherwise the
                    // local path. ContentType is set only for form uploads.
                    var putReq = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().ObjectStorage().UploadObject,
                        Data = new UploadObjectRequestModel
                        {
                            Plugin = ObjectStoragePluginCode,
                            Bucket = "hos",
                            ObjectKey = existingObjectId,
                            Stream = uploadStream,
                            Path = uploadStream == null ? request.Path : null,
                            ContentType = uploadContentType
                        }
                    };
                    // A failed action result is returned unchanged, so the caller sees the storage
                    // plugin's own error code.
                    var putResult = await _componentContext.Actions.RunAction(putReq, null);
                    if (!putResult.Success)
                    {
                        return putResult;
                    }

                    // The key that was sent is the default. If the result data, serialized to
                    // JSON, has a non-blank string ObjectId, that value wins and is what gets
                    // stored in URL.
                    string resolvedObjectId = existingObjectId;
                    if (putResult.Data != null)
                    {
                        using var uploadResult = JsonDocument.Parse(JsonSerializer.Serialize(putResult.Data));
                        if (uploadResult.RootElement.TryGetProperty("ObjectId", out var objectIdProp)
                            && objectIdProp.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(objectIdProp.GetString()))
                        {
                            resolvedObjectId = objectIdProp.GetString()!;
                        }
                    }

                    updated["URL"] = resolvedObjectId;

                    return SuccessCodes.Get().Media().MEDIA_CREATED.GetAPIResult(updated);
                }
                finally
                {
                    // Runs on every exit from the inner try, including the early NO_FILE_PROVIDED
                    // return, when owned is still null.
                    owned?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from the copy, the action or the JSON parse, is written
                // to the console and reported as MEDIA_NOT_FOUND.
                Console.WriteLine($"[Error] {ex}");
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
            }
        }

        public async Task<APIResult> Download(Dictionary<string, object> mediaData)
        {
            try
            {
                // GetObjectId returns null for a missing or non-GUID URL, so no storage call is
                // made for such records.
                string? objectIdStr = GetObjectId(mediaData);
                if (string.IsNullOrWhiteSpace(objectIdStr))
                {
                    return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
                }

                var urlResult = await MintDownloadUrl(objectIdStr);
                if (!urlResult.Success)
                {
                    return urlResult;
                }

                // The link may come back either as a plain string or as an object with a
                // DownloadUrl property; ExtractDownloadUrl handles both.
                var downloadUrl = ExtractDownloadUrl(urlResult.Data);
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
                }

                // Expiry is read from the same result data and is null when that data is a plain
                // string or carries neither expiry field. A missing or null Name becomes an empty
                // file name.
                var presignedUrl =
                    new FileContentResult
                    {
                        UrlResult = downloadUrl,
                        UrlExpiresAt = ExtractUrlExpiry(urlResult.Data),
                        FileName = mediaData.ContainsKey("Name") ? mediaData["Name"]?.ToString() ?? "" : ""
                    };

                return SuccessCodes.Get().Media().MEDIA_LOADED.GetAPIResult(presignedUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error] {ex}");
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
            }
        }

        /// <summary>
        /// A bad key, a failed delete action and any exception all return false.
        /// </summary>
        public async Task<bool> DeleteFile(Dictionary<string, object> mediaData)
        {
            try
            {
                string? objectIdStr = GetObjectId(mediaData);
                if (string.IsNullOrWhiteSpace(objectIdStr))
                    return false;

                var deleteReq = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().ObjectStorage().DeleteObject,
                    Data = new DeleteObjectRequestModel
                    {
                        Plugin = ObjectStoragePluginCode,
                        Bucket = "hos",
                        ObjectKey = objectIdStr
                    }
                };
                var deleteResult = await _componentContext.Actions.RunAction(deleteReq, null);
                return deleteResult.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns tenant storage usage and quota limit in megabytes from HOS usage endpoint.
        /// </summary>
        public async Task<APIResult> GetMediaStorageInfo()
        {
            try
            {
                var client = _componentContext.Http;
                // Only an empty body is treated as a transport failure. The status code is used
                // only in that message, and any non-empty body is parsed whatever the status.
                var response = await client.GetAsync("/api/v1/hos/usage");
                if (string.IsNullOrWhiteSpace(response.Content))
                {
                    return ErrorCodes.Get().Generic().GENERIC
                        .GetAPIResult($"Empty HOS usage response (HTTP {response.StatusCode}).");
                }

                using var doc = JsonDocument.Parse(response.Content);
                var root = doc.RootElement;

                // Check if the API returned a failure Result
                if (!(root.TryGetProperty("Success", out var okProp) && okProp.GetBoolean()))
                {
                    // A body without Success, or with Success false, becomes a failed result using
                    // the body's ErrorCode and Message. Message falls back to the error code, and
                    // the error code falls back to GENERIC. GetBoolean throws on a non-boolean
                    // Success, which ends in the catch below.
                    var errorCode = root.TryGetProperty("ErrorCode", out var ec) ? ec.GetString() ?? "GENERIC" : "GENERIC";
                    var errorMessage = root.TryGetProperty("Message", out var msg) ? msg.GetString() ?? errorCode : errorCode;
                    return new APIResult { Success = false, ErrorCode = errorCode, Message = errorMessage };
                }

                // Missing Data or Storage, or non-integer fields, leave these at zero and false
                // instead of failing.
                long usedBytes = 0;
                long limitBytes = 0;
                bool unlimited = false;

                if (root.TryGetProperty("Data", out var data) &&
                    data.TryGetProperty("Storage", out var storage))
                {
                    if (storage.TryGetProperty("UsedBytes", out var used) && used.TryGetInt64(out var u))
                        usedBytes = u;
                    if (storage.TryGetProperty("LimitBytes", out var limit) && limit.TryGetInt64(out var l))
                        limitBytes = l;
                    if (storage.TryGetProperty("Unlimited", out var unlimitedProp) &&
                        (unlimitedProp.ValueKind == JsonValueKind.True || unlimitedProp.ValueKind == JsonValueKind.False))
                        unlimited = unlimitedProp.GetBoolean();
                }

                // Divides by 1048576 bytes per megabyte and rounds to two places. For example,
                // 5,242,880 bytes gives 5.0 and 1,500,000 bytes gives 1.43.
                var usedMb = Math.Round(usedBytes / 1048576.0, 2);
                // Total is 0 only when the quota is unlimited and no positive limit is given;
                // otherwise a negative limit is clamped to 0. With Unlimited true and LimitBytes
                // 10,485,760, Total is still 10.0.
                var maxMb = unlimited && limitBytes <= 0 ? 0.0 : Math.Round(Math.Max(limitBytes, 0L) / 1048576.0, 2);
                var result = new { Used = usedMb, Total = maxMb, Unlimited = unlimited };

                return SuccessCodes.Get().Media().MEDIA_STORAGE_INFO_LOADED.GetAPIResult(result);
            }
            catch (Exception ex)
            {
                // Here the exception message goes back in the result rather than to the console.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Follows the same link flow as Download, but returns only the URL string, with no file
        /// name or expiry.
        /// </summary>
        public async Task<APIResult> GetMediaUrlById(Dictionary<string, object> mediaData)
        {
            if (mediaData == null)
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();

            string? objectIdStr = GetObjectId(mediaData);
            if (string.IsNullOrWhiteSpace(objectIdStr))
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();

            var urlResult = await MintDownloadUrl(objectIdStr);
            if (!urlResult.Success)
            {
                return urlResult;
            }

            var downloadUrl = ExtractDownloadUrl(urlResult.Data);
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
            }

            return SuccessCodes.Get().Media().DATA_LOADED.GetAPIResult(downloadUrl);
        }

        /// <summary>
        /// Asks the object storage plugin for a link to the object with a 900-second expiry. The
        /// raw action result is returned for callers to unpack.
        /// </summary>
        private async Task<APIResult> MintDownloadUrl(string objectId)
        {
            var actionReq = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().ObjectStorage().GetPresignedUrl,
                Data = new GetPresignedUrlRequestModel
                {
                    Plugin = ObjectStoragePluginCode,
                    Bucket = "hos",
                    ObjectKey = objectId,
                    Expiry = 900
                }
            };

            return await _componentContext.Actions.RunAction(actionReq, null);
        }

        /// <summary>
        /// Round-trips the data through JSON so that any result shape can be probed by property
        /// name. An ExpiresAt string wins: it is parsed with the invariant culture and treated as
        /// UTC when it has no offset. Otherwise a positive Int32 ExpiresInSeconds is added to the
        /// current UTC time, so 900 gives now plus 15 minutes. Zero, negative or missing values
        /// yield null.
        /// </summary>
        private static DateTimeOffset? ExtractUrlExpiry(object? data)
        {
            if (data == null || data is string)
            {
                return null;
            }

            using var document = JsonDocument.Parse(JsonSerializer.Serialize(data));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (root.TryGetProperty("ExpiresAt", out var expiresAtProperty)
                && expiresAtProperty.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(
                    expiresAtProperty.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var expiresAt))
            {
                return expiresAt;
            }

            if (root.TryGetProperty("ExpiresInSeconds", out var expiresInSecondsProperty)
                && expiresInSecondsProperty.ValueKind == JsonValueKind.Number
                && expiresInSecondsProperty.TryGetInt32(out var expiresInSeconds)
                && expiresInSeconds > 0)
            {
                return DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
            }

            return null;
        }

        /// <summary>
        /// Trims the stored value and re-renders it through Guid.ToString(), giving lowercase
        /// hyphenated form. Upper- and lowercase spellings of one GUID therefore map to the same
        /// object key, and non-GUID text yields null.
        /// </summary>
        private static string? GetObjectId(Dictionary<string, object> mediaData)
        {
            if (mediaData is null || !mediaData.ContainsKey("URL"))
            {
                return null;
            }

            var raw = mediaData["URL"]?.ToString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return Guid.TryParse(raw.Trim(), out var g) ? g.ToString() : null;
        }

        /// <summary>
        /// A string result is taken as the URL itself. Anything else is serialized and its
        /// DownloadUrl property read; TryGetProperty throws if the root is not a JSON object, and a
        /// null DownloadUrl yields null.
        /// </summary>
        private static string? ExtractDownloadUrl(object? data)
        {
            if (data is null)
            {
                return null;
            }
            if (data is string s)
            {
                return s;
            }

            using var document = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(data));
            if (document.RootElement.TryGetProperty("DownloadUrl", out var dl))
            {
                return dl.GetString();
            }

            return null;
        }
    }
}
