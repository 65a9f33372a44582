/*
 * Defines the request and response shapes for the internationalization provider. These cover
 * adding a label, adding or updating its translations per locale, deleting translations, paging
 * through translations, and inserting, updating or deleting locales, currencies and languages.
 * Writes to locales, currencies and languages carry an untyped Data dictionary, and updates and
 * deletes name the target row by a Guid Id. TranslationTableData pairs one I18n label with its
 * translations keyed by string.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Internationalization;

//Add I18n
public class AddI18nRequest
{
    /// <summary>Translation key, e.g. "HOME_TITLE" or "OBROVIK_..." for platform plugins.</summary>
    public string? Label { get; set; }
}

//Add Update Translations
public class AddUpdateTranslationsRequest
{
    public Guid I18nId { get; set; }

    /// <summary>
    /// The translations to write, keyed by a Guid per locale; the constructor fills it, so it is
    /// never null after construction.
    /// </summary>
    public Dictionary<Guid, TranslationDetail> Locales { get; set; }

    public AddUpdateTranslationsRequest()
    {
        Locales = new Dictionary<Guid, TranslationDetail>();
    }
}

public class TranslationDetail
{
    /// <summary>
    /// TranslationId is text here, while DeleteTranslationsRequest takes Guid ids, so a value must
    /// parse as a Guid before it can be passed to a delete.
    /// </summary>
    public string? TranslationId { get; set; }

    public string? Translation { get; set; }
}

//Delete Currency
public class DeleteCurrencyRequest
{
    public Guid Id { get; set; }
}

//Delete Language
public class DeleteLanguageRequest
{
    public Guid Id { get; set; }
}

//Delete Locale
public class DeleteLocaleRequest
{
    public Guid Id { get; set; }
}

//Delete Translations
public class DeleteTranslationsRequest
{
    public Guid I18nId { get; set; }

    /// <summary>
    /// Starts empty, and an empty list names no translations.
    /// </summary>
    public List<Guid> TranslationIds { get; set; } = new();
}

//Get Translations by Locale
public class GetTranslationsByLocaleRequest
{
    public string? Locale { get; set; }
}

//Get Translations
public class GetTranslationsRequest
{
    public string? FilterText { get; set; }

    /// <summary>
    /// PageSize and Page default to 0 when omitted, and no range is enforced here.
    /// </summary>
    public int PageSize { get; set; }

    public int Page { get; set; }
}

public class GetUserLocaleModel
{
    public string? Locale { get; set; }
}

//Insert Currency
public class InsertCurrencyRequest
{
    /// <summary>
    /// The values are typed as object, so whoever reads them must cast or convert each one.
    /// </summary>
    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
}

//Insert Language
public class InsertLanguageRequest
{
    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
}

//Insert Locale
public class InsertLocaleRequest
{
    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
}

//Misc
public class TranslationTableData
{
    public I18n? I18n { get; set; }

    /// <summary>
    /// The label's translations keyed by string, or null when absent.
    /// </summary>
    public Dictionary<string, LocaleTranslation>? Locale { get; set; }
}

public class I18n
{
    public string? Id { get; set; }

    public string? Label { get; set; }
}

/// <summary>
/// Has the same shape as TranslationDetail, used on the read side inside TranslationTableData.
/// </summary>
public class LocaleTranslation
{
    public string? TranslationId { get; set; }

    public string? Translation { get; set; }
}

//Update Currency
public class UpdateCurrencyRequest
{
    /// <summary>
    /// Id picks the currency to change, and Data holds its new values.
    /// </summary>
    public Guid Id { get; set; }

    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
}

//Update Language
public class UpdateLangugaeRequest
{
    public Guid Id { get; set; }

    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
}

//Update Locale
public class UpdateLocaleRequest
{
    public Guid Id { get; set; }

    public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
}
