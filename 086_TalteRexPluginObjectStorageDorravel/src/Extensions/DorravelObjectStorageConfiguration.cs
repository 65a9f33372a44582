/*
 * The hosted object storage (HOS) routes of the API at the instance's API base URL that the
 * Dorravel object storage plugin calls.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Object.Storage.Dorravel.Extensions;

public class DorravelObjectStorageConfiguration
{
    public string BucketsPath = "/api/v1/hos/buckets";
}

public static class DorravelObjectStorageConfigurationExtension
{
    public static DorravelObjectStorageConfiguration DorravelObjectStorage(this PluginOBROVIKConfiguration _) => new DorravelObjectStorageConfiguration();
}
