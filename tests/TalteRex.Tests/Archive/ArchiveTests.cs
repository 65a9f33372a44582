using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalteRex.Tests.Archive;

/// <summary>
/// The archive provider with its zip plugin: the archive is written to the plugin's configured
/// output directory, and extraction lands in the plugin's storage under zips/{OutputPathName}.
/// </summary>
[Collection(HostCollection.Name)]
public class ArchiveTests(HostFixture host)
{
    private const string Prefix = "OBROVIK_PROVIDER_ARCHIVE_";

    [Fact]
    public async Task Zipped_folder_extracts_byte_for_byte_by_path_bytes_and_local_url()
    {
        string source = Path.Combine(Path.GetTempPath(), "talterex-tests-archive-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(source, "nested"));
        await File.WriteAllTextAsync(Path.Combine(source, "readme.txt"), "hello archive");
        await File.WriteAllBytesAsync(Path.Combine(source, "nested", "data.bin"), RandomNumberGenerator.GetBytes(4096));

        var created = await host.RunAsRoot(Prefix + "CREATE_ARCHIVE", new { Path = source, FileName = "pack-" + Guid.NewGuid().ToString("N") });
        Assert.True(created.GetProperty("Success").GetBoolean(), created.ToString());
        string zip = created.GetProperty("Data").GetString();
        Assert.EndsWith(".zip", zip);
        byte[] zipBytes = await File.ReadAllBytesAsync(zip);

        string name = Guid.NewGuid().ToString("N");
        await Extract("EXTRACT_BY_PATH", new { ArchivePath = zip, OutputPathName = name + "-path" });
        await Extract("EXTRACT_BY_BYTES", new { Bytes = zipBytes, OutputPathName = name + "-bytes" });

        using var listener = new HttpListener();
        int port = StandIn.FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(zipBytes);
            context.Response.Close();
        });
        await Extract("EXTRACT_BY_URL", new { Url = $"http://127.0.0.1:{port}/pack.zip", OutputPathName = name + "-url" });
        await serve;

        foreach (string way in new[] { "path", "bytes", "url" })
        {
            string extracted = Path.Combine(host.DataRoot, "storage", "OBROVIK_PLUGIN_ARCHIVE_ZIP", "zips", name + "-" + way);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                Assert.Equal(await File.ReadAllBytesAsync(file), await File.ReadAllBytesAsync(Path.Combine(extracted, Path.GetRelativePath(source, file))));
            }
        }
    }

    [Fact]
    public async Task Zip_uploaded_as_media_extracts_byte_for_byte_by_its_storage_id()
    {
        byte[] data = RandomNumberGenerator.GetBytes(2048);
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            await using var entry = archive.CreateEntry("nested/data.bin").Open();
            await entry.WriteAsync(data);
        }

        foreach (string plugin in new[] { "OBROVIK_PLUGIN_MEDIA_FILE", "OBROVIK_PLUGIN_MEDIA_DATABASE" })
        {
            using var form = new MultipartFormDataContent
            {
                { new StringContent("OBROVIK_PROVIDER_MEDIA_UPLOAD_MEDIA"), "Action" },
                { new StringContent(JsonSerializer.Serialize(new { FileName = "pack.zip", MediaSource = plugin })), "MetaData" },
                { new ByteArrayContent(zip.ToArray()) { Headers = { ContentType = new MediaTypeHeaderValue("application/zip") } }, "FormFile", "pack.zip" },
            };
            using var upload = new HttpRequestMessage(HttpMethod.Post, "core/RunFormAction") { Content = form, Headers = { { "Cookie", host.RootCookie } } };
            var media = JsonDocument.Parse(await (await host.Client.SendAsync(upload)).Content.ReadAsStringAsync()).RootElement;
            string name = Guid.NewGuid().ToString("N");
            await Extract("EXTRACT_USING_STORAGE", new { StorageId = media.GetProperty("Data").GetGuid(), OutputPathName = name });
            Assert.Equal(data, await File.ReadAllBytesAsync(Path.Combine(host.DataRoot, "storage", "OBROVIK_PLUGIN_ARCHIVE_ZIP", "zips", name, "nested", "data.bin")));
        }

        var unknown = await host.RunAsRoot(Prefix + "EXTRACT_USING_STORAGE", new { StorageId = Guid.NewGuid(), OutputPathName = "none" });
        Assert.Equal("NO_STORAGE_FOUND", unknown.GetProperty("SuccessCode").GetString());
    }

    [Fact]
    public async Task Requests_without_a_destination_or_output_name_are_refused()
    {
        var noFileName = await host.RunAsRoot(Prefix + "CREATE_ARCHIVE", new { Path = Path.GetTempPath() });
        Assert.Equal("DESTINATION_CANNOT_BE_NULL_OR_EMPTY", noFileName.GetProperty("ErrorCode").GetString());
        var noOutput = await host.RunAsRoot(Prefix + "EXTRACT_BY_BYTES", new { Bytes = new byte[] { 1 } });
        Assert.Equal("OUTPUT_PATH_CANNOT_BE_NULL_OR_EMPTY", noOutput.GetProperty("ErrorCode").GetString());
    }

    private async Task Extract(string action, object data)
    {
        JsonElement result = await host.RunAsRoot(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
    }
}
