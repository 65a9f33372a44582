/*
 * Groups the translations for one i18n entry, keyed by Guid under Locales.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class AddUpdateTranslationsRequest
{
    public Guid I18nId { get; set; }
    public Dictionary<Guid, TranslationDetail> Locales { get; set; }

    public AddUpdateTranslationsRequest()
    {
        // Created empty, so callers can add locales directly.
        Locales = new();
    }
}
