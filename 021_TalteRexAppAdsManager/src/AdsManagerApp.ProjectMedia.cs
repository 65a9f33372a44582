/*
 * Turns bytes or an existing library item into a row of a project's media collection, and returns
 * that row through MediaViewWithLink. For bytes (uploaded, or fetched by DownloadMedia after
 * IsPrivateHost refuses internal addresses), StoreMedia identifies the format from the header with
 * Sniff, applies the size limit, uploads through StoreObject and then inserts the row. StoreObject
 * places each upload in a per-project folder that ResolveFolder finds or creates level by level
 * through FindFolder and CreateFolder, holding the shared FolderLock. LinkMedia records an item
 * that ReadLibraryRecord has loaded and cleared for visibility, without moving any bytes.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

// Project media. Each project keeps its uploads in a folder of its own under
// "Ads Manager App" in the workspace media library.
public partial class AdsManagerApp
{
    /// <summary>
    /// Throws STORAGE_NOT_AVAILABLE when the component context reports no media provider.
    /// </summary>
    private void RequireStorage()
    {
        if (!_componentContext.IsProviderAvailable(TalteRexProviderType.Media))
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).STORAGE_NOT_AVAILABLE);
    }

    /// <summary>
    /// Passes the action name and data straight to the component's action runner and returns its
    /// result unchanged, without checking for success.
    /// </summary>
    private Task<APIResult> RunVideoStudio(string action, Dictionary<string, object?> data) =>
        _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = action,
            Data = data,
        });

    /// <summary>
    /// True only for a failed result whose code equals the core ACTION_NOT_FOUND code. Any other
    /// failure, and every success, gives false.
    /// </summary>
    private static bool IsActionMissing(APIResult result) =>
        !result.Success &&
        result.ErrorCode == CoreErrorCodeExtension.Core(ErrorCodes.Get()).ACTION_NOT_FOUND.Code;

    // A provider that reported failure is thrown straight back out with its code intact.
    private static void ThrowUnlessSuccess(APIResult result)
    {
        if (!result.Success) throw new AdsManagerResultException(result);
    }

    private async Task<Dictionary<string, object?>> StoreMedia(
        ProjectScope project, byte[] bytes, string? sourceHost,
        string? requestedName, string? fallbackName)
    {
        // The format comes from the bytes and not from any name or content type, so an upload with
        // unrecognised leading bytes fails here before anything is stored.
        MediaInfo info = Sniff(bytes)
            ?? throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_FORMAT_NOT_SUPPORTED);
        // The limit is 104857600 bytes (100 × 1048576, so 100 MB) for video and 10485760 bytes (10
        // MB) for images. The error detail reads "100 MB" or "10 MB".
        long limit = info.Kind == "VIDEO"
            ? 104857600L : 10485760L;
        if (bytes.Length > limit)
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_TOO_LARGE, $"{limit / 1048576} MB");

        // The upload happens only after the size check, so an oversized file never reaches the
        // library.
        string objectKey = await StoreObject(project, bytes, info.MimeType);
        // Path.GetFileName drops any directory part of a supplied name. Without one, the name
        // becomes the fallback or the object key plus the lowercased format, for example "banner"
        // with PNG gives "banner.png".
        string name = string.IsNullOrWhiteSpace(requestedName)
            ? (fallbackName ?? objectKey) + "." + info.Format.ToLowerInvariant()
            : Path.GetFileName(requestedName.Trim());
        Guid id = await Insert("OBROVIK_APP_ADS_MANAGER_POST_MEDIA", new Dictionary<string, object?>
        {
            ["Project"] = project.Id,
            ["ObjectKey"] = objectKey,
            ["FileName"] = name.Length > 200 ? name[..200] : name,
            ["Kind"] = info.Kind,
            ["Format"] = info.Format,
            ["MimeType"] = info.MimeType,
            ["Width"] = info.Width,
            ["Height"] = info.Height,
            ["SizeBytes"] = bytes.Length,
            ["Sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            ["SourceHost"] = sourceHost,
        }, project.UserId);
        // The row is read back by its new id so the caller gets the stored form of every column.
        Dictionary<string, object?> media = (await Query("OBROVIK_APP_ADS_MANAGER_POST_MEDIA",
            [Eq("Id", id)])).First();
        return await MediaViewWithLink(media);
    }

    // Loads one library entry the caller may read, as its id together with its JSON
    // record. A private entry is readable only by its uploader or a root user.
    private async Task<(Guid id, JsonElement record)> ReadLibraryRecord(
        string mediaId, Guid userId)
    {
        if (!Guid.TryParse(mediaId, out Guid id))
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).DATA_NOT_VALID, "MediaId");

        APIResult result = await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest
            {
                Action = MediaGetById,
                Data = new GetMediaByIdModel { Id = id },
            });
        if (!result.Success || result.Data is null)
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).NOT_FOUND, mediaId);

        // The provider may answer with a single object or an array. For an array only the first
        // element is used.
        JsonElement data = AdsManagerJson.ToElement(result.Data);
        JsonElement record = data.ValueKind == JsonValueKind.Array
            ? data.EnumerateArray().FirstOrDefault() : data;
        // An empty array gives a default element whose kind is Undefined, so it fails here as
        // NOT_FOUND.
        if (record.ValueKind != JsonValueKind.Object)
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).NOT_FOUND, mediaId);

        bool isPrivate = string.Equals(AdsManagerJson.Prop(record, "Visibility"),
                "Private", StringComparison.OrdinalIgnoreCase);
        // An empty user id never counts as the uploader, even when CreatedBy is also empty.
        bool mine = Guid.TryParse(AdsManagerJson.Prop(record, "CreatedBy"), out Guid by)
            && userId != Guid.Empty && by == userId;
        // A refused private entry reports NOT_FOUND, so the caller cannot tell it apart from an id
        // that does not exist.
        if (isPrivate && !mine && !IsCurrentUserRoot())
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).NOT_FOUND, mediaId);

        return (id, record);
    }

    // Adds a library media item to the project's own media: no byte moves, the
    // record's object key carries the library media id.
    private async Task<Dictionary<string, object?>> LinkMedia(ProjectScope project,
        Guid mediaId, MediaInfo info, long size,
        string? requestedName, string? fallbackName)
    {
        // Same limits as StoreMedia, but here the size comes from the caller and the bytes are not
        // checked.
        long limit = info.Kind == "VIDEO"
            ? 104857600L : 10485760L;
        if (size > limit)
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_TOO_LARGE, $"{limit / 1048576} MB");

        // The fallback uses the id in "N" form (32 hex digits, no hyphens), while ObjectKey below
        // stores the default hyphenated form.
        string name = string.IsNullOrWhiteSpace(requestedName)
            ? (fallbackName ?? mediaId.ToString("N")) + "." + info.Format.ToLowerInvariant()
            : Path.GetFileName(requestedName.Trim());
        // Width, height and hash stay null because no bytes are read, and SourceHost marks the row
        // as linked rather than uploaded.
        Guid id = await Insert("OBROVIK_APP_ADS_MANAGER_POST_MEDIA", new Dictionary<string, object?>
        {
            ["Project"] = project.Id,
            ["ObjectKey"] = mediaId.ToString(),
            ["FileName"] = name.Length > 200 ? name[..200] : name,
            ["Kind"] = info.Kind,
            ["Format"] = info.Format,
            ["MimeType"] = info.MimeType,
            ["Width"] = null,
            ["Height"] = null,
            ["SizeBytes"] = size,
            ["Sha256"] = null,
            ["SourceHost"] = "media-library",
        }, project.UserId);
        Dictionary<string, object?> media = (await Query("OBROVIK_APP_ADS_MANAGER_POST_MEDIA",
            [Eq("Id", id)])).First();
        return await MediaViewWithLink(media);
    }

    // A name and a content type fix the kind.
    private static MediaInfo? InfoFromName(string? name, string? mimeType)
    {
        // Both inputs are normalised so that null, case and surrounding spaces do not matter.
        string mime = (mimeType ?? "").Trim().ToLowerInvariant();
        string ext = Path.GetExtension(name ?? "").TrimStart('.').ToLowerInvariant();
        // The checks run in a fixed order, so a conflict resolves to the earlier one. For example,
        // name "a.jpg" with type "image/png" gives JPEG. The result carries no width, height or
        // size.
        if (mime == "image/jpeg" || ext is "jpg" or "jpeg")
            return new MediaInfo { Kind = "IMAGE", Format = "JPEG", MimeType = "image/jpeg" };
        if (mime == "image/png" || ext == "png")
            return new MediaInfo { Kind = "IMAGE", Format = "PNG", MimeType = "image/png" };
        if (mime == "video/quicktime" || ext == "mov")
            return new MediaInfo { Kind = "VIDEO", Format = "MOV", MimeType = "video/quicktime" };
        if (mime is "video/mp4" || ext is "mp4" or "m4v")
            return new MediaInfo { Kind = "VIDEO", Format = "MP4", MimeType = "video/mp4" };
        return null;
    }

    /// <summary>
    /// Tries each name in turn. A JSON number that fits in a long wins, and otherwise the
    /// property's text is parsed. Returns 0 when no name yields a value.
    /// </summary>
    private static long LongProp(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            if (element.TryGetProperty(name, out JsonElement value) &&
                value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number))
                return number;
            if (long.TryParse(AdsManagerJson.Prop(element, name), out long parsed))
                return parsed;
        }
        return 0;
    }

    private async Task<byte[]> DownloadMedia(Uri uri)
    {
        // The host is checked before any request is made.
        if (await IsPrivateHost(uri.Host))
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).DATA_NOT_VALID, "Url");
        HttpClientResponse response;
        // An UnauthorizedAccessException from the HTTP client is reported as a host outside the
        // allowed list, with a hint to upload the file instead.
        try { response = await _componentContext.Http.GetAsync(uri.ToString()); }
        catch (UnauthorizedAccessException) { throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_DOWNLOAD_FAILED, uri.Host + " is not on the allowed hosts; upload the file itself instead"); }
        catch (Exception exception)
        {
            // Only the exception type name is logged, not its message.
            _logger.LogWarning("[AdsManager] Downloading media from {Host} failed: {Error}", uri.Host, exception.GetType().Name);
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_DOWNLOAD_FAILED, uri.Host);
        }
        // A success status with an empty body is also treated as a failed download.
        if (!response.IsSuccessStatusCode || response.ContentBytes.Length == 0)
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_DOWNLOAD_FAILED, $"HTTP {response.StatusCode}");
        return response.ContentBytes;
    }

    private static async Task<bool> IsPrivateHost(string host)
    {
        IPAddress[] addresses;
        try
        {
            // A literal IP address skips DNS. A name is resolved so that every address it maps to
            // can be checked.
            addresses = IPAddress.TryParse(host, out IPAddress? literal) ? [literal]
                : await Dns.GetHostAddressesAsync(host);
        }
        // The resolver is unavailable or the name does not resolve: there is no way to
        // know the host is safe.
        catch (System.Net.Sockets.SocketException) { return true; }
        // A name that resolves to no address counts as private. Any single private address makes
        // the whole host private, even if other addresses are public.
        return addresses.Length == 0 || addresses.Any(address =>
        {
            // The unspecified IPv6 address (::) is grouped with loopback and the local IPv6
            // ranges.
            if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal ||
                address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal ||
                address.Equals(IPAddress.IPv6Any))
                return true;
            // An IPv4-mapped IPv6 address is unwrapped so it faces the IPv4 range checks below.
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            // IPv6 addresses that passed the checks above count as public.
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return false;
            byte[] v4 = address.GetAddressBytes();
            return v4[0] == 10 || v4[0] == 127 || v4[0] == 0 ||
                   (v4[0] == 172 && v4[1] >= 16 && v4[1] <= 31) ||
                   (v4[0] == 192 && v4[1] == 168) ||
                   (v4[0] == 169 && v4[1] == 254) ||
                   (v4[0] == 100 && v4[1] >= 64 && v4[1] <= 127);
        });
    }

    // Reads a JPEG, PNG, MP4 or MOV by its leading bytes and reads its size from the
    // header, so a request cannot claim a size the bytes do not have.
    private static MediaInfo? Sniff(byte[] bytes)
    {
        // FF D8 FF opens every JPEG. Its dimensions are searched for in the marker segments.
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            (int? width, int? height) = JpegSize(bytes);
            return new MediaInfo { Kind = "IMAGE", Format = "JPEG", MimeType = "image/jpeg", Width = width, Height = height, SizeBytes = bytes.Length };
        }
        // PNG width and height are the big-endian 32-bit fields of the first chunk, at bytes 16–19
        // and 20–23.
        if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            int width = bytes[16] << 24 | bytes[17] << 16 | bytes[18] << 8 | bytes[19];
            int height = bytes[20] << 24 | bytes[21] << 16 | bytes[22] << 8 | bytes[23];
            return new MediaInfo { Kind = "IMAGE", Format = "PNG", MimeType = "image/png", Width = width, Height = height, SizeBytes = bytes.Length };
        }
        // "ftyp" at offset 4 marks the ISO media box. The brand at offsets 8–11 separates
        // QuickTime ("qt  ") from everything else, which is treated as MP4.
        if (bytes.Length >= 12 && bytes[4] == 0x66 && bytes[5] == 0x74 && bytes[6] == 0x79 && bytes[7] == 0x70)
        {
            bool quicktime = System.Text.Encoding.ASCII.GetString(bytes, 8, 4) == "qt  ";
            (int? width, int? height) = Mp4Size(bytes);
            return new MediaInfo
            {
                Kind = "VIDEO", Format = quicktime ? "MOV" : "MP4", MimeType = quicktime ? "video/quicktime" : "video/mp4",
                Width = width, Height = height, SizeBytes = bytes.Length,
            };
        }
        return null;
    }

    private static (int? width, int? height) JpegSize(byte[] b)
    {
        int i = 2;
        // Reading stops while fewer than ten bytes remain, because a frame header read touches
        // offsets up to i+8.
        while (i + 9 < b.Length)
        {
            // Bytes outside a marker are skipped one at a time until the next 0xFF.
            if (b[i] != 0xFF) { i += 1; continue; }
            byte marker = b[i + 1];
            // Start-of-image, TEM and restart markers carry no length and are stepped over by two
            // bytes. A 0xFF fill byte advances by one.
            if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0xFF) { i += marker == 0xFF ? 1 : 2; continue; }
            int length = b[i + 2] << 8 | b[i + 3];
            // The start-of-frame markers C0–CF, excluding C4, C8 and CC, hold the frame height at
            // i+5..6 and the width at i+7..8.
            if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
                return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
            // A length below 2 would stall or move the scan backwards, so the search gives up.
            if (length < 2) break;
            // The length counts its own two bytes, so a 16-byte segment at offset 2 moves the scan
            // to offset 20.
            i += 2 + length;
        }
        return (null, null);
    }

    // The first track header in the file carrying dimensions gives them; the fields
    // hold them as fixed point.
    private static (int? width, int? height) Mp4Size(byte[] b)
    {
        int width = 0, height = 0;
        // Each "tkhd" found is tried in turn. The loop ends when the search returns a value not
        // above zero.
        for (int at = IndexOfAscii(b, "tkhd", 0); at > 0 && at + 4 < b.Length; at = IndexOfAscii(b, "tkhd", at + 4))
        {
            byte version = b[at + 4];
            // After the version and flags, version 1 uses 64-bit times, so width sits 88 bytes on
            // instead of 76.
            int offset = at + 4 + (version == 1 ? 88 : 76);
            // A header cut off by the end of the buffer is skipped, and the search moves on to the
            // next one.
            if (offset + 8 > b.Length) continue;
            // Shifting by 16 keeps the integer part of the 16.16 value, for example 0x07800000
            // gives 1920.
            int w = (b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]) >> 16;
            int h = (b[offset + 4] << 24 | b[offset + 5] << 16 | b[offset + 6] << 8 | b[offset + 7]) >> 16;
            if (w > 0 && h > 0) { width = w; height = h; break; }
        }
        // Zero stands for not found and is returned as null.
        return (width == 0 ? null : width, height == 0 ? null : height);
    }

    // Puts the bytes in the workspace media library and returns the object key the
    // library keeps them under.
    private async Task<string> StoreObject(ProjectScope project, byte[] bytes, string contentType)
    {
        Guid? folder = await ResolveFolder(project);
        // The extension is the MIME subtype, so "image/jpeg" gives "jpeg" and "video/quicktime"
        // gives "mov".
        string extension = contentType[(contentType.IndexOf('/') + 1)..]
            .Replace("quicktime", "mov");
        // A fresh random name is used, so repeated uploads of the same content never collide in
        // the library.
        string fileName = $"{Guid.NewGuid():N}.{extension}";
        // The stream stays open until the upload call below completes, and is disposed when the
        // method returns.
        using var stream = new MemoryStream(bytes);
        var file = new FormFile(stream, 0, bytes.Length, "FormFile", fileName)
        {
            Headers = new HeaderDictionary(), ContentType = contentType,
        };
        APIResult result;
        try
        {
            // The upload is marked Private. An exception, a failed result and a non-GUID result
            // each become a storage error.
            result = await _componentContext.Actions.RunFormAction(
                new TalteRexComponentFormActionRequest
                {
                    Action = Actions.Get().Provider().Media().UploadMedia,
                    FormFile = file,
                    Data = new Dictionary<string, object?>
                    {
                        ["FileName"] = fileName,
                        ["Title"] = fileName,
                        ["FolderId"] = folder,
                        ["Visibility"] = "Private",
                    },
                });
        }
        catch (Exception exception) { throw StorageError(exception.Message); }

        if (!result.Success)
            throw StorageError($"{result.ErrorCode} {result.AdditionalErrorInformation}");
        if (!Guid.TryParse(result.Data?.ToString(), out Guid mediaId))
            throw StorageError("the upload returned no media id");
        return mediaId.ToString();
    }

    // Each project keeps its uploads under "Ads Manager App/<project>/Media".
    private async Task<Guid> ResolveFolder(ProjectScope project)
    {
        // The folder is named after the project, or after its id when the name is blank. After
        // truncation it is trimmed again so no trailing space remains.
        string projectFolder = string.IsNullOrWhiteSpace(project.Name)
            ? project.Id.ToString() : project.Name.Trim();
        if (projectFolder.Length > Constants.AdsManagerMedia.MaxFolderNameLength) projectFolder = projectFolder[..Constants.AdsManagerMedia.MaxFolderNameLength].Trim();

        // The component may serve several requests at once, so the check-then-create
        // has to be one step at a time.
        await FolderLock.WaitAsync();
        try
        {
            Guid? parentId = null;
            // Each level is searched under the previous one and created only when absent. After
            // the loop, parentId holds the Media folder's id.
            foreach (string name in new[] { "Ads Manager App", projectFolder, "Media" })
                parentId = await FindFolder(name, parentId) ?? await CreateFolder(name, parentId);
            return parentId!.Value;
        }
        finally { FolderLock.Release(); }
    }

    private async Task<Guid?> FindFolder(string name, Guid? parentId)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = MediaGetFolders,
            Data = new Dictionary<string, object?> { ["ParentId"] = parentId, ["All"] = false },
        });
        // A failed listing raises a storage error rather than returning null, so CreateFolder is
        // not attempted on an error.
        if (!result.Success || result.Data is null)
            throw StorageError($"{result.ErrorCode} {result.AdditionalErrorInformation}");

        JsonElement folders = AdsManagerJson.ToElement(result.Data);
        // A non-array answer counts as no match, which leads to the folder being created.
        if (folders.ValueKind != JsonValueKind.Array) return null;
        foreach (JsonElement folder in folders.EnumerateArray())
        {
            // Names match without regard to case, and the first match with a parseable id is used.
            if (string.Equals(AdsManagerJson.Prop(folder, "Name"), name,
                    StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParse(AdsManagerJson.Prop(folder, "Id"), out Guid id)) return id;
        }
        return null;
    }

    private async Task<Guid> CreateFolder(string name, Guid? parentId)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = MediaCreateFolder,
            Data = new Dictionary<string, object?> { ["Name"] = name, ["ParentId"] = parentId },
        });
        // The new folder's id is read from the Id property of the returned data.
        if (result.Success && result.Data is not null &&
            Guid.TryParse(AdsManagerJson.Prop(AdsManagerJson.ToElement(result.Data), "Id"), out Guid id))
            return id;

        // A concurrent request may have created it between the find and the create;
        // re-reading the parent distinguishes that from a genuine failure.
        return await FindFolder(name, parentId) ?? throw StorageError(
            $"{result.ErrorCode} {result.AdditionalErrorInformation}");
    }
}
