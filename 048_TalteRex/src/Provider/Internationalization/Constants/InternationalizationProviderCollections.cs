/*
 * Keeps the collection names as compile-time constants, so each value is copied into calling code
 * when that code is compiled.
 */
namespace TalteRex.Provider.Internationalization.Constants;

public class InternationalizationProviderCollections
{
    /// <summary>
    /// All five names share one prefix and differ only in their final segment.
    /// </summary>
    public const string Locales            = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES";
    public const string Currencies         = "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES";
    public const string Languages          = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES";
    public const string I18n               = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N";
    public const string Translations       = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS";
}
