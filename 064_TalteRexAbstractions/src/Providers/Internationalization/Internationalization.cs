/*
 * Declares translation, locale, currency and language management as a provider taking untyped
 * objects and a plugin taking typed arguments. Plugin inserts take a data dictionary plus a user
 * Guid. Updates and deletes instead take the record's Guid and the HttpContext, so those
 * operations receive the whole request context rather than a bare user id.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Providers.Internationalization;

public interface IInternationalizationProvider
{
    Task<APIResult> GetTranslationsByLocale(object obj);
    Task<APIResult> GetTranslations(object obj);
    Task<APIResult> GetData();
    Task<APIResult> AddI18n(object obj);
    Task<APIResult> AddUpdateTranslation(object obj);
    Task<APIResult> DeleteTranslations(object obj);
    Task<APIResult> InsertLocale(object obj);
    Task<APIResult> UpdateLocale(object obj);
    Task<APIResult> DeleteLocale(object obj);
    Task<APIResult> InsertCurrency(object obj);
    Task<APIResult> UpdateCurrency(object obj);
    Task<APIResult> DeleteCurrency(object obj);
    Task<APIResult> InsertLanguage(object obj);
    Task<APIResult> UpdateLanguage(object obj);
    Task<APIResult> DeleteLanguage(object obj);
    Task<APIResult> GetUserLocale(object obj);
}

public interface IInternationalizationProviderPlugin
{
    Task<APIResult> GetTranslationsByLocale(string locale);
    Task<APIResult> GetTranslations(string filterText, int pageSize, int page);
    Task<APIResult> GetData();
    Task<APIResult> AddI18n(string label, Guid userId);
    /// <summary>
    /// AddUpdateTranslation takes a typed AddUpdateTranslationsRequest rather than a data
    /// dictionary.
    /// </summary>
    Task<APIResult> AddUpdateTranslation(AddUpdateTranslationsRequest request, HttpContext context);
    /// <summary>
    /// i18nId is nullable, so translations can be deleted by their ids alone.
    /// </summary>
    Task<APIResult> DeleteTranslations(List<Guid> translationIds, Guid? i18nId, HttpContext context);
    /// <summary>
    /// Data dictionaries allow null values, so a field can be passed explicitly as null.
    /// </summary>
    Task<APIResult> InsertLocale(Dictionary<string, object?> data, Guid userId);
    Task<APIResult> UpdateLocale(Guid id, Dictionary<string, object?> data, HttpContext context);
    Task<APIResult> DeleteLocale(Guid id, HttpContext context);
    Task<APIResult> InsertCurrency(Dictionary<string, object?> data, Guid userId);
    Task<APIResult> UpdateCurrency(Guid id, Dictionary<string, object?> data, HttpContext context);
    Task<APIResult> DeleteCurrency(Guid id, HttpContext context);
    /// <summary>
    /// GetUserLocale takes the locale as a string, unlike the locale insert, update and delete
    /// members, which work by data dictionary or Guid.
    /// </summary>
    Task<APIResult> GetUserLocale(string locale);
    Task<APIResult> InsertLanguage(Dictionary<string, object?> data, Guid userId);
    Task<APIResult> UpdateLanguage(Guid id, Dictionary<string, object?> data, HttpContext context);
    Task<APIResult> DeleteLanguage(Guid id, HttpContext context);
}
