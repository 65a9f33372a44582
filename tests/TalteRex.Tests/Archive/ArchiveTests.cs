using System.Net;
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
