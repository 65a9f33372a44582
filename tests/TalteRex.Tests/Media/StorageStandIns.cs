namespace TalteRex.Tests.Media;

/// <summary>
/// Starts the Bunny storage stand-in (stubs/BunnyStorage) and gives the host the settings that
/// point the Bunny object storage plugin at it.
/// </summary>
public static class StorageStandIns
{
    public static Dictionary<string, string> Start(string repositoryRoot)
    {
        string url = StandIn.Start(repositoryRoot, "BunnyStorage", new()
        {
            ["BUNNY_STUB_ACCESS_KEY"] = "test-access-key",
            ["BUNNY_STUB_TOKEN_KEY"] = "test-token-key",
            ["BUNNY_STUB_ROOT"] = Path.Combine(Path.GetTempPath(), "talterex-tests-bunny-" + Guid.NewGuid().ToString("N")),
        });
        return new Dictionary<string, string>
        {
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_ENDPOINT"] = url,
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_STORAGE_ZONE"] = "test-zone",
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_ACCESS_KEY"] = "test-access-key",
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_PULL_ZONE_URL"] = url + "/cdn/test-zone",
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_TOKEN_KEY"] = "test-token-key",
        };
    }
}
