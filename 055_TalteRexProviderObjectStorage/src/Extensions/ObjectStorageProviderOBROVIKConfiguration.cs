/*
 * Supplies the configuration key under which the default object storage plugin code is stored,
 * reached through the ObjectStorage extension on ProviderOBROVIKConfiguration.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Object.Storage.Extensions;

public class ObjectStorageProviderOBROVIKConfiguration
{
    public string DefaultPlugin = "OBROVIK_PROVIDER_OBJECT_STORAGE_DEFAULT_PLUGIN";
}


public static class ObjectStorageProviderOBROVIKConfigurationExtension
{
    public static ObjectStorageProviderOBROVIKConfiguration ObjectStorage(this ProviderOBROVIKConfiguration _) => new ObjectStorageProviderOBROVIKConfiguration();
}
