/*
 * Implements a media provider that keeps file bytes in an object storage plugin instead of storing
 * them itself: each media record's "URL" entry holds a GUID that serves as the object key in the
 * "hos" bucket. UploadFile writes the bytes under that key. Download and GetMediaUrlById turn the
 * key into a presigned link through MintDownloadUrl, and DeleteFile removes the object. All of
 * these send provider actions through the injected component context. GetMediaStorageInfo instead
 * calls an HTTP usage endpoint and converts byte counts to gigabytes, while GetObjectId and
 * ExtractDownloadUrl normalize the keys and results these methods share.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;

namespace TalteRex.Plugin.Media.Dorravel;

public class DorravelMediaPlugin(IComponentContext componentContext)
    : TalteRexPluginBase, IMediaProviderPlugin
{
    /// <summary>
    /// Sent as the Plugin value of every object storage request in this class, so upload, presign
    /// and delete all target the same storage plugin.
    /// </summary>
    public const string ObjectStoragePluginCode = "OBROVIK_PLUGIN_OBJECT_STORAGE_DORRAVEL";
    /// <summary>
    /// Construction fails with InvalidOperationException when no context is passed, since every
    /// storage and HTTP call goes through it.
    /// </summary>
    private readonly IComponentContext _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DorravelMediaPlugin");

    public override string GetCode()
    {
        return "OBROVIK_PLUGIN_MEDIA_DORRAVEL";
    }

    public override string GetProvider()
    {
        return "OBROVIK_PROVIDER_MEDIA";
    }

    /// <summary>
    /// Only sets Status to the loaded result; nothing else is prepared.
    /// </summary>
    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Reports success for every phase without doing any work, as UnInstall below does too.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
    }

    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
    }

    /// <summary>
    /// HOS-backed binary store. Returns data["URL"] as a managed ObjectId (UUID string).
    /// </summary>
    public async Task<APIResult> UploadFile(MediaUploadRequest request, Dictionary<string, object> mediaData)
    {
        try
        {
            // Works on a copy so the caller's dictionary is untouched; only the copy receives the
            // final "URL" and is returned.
            var updated = new Dictionary<string, object>(mediaData);
            MemoryStream? owned = null;
            Stream? stream = null;
            string? contentType = null;

            try
            {
                // An uploaded form file is buffered fully into memory and rewound so the storage
                // action reads it from the start; with no form file, an existing local Path is
                // required and is handed to storage by path instead.
                if (request.FormFile != null)
                {
                    owned = new MemoryStream();
                    await request.FormFile.CopyToAsync(owned);
                    owned.Position = 0;
                    stream = owned;
                    contentType = request.FormFile.ContentType;
                }
                else if (string.IsNullOrWhiteSpace(request.Path) || !File.Exists(request.Path))
                {
                    return ErrorCodes.Get().Media().NO_FILE_PROVIDED.GetAPIResult();
                }

                // Reusing a valid GUID already in "URL" makes a re-upload write to the same object
                // key; an absent, blank or non-GUID value gets a fresh GUID, and either way the
                // key is the GUID's standard hyphenated form.
                var existingObjectId = updated.ContainsKey("URL") ? updated["URL"]?.ToString() : null;
                if (string.IsNullOrWhiteSpace(existingObjectId) || !Guid.TryParse(existingObjectId, out var parsedObjectId))
                {
                    parsedObjectId = Guid.NewGuid();
                }
                existingObjectId = parsedObjectId.ToString();

                // Only one of Stream or Path is set, with Path used only when no stream was
                // buffered.
                var storeRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().ObjectStorage().UploadObject,
                    Data = new TalteRex.Abstractions.Providers.Object.Storage.UploadObjectRequestModel
                    {
                        Plugin = ObjectStoragePluginCode,
                        Bucket = "hos",
                        ObjectKey = existingObjectId,
                        Stream = stream,
                        Path = stream == null ? request.Path : null,
                        ContentType = contentType
                    }
                };

                var result = await _componentContext.Actions.RunAction(storeRequest);
                // A failed storage result is returned unchanged, so the caller sees the storage
                // plugin's own error.
                if (!result.Success)
                {
                    return result;
                }

                var objectId = existingObjectId;
                if (result.Data != null)
                {
                    // Data is serialized and re-parsed so ObjectId can be read whatever concrete
                    // type the storage plugin returns; a non-empty string ObjectId replaces the
                    // key chosen above, otherwise that key is kept.
                    using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result.Data));
                    if (doc.RootElement.TryGetProperty("ObjectId", out var returned)
                        && returned.ValueKind == System.Text.Json.JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(returned.GetString()))
                    {
                        objectId = returned.GetString()!;
                    }
                }

                updated["URL"] = objectId!;
                return SuccessCodes.Get().Media().MEDIA_CREATED.GetAPIResult(updated);
            }
            finally
            {
                // The buffer is disposed only after the awaited storage action has finished with
                // it, and also on the early NO_FILE_PROVIDED return.
                owned?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any exception, from copying the form file or from the storage action, becomes a
            // MEDIA_NOT_FOUND result carrying the exception message.
            return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> Download(Dictionary<string, object> mediaData)
    {
        try
        {
            var objectId = GetObjectId(mediaData);
            if (string.IsNullOrWhiteSpace(objectId))
            {
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
            }

            // Download and GetMediaUrlById share these steps (resolve the key, mint a presigned
            // link, extract the URL) and differ only in how the URL is wrapped.
            var mintResult = await MintDownloadUrl(objectId);
            if (!mintResult.Success)
            {
                return mintResult;
            }

            var downloadUrl = ExtractDownloadUrl(mintResult.Data);
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
            }

            // The caller gets a link rather than bytes; FileName falls back to an empty string
            // when "Name" is absent or null.
            var fileContent = new FileContentResult { UrlResult = downloadUrl, FileName = mediaData.ContainsKey("Name") ? mediaData["Name"]?.ToString() ?? "" : "" };
            return SuccessCodes.Get().Media().MEDIA_LOADED.GetAPIResult(fileContent);
        }
        catch (Exception ex)
        {
            // Also catches JSON errors from ExtractDownloadUrl, for example when the mint result's
            // data is not a JSON object.
            return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns false for a missing or non-GUID key, a failed storage action or any exception, so
    /// callers cannot tell these cases apart.
    /// </summary>
    public async Task<bool> DeleteFile(Dictionary<string, object> mediaData)
    {
        try
        {
            var objectId = GetObjectId(mediaData);
            if (string.IsNullOrWhiteSpace(objectId))
            {
                return false;
            }

            var deleteRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().ObjectStorage().DeleteObject,
                Data = new TalteRex.Abstractions.Providers.Object.Storage.DeleteObjectRequestModel
                {
                    Plugin = ObjectStoragePluginCode,
                    Bucket = "hos",
                    ObjectKey = objectId
                }
            };

            var result = await _componentContext.Actions.RunAction(deleteRequest);
            return result.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>ObjectStorage info: storage usage (GB) from HOS usage API.</summary>
    public async Task<APIResult> GetMediaStorageInfo()
    {
        try
        {
            var resp = await _componentContext.Http.GetAsync("/api/v1/hos/usage");
            // An empty body is reported with the HTTP status code because there is no JSON to read
            // an error from.
            if (string.IsNullOrWhiteSpace(resp.Content))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Empty HOS usage response (HTTP {resp.StatusCode}).");
            }

            using var doc = System.Text.Json.JsonDocument.Parse(resp.Content);
            var root = doc.RootElement;
            // A missing or false Success yields a failure built from the body's ErrorCode and
            // Message, with Message falling back to the code and the code to "GENERIC"; a Success
            // that is not a JSON boolean throws and lands in the catch.
            if (!root.TryGetProperty("Success", out var successEl) || !successEl.GetBoolean())
            {
                var code = root.TryGetProperty("ErrorCode", out var ec) ? ec.GetString() ?? "GENERIC" : "GENERIC";
                var msg = root.TryGetProperty("Message", out var m) ? m.GetString() ?? code : code;
                return new APIResult { Success = false, ErrorCode = code, Message = msg };
            }

            // Fields that are absent or not whole numbers leave their value at zero; Unlimited is
            // read only when it is a JSON true or false.
            long usedBytes = 0, limitBytes = 0;
            var unlimited = false;
            if (root.TryGetProperty("Data", out var data) && data.TryGetProperty("Storage", out var storage))
            {
                if (storage.TryGetProperty("UsedBytes", out var u) && u.TryGetInt64(out var ub)) usedBytes = ub;
                if (storage.TryGetProperty("LimitBytes", out var l) && l.TryGetInt64(out var lb)) limitBytes = lb;
                if (storage.TryGetProperty("Unlimited", out var ul))
                {
                    if (ul.ValueKind == System.Text.Json.JsonValueKind.True || ul.ValueKind == System.Text.Json.JsonValueKind.False)
                        unlimited = ul.GetBoolean();
                }
            }

            // displayTotalGb==0 with unlimited=true marks unlimited storage.
            const double bytesPerGb = 1024d * 1024d * 1024d;
            // Example: 1610612736 used bytes divided by 1073741824 gives 1.5, and a limit of
            // 5368709120 gives 5. With unlimited true and a limit of 0 the total is 0, a negative
            // limit also shows 0 through Math.Max, and unlimited with a positive limit still shows
            // that limit.
            var displayUsedGb = Math.Round(usedBytes / bytesPerGb, 2);
            var displayTotalGb = unlimited && limitBytes <= 0
                ? 0d
                : Math.Round(Math.Max(limitBytes, 0L) / bytesPerGb, 2);

            var payload = new
            {
                displayUsedGb,
                displayTotalGb,
                unlimited
            };
            return SuccessCodes.Get().Media().MEDIA_STORAGE_INFO_LOADED.GetAPIResult(payload);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Mints a short-lived presigned URL for the stored object (URL=objectId).
    /// </summary>
    public async Task<APIResult> GetMediaUrlById(Dictionary<string, object> mediaData)
    {
        // Unlike Download, this method has no catch, so exceptions from the storage action or from
        // parsing its result reach the caller.
        if (mediaData == null)
        {
            return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
        }

        var objectId = GetObjectId(mediaData);
        if (string.IsNullOrWhiteSpace(objectId))
        {
            return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
        }

        var mintResult = await MintDownloadUrl(objectId);
        if (!mintResult.Success)
        {
            return mintResult;
        }

        var downloadUrl = ExtractDownloadUrl(mintResult.Data);
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
        }

        // The payload is the bare URL string, not a FileContentResult.
        return SuccessCodes.Get().Media().DATA_LOADED.GetAPIResult(downloadUrl);
    }

    /// <summary>Invokes the object storage GetPresignedUrl provider action.</summary>
    private async Task<APIResult> MintDownloadUrl(string objectId)
    {
        // Every link is requested with the same Expiry of 900; the raw action result is returned
        // for callers to check and unpack with ExtractDownloadUrl.
        var presignedRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().ObjectStorage().GetPresignedUrl,
            Data = new TalteRex.Abstractions.Providers.Object.Storage.GetPresignedUrlRequestModel
            {
                Plugin = ObjectStoragePluginCode,
                Bucket = "hos",
                ObjectKey = objectId,
                Expiry = 900
            }
        };
        return await _componentContext.Actions.RunAction(presignedRequest);
    }

    private static string? GetObjectId(Dictionary<string, object>? mediaData)
    {
        if (mediaData == null || !mediaData.ContainsKey("URL")) return null;
        var value = mediaData["URL"]?.ToString();
        // Trims, parses and reformats the value, so a braced or uppercase GUID comes back in the
        // lowercase hyphenated form that UploadFile writes; anything else yields null.
        return string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value.Trim(), out var guid) ? null : guid.ToString();
    }

    private static string? ExtractDownloadUrl(object? data)
    {
        if (data == null) return null;
        // A string result is taken to be the URL itself; any other object is serialized to JSON
        // and its DownloadUrl property read, giving null when that property is absent.
        if (data is string s) return s;
        using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(data));
        return doc.RootElement.TryGetProperty("DownloadUrl", out var urlEl) ? urlEl.GetString() : null;
    }
}
