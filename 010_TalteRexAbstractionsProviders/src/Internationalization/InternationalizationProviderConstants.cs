/*
 * Holds the key for the default locale as a compile-time constant, so its value is copied into the
 * code that uses it.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class InternationalizationProviderConstants
{
    public const string DefaultLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DEFAULT_LOCALE";
}
