/*
 * Exercises the media provider, the object storage provider and the media library app as root over
 * HTTP, checking the codes and data returned. Uploads and file replacement go as multipart forms
 * to core/RunFormAction through Form, other actions through host.RunAsRoot, and Expect wraps
 * either call, failing the test with the raw response unless Success is true. Download reads a
 * file's bytes back whether the plugin returns them inline as base64 or as a URL to fetch. Folder
 * names, bucket names and user names carry GUID parts so tests sharing the host don't collide, and
 * the default-plugin test puts back the setting it changes in a finally block.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalteRex.Tests.Media;

/// <summary>
/// The media provider with its storage plugins, the object storage provider with its Bunny plugin
/// (pointed at the Bunny storage stand-in) and the media library app, called as root.
/// </summary>
[Collection(HostCollection.Name)]
public class MediaTests(HostFixture host)
{
    /// <summary>
    /// Action-name prefixes; each call appends the operation, as in Media + "MOVE_MEDIA".
    /// </summary>
    private const string Media = "OBROVIK_PROVIDER_MEDIA_";
    private const string Storage = "OBROVIK_PROVIDER_OBJECT_STORAGE_";
    private const string FilePlugin = "OBROVIK_PLUGIN_MEDIA_FILE";
    /// <summary>
    /// Text bytes followed by 0, 1, 2 and 255, which is not valid UTF-8, so the round trip checks
    /// raw bytes rather than text.
    /// </summary>
    private static readonly byte[] First = [.. "first file "u8, 0, 1, 2, 255];
    private static readonly byte[] Second = "second file\n"u8.ToArray();

    /// <summary>
    /// Runs once per storage plugin; each run uploads both samples and compares each download with
    /// the exact bytes sent.
    /// </summary>
    [Theory]
    [InlineData(FilePlugin)]
    [InlineData("OBROVIK_PLUGIN_MEDIA_DATABASE")]
    [InlineData("OBROVIK_PLUGIN_MEDIA_BUNNY")]
    public async Task Two_files_uploaded_through_a_storage_plugin_read_back_byte_for_byte(string plugin)
    {
        foreach (var (name, bytes) in new[] { ("first.bin", First), ("second.txt", Second) })
        {
            Guid id = await Upload(plugin, name, bytes, "application/octet-stream");
            Assert.Equal(bytes, await Download(id));
        }
    }

    [Fact]
    public async Task Media_are_listed_counted_detailed_moved_replaced_and_deleted()
    {
        Guid folder = await CreateFolder("Reports " + Guid.NewGuid());
        Guid report = await Upload(FilePlugin, "report.txt", First, "text/plain");
        Guid notes = await Upload(FilePlugin, "notes.txt", Second, "text/plain");
        // Both files start outside the folder and are moved in together, so the folder-scoped
        // queries below see exactly these two.
        await Expect(Media + "MOVE_MEDIA", new { MediaIds = new[] { report, notes }, FolderId = folder });

        var inFolder = new { FolderId = folder, ScopeToFolder = true };
        // Both sides are sorted because the listing order is not part of the check.
        Assert.Equal(new[] { notes, report }.Order(), Ids(await Expect(Media + "GET_MEDIA", inFolder)).Order());
        Assert.Equal(2, (await Expect(Media + "GET_MEDIA_COUNT", inFolder)).GetProperty("Data").GetInt32());
        // Guid.Empty as MediaType still counts both files, so an empty type applies no type
        // filter.
        Assert.Equal(2, (await Expect(Media + "GET_MEDIA_COUNT", new { FolderId = folder, ScopeToFolder = true, MediaType = Guid.Empty })).GetProperty("Data").GetInt32());
        // The filter text NOTES in capitals still finds notes.txt, so the match ignores case.
        Assert.Equal([notes], Ids(await Expect(Media + "GET_MEDIA", new { FolderId = folder, ScopeToFolder = true, FilterText = "NOTES" })));

        // The title is sent padded with spaces and is read back trimmed as Q3.
        await Expect(Media + "UPDATE_MEDIA_DETAILS", new { MediaId = report, Title = " Q3 ", Caption = "third quarter" });
        var details = (await Expect(Media + "GET_MEDIA_BY_ID", new { Id = report })).GetProperty("Data");
        Assert.Equal("Q3", details.GetProperty("Title").GetString());
        Assert.Equal("third quarter", details.GetProperty("Caption").GetString());
        // The details returned carry no Path property.
        Assert.False(details.TryGetProperty("Path", out _));

        // A PNG replacement for a text file is refused with REPLACEMENT_TYPE_MISMATCH, while the
        // CSV below is accepted.
        var mismatch = await Form(Media + "REPLACE_MEDIA_FILE", new { MediaId = report }, "scan.png", Second, "image/png");
        Assert.Equal("REPLACEMENT_TYPE_MISMATCH", mismatch.GetProperty("ErrorCode").GetString());
        await Expect(Form(Media + "REPLACE_MEDIA_FILE", new { MediaId = report }, "scan.csv", Second, "text/csv"));
        Assert.Equal(Second, await Download(report));
        // The replaced media keeps its base name report and takes the new file's extension, giving
        // report.csv rather than scan.csv.
        Assert.Equal("report.csv", (await Expect(Media + "GET_MEDIA_BY_ID", new { Id = report })).GetProperty("Data").GetProperty("Name").GetString());

        await Expect(Media + "DELETE_MEDIA", new { Id = notes });
        Assert.Equal("MEDIA_NOT_FOUND", (await host.RunAsRoot(Media + "GET_MEDIA_BY_ID", new { Id = notes })).GetProperty("ErrorCode").GetString());
        // An empty id list fails with NO_MEDIA_SELECTED.
        Assert.Equal("NO_MEDIA_SELECTED", (await host.RunAsRoot(Media + "MOVE_MEDIA", new { MediaIds = Array.Empty<Guid>() })).GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Folders_keep_their_tree_rules_while_renamed_moved_coloured_marked_and_deleted()
    {
        Guid parent = await CreateFolder("Albums " + Guid.NewGuid());
        Guid child = await CreateFolder("Summer", parent);
        // " summer " clashes with Summer under the same parent, so folder names are compared
        // trimmed and regardless of case.
        Assert.Equal("FOLDER_NAME_ALREADY_EXISTS", (await host.RunAsRoot(Media + "CREATE_FOLDER", new { Name = " summer ", ParentId = parent })).GetProperty("ErrorCode").GetString());
        // Moving a folder under its own child would form a cycle and is refused.
        Assert.Equal("FOLDER_MOVE_NOT_ALLOWED", (await host.RunAsRoot(Media + "MOVE_FOLDER", new { Id = parent, ParentId = child })).GetProperty("ErrorCode").GetString());

        await Expect(Media + "RENAME_FOLDER", new { Id = child, Name = "Winter" });
        var coloured = await Expect(Media + "SET_FOLDER_COLOR", new { Id = child, Color = "#a1b2c3" });
        // The colour comes back upper-cased, while the three-digit shorthand below is refused with
        // FOLDER_COLOR_NOT_VALID.
        Assert.Equal("#A1B2C3", coloured.GetProperty("Data").GetProperty("Color").GetString());
        Assert.Equal("FOLDER_COLOR_NOT_VALID", (await host.RunAsRoot(Media + "SET_FOLDER_COLOR", new { Id = child, Color = "#FFF" })).GetProperty("ErrorCode").GetString());
        // The path lists folders from the outermost down to the folder itself: parent, then child.
        var path = (await Expect(Media + "GET_FOLDER_PATH", new { Id = child })).GetProperty("Data").EnumerateArray();
        Assert.Equal([parent, child], path.Select(f => f.GetProperty("Id").GetGuid()));

        await Expect(Media + "SET_FOLDER_FAVORITE", new { Id = child, IsFavorite = true });
        // The child is the only folder under parent, so Single holds, and it shows the new name
        // and favourite flag.
        var level = (await Expect(Media + "GET_FOLDERS", new { ParentId = parent })).GetProperty("Data").EnumerateArray().Single();
        Assert.Equal(("Winter", true), (level.GetProperty("Name").GetString(), level.GetProperty("IsFavorite").GetBoolean()));

        // A folder holding a subfolder can't be deleted; the child goes first, then the parent,
        // after which the parent's path lookup fails with FOLDER_NOT_FOUND.
        Assert.Equal("FOLDER_NOT_EMPTY", (await host.RunAsRoot(Media + "DELETE_FOLDER", new { Id = parent })).GetProperty("ErrorCode").GetString());
        await Expect(Media + "DELETE_FOLDER", new { Id = child });
        await Expect(Media + "DELETE_FOLDER", new { Id = parent });
        Assert.Equal("FOLDER_NOT_FOUND", (await host.RunAsRoot(Media + "GET_FOLDER_PATH", new { Id = parent })).GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Private_media_are_refused_to_another_user_and_to_anonymous_callers()
    {
        // Uploaded with Visibility Private, unlike the other uploads in this class, which send no
        // visibility.
        var upload = await Expect(Form(Media + "UPLOAD_MEDIA", new { FileName = "secret.txt", MediaSource = FilePlugin, Visibility = "Private" }, "secret.txt", Second, "text/plain"));
        Guid hidden = upload.GetProperty("Data").GetGuid();
        Guid shown = await Upload(FilePlugin, "shown.txt", First, "text/plain");
        string name = "media" + Guid.NewGuid().ToString("N")[..8];
        // A fresh user is signed up and logged in to get a second, non-root caller.
        await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP", new { Username = name, Email = name + "@example.com", Password = "Other#Password1", Fullname = "Other User" });
        string other = await host.Login(name + "@example.com", "Other#Password1");

        // The other user can read the upload made without a visibility, so the refusals below are
        // specific to the private item.
        await Expect(host.RunAction(Media + "GET_MEDIA_BY_ID", new { Id = shown }, other));
        // A null caller runs the actions with no session, as an anonymous caller.
        foreach (string caller in new[] { other, null })
        {
            // A private item answers MEDIA_NOT_FOUND, the same code as missing media, for both its
            // details and its download.
            Assert.Equal("MEDIA_NOT_FOUND", (await host.RunAction(Media + "GET_MEDIA_BY_ID", new { Id = hidden }, caller)).GetProperty("ErrorCode").GetString());
            Assert.Equal("MEDIA_NOT_FOUND", (await host.RunAction(Media + "DOWNLOAD", new { Id = hidden }, caller)).GetProperty("ErrorCode").GetString());
        }
        // Root, the uploader, still downloads the private file byte for byte.
        Assert.Equal(Second, await Download(hidden));
    }

    [Fact]
    public async Task An_upload_without_a_source_lands_in_the_default_plugin_the_workspace_names()
    {
        const string key = "OBROVIK_PROVIDER_MEDIA_DEFAULT_PLUGIN";
        // Remembers the current default so the finally block can restore it; it must differ from
        // the file plugin for the check to mean anything.
        var configuration = await Expect("OBROVIK_APP_WORKSPACE_MANAGER_GET_CONFIGURATION", new { Code = "OBROVIK_PROVIDER_MEDIA", Type = "provider" });
        string before = configuration.GetProperty("Data").GetProperty(key).GetString();
        Assert.NotEqual(FilePlugin, before);
        await host.Configure("OBROVIK_PROVIDER_MEDIA", "provider", key, FilePlugin);
        try
        {
            // No MediaSource in the metadata, so the provider falls back to the configured
            // default.
            var upload = await Expect(Form(Media + "UPLOAD_MEDIA", new { FileName = "plain.txt" }, "plain.txt", First, "text/plain"));
            var media = await Expect(Media + "GET_MEDIA_BY_ID", new { Id = upload.GetProperty("Data").GetGuid() });
            Assert.Equal(FilePlugin, media.GetProperty("Data").GetProperty("MediaSource").GetString());
            Assert.Equal(JsonValueKind.Object, (await Expect(Media + "GET_MEDIA_STORAGE_INFO", new { })).GetProperty("Data").ValueKind);
        }
        finally
        {
            await host.Configure("OBROVIK_PROVIDER_MEDIA", "provider", key, before);
        }
    }

    [Fact]
    public async Task Object_storage_keeps_buckets_and_objects_and_signs_download_urls()
    {
        // The name starts with a letter and adds 12 hex digits of a GUID, so each run gets a new
        // bucket.
        string bucket = "b" + Guid.NewGuid().ToString("N")[..12];
        var inBucket = new { Plugin = "OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY", Bucket = bucket };
        await Expect(Storage + "CREATE_BUCKET", inBucket);
        Assert.Equal("BUCKET_ALREADY_EXISTS", (await host.RunAsRoot(Storage + "CREATE_BUCKET", inBucket)).GetProperty("ErrorCode").GetString());
        Assert.Contains(bucket, (await Expect(Storage + "LIST_BUCKETS", inBucket)).GetProperty("Data").EnumerateArray().Select(b => b.GetString()));

        string file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, First);
        // The object key holds a slash and a space; Path is the temporary file whose bytes are
        // uploaded.
        var objectRequest = new { inBucket.Plugin, Bucket = bucket, ObjectKey = "docs/a b.bin", Path = file };
        await Expect(Storage + "UPLOAD_OBJECT", objectRequest);
        Assert.Equal(["docs/a b.bin"], (await Expect(Storage + "LIST_OBJECTS", new { inBucket.Plugin, Bucket = bucket, Prefix = "docs/" })).GetProperty("Data").EnumerateArray().Select(k => k.GetString()));
        // The object's bytes come back base64-encoded in Data.
        Assert.Equal(First, (await Expect(Storage + "DOWNLOAD_OBJECT", objectRequest)).GetProperty("Data").GetBytesFromBase64());

        string url = (await Expect(Storage + "GET_PRESIGNED_URL", new { inBucket.Plugin, Bucket = bucket, ObjectKey = "docs/a b.bin", Expiry = 60 })).GetProperty("Data").GetProperty("Url").GetString();
        // The space in the key appears encoded as %20, followed by the query string.
        Assert.Contains("/docs/a%20b.bin?", url);
        using var http = new HttpClient();
        // Fetched with a plain client that sends no host cookie, so the signed URL works on its
        // own.
        Assert.Equal(First, await http.GetByteArrayAsync(url));
        // Prefixing the token value with x invalidates the signature, and the request is refused.
        Assert.False((await http.GetAsync(url.Replace("token=", "token=x"))).IsSuccessStatusCode);

        await Expect(Storage + "DELETE_OBJECT", objectRequest);
        Assert.Equal("OBJECT_NOT_FOUND", (await host.RunAsRoot(Storage + "DOWNLOAD_OBJECT", objectRequest)).GetProperty("ErrorCode").GetString());
        await Expect(Storage + "DELETE_BUCKET", inBucket);
        // A missing bucket makes BUCKET_EXISTS fail with BUCKET_NOT_EXISTS rather than return
        // false.
        Assert.Equal("BUCKET_NOT_EXISTS", (await host.RunAsRoot(Storage + "BUCKET_EXISTS", inBucket)).GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Media_library_app_is_installed()
    {
        var apps = await Expect("OBROVIK_CORE_GET_INSTALLED_APPS", new { });
        Assert.Contains("OBROVIK_APP_MEDIA_LIBRARY", apps.GetProperty("Data").EnumerateArray().Select(a => a.GetString()));
    }

    /// <summary>
    /// Uploads with the plugin named as MediaSource and returns the new media id from Data.
    /// </summary>
    private async Task<Guid> Upload(string plugin, string name, byte[] bytes, string contentType)
    {
        var result = await Expect(Form(Media + "UPLOAD_MEDIA", new { FileName = name, MediaSource = plugin }, name, bytes, contentType));
        return result.GetProperty("Data").GetGuid();
    }

    /// <summary>The file's bytes, whether the plugin answers them inline or as a download URL.</summary>
    private async Task<byte[]> Download(Guid id)
    {
        var file = (await Expect(Media + "DOWNLOAD", new { Id = id })).GetProperty("Data");
        // A non-null UrlResult is fetched; otherwise BytesResult is decoded from base64.
        if (file.GetProperty("UrlResult").GetString() is { } url)
        {
            using var http = new HttpClient();
            return await http.GetByteArrayAsync(url);
        }
        return file.GetProperty("BytesResult").GetBytesFromBase64();
    }

    private async Task<Guid> CreateFolder(string name, Guid? parentId = null)
    {
        var created = await Expect(Media + "CREATE_FOLDER", new { Name = name, ParentId = parentId });
        return created.GetProperty("Data").GetProperty("Id").GetGuid();
    }

    /// <summary>
    /// Builds the multipart body the form endpoint reads: the action name, the metadata serialized
    /// to a JSON string, and the file under FormFile with its name and content type.
    /// </summary>
    private async Task<JsonElement> Form(string action, object metaData, string fileName, byte[] bytes, string contentType)
    {
        using var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(action), "Action" },
            { new StringContent(JsonSerializer.Serialize(metaData)), "MetaData" },
            { file, "FormFile", fileName },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/RunFormAction") { Content = form };
        // The root cookie is added by hand, since this request does not go through RunAsRoot.
        request.Headers.Add("Cookie", host.RootCookie);
        using var response = await host.Client.SendAsync(request);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Runs the action as root, then asserts success through the overload below.
    /// </summary>
    private async Task<JsonElement> Expect(string action, object data) => await Expect(host.RunAsRoot(action, data));

    private static async Task<JsonElement> Expect(Task<JsonElement> call)
    {
        var result = await call;
        // The raw response is the failure message, so a refused call shows its error code.
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result;
    }

    /// <summary>
    /// Collects the Id of every item in Data, in the order returned.
    /// </summary>
    private static List<Guid> Ids(JsonElement result) => result.GetProperty("Data").EnumerateArray().Select(m => m.GetProperty("Id").GetGuid()).ToList();
}
