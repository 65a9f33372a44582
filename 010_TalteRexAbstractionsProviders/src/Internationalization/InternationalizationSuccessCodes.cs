/*
 * Collects the success codes an internationalization provider can return, each built from a
 * prefixed identifier, its short name and "Internationalization" as the last string. They mark
 * translations loaded, updated or deleted, data loaded, and the user locale loaded.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Internationalization;

public class InternationalizationSuccessCodes
{
    public readonly SuccessCode TRANSLATIONS_LOADED = new SuccessCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS_LOADED",
        "TRANSLATIONS_LOADED",
        "Internationalization"
    );

    public readonly SuccessCode DATA_LOADED = new SuccessCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_DATA_LOADED",
        "DATA_LOADED",
        "Internationalization"
    );

    /// <summary>
    /// No separate code exists for added translations.
    /// </summary>
    public readonly SuccessCode TRANSLATIONS_UPDATED = new SuccessCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS_UPDATED",
        "TRANSLATIONS_UPDATED",
        "Internationalization"
    );

    public readonly SuccessCode TRANSLATIONS_DELETED = new SuccessCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS_DELETED",
        "TRANSLATIONS_DELETED",
        "Internationalization"
    );

    public readonly SuccessCode USER_LOCALE_LOADED = new SuccessCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_USER_LOCALE_LOADED",
        "USER_LOCALE_LOADED",
        "Internationalization"
    );

}
