/*
 * Implements the internationalization provider as a plugin that holds no records itself. Every
 * read and write goes as an action request through the component context to the host's database
 * and authentication providers. Label records live in the I18N collection. Each translation record
 * links one label (its I18n field) to one locale (its Locale field) by Id. The read methods load
 * whole collections and join them in memory, so their work grows with collection size. Locale,
 * currency and language methods pass data straight through. The translation methods decide what to
 * insert, update or delete, and GetUserLocale falls back step by step from the requested locale to
 * a default.
 */
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Internationalization;
using TalteRex.Abstractions.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Internationalization.i18n
{
    /// <summary>
    /// Plugin reported under the code and provider returned below; it is built with a component
    /// context and then serves translation, locale, currency and language requests. Every outcome,
    /// success or failure, is returned as an APIResult built from the shared success and error code
    /// tables.
    /// </summary>
    public class i18nInternationalizationPlugin : TalteRexPluginBase, IInternationalizationProviderPlugin
    {
        /// <summary>
        /// Sole dependency, set once in the constructor and non-null afterwards; its Actions carry
        /// every database and authentication request, and its Config supplies the default locale in
        /// GetUserLocale.
        /// </summary>
        private readonly IComponentContext _componentContext;

        /// <summary>
        /// Identifies this implementation within the provider family named by GetProvider.
        /// </summary>
        public override string GetCode() => "OBROVIK_PLUGIN_INTERNATIONALIZATION_I18N";
        /// <summary>
        /// The same string is the configuration section that GetUserLocale reads the default locale
        /// from.
        /// </summary>
        public override string GetProvider() => "OBROVIK_PROVIDER_INTERNATIONALIZATION";
        public override void Load()
        {
            // Nothing is cached or prepared at load time, since every method reads its collections
            // when it is called.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // Reports success whatever configs holds, because the dictionary is not read.
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            try
            {
                // Reports the component as installed for every phase; no collection is created or
                // seeded here.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any exception becomes a generic error carrying only its message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // Uninstall likewise reports success for every phase and removes no records.
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }
        /// <summary>
        /// The context must come from the plugin factory; a null context fails construction at once
        /// rather than on the first action call.
        /// </summary>
        public i18nInternationalizationPlugin(IComponentContext componentContext)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in i18nInternationalizationPlugin");
        }
        /// <summary>
        /// Builds a flat label-to-text map for one locale. The locale string is matched
        /// case-insensitively against each locale record's Locale field, so "EN-us" finds "en-US";
        /// that record's Id then selects the translations whose Locale equals it and whose I18n
        /// equals a label record's Id. An unknown locale, or empty label or translation
        /// collections, still yields success with an empty map.
        /// </summary>
        public async Task<APIResult> GetTranslationsByLocale(string locale)
        {
            try
            {
                // All three collections are read in full, one after another; the filtering happens
                // in memory below.
                TalteRexComponentActionRequest localeActionRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES"
                    }
                };
                APIResult localeResponse = await _componentContext.Actions.RunAction(localeActionRequest);

                // Data that is not a list of records becomes null here, which the count checks
                // below treat as empty.
                List<Dictionary<string, object?>>? locales = localeResponse.Data as List<Dictionary<string, object?>>;

                TalteRexComponentActionRequest i18nActionRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N"
                    }
                };
                APIResult i18nResponse = await _componentContext.Actions.RunAction(i18nActionRequest);
                List<Dictionary<string, object?>>? i18n = i18nResponse.Data as List<Dictionary<string, object?>>;

                TalteRexComponentActionRequest translationsRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS"
                    }
                };
                APIResult translationsResponse = await _componentContext.Actions.RunAction(translationsRequest);
                List<Dictionary<string, object?>>? translations = translationsResponse.Data as List<Dictionary<string, object?>>;

                // Keys are label texts, values the translation text for the chosen locale.
                Dictionary<string, string?> result = new();

                // Confirms the locale exists before the lookup below, which indexes the found
                // record directly.
                if ((locales?.Count ?? 0) > 0 && locales!.Any(x =>
                    x.ContainsKey("Locale") &&
                    x["Locale"]!.ToString()!.ToLower() == locale.ToLower()))
                {
                    // The Id comes from the first record whose Locale matches, so duplicate locale
                    // strings resolve to the earliest record; an Id that is not a GUID throws
                    // FormatException, which the generic catch turns into an error result.
                    Guid? localeId = Guid.Parse(locales?.FirstOrDefault(x => x["Locale"]!.ToString()!.ToLower() == locale.ToLower())!["Id"]!.ToString()!);

                    if ((i18n?.Count ?? 0) > 0 && localeId.HasValue)
                    {
                        if ((translations?.Count ?? 0) > 0)
                        {
                            // Labels with no translation in this locale are left out of the map
                            // rather than given an empty value.
                            foreach (var item in i18n!)
                            {
                                if (item.ContainsKey("Label") && item["Label"] != null)
                                {
                                    string label = item["Label"]!.ToString()!;
                                    // Only translation records that carry a Locale key are
                                    // considered; for those, Locale and I18n must both parse as
                                    // GUIDs or the whole call ends in the generic catch.
                                    if (translations!.Any(x =>
                                        {
                                            if (x.ContainsKey("Locale"))
                                            {
                                                Guid locId = Guid.Parse(x["Locale"]!.ToString()!);
                                                if (localeId.HasValue && locId == localeId.Value)
                                                {
                                                    return Guid.Parse(x["I18n"]!.ToString()!) == Guid.Parse(item["Id"]!.ToString()!);
                                                }
                                            }
                                            return false;
                                        }))
                                    {
                                        // Repeats the same test to fetch the matching record, so
                                        // when a label has several translations for this locale
                                        // the earliest in collection order wins.
                                        string? translationValue = translations?.FirstOrDefault(x =>
                                        {
                                            if (x.ContainsKey("Locale"))
                                            {
                                                Guid locId = Guid.Parse(x["Locale"]!.ToString()!);
                                                if (localeId.HasValue && locId == localeId.Value)
                                                {
                                                    return Guid.Parse(x["I18n"]!.ToString()!) == Guid.Parse(item["Id"]!.ToString()!);
                                                }
                                            }
                                            return false;
                                        })?["Translation"]!.ToString();

                                        // Two label records with the same text keep the first
                                        // one's translation; later duplicates are ignored.
                                        if (!result.ContainsKey(label))
                                        {
                                            result[label] = translationValue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return SuccessCodes.Get().Internationalization().TRANSLATIONS_LOADED.GetAPIResult(result);
            }
            catch (TalteRexException ex)
            {
                // Host exceptions keep their own code and message; any other exception becomes a
                // generic error.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }


        /// <summary>
        /// Returns one page of table rows, each a label with its translation in every locale, plus
        /// a Pagination object in the result's extra data. page is 1-based: page 3 with pageSize 10
        /// skips 20 items and takes up to 10. With filterText empty or whitespace the label records
        /// are paged; otherwise the labels that match are paged as traced below.
        /// </summary>
        public async Task<APIResult> GetTranslations(string? filterText, int pageSize, int page)
        {
            try
            {
                TalteRexComponentActionRequest localeActionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES"
                    }
                };
                APIResult localeResponse = await _componentContext.Actions.RunAction(localeActionRequest);

                List<Dictionary<string, object?>>? locales = localeResponse.Data as List<Dictionary<string, object?>>;

                TalteRexComponentActionRequest i18nActionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N"
                    }
                };
                APIResult i18nResponse = await _componentContext.Actions.RunAction(i18nActionRequest);
                List<Dictionary<string, object?>>? i18n = i18nResponse.Data as List<Dictionary<string, object?>>;

                // Newest labels first by CreatedOn; a missing or unparsable date sorts as
                // DateTime.MinValue, so those labels go last. OrderByDescending is stable, so
                // labels with equal dates keep their collection order.
                i18n = i18n!
                    .OrderByDescending(item =>
                    {
                        if (item.TryGetValue("CreatedOn", out var value))
                        {
                            if (DateTime.TryParse(value?.ToString(), out var dt))
                                return dt;
                        }
                        return DateTime.MinValue;
                    })
                    .ToList();

                TalteRexComponentActionRequest translationsRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS"
                    }
                };
                APIResult translationsResponse = await _componentContext.Actions.RunAction(translationsRequest);
                List<Dictionary<string, object?>>? translations = translationsResponse.Data as List<Dictionary<string, object?>>;

                // --- FILTERED SEARCH ---
                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    // Collects translation records whose own text contains the filter, or whose
                    // linked label contains it, both ignoring case; e.g. filter "save" matches the
                    // translation "Save file" and every translation of a label "btn_save".
                    List<Dictionary<string, object?>> labelMatches =
                        translations!
                        .Where(t =>
                            (t["Translation"] != null && t["Translation"]!.ToString()!
                                .IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                            (t["I18n"] != null && i18n.Any(i =>
                                i["Id"]!.ToString() == t["I18n"]!.ToString() &&
                                i["Label"]!.ToString()!
                                    .IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                            ))
                        .ToList();

                    // Label records whose text contains the filter, also ignoring case.
                    List<Dictionary<string, object?>> i18nMatches =
                        i18n
                        .Where(item => item["Label"] != null &&
                            item["Label"]!.ToString()!
                                .IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToList();

                    // The labels that match themselves or through a translation, in the newest-first
                    // order of the unfiltered list; their count drives the page count.
                    List<Dictionary<string, object?>> allMatches =
                        i18n.Where(i => i18nMatches.Contains(i) || labelMatches.Any(t =>
                                t["I18n"]?.ToString() == i["Id"]!.ToString()))
                            .ToList();

                    int totalCount = allMatches.Count;
                    // Page count rounds up: 25 matches with pageSize 10 give 3 pages.
                    int pageCount = (int)Math.Ceiling(totalCount / (double)pageSize);

                    List<Dictionary<string, object?>> paged =
                        allMatches.Skip((page - 1) * pageSize)
                                  .Take(pageSize)
                                  .ToList();

                    List<TranslationTableData> translationsResult = new();

                    foreach (var item in paged)
                    {
                        var row = new TranslationTableData();

                        row.I18n = new I18n
                        {
                            Id = item["Id"]!.ToString()!,
                            Label = item["Label"]?.ToString()
                        };

                        // Keyed by locale Id text, with an entry for every locale, so each row has
                        // one cell per existing locale.
                        row.Locale = new Dictionary<string, LocaleTranslation>();

                        foreach (var loc in locales!)
                        {
                            string localeId = loc["Id"]!.ToString()!;

                            // Cells are filled from all of the label's translations, as in the
                            // unfiltered list.
                            var trans = translations?.FirstOrDefault(t =>
                                t["Locale"]!.ToString() == localeId &&
                                t["I18n"]!.ToString() == item["Id"]!.ToString());

                            // Missing translations become empty strings for both text and id; a
                            // blank TranslationId is what AddUpdateTranslation takes as a request
                            // to insert a new record.
                            row.Locale[localeId] = new LocaleTranslation
                            {
                                Translation = trans?["Translation"]!.ToString() ?? "",
                                TranslationId = trans?["Id"]!.ToString() ?? ""
                            };
                        }

                        translationsResult.Add(row);
                    }

                    // Page and PageSize echo the request, while PageCount and Total describe the
                    // matched labels.
                    Pagination pagination = new()
                    {
                        Page = page,
                        PageSize = pageSize,
                        PageCount = pageCount,
                        Total = totalCount
                    };

                    return SuccessCodes.Get()
                        .Internationalization()
                        .TRANSLATIONS_LOADED
                        .GetAPIResult(translationsResult, new { Pagination = pagination });
                }

                // --- NO FILTER: READ PAGED i18n ---
                int totalI18n = i18n.Count;
                // Without a filter every label is counted and paged, including labels that have no
                // translations yet; 7 labels at pageSize 5 give 2 pages.
                int pages = (int)Math.Ceiling(totalI18n / (double)pageSize);

                // Paging follows the newest-first order set above, so recently created labels
                // appear on page 1.
                List<Dictionary<string, object?>> pagedI18n =
                    i18n.Skip((page - 1) * pageSize)
                        .Take(pageSize)
                        .ToList();

                List<TranslationTableData> result = new();

                foreach (var item in pagedI18n)
                {
                    var row = new TranslationTableData
                    {
                        I18n = new I18n
                        {
                            Id = item["Id"]!.ToString()!,
                            Label = item["Label"]!.ToString()!
                        },
                        Locale = new Dictionary<string, LocaleTranslation>()
                    };

                    // Same per-locale cells as the filtered path, but looked up among all
                    // translations; the first record for a label and locale wins.
                    foreach (var loc in locales!)
                    {
                        string localeId = loc["Id"]!.ToString()!;

                        var trans = translations?.FirstOrDefault(t =>
                            t["Locale"]!.ToString() == localeId &&
                            t["I18n"]!.ToString() == item["Id"]!.ToString());

                        row.Locale[localeId] = new LocaleTranslation
                        {
                            Translation = trans?["Translation"]!.ToString() ?? "",
                            TranslationId = trans?["Id"]!.ToString() ?? ""
                        };
                    }

                    result.Add(row);
                }

                // Total here is the number of labels, not the number of translation records.
                Pagination pagination2 = new()
                {
                    Page = page,
                    PageSize = pageSize,
                    PageCount = pages,
                    Total = totalI18n
                };

                return SuccessCodes.Get()
                    .Internationalization()
                    .TRANSLATIONS_LOADED
                    .GetAPIResult(result, new { Pagination = pagination2 });
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Loads the locale, currency and language collections one after another and returns them
        /// keyed by collection name; a collection whose data is not a record list maps to null. The
        /// first read that throws ends the call with an error result, so no partial map is
        /// returned.
        /// </summary>
        public async Task<APIResult> GetData()
        {
            try
            {
                var requests = new List<string>
                    {
                        "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                        "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES",
                        "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES"
                    };

                var result = new Dictionary<string, List<Dictionary<string, object?>>?>();

                foreach (var collection in requests)
                {
                    var actionRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel { Collection = collection }
                    };

                    var response = await _componentContext.Actions.RunAction(actionRequest);
                    result.Add(collection, response.Data as List<Dictionary<string, object?>>);
                }

                return SuccessCodes.Get().Internationalization().DATA_LOADED
                    .GetAPIResult(result);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Adds one label record recorded against userId; blank labels are refused before any
        /// database call. There is no try/catch here, so exceptions from the action call reach the
        /// caller, while the provider's own result is returned unchanged.
        /// </summary>
        public async Task<APIResult> AddI18n(string label, Guid userId)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return ErrorCodes.Get().Internationalization().LABEL_CANNOT_BE_NULL_EMPTY.GetAPIResult();
            }
            Dictionary<string, object?> data = new()
            {
                { "Label", label }
            };
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N",
                    Data = data,
                    UserId = userId
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }

        /// <summary>
        /// Saves the edits of one table row: request.Locales maps a locale Id to the detail entered
        /// for it. Entries with text and no TranslationId are inserted in one batch; entries with a
        /// TranslationId are updated when their text changed; entries with neither are ignored. A
        /// null request or an empty Locales map returns an error before any database call.
        /// </summary>
        public async Task<APIResult> AddUpdateTranslation(AddUpdateTranslationsRequest request, HttpContext httpContext)
        {
            if (request == null)
            {
                return ErrorCodes.Get().Internationalization().DATA_CANNOT_BE_NULL.GetAPIResult();
            }
            if (request.Locales == null || request.Locales.Count == 0)
            {
                return ErrorCodes.Get().Internationalization().LOCALE_OR_I18N_CANNOT_BE_NULL_EMPTY.GetAPIResult();
            }

            try
            {
                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS"
                    }
                };
                // Existing translations are read before inserting, so the update pass below
                // compares only against records that existed when the call began.
                APIResult existingTranslationsResponse = await _componentContext.Actions.RunAction(actionRequest);
                List<Dictionary<string, object?>>? existingTranslations = existingTranslationsResponse.Data as List<Dictionary<string, object?>>;
                List<Dictionary<string, object?>> newTranslations = new();

                foreach (var item in request.Locales)
                {
                    Guid localeId = item.Key;
                    TranslationDetail trnsl = item.Value;
                    // Whitespace-only text counts as empty, so a blank cell without an id never
                    // creates a record.
                    if (!string.IsNullOrWhiteSpace(trnsl.Translation) && string.IsNullOrWhiteSpace(trnsl.TranslationId))
                    {
                        var translationToAdd = new Dictionary<string, object?>
                        {
                            { "I18n", request.I18nId },
                            { "Locale", localeId },
                            { "Translation", trnsl.Translation }
                        };
                        newTranslations.Add(translationToAdd);
                    }
                }
                // The acting user is resolved from the request's claims principal; if that lookup
                // fails or returns no data, the insert is recorded with Guid.Empty.
                Guid userId = Guid.Empty;
                TalteRexComponentActionRequest userIdRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Authentication().GetUserId,
                    Data = new GetUserIdModel()
                    {
                        User = httpContext.User
                    }
                };
                APIResult userIdResult = await _componentContext.Actions.RunAction(userIdRequest);

                if (userIdResult.Success && userIdResult.Data != null)
                {
                    // A payload that is not a Guid throws InvalidCastException here, which the
                    // generic catch reports.
                    userId = (Guid)userIdResult.Data;
                }

                // All new translations go in one InsertMultipleRecords call, skipped when there
                // are none; a failed insert is returned as it is.
                if (newTranslations.Count > 0)
                {
                    TalteRexComponentActionRequest insertRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                        Data = new InsertMutipleRecordsModel()
                        {
                            Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS",
                            Data = newTranslations,
                            UserId = userId
                        }
                    };
                    APIResult insertResult = await _componentContext.Actions.RunAction(insertRequest);
                    if (!insertResult.Success)
                    {
                        return insertResult;
                    }
                }

                foreach (var item in request.Locales)
                {
                    Guid localeId = item.Key;
                    TranslationDetail trnsl = item.Value;
                    // TranslationId only routes the entry to the update path; an entry with an id
                    // and cleared text also lands here.
                    if (!string.IsNullOrWhiteSpace(trnsl.TranslationId))
                    {
                        // The record to update is found by locale and label Id, not by the
                        // TranslationId value, and the first match in collection order is used.
                        var existing = existingTranslations?.FirstOrDefault(
                            t =>
                            {
                                return t["Locale"]!.ToString() == (localeId.ToString()) &&
                                    t["I18n"]!.ToString() == request.I18nId.ToString();
                            });

                        // Writes only when the text differs, compared ordinally and
                        // case-sensitively, so saving an unchanged row sends no update; an entry
                        // with no matching existing record is skipped.
                        if (existing != null && existing["Translation"]!.ToString() != trnsl.Translation)
                        {
                            var translationToUpdate = new Dictionary<string, object?>
                            {
                                { "I18n", request.I18nId },
                                { "Locale", localeId },
                                { "Translation", trnsl.Translation }
                            };
                            // The update writes I18n and Locale again with the same values,
                            // alongside the new text.
                            TalteRexComponentActionRequest updateRequest = new()
                            {
                                Action = Actions.Get().Provider().Database().UpdateRecordById,
                                Data = new UpdateRecordByIdModel
                                {
                                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS",
                                    Id = Guid.Parse(existing["Id"]!.ToString()!),
                                    Data = translationToUpdate
                                }
                            };
                            APIResult updateResult = await _componentContext.Actions.RunAction(updateRequest);
                            if (!updateResult.Success)
                            {
                                return updateResult;
                            }
                        }
                    }
                }

                // Success is returned once every call has finished without a failure.
                return SuccessCodes.Get().Internationalization().TRANSLATIONS_UPDATED.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Deletes the given translation records and then, if i18nId is set, the label record.
        /// Either part may be absent; with both absent nothing is deleted and success is still
        /// returned. This method removes translations only through translationIds, so a caller
        /// removing a label passes its translation ids as well.
        /// </summary>
        public async Task<APIResult> DeleteTranslations(List<Guid>? translationIds, Guid? i18nId, HttpContext httpContext)
        {
            try
            {
                if (translationIds != null && translationIds.Count > 0)
                {
                    TalteRexComponentActionRequest actionRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                        Data = new DeleteRecordsByIdsModel()
                        {
                            Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS",
                            Ids = translationIds
                        }
                    };
                    await _componentContext.Actions.RunAction(actionRequest);
                }
                if (i18nId != null)
                {
                    TalteRexComponentActionRequest actionRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteRecordById,
                        Data = new DeleteRecordByIdModel()
                        {
                            Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N",
                            Id = i18nId.Value
                        }
                    };
                    await _componentContext.Actions.RunAction(actionRequest);
                }

                return SuccessCodes.Get().Internationalization().TRANSLATIONS_DELETED.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// The locale, currency and language methods below pass data straight to the database
        /// provider without validation or try/catch and return its result as is; the field layout
        /// of data is up to the caller.
        /// </summary>
        public async Task<APIResult> InsertLocale(Dictionary<string, object?> data, Guid userId)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                    Data = data,
                    UserId = userId
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }

        /// <summary>
        /// Locale Ids are what translation records point to through their Locale field and what
        /// language DefaultLocale values name, so the Id itself is not part of data.
        /// </summary>
        public async Task<APIResult> UpdateLocale(Guid id, Dictionary<string, object?> data, HttpContext httpContext)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                    Id = id,
                    Data = data
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }

        /// <summary>
        /// Translation records that reference this locale's Id are not touched here;
        /// GetTranslations builds cells only for locales that still exist, so such records no
        /// longer show.
        /// </summary>
        public async Task<APIResult> DeleteLocale(Guid id, HttpContext httpContext)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                    Id = id
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }
        /// <summary>
        /// Currency records are written by these methods and read only by GetData within this
        /// class.
        /// </summary>
        public async Task<APIResult> InsertCurrency(Dictionary<string, object?> data, Guid userId)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES",
                    UserId = userId,
                    Data = data
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }

        public async Task<APIResult> UpdateCurrency(Guid id, Dictionary<string, object?> data, HttpContext httpContext)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES",
                    Id = id,
                    Data = data
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }

        public async Task<APIResult> DeleteCurrency(Guid id, HttpContext httpContext)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES",
                    Id = id
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }
        /// <summary>
        /// Language records are read by GetUserLocale through their Code and DefaultLocale fields.
        /// </summary>
        public async Task<APIResult> InsertLanguage(Dictionary<string, object?> data, Guid userId)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES",
                    Data = data,
                    UserId = userId
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }

        public async Task<APIResult> UpdateLanguage(Guid id, Dictionary<string, object?> data, HttpContext httpContext)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES",
                    Id = id,
                    Data = data
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }

        public async Task<APIResult> DeleteLanguage(Guid id, HttpContext httpContext)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES",
                    Id = id
                }
            };
            return await _componentContext.Actions.RunAction(actionRequest);
        }
        /// <summary>
        /// Picks the locale record for a requested locale string in three steps, each returning the
        /// full locale record. It first tries an exact match on Locale, then the DefaultLocale of
        /// the first language whose Code starts with the part before the first hyphen. Last, it
        /// tries the configured default locale Id, and if none resolves, it returns an error
        /// result.
        /// </summary>
        public async Task<APIResult> GetUserLocale(string locale)
        {
            if (string.IsNullOrWhiteSpace(locale))
            {
                // Blank input is refused before any read, with "Locale" passed as the argument of
                // the error.
                return ErrorCodes.Get().Internationalization().LOCALE_CANNOT_BE_NULL.GetAPIResult("Locale");
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES"
                }
            };

            var response = await _componentContext.Actions.RunAction(actionRequest);
            // A failed or non-list read counts as no locales, which sends the call through the
            // fallbacks below.
            List<Dictionary<string, object?>> locales = response.Data as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>();


            // The match is exact and case-sensitive, unlike GetTranslationsByLocale: "en-US" finds
            // a record with Locale "en-US" but not one with "en-us".
            if ((locale != null) && locales.Count > 0 && locales.Any(
                x => x.ContainsKey("Locale") && x["Locale"]?.ToString() == locale))
            {
                return SuccessCodes.Get().Internationalization().USER_LOCALE_LOADED.GetAPIResult(locales?
                    .FirstOrDefault(x => x.ContainsKey("Locale") && x["Locale"]?.ToString() == locale));
            }

            TalteRexComponentActionRequest request = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES"
                }
            };
            var langResponse = (await _componentContext.Actions.RunAction(request));
            List<Dictionary<string, object?>> languageSettings = langResponse.Data as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>();

            if (languageSettings.Count > 0)
            {
                // Split always yields at least one part: "pt-BR" gives ["pt", "BR"], and "pt"
                // alone gives ["pt"].
                List<string> splittedLocale = locale!.Split("-").ToList();
                if (splittedLocale.Count > 0)
                {
                    // A prefix test on Code: with first part "pt", the first language in
                    // collection order whose Code begins with "pt" is taken.
                    Dictionary<string, object?>? language = languageSettings?.FirstOrDefault(x => x.ContainsKey("Code") && (x["Code"]?.ToString()!.StartsWith(splittedLocale[0]) ?? false));
                    if (language != null && language.Count > 0 && language.ContainsKey("DefaultLocale") && language["DefaultLocale"] != null)
                    {
                        // DefaultLocale holds a locale Id as text and is compared with each
                        // locale's Id string; an Id with no matching locale falls through to the
                        // configured default.
                        string? defaultLocale = language["DefaultLocale"]!.ToString();
                        if (defaultLocale != null && locales.Count > 0 && locales.Any(
                            x => x.ContainsKey("Id") && x["Id"]?.ToString() == defaultLocale))
                        {
                            return SuccessCodes.Get().Internationalization().USER_LOCALE_LOADED.GetAPIResult(locales?
                                .FirstOrDefault(x => x.ContainsKey("Id") && x["Id"]?.ToString() == defaultLocale));
                        }
                    }
                }
            }
            // Read from the provider's own configuration section under its default-locale key; the
            // value's text must equal a locale Id to be used.
            var defaultSettings = await _componentContext.Config.GetConfig(
                "OBROVIK_PROVIDER_INTERNATIONALIZATION",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_DEFAULT_LOCALE")
                .ConfigureAwait(false);
            if (defaultSettings != null &&
                !string.IsNullOrWhiteSpace(defaultSettings.ToString()))
            {
                string defaultSettingsLocale = defaultSettings.ToString()!;
                if (locales.Count > 0 && locales.Any(
                    x => x.ContainsKey("Id") && x["Id"]?.ToString() == defaultSettingsLocale))
                {
                    return SuccessCodes.Get().Internationalization().USER_LOCALE_LOADED.GetAPIResult(locales?
                        .FirstOrDefault(x => x.ContainsKey("Id") && x["Id"]?.ToString() == defaultSettingsLocale));
                }
            }

            // Reached when the requested locale, the language default and the configured default
            // all fail to name an existing locale, including whenever the locale collection is
            // empty.
            return ErrorCodes.Get().Internationalization().USER_LOCALE_NOT_LOADED.GetAPIResult();
        }
    }
}
