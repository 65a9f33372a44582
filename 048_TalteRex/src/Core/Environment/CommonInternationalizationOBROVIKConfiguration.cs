/*
 * Supplies two internationalization setting names as strings, reached through an extension on a
 * provider configuration.
 */
namespace TalteRex.Core.Environment;
using TalteRex.Abstractions.Core;

public class CommonInternationalizationOBROVIKConfiguration
{
	public string InternationalizationProviderDefaultPlugin = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DEFAULT_PLUGIN";
	public string InternationalizationProviderDefaultLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DEFAULT_LOCALE";
}

public static class CommonInternationalizationOBROVIKConfigurationExtension
{
    /// <summary>
    /// The ev argument is not read, so each call returns a new instance holding the default field
    /// values.
    /// </summary>
    public static CommonInternationalizationOBROVIKConfiguration Internationalization(this ProviderOBROVIKConfiguration ev)
    {
        return new CommonInternationalizationOBROVIKConfiguration();
    }
}
