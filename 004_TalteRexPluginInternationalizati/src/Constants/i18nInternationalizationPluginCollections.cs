/*
 * Holds compile-time string keys that name each store. Because they are const fields, their values
 * are copied into calling assemblies at build time, so renaming one requires those callers to be
 * rebuilt.
 */
namespace TalteRex.Plugin.Internationalization.i18n.Constants;
using TalteRex.Abstractions.Core;

public class I18nInternationalizationPluginCollections
{
    public const string Locales = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES";
    public const string Currencies = "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES";
    public const string Languages = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES";
    public const string I18n = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N";
    public const string Translations = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS";
}
