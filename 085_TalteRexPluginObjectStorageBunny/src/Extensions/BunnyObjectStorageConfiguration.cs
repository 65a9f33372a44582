/*
 * Names of the environment settings the Bunny object storage plugin reads (its manifest allows
 * them), and the storage API used when no endpoint is set.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Object.Storage.Bunny.Extensions;

public class BunnyObjectStorageConfiguration
{
    public string DefaultEndpoint = "https://storage.bunnycdn.com";
    public string Endpoint = "OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_ENDPOINT";
    public string StorageZone = "OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_STORAGE_ZONE";
    public string AccessKey = "OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_ACCESS_KEY";
    public string PullZoneUrl = "OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_PULL_ZONE_URL";
    public string TokenKey = "OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_TOKEN_KEY";
}

public static class BunnyObjectStorageConfigurationExtension
{
    public static BunnyObjectStorageConfiguration BunnyObjectStorage(this PluginOBROVIKConfiguration _) => new BunnyObjectStorageConfiguration();
}
