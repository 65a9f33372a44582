/*
 * Typed counterpart for translation, locale, currency and language storage. Inserts take the
 * acting user's Guid, while updates and deletes take the current HttpContext instead. Record
 * fields travel in string-keyed dictionaries of dynamic values, so their names and types are
 * unchecked at compile time.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Providers.Internationalization
{
   public interface IInternationalizationProviderPlugin
    {
        Task<APIResult> GetTranslationsByLocale(string locale);
        /// <summary>
        /// Results are filtered by free text and paged by page size and page number.
        /// </summary>
        Task<APIResult> GetTranslations(string filterText, int pageSize, int page);
        Task<APIResult> GetData();
        Task<APIResult> AddI18n(string label, Guid userId);
        Task<APIResult> AddUpdateTranslation(AddUpdateTranslationsRequest request, HttpContext context);
        /// <summary>
        /// Removes the listed translations; the i18n id is nullable and may be omitted.
        /// </summary>
        Task<APIResult> DeleteTranslations(List<Guid> translationIds, Guid? i18nId, HttpContext context);
        Task<APIResult> InsertLocale(Dictionary<string, dynamic> data, Guid userId);
        Task<APIResult> UpdateLocale(Guid id, Dictionary<string, dynamic> data, HttpContext context);
        Task<APIResult> DeleteLocale(Guid id, HttpContext context);
        Task<APIResult> InsertCurrency(Dictionary<string, dynamic> data, Guid userId);
        Task<APIResult> UpdateCurrency(Guid id, Dictionary<string, dynamic> data, HttpContext context);
        Task<APIResult> DeleteCurrency(Guid id, HttpContext context);
        Task<APIResult> GetUserLocale(string locale);
        Task<APIResult> InsertLanguage(Dictionary<string, dynamic> data, Guid userId);
        Task<APIResult> UpdateLanguage(Guid id, Dictionary<string, dynamic> data, HttpContext context);
        Task<APIResult> DeleteLanguage(Guid id, HttpContext context);
    }
}
