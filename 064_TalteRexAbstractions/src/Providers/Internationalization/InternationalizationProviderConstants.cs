/*
 * Defines DefaultLocale as a const string, so the compiler copies its value into every caller.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class InternationalizationProviderConstants
{
    public const string DefaultLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DEFAULT_LOCALE";
}
