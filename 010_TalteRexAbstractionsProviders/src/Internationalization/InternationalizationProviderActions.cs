/*
 * Names every action an internationalization provider answers: reading the user locale,
 * translations and data, adding labels, and adding, updating and deleting translations. It also
 * names the actions that manage locales, currencies and languages. Each value is a mutable
 * instance field holding OBROVIK_PROVIDER_INTERNATIONALIZATION_ plus the action name, read through the
 * fresh instance the extension method returns.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Internationalization;

public class InternationalizationProviderActions
{
    public string GetUserLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_USER_LOCALE";

    public string GetTranslationsByLocale = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_TRANSLATIONS_BY_LOCALE";

    public string GetTranslations = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_TRANSLATIONS";

    public string GetData = "OBROVIK_PROVIDER_INTERNATIONALIZATION_GET_DATA";

    public string AddI18n = "OBROVIK_PROVIDER_INTERNATIONALIZATION_ADD_I18N";

    /// <summary>
    /// A single action both adds and updates translations, matching the shape of
    /// AddUpdateTranslationsRequest.
    /// </summary>
    public string AddUpdateTranslation = "OBROVIK_PROVIDER_INTERNATIONALIZATION_ADD_UPDATE_TRANSLATION";

    public string DeleteTranslations = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DELETE_TRANSLATIONS";

    /// <summary>
    /// Locales, currencies and languages each follow the same insert, update and delete pattern,
    /// but only currencies have a read action here.
    /// </summary>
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
