/*
 * Object storage plugin for the hosted object storage (HOS) of the instance's API. Every call goes
 * through the component's HTTP client to a path under /api/v1/hos/buckets at the API base URL:
 * a bucket is {bucket}, its objects are {bucket}/objects/{key}, and a POST to
 * {bucket}/objects/{key}/url mints a download link. JSON replies carry Success, ErrorCode, Message
 * and Data; object downloads carry the raw bytes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Object.Storage;
using TalteRex.Plugin.Object.Storage.Dorravel.Extensions;

namespace TalteRex.Plugin.Object.Storage.Dorravel;

/// <summary>
/// Forwards each object storage call as a single request through the component context's HTTP
/// client, to routes built by BucketPath and ObjectPath. The server does the listing, prefix
/// filtering, bulk deletion and link minting. Success replies are unwrapped by ReadData, which
/// deserializes the Data property of the JSON body. Failures become local error codes, some with
/// the raw body as detail. The route root is read from DorravelObjectStorageConfiguration on every
/// call.
/// </summary>
public class DorravelObjectStoragePlugin(IComponentContext componentContext) : TalteRexPluginBase, IObjectStorageProviderPlugin
{
    private readonly IComponentContext _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DorravelObjectStoragePlugin");

    public override string GetCode() => "OBROVIK_PLUGIN_OBJECT_STORAGE_DORRAVEL";

    public override string GetProvider() => "OBROVIK_PROVIDER_OBJECT_STORAGE";

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public async Task<APIResult> BucketExists(string bucket)
    {
        // Any success status counts as existing. A blank bucket requests the bare buckets route,
        // see BucketPath.
        var response = await _componentContext.Http.GetAsync(BucketPath(bucket));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().BUCKETS_EXISTS.GetAPIResult(true)
            : ErrorCodes.Get().ObjectStorage().BUCKET_NOT_EXISTS.GetAPIResult(bucket);
    }

    public async Task<APIResult> CreateBucket(string bucket)
    {
        if (string.IsNullOrWhiteSpace(bucket))
        {
            return ErrorCodes.Get().ObjectStorage().PLEASE_PROVIDE_BUCKET.GetAPIResult();
        }

        // No existence check precedes the PUT. A 409 reply is read as the bucket already existing,
        // and other failures pass the reply body as detail.
        var response = await _componentContext.Http.PutAsync(BucketPath(bucket), new ByteArrayContent([]));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().BUCKET_CREATED.GetAPIResult(bucket)
            : response.StatusCode == 409
                ? ErrorCodes.Get().ObjectStorage().BUCKET_ALREADY_EXISTS.GetAPIResult(bucket)
                : ErrorCodes.Get().ObjectStorage().BUCKET_CREATION_FAILED.GetAPIResult(response.Content);
    }

    public async Task<APIResult> ListBuckets()
    {
        // An empty bucket makes BucketPath return the buckets route itself. Its Data is read as a
        // JSON array of bucket names.
        var response = await _componentContext.Http.GetAsync(BucketPath(""));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().LIST_LOADED_SUCCESSFULLY.GetAPIResult(ReadData<List<string>>(response))
            : ErrorCodes.Get().ObjectStorage().CANNOT_LOAD_LIST.GetAPIResult(response.Content);
    }

    public async Task<APIResult> DeleteBucket(string bucket)
    {
        if (string.IsNullOrWhiteSpace(bucket))
        {
            return ErrorCodes.Get().ObjectStorage().PLEASE_PROVIDE_BUCKET.GetAPIResult();
        }

        var response = await _componentContext.Http.DeleteAsync(BucketPath(bucket));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().BUCKETS_DELETED.GetAPIResult(bucket)
            : ErrorCodes.Get().ObjectStorage().BUCKET_NOT_FOUND.GetAPIResult(bucket);
    }

    /// <summary>
    /// Sends the stream when one is given, otherwise the file at path. The reply's Data holds the
    /// stored ObjectId.
    /// </summary>
    public async Task<APIResult> UploadObject(string bucket, string objectKey, Stream? stream = null, string? path = null, string? contentType = null)
    {
        // The bucket and key must be non-blank. Without a stream, path must name an existing file;
        // File.Exists is false for null.
        if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(objectKey) || (stream is null && !File.Exists(path)))
        {
            return ErrorCodes.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult();
        }

        using HttpContent content = stream is null ? new ByteArrayContent(await File.ReadAllBytesAsync(path!)) : new StreamContent(stream);
        // TryAddWithoutValidation stores the value without parsing it first. Without a
        // contentType, this content carries no Content-Type header.
        if (!string.IsNullOrWhiteSpace(contentType))
        {
            content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }

        // On success the result is the reply's Data object, or null when Data is absent. Disposing
        // the content at method end also disposes a caller's stream.
        var response = await _componentContext.Http.PutAsync(ObjectPath(bucket, objectKey), content);
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().OBJECT_UPLOADED.GetAPIResult(ReadData<Dictionary<string, object>>(response))
            : ErrorCodes.Get().ObjectStorage().OBJECT_COULD_NOT_BE_UPLOADED.GetAPIResult(response.Content);
    }

    /// <summary>
    /// Uploads the file at path, or every file under the directory at path, under objectKey as
    /// prefix; stops at the first failure.
    /// </summary>
    public async Task<APIResult> UploadObjects(string bucket, string objectKey, string path, string? contentType = null)
    {
        var files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : File.Exists(path) ? [path] : [];
        if (files.Length == 0)
        {
            return ErrorCodes.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult();
        }

        var keys = new List<string>();
        foreach (var file in files)
        {
            // Example: path "C:\in", objectKey "" and file "C:\in\x\y.bin" give "/x/y.bin", which
            // the TrimStart below makes "x/y.bin".
            var key = Directory.Exists(path) ? objectKey.TrimEnd('/') + "/" + Path.GetRelativePath(path, file).Replace('\\', '/') : objectKey;
            var result = await UploadObject(bucket, key.TrimStart('/'), path: file, contentType: contentType);
            if (!result.Success)
            {
                // Earlier files stay uploaded. Only the failing result is returned.
                return result;
            }
            keys.Add(key.TrimStart('/'));
        }

        return SuccessCodes.Get().ObjectStorage().OBJECTS_UPLOADED.GetAPIResult(keys);
    }

    public async Task<APIResult> DownloadObject(string bucket, string objectKey)
    {
        var response = await _componentContext.Http.GetAsync(ObjectPath(bucket, objectKey));
        // The bytes come from ContentBytes, not from a JSON envelope. Any failing status is
        // reported as OBJECT_NOT_FOUND.
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().OBJECT_DOWNLOADED.GetAPIResult(response.ContentBytes)
            : ErrorCodes.Get().ObjectStorage().OBJECT_NOT_FOUND.GetAPIResult(objectKey);
    }

    public async Task<APIResult> DeleteObject(string bucket, string objectKey)
    {
        var response = await _componentContext.Http.DeleteAsync(ObjectPath(bucket, objectKey));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().OBJECT_DELETED.GetAPIResult(objectKey)
            : ErrorCodes.Get().ObjectStorage().OBJECT_NOT_FOUND.GetAPIResult(objectKey);
    }

    public async Task<APIResult> DeleteObjects(string bucket, string prefix)
    {
        // A single call deletes by prefix on the server. The prefix is escaped as a query value,
        // so "a b/" is sent as "a%20b%2F".
        var response = await _componentContext.Http.DeleteAsync(BucketPath(bucket) + "/objects?prefix=" + Uri.EscapeDataString(prefix));
        // A failing status, a missing Data and a null Data all become an empty list, and so
        // NO_OBJECTS_FOUND.
        var deleted = response.IsSuccessStatusCode ? ReadData<List<string>>(response) ?? [] : [];
        return deleted.Count > 0
            ? SuccessCodes.Get().ObjectStorage().OBJECTS_DELETED.GetAPIResult(deleted)
            : ErrorCodes.Get().ObjectStorage().NO_OBJECTS_FOUND.GetAPIResult(prefix);
    }

    public async Task<APIResult> ListObjects(string bucket, string? prefix = null)
    {
        // A null prefix sends "prefix=" with an empty value.
        var response = await _componentContext.Http.GetAsync(BucketPath(bucket) + "/objects?prefix=" + Uri.EscapeDataString(prefix ?? ""));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().OBJECTS_LISTED.GetAPIResult(ReadData<List<string>>(response))
            : ErrorCodes.Get().ObjectStorage().BUCKET_NOT_FOUND.GetAPIResult(bucket);
    }

    /// <summary>
    /// The reply's Data holds DownloadUrl and ExpiresAt.
    /// </summary>
    public async Task<APIResult> GetPresignedUrl(string bucket, string objectKey, TimeSpan expiry)
    {
        // The int cast truncates the expiry, so 90.7 seconds sends {"ExpiresInSeconds":90}.
        // Default options keep the property name as written.
        var response = await _componentContext.Http.PostAsync(ObjectPath(bucket, objectKey) + "/url",
            JsonContent.Create(new { ExpiresInSeconds = (int)expiry.TotalSeconds }, options: JsonSerializerOptions.Default));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().OBJECT_URL_GENERATED.GetAPIResult(ReadData<Dictionary<string, object>>(response))
            : ErrorCodes.Get().ObjectStorage().OBJECT_NOT_FOUND.GetAPIResult(objectKey);
    }

    /// <summary>
    /// The bucket is escaped as one segment, so a '/' inside it becomes %2F. For example, "photos"
    /// gives "/api/v1/hos/buckets/photos".
    /// </summary>
    private static string BucketPath(string bucket)
    {
        var bucketsPath = DorravelObjectStorageConfigurationExtension.DorravelObjectStorage(PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get())).BucketsPath;
        return string.IsNullOrWhiteSpace(bucket) ? bucketsPath : bucketsPath + "/" + Uri.EscapeDataString(bucket);
    }

    private static string ObjectPath(string bucket, string objectKey)
    {
        // Example: bucket "b" with key "/x y/z" gives "/api/v1/hos/buckets/b/objects/x%20y/z";
        // each segment is escaped on its own.
        return BucketPath(bucket) + "/objects/" + string.Join('/', objectKey.TrimStart('/').Split('/').Select(Uri.EscapeDataString));
    }

    private static T? ReadData<T>(HttpClientResponse response)
    {
        // A body that is not JSON throws JsonException to the caller. Data is deserialized with
        // default options, so member names must match T case-sensitively, and the values of a
        // Dictionary<string, object> come back as JsonElement.
        using var document = JsonDocument.Parse(response.Content);
        return document.RootElement.TryGetProperty("Data", out var data) ? data.Deserialize<T>() : default;
    }
}
