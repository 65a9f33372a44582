/*
 * Lists the message keys for internationalization operations: reading the user locale,
 * translations and data; adding labels and translations; and inserting, updating and deleting
 * locales, currencies and languages. Each key is the provider prefix followed by the operation
 * name in upper case with underscores. The extension returns them as ev.Internationalization() on
 * ProviderActions.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

using TalteRex.Abstractions.Core;

/// <summary>
/// The fields are mutable instance fields, but each extension call builds a new holder, so a change
/// made to one holder does not carry over to the next.
/// </summary>
public class InternationalizationProviderActions
{
    public string GetUserLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_USER_LOCALE";
    public string GetTranslationsByLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_TRANSLATIONS_BY_LOCALE";
    public string GetTranslations = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_TRANSLATIONS";
    public string GetData = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_DATA";
    public string AddI18n = "OBROVIK_PROVIDER_INTERNATIONALIZATION_ADD_I18N";
    public string AddUpdateTranslation = "OBROVIK_PROVIDER_INTERNATIONALIZATION_ADD_UPDATE_TRANSLATION";
    public string DeleteTranslations = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DELETE_TRANSLATIONS";
    public string InsertLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_INSERT_LOCALE";
    public string UpdateLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_UPDATE_LOCALE";
    public string DeleteLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DELETE_LOCALE";
    public string InsertCurrency = "OBROVIK_PROVIDER_INTERNATIONALIZATION_INSERT_CURRENCY";
    public string UpdateCurrency = "OBROVIK_PROVIDER_INTERNATIONALIZATION_UPDATE_CURRENCY";
    public string DeleteCurrency = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DELETE_CURRENCY";
    public string GetCurrencies = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_CURRENCIES";
    public string InsertLanguage = "OBROVIK_PROVIDER_INTERNATIONALIZATION_INSERT_LANGUAGE";
    public string UpdateLanguage = "OBROVIK_PROVIDER_INTERNATIONALIZATION_UPDATE_LANGUAGE";
    public string DeleteLanguage = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DELETE_LANGUAGE";
}
    
public static class InternationalizationProviderActionsExtension
{
    public static InternationalizationProviderActions Internationalization(this ProviderActions ev)
    {
        return new InternationalizationProviderActions();
    }
}
