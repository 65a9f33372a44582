/*
 * Supplies the configuration key for the archive provider's default plugin, reached as an
 * extension on the provider configuration.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Archive.Extensions;

public class ArchiveProviderOBROVIKConfiguration
{
  public string ArchiveProviderDefaultPlugin = "OBROVIK_PROVIDER_ARCHIVE_DEFAULT_PLUGIN";
}

public static class ArchiveProviderOBROVIKConfigurationExtension
{
  public static ArchiveProviderOBROVIKConfiguration Archive(this ProviderOBROVIKConfiguration _)
  {
    return new ArchiveProviderOBROVIKConfiguration();
  }
}
