/*
 * Object storage plugin for Bunny storage. It talks to the storage API of one storage zone
 * (PUT, GET and DELETE on {endpoint}/{zone}/{path}, with the zone's AccessKey header; a GET on a
 * path ending in "/" lists that directory). A bucket is a top-level directory of the zone, and an
 * empty bucket means the zone root. Presigned URLs are pull-zone links signed with the zone's token
 * key. Endpoint, zone, key and pull zone come from the settings in BunnyObjectStorageConfiguration.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Object.Storage;
using TalteRex.Plugin.Object.Storage.Bunny.Extensions;

namespace TalteRex.Plugin.Object.Storage.Bunny;

/// <summary>
/// Maps each object storage call onto one storage zone's HTTP API. Every request goes through Send,
/// which reads the endpoint, zone and access key from the environment on each call. Buckets are the
/// directory entries at the zone root. Listing and prefix deletion walk the bucket's directories
/// through ListKeys and ListDirectory and filter keys by prefix locally. ObjectPath builds the
/// escaped path that is used both for requests and for the signed pull-zone link. GetPresignedUrl
/// computes its token locally and sends no request.
/// </summary>
public class BunnyObjectStoragePlugin(IComponentContext componentContext) : TalteRexPluginBase, IObjectStorageProviderPlugin
{
    /// <summary>
    /// One client is shared by all plugin instances so connections are reused. Per-request values
    /// such as the AccessKey header go on each HttpRequestMessage rather than on the client.
    /// </summary>
    private static readonly HttpClient Client = new();
    private readonly IComponentContext _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in BunnyObjectStoragePlugin");

    public override string GetCode() => "OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY";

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
        // An empty directory lists the zone root. A 404 there becomes an empty list, so the answer
        // is BUCKET_NOT_EXISTS, while other failing statuses throw from ListDirectory. The match
        // is exact ordinal equality on ObjectName, so "photos/" does not match a directory named
        // "photos".
        var buckets = await ListDirectory("");
        return buckets.Any(entry => entry.IsDirectory && entry.ObjectName == bucket)
            ? SuccessCodes.Get().ObjectStorage().BUCKETS_EXISTS.GetAPIResult(true)
            : ErrorCodes.Get().ObjectStorage().BUCKET_NOT_EXISTS.GetAPIResult(bucket);
    }

    public async Task<APIResult> CreateBucket(string bucket)
    {
        if (string.IsNullOrWhiteSpace(bucket))
        {
            return ErrorCodes.Get().ObjectStorage().PLEASE_PROVIDE_BUCKET.GetAPIResult();
        }

        // Checked first so that an existing bucket answers BUCKET_ALREADY_EXISTS and no PUT is
        // sent.
        if ((await BucketExists(bucket)).Success)
        {
            return ErrorCodes.Get().ObjectStorage().BUCKET_ALREADY_EXISTS.GetAPIResult(bucket);
        }

        // Slashes are trimmed and one is added, so "/photos/" and "photos" both become "photos/".
        // The body is empty.
        using var response = await Send(HttpMethod.Put, bucket.Trim('/') + "/", new ByteArrayContent([]));
        // On failure the detail is the numeric HTTP status, e.g. "401".
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().BUCKET_CREATED.GetAPIResult(bucket)
            : ErrorCodes.Get().ObjectStorage().BUCKET_CREATION_FAILED.GetAPIResult(((int)response.StatusCode).ToString());
    }

    public async Task<APIResult> ListBuckets()
    {
        // Only directory entries count as buckets; files stored at the zone root are dropped.
        var buckets = (await ListDirectory("")).Where(entry => entry.IsDirectory).Select(entry => entry.ObjectName).ToList();
        return SuccessCodes.Get().ObjectStorage().LIST_LOADED_SUCCESSFULLY.GetAPIResult(buckets);
    }

    public async Task<APIResult> DeleteBucket(string bucket)
    {
        if (string.IsNullOrWhiteSpace(bucket))
        {
            return ErrorCodes.Get().ObjectStorage().PLEASE_PROVIDE_BUCKET.GetAPIResult();
        }

        // Any non-success status is reported as BUCKET_NOT_FOUND, not only a 404.
        using var response = await Send(HttpMethod.Delete, bucket.Trim('/') + "/");
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().BUCKETS_DELETED.GetAPIResult(bucket)
            : ErrorCodes.Get().ObjectStorage().BUCKET_NOT_FOUND.GetAPIResult(bucket);
    }

    /// <summary>
    /// Sends the stream when one is given, otherwise the file at path.
    /// </summary>
    public async Task<APIResult> UploadObject(string bucket, string objectKey, Stream? stream = null, string? path = null, string? contentType = null)
    {
        // File.Exists returns false for a null path, so a call with neither a stream nor a path
        // answers DATA_NOT_VALID.
        if (string.IsNullOrWhiteSpace(objectKey) || (stream is null && !File.Exists(path)))
        {
            return ErrorCodes.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult();
        }

        using HttpContent content = stream is null ? new ByteArrayContent(await File.ReadAllBytesAsync(path!)) : new StreamContent(stream);
        // A blank bucket puts the object at the zone root, see ObjectPath. Disposing the content
        // when the method ends also disposes a caller's stream.
        using var response = await Send(HttpMethod.Put, ObjectPath(bucket, objectKey), content);
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().OBJECT_UPLOADED.GetAPIResult(new Dictionary<string, object> { ["Bucket"] = bucket, ["ObjectKey"] = objectKey })
            : ErrorCodes.Get().ObjectStorage().OBJECT_COULD_NOT_BE_UPLOADED.GetAPIResult(((int)response.StatusCode).ToString());
    }

    /// <summary>
    /// Uploads the file at path, or every file under the directory at path, under objectKey as
    /// prefix; stops at the first failure.
    /// </summary>
    public async Task<APIResult> UploadObjects(string bucket, string objectKey, string path, string? contentType = null)
    {
        // A directory yields every file beneath it at any depth, and a file yields itself.
        // Anything else yields nothing and fails with DATA_NOT_VALID.
        var files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : File.Exists(path) ? [path] : [];
        if (files.Length == 0)
        {
            return ErrorCodes.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult();
        }

        var keys = new List<string>();
        foreach (var file in files)
        {
            // Example: path "/tmp/site", objectKey "web/" and file "/tmp/site/css/a.css" give
            // "web/css/a.css". With objectKey "" the key is "/css/a.css", and the TrimStart below
            // makes it "css/a.css". Backslashes become slashes so relative paths always form key
            // segments.
            var key = Directory.Exists(path) ? objectKey.TrimEnd('/') + "/" + Path.GetRelativePath(path, file).Replace('\\', '/') : objectKey;
            var result = await UploadObject(bucket, key.TrimStart('/'), path: file, contentType: contentType);
            if (!result.Success)
            {
                // Files sent before the failure stay uploaded. Only the failing result is
                // returned, without the keys already sent.
                return result;
            }
            keys.Add(key.TrimStart('/'));
        }

        return SuccessCodes.Get().ObjectStorage().OBJECTS_UPLOADED.GetAPIResult(keys);
    }

    public async Task<APIResult> DownloadObject(string bucket, string objectKey)
    {
        // The whole body is buffered into a byte array. Any failing status is reported as
        // OBJECT_NOT_FOUND.
        using var response = await Send(HttpMethod.Get, ObjectPath(bucket, objectKey));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().OBJECT_DOWNLOADED.GetAPIResult(await response.Content.ReadAsByteArrayAsync())
            : ErrorCodes.Get().ObjectStorage().OBJECT_NOT_FOUND.GetAPIResult(objectKey);
    }

    public async Task<APIResult> DeleteObject(string bucket, string objectKey)
    {
        using var response = await Send(HttpMethod.Delete, ObjectPath(bucket, objectKey));
        return response.IsSuccessStatusCode
            ? SuccessCodes.Get().ObjectStorage().OBJECT_DELETED.GetAPIResult(objectKey)
            : ErrorCodes.Get().ObjectStorage().OBJECT_NOT_FOUND.GetAPIResult(objectKey);
    }

    public async Task<APIResult> DeleteObjects(string bucket, string prefix)
    {
        // Keys come back relative to the bucket, so the prefix "img/" matches "img/a.png". An
        // empty prefix matches every key. Deletes run one at a time, and a failed delete is
        // skipped while the rest continue.
        var keys = await ListKeys(bucket, "");
        var deleted = new List<string>();
        foreach (var key in keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            if ((await DeleteObject(bucket, key)).Success)
            {
                deleted.Add(key);
            }
        }

        // NO_OBJECTS_FOUND covers both no matching key and every delete failing.
        return deleted.Count > 0
            ? SuccessCodes.Get().ObjectStorage().OBJECTS_DELETED.GetAPIResult(deleted)
            : ErrorCodes.Get().ObjectStorage().NO_OBJECTS_FOUND.GetAPIResult(prefix);
    }

    public async Task<APIResult> ListObjects(string bucket, string? prefix = null)
    {
        // A null prefix becomes "", which every key starts with. A bucket directory that returns
        // 404 gives an empty list rather than an error.
        var keys = (await ListKeys(bucket, "")).Where(key => key.StartsWith(prefix ?? "", StringComparison.Ordinal)).ToList();
        return SuccessCodes.Get().ObjectStorage().OBJECTS_LISTED.GetAPIResult(keys);
    }

    /// <summary>
    /// Signs {pull zone}/{path} with the token key: token = URL-safe Base64 of
    /// SHA256(key + url path + expires), without padding.
    /// </summary>
    public async Task<APIResult> GetPresignedUrl(string bucket, string objectKey, TimeSpan expiry)
    {
        // The settings hold environment variable names; their values are read on every call.
        var settings = BunnyObjectStorageConfigurationExtension.BunnyObjectStorage(PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get()));
        var cdnUrl = _componentContext.Environment.GetEnv(settings.PullZoneUrl);
        var tokenKey = _componentContext.Environment.GetEnv(settings.TokenKey);
        // A blank pull zone, token key or object key all answer DATA_NOT_VALID, with the pull zone
        // setting's name as the detail.
        if (string.IsNullOrWhiteSpace(cdnUrl) || string.IsNullOrWhiteSpace(tokenKey) || string.IsNullOrWhiteSpace(objectKey))
        {
            return ErrorCodes.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult(settings.PullZoneUrl);
        }

        // ObjectPath escapes the bucket and key before the Uri is built. The token below is
        // computed over url.AbsolutePath, the path without host or query, e.g.
        // "/photos/a%20b.png".
        var url = new Uri(cdnUrl.TrimEnd('/') + "/" + ObjectPath(bucket, objectKey));
        var expiresAt = DateTimeOffset.UtcNow.Add(expiry);
        // Expiry is in whole Unix seconds, e.g. now plus 3600 seconds. The same string is both
        // hashed and put in the query, so the two must stay identical.
        var expires = expiresAt.ToUnixTimeSeconds().ToString();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(tokenKey + url.AbsolutePath + expires));
        // Base64 of the 32-byte digest is 44 characters ending in one '='. Mapping '+' and '/' to
        // '-' and '_' and trimming the pad leaves 43 URL-safe characters.
        var token = Convert.ToBase64String(hash).Replace('+', '-').Replace('/', '_').TrimEnd('=');

        return SuccessCodes.Get().ObjectStorage().OBJECT_URL_GENERATED.GetAPIResult(new Dictionary<string, object>
        {
            ["Url"] = $"{url.AbsoluteUri}?token={token}&expires={expires}",
            ["ExpiresAt"] = expiresAt.ToString("O")
        });
    }

    /// <summary>
    /// Each key segment is escaped separately, so '/' stays a separator while spaces or '?' are
    /// encoded. For example, bucket "docs" with key "/a b/c.txt" gives "docs/a%20b/c.txt".
    /// </summary>
    private static string ObjectPath(string bucket, string objectKey)
    {
        var key = string.Join('/', objectKey.TrimStart('/').Split('/').Select(Uri.EscapeDataString));
        return string.IsNullOrWhiteSpace(bucket) ? key : Uri.EscapeDataString(bucket.Trim('/')) + "/" + key;
    }

    /// <summary>
    /// Keys of every file under the bucket's directory, walking subdirectories.
    /// </summary>
    private async Task<List<string>> ListKeys(string bucket, string directory)
    {
        // The bucket prefix goes only into the request path. Keys are built from directory, so
        // they are relative to the bucket: "img/a.png", not "photos/img/a.png".
        var bucketPath = string.IsNullOrWhiteSpace(bucket) ? "" : bucket.Trim('/') + "/";
        var keys = new List<string>();
        foreach (var entry in await ListDirectory(bucketPath + directory))
        {
            if (entry.IsDirectory)
            {
                // Depth first, one request per subdirectory. The appended "/" lets child names
                // join directly, as in "img/" + "a.png".
                keys.AddRange(await ListKeys(bucket, directory + entry.ObjectName + "/"));
            }
            else
            {
                keys.Add(directory + entry.ObjectName);
            }
        }
        return keys;
    }

    private async Task<List<BunnyStorageEntry>> ListDirectory(string directory)
    {
        using var response = await Send(HttpMethod.Get, directory);
        // A missing directory is treated as empty. Any other failing status throws
        // HttpRequestException from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return [];
        }
        response.EnsureSuccessStatusCode();
        // Default serializer options match property names case-sensitively, so the JSON must use
        // ObjectName and IsDirectory exactly. A JSON null gives an empty list.
        return JsonSerializer.Deserialize<List<BunnyStorageEntry>>(await response.Content.ReadAsStringAsync()) ?? [];
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? content = null)
    {
        var settings = BunnyObjectStorageConfigurationExtension.BunnyObjectStorage(PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get()));
        var endpoint = _componentContext.Environment.GetEnv(settings.Endpoint);
        // A missing zone throws instead of returning an APIResult. The callers shown here do not
        // catch it.
        var zone = _componentContext.Environment.GetEnv(settings.StorageZone)
            ?? throw new InvalidOperationException(settings.StorageZone + " is not set");

        // A blank endpoint falls back to DefaultEndpoint. The trailing slash is trimmed so there
        // is one separator before the zone.
        var request = new HttpRequestMessage(method, $"{(string.IsNullOrWhiteSpace(endpoint) ? settings.DefaultEndpoint : endpoint).TrimEnd('/')}/{zone}/{path}") { Content = content };
        // An unset access key sends an empty header value.
        request.Headers.Add("AccessKey", _componentContext.Environment.GetEnv(settings.AccessKey) ?? "");
        // Ownership of the response passes to the caller, which disposes it with using.
        return await Client.SendAsync(request);
    }

    /// <summary>
    /// Only the two properties the code reads are mapped; other JSON properties in each entry are
    /// ignored.
    /// </summary>
    private sealed class BunnyStorageEntry
    {
        public string ObjectName { get; set; } = "";
        public bool IsDirectory { get; set; }
    }
}
