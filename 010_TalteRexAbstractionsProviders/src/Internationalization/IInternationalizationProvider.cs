/*
 * Front for translations, locales, currencies and languages, with create, update and delete calls
 * for each, plus lookups by locale and by user. Every call except GetData takes one dynamic
 * argument, so its fields are checked only at run time.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Internationalization
{
    public interface IInternationalizationProvider
    {
        Task<APIResult> GetTranslationsByLocale(dynamic obj);
        Task<APIResult> GetTranslations(dynamic obj);
        Task<APIResult> GetData();
        Task<APIResult> AddI18n(dynamic obj);
        Task<APIResult> AddUpdateTranslation(dynamic obj);
        Task<APIResult> DeleteTranslations(dynamic obj);
        Task<APIResult> InsertLocale(dynamic obj);
        Task<APIResult> UpdateLocale(dynamic obj);
        Task<APIResult> DeleteLocale(dynamic obj);
        Task<APIResult> InsertCurrency(dynamic obj);
        Task<APIResult> UpdateCurrency(dynamic obj);
        Task<APIResult> DeleteCurrency(dynamic obj);
        Task<APIResult> InsertLanguage(dynamic obj);
        Task<APIResult> UpdateLanguage(dynamic obj);
        Task<APIResult> DeleteLanguage(dynamic obj);
        Task<APIResult> GetUserLocale(dynamic obj);
    }
}
