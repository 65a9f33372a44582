/*
 * Implements an internationalization provider on top of generic database actions: each operation
 * builds a TalteRexComponentActionRequest naming an action and a collection and awaits it through
 * the injected component context. Records come back as lists of string-keyed dictionaries, and the
 * read methods join locales, i18n labels and translations in memory by their Id, Locale and I18n
 * fields. Translation reads, writes, deletes and GetData wrap their work in try blocks that turn a
 * TalteRexException into its own result and any other exception into a generic error carrying the
 * message. The locale, currency, language and label inserts, updates and deletes, and
 * GetUserLocale, have no try block, so exceptions from them reach the caller. The lifecycle
 * overrides do no database work and only return fixed success codes.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Internationalization;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Internationalization.i18n;
public class i18nInternationalizationPlugin : TalteRexPluginBase, IInternationalizationProviderPlugin
{
    /// <summary>
    /// The single context every data method sends its actions through; it is assigned once in the
    /// constructor and never reassigned.
    /// </summary>
    private readonly IComponentContext _componentContext;
    #region Override Methods
    /// <summary>
    /// Both identifying codes are constant strings returned unchanged on every call.
    /// </summary>
    public override string GetCode() => "OBROVIK_PLUGIN_INTERNATIONALIZATION_I18N";
    public override string GetProvider() => "OBROVIK_PROVIDER_INTERNATIONALIZATION";
    /// <summary>
    /// Loading performs no setup; it only records the loaded status result.
    /// </summary>
    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }
    /// <summary>
    /// The passed settings are not read or stored; the method returns the success code for any
    /// input, including null.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }
    /// <summary>
    /// The phase, context and user arguments are not read; installation creates no collections or
    /// records here.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: ex.Message);
        }
    }
    /// <summary>
    /// As with Install, nothing is removed; the arguments are ignored and the uninstalled code is
    /// returned.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message);
        }
    }
    #endregion
    /// <summary>
    /// A null context throws at construction, which lets every method dereference _componentContext
    /// without its own null check.
    /// </summary>
    public i18nInternationalizationPlugin(IComponentContext componentContext)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in i18nInternationalizationPlugin");
    }

    #region InternationalizationActions
    /// <summary>
    /// Builds a label-to-text map for one locale code by reading the full locales, i18n and
    /// translations collections and joining them in memory. The locale code is matched
    /// case-insensitively, e.g. "EN-us" finds a record whose Locale is "en-US", and that record's
    /// Id then selects translations. An unknown locale or any empty collection still returns the
    /// success code with an empty dictionary.
    /// </summary>
    public async Task<APIResult> GetTranslationsByLocale(string locale)
    {
        try
        {
            // Fetch all locales
            var localesRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES"
                }
            };
            // The `as` cast leaves locales null when Data is not a list of records; the later
            // `?.Count > 0` checks then treat that as no locales.
            var localesResult = await _componentContext.RunAction(localesRecordsActionRequest);
            var locales = localesResult.Data as List<Dictionary<string, object>>;

            // Fetch all i18n records
            var i18nRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N"
                }
            };
            var i18nResult = await _componentContext.RunAction(i18nRecordsActionRequest);
            var i18n = i18nResult.Data as List<Dictionary<string, object>>;

            // Fetch all translations
            var translationsRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS"
                }
            };
            var translationResult = await _componentContext.RunAction(translationsRecordsActionRequest);
            var translations = translationResult.Data as List<Dictionary<string, object>>;

            // Keys are label texts rather than i18n Ids. The locale Id is parsed with Guid.Parse
            // from the first case-insensitive match, so a matching record whose Id is not a Guid
            // throws FormatException and the call ends in the generic error below.
            var result = new Dictionary<string, string>();

            // If locales exist and locale is found in the list of locales
            if (locales?.Count > 0 && locales.Any(x => x.ContainsKey("Locale") && x["Locale"].ToString().ToLower() == locale.ToLower()))
            {
                // Get the locale ID corresponding to the locale
                Guid? localeId = Guid.Parse(locales?.FirstOrDefault(x => x["Locale"].ToString().ToLower() == locale.ToLower())["Id"].ToString());

                // Check for valid translations and i18n records
                if (i18n?.Count > 0 && localeId != null && translations?.Count > 0)
                {
                    // Loop through the i18n to retrieve the label for each i18n record
                    foreach (var item in i18n)
                    {
                        // Records without a usable Label are skipped. The translation match parses
                        // Locale, I18n and the item Id as Guids and reads I18n without checking
                        // the key first, so one malformed translation record throws and fails the
                        // whole call rather than being skipped.
                        if (item.ContainsKey("Label") && item["Label"] != null)
                        {
                            // Get label from the i18n
                            var label = item["Label"].ToString();

                            // Check if there is a matching translation based on locale ID and i18n
                            if (translations.Any(x => x.ContainsKey("Locale") && Guid.Parse(x["Locale"].ToString()) == localeId && Guid.Parse(x["I18n"].ToString()) == Guid.Parse(item["Id"].ToString())))
                            {
                                // Get the translation from the matched translation record
                                var value = translations?.FirstOrDefault(x => x.ContainsKey("Locale") && Guid.Parse(x["Locale"].ToString()) == localeId && Guid.Parse(x["I18n"].ToString()) == Guid.Parse(item["Id"].ToString()))?["Translation"].ToString();

                                // Add the label and translation to the result dictionary if it's not already present
                                if (!result.ContainsKey(label))
                                {
                                    // Only the first i18n record with a given label contributes;
                                    // e.g. two records both labelled "Save" give the translation
                                    // of whichever comes first in the i18n list.
                                    result[label] = value;
                                }
                            }
                        }
                    }
                }
            }

            // The dictionary is the result data even when empty, so callers cannot tell an unknown
            // locale from a locale that has no translations.
            return SuccessCodes.Get().Internationalization().TRANSLATIONS_LOADED.GetAPIResult(data: result);
        }
        catch (TalteRexException e)
        {
            // Framework exceptions carry their own result, which is passed back unchanged instead
            // of being replaced by the generic error.
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: e.Message);
        }
    }
    /// <summary>
    /// Produces a paged table with one row per i18n label and one cell per locale. It reads all
    /// three collections, sorts labels newest first, optionally filters by text, slices out the
    /// requested page and then fills each row's cells from the translations. page is 1-based and
    /// pageSize sets both the slice size and the page count.
    /// </summary>
    public async Task<APIResult> GetTranslations(string filterText, int pageSize, int page)
    {
        try
        {
            // Fetch all locales 
            var localesRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES"
                }
            };
            // Locales are not filtered or sorted; their collection order decides which locale keys
            // each row gets, and every row gets all of them.
            var localesResult = await _componentContext.RunAction(localesRecordsActionRequest);
            var locales = localesResult.Data as List<Dictionary<string, object>>;

            // Fetch all i18n records
            var i18nRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N"
                }
            };
            // The i18n list is dereferenced without a null check right after this, so Data that is
            // not a list of records throws and ends in the generic error.
            var i18nResult = await _componentContext.RunAction(i18nRecordsActionRequest);
            var i18n = i18nResult.Data as List<Dictionary<string, object>>;

            // Order the i18n records by creation date, newest first
            i18n = i18n.OrderByDescending(item =>
            {
                // CreatedOn is parsed from its string form; missing or unparsable dates fall back
                // to DateTime.MinValue so those labels sort last. OrderByDescending is a stable
                // sort, so labels with equal dates keep their collection order.
                if (item.TryGetValue("CreatedOn", out var createdOn) &&
                    DateTime.TryParse(createdOn?.ToString(), out var createdOnDate))
                {
                    return createdOnDate;
                }
                return DateTime.MinValue; // Fallback for invalid or missing dates
            }).ToList();

            // Fetch all translations
            var translationsRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS"
                }
            };
            // Translations are read once and reused for both the filter and the per-locale cell
            // lookup below.
            var translationResult = await _componentContext.RunAction(translationsRecordsActionRequest);
            var translations = translationResult.Data as List<Dictionary<string, object>>;

            // Search logic for labels and translations
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                // Perform a case-insensitive search for filterText in translations and labels
                var filteredTranslations = translations.Where(t =>
                    (t["Translation"] != null && t["Translation"].ToString().IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (t["I18n"] != null && i18n.Any(i => i["Id"].ToString() == t["I18n"].ToString() &&
                                                        i["Label"].ToString().IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0))).ToList();

                // A translation matches when its own text contains filterText or when its i18n
                // record's label does, and a label matches on its text alone, both compared
                // ordinally ignoring case; e.g. "sav" matches the label "Save" and the translation
                // "Savings". The indexers read Translation, I18n, Id and Label directly, so a
                // record missing one of those keys throws KeyNotFoundException.
                var filteredI18n = i18n.Where(item => item["Label"] != null &&
                                                      item["Label"].ToString().IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                // Combine the filtered results into one row per label
                var filteredItems = i18n.Where(i => filteredI18n.Contains(i) ||
                                                    filteredTranslations.Any(t => t["I18n"]?.ToString() == i["Id"].ToString()))
                    .Select(i => new Dictionary<string, object> { { "I18n", i["Id"] } }).ToList();

                // Pagination logic
                int totalCount = filteredItems.Count;
                // Rows come from filtering the already sorted i18n list, so each label appears at
                // most once and newest first. filteredI18n.Contains compares dictionary instances
                // by reference, which works because both lists hold the same objects. The page
                // count rounds up, e.g. 23 matches with pageSize 10 gives 2.3, then 3 pages.
                int pageCount = (int)Math.Ceiling((double)totalCount / pageSize);

                // With a 1-based page, page 2 at pageSize 10 skips 10 and takes rows 11 to 20; a
                // page past the end yields an empty list while Total and PageCount still describe
                // the whole filtered set.
                var paginatedItems = filteredItems
                    .Skip((page - 1) * pageSize)
                    .Take(pageSize)
                    .ToList();

                // Create a list to hold the result with multiple locales
                var tableData = new List<TranslationTableData>();

                // Each filtered row dictionary carries only the I18n key set above; the label is
                // looked up again from the full i18n list.
                foreach (var item in paginatedItems)
                {
                    if (item.ContainsKey("I18n") && item["I18n"] != null) // Check if it has I18n field
                    {
                        // Find the matching label for the I18n field
                        var row = new TranslationTableData
                        {
                            I18n = new I18n()
                            {
                                Id = item["I18n"].ToString(),
                                Label = i18n.FirstOrDefault(i => i["Id"].ToString() == item["I18n"].ToString())?["Label"]?.ToString()
                            },
                            Locale = new Dictionary<string, LocaleTranslation>()
                        };

                        // Add translations for each locale dynamically
                        foreach (var locale in locales)
                        {
                            // The locale Id string is the cell key, so every row has an entry for
                            // every locale record, and a second locale record with the same Id
                            // overwrites the first.
                            var localeId = locale["Id"].ToString();
                            // Locale and I18n are compared as strings, so Guid formatting must
                            // match exactly. The first matching translation wins, and a missing
                            // one yields empty strings; an empty TranslationId is what
                            // AddUpdateTranslation treats as a new translation to insert.
                            var translation = translations?.FirstOrDefault(t => t["Locale"].ToString() == localeId && t["I18n"].ToString() == item["I18n"].ToString());

                            row.Locale[localeId] = new LocaleTranslation
                            {
                                Translation = translation?["Translation"].ToString() ?? "",
                                TranslationId = translation?["Id"].ToString() ?? ""
                            };
                        }

                        // Add this row to the list
                        tableData.Add(row);
                    }
                }

                // Create metadata for pagination
                var metaData = new Metadata<Pagination>(new Pagination
                {
                    Page = page,
                    PageSize = pageSize,
                    PageCount = pageCount,
                    Total = totalCount
                });

                // Total and PageCount in the metadata count filtered rows, not all labels.
                return SuccessCodes.Get().Internationalization().TRANSLATIONS_LOADED.GetAPIResult(data: tableData, meta: metaData);
            }
            else
            {
                // Normal pagination logic if no filterText is provided
                int totalCount = i18n.Count;
                // Without a filter every i18n record is a row, so Total is the full label count
                // and the page count rounds up in the same way.
                int pageCount = (int)Math.Ceiling((double)totalCount / pageSize);

                // The same 1-based Skip/Take slicing applies to the sorted, unfiltered list.
                var paginatedI18n = i18n
                    .Skip((page - 1) * pageSize)
                    .Take(pageSize)
                    .ToList();

                // Rows are built only for the current page, so cell lookups run for at most
                // pageSize labels.
                var tableData = new List<TranslationTableData>();

                // Unlike the filtered branch, Id and Label are read without null checks, so a
                // label record with a null Label throws and fails the whole page.
                foreach (var item in paginatedI18n)
                {
                    // Create a row for each i18n record
                    var row = new TranslationTableData
                    {
                        I18n = new I18n()
                        {
                            Id = item["Id"].ToString(),
                            Label = item["Label"].ToString()
                        },
                        Locale = new Dictionary<string, LocaleTranslation>()
                    };

                    // Add translations for each locale dynamically
                    foreach (var locale in locales)
                    {
                        // The locale Id string becomes the key of this row's cell.
                        var localeId = locale["Id"].ToString();

                        // The lookup is a linear scan of all translations for every label and
                        // locale pair, comparing string forms of Locale and I18n.
                        var translation = translations?.FirstOrDefault(t => t["Locale"].ToString() == localeId && t["I18n"].ToString() == item["Id"].ToString());

                        // A missing translation still produces a cell with empty Translation and
                        // TranslationId, so the row always covers every locale.
                        row.Locale[localeId] = new LocaleTranslation
                        {
                            Translation = translation?["Translation"].ToString() ?? "",
                            TranslationId = translation?["Id"].ToString() ?? ""
                        };
                    }

                    // Add this row to the list
                    tableData.Add(row);
                }

                // Create metadata for pagination
                var metaData = new Metadata<Pagination>(new Pagination
                {
                    Page = page,
                    PageSize = pageSize,
                    PageCount = pageCount,
                    Total = totalCount
                });

                // The response has the same shape as the filtered branch: table rows plus
                // pagination metadata.
                return SuccessCodes.Get().Internationalization().TRANSLATIONS_LOADED.GetAPIResult(data: tableData, meta: metaData);
            }
        }
        catch (TalteRexException e)
        {
            // Framework exceptions from any of the three reads are returned as their own results.
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            // Other failures, such as a missing key, a null value or a bad cast while building
            // rows, become the generic error carrying the exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: e.Message);
        }
    }
    /// <summary>
    /// Loads the locales, currencies and languages collections one after another and returns them
    /// keyed by collection name.
    /// </summary>
    public async Task<APIResult> GetData()
    {
        try
        {
            var collections = new List<string>
            {
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES"
            };
            // Keys are the full collection names listed above, so callers look up each list by
            // those exact strings.
            var result = new Dictionary<string, List<Dictionary<string, object>>>();
            // The reads run sequentially in list order; an exception in one stops the loop and no
            // partial result is returned.
            foreach (var collection in collections)
            {
                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = collection
                    }
                };
                var collectionResult = await _componentContext.RunAction(actionRequest);
                // The Success flag of each result is not checked; Data that is not a list of
                // records is stored as null under its collection name.
                result.Add(collection, collectionResult.Data as List<Dictionary<string, object>>);
            }
            // All three entries are present in the result whenever no exception occurs.
            return SuccessCodes.Get().Internationalization().DATA_LOADED.GetAPIResult(data: result);
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: e.Message);
        }
    }
    /// <summary>
    /// Rejects blank labels before any database call, then inserts the label as given and returns
    /// the insert action's result unchanged; exceptions from the action are not caught here.
    /// </summary>
    public async Task<APIResult> AddI18n(string label, Guid userId)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return ErrorCodes.Get().Internationalization().LABEL_CANNOT_BE_NULL_EMPTY.GetAPIResult();
        }

        // The inserted record holds only the Label field.
        var data = new Dictionary<string, object> { { "Label", label } };
        var insertRecordActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N",
                Data = data,
                UserId = userId
            }
        };
        // The user Id is passed through to the insert as supplied by the caller.
        var result = await _componentContext.RunAction(insertRecordActionRequest);

        return result;
    }
    /// <summary>
    /// Saves the translations of one i18n label across locales in two passes over request.Locales.
    /// The first pass gathers entries that have text but no TranslationId and inserts them in one
    /// batch; the second updates stored translations for entries that have a TranslationId. Inserts
    /// run before updates, a failed insert returns before any update is attempted, and updates run
    /// one at a time and stop at the first failure, leaving earlier ones applied.
    /// </summary>
    public async Task<APIResult> AddUpdateTranslation(AddUpdateTranslationsRequest request, HttpContext httpContext)
    {
        if (request == null)
        {
            // A null request is rejected before any database call.
            return ErrorCodes.Get().Internationalization().DATA_CANNOT_BE_NULL.GetAPIResult();
        }
        // At least one locale entry is required; an empty map is rejected before any database
        // call.
        if (request.Locales == null || request.Locales.Count == 0)
        {
            return ErrorCodes.Get().Internationalization().LOCALE_OR_I18N_CANNOT_BE_NULL_EMPTY.GetAPIResult();
        }

        try
        {
            // Fetch all existing translations
            var translationsRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS"
                }
            };
            // Existing translations are read once, before the inserts, and this snapshot is used
            // to find the records the update pass changes.
            var existingTranslationResult = await _componentContext.RunAction(translationsRecordsActionRequest);
            var existingTranslations = existingTranslationResult.Data as List<Dictionary<string, object>>;

            // New records are only collected during the first pass and inserted together
            // afterwards.
            var newTranslations = new List<Dictionary<string, object>>();

            // Loop through each locale in the Locales field
            foreach (var locale in request.Locales)
            {
                // Each key is a locale Id and each value carries the translation text and an
                // optional existing TranslationId.
                var localeId = locale.Key; // Locale GUID (dynamic)
                var translationDetail = locale.Value;

                // If the locale is provided but no translationId (null/empty), it's a new translation
                if (!string.IsNullOrWhiteSpace(translationDetail.Translation) && string.IsNullOrWhiteSpace(translationDetail.TranslationId))
                {
                    // Prepare a new translation record
                    var newTranslationData = new Dictionary<string, object>
                    {
                        { "I18n", request.I18nId },     // Associate with the provided i18n ID
                        { "Locale", localeId },         // Insert the localeId dynamically
                        { "Translation", translationDetail.Translation } // Insert the translation text
                    };
                    // An entry with blank text and no TranslationId matches neither pass, so it is
                    // neither inserted nor updated.
                    newTranslations.Add(newTranslationData);
                }
            }

            // Get user ID
            Guid userId = Guid.Empty;
            // The user Id comes from the authentication provider using the request's
            // ClaimsPrincipal, and it stays Guid.Empty when that action fails or returns no data.
            TalteRexComponentActionRequest getUserIdRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel()
                {
                    User = httpContext.User
                }
            };
            // A null httpContext throws here, which the generic catch turns into an error result
            // before anything is written.
            var userIdResult = await _componentContext.RunAction(getUserIdRequest);
            if (userIdResult.Success && userIdResult.Data != null)
            {
                // The direct cast throws InvalidCastException if Data is not a Guid, which also
                // ends in the generic error.
                userId = (Guid)userIdResult.Data;
            }

            // Insert new translations if any
            if (newTranslations.Count > 0)
            {
                // All new translations are inserted in a single batch request stamped with the
                // resolved user Id.
                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                    Data = new InsertMutipleRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS",
                        Data = newTranslations,
                        UserId = userId
                    }
                };
                var result = await _componentContext.RunAction(actionRequest);
                // A failed batch result is returned as-is, so none of the updates in the second
                // pass run.
                if (!result.Success)
                {
                    return result;
                }
            }

            // Handle updating existing translations
            var updateTranslations = new List<Dictionary<string, object>>();
            // The second pass considers only entries with a TranslationId; entries inserted above
            // have none and are not touched again.
            foreach (var locale in request.Locales)
            {
                var localeId = locale.Key; // Locale GUID
                var translationDetail = locale.Value;

                // If translationId exists, update the existing translation
                if (!string.IsNullOrWhiteSpace(translationDetail.TranslationId))
                {
                    // Find existing translation based on I18nId and localeId
                    var existingTranslation = existingTranslations?.FirstOrDefault(t =>
                        t["Locale"].ToString() == localeId.ToString() && t["I18n"].ToString() == request.I18nId.ToString());

                    // The stored record is found by Locale and I18n, not by the supplied
                    // TranslationId, which only marks the entry as an update. No update is sent
                    // when the text is unchanged (stored "Hello" and sent "Hello") or when no
                    // stored record matches.
                    if (existingTranslation != null && existingTranslation["Translation"].ToString() != translationDetail.Translation)
                    {
                        // The update rewrites I18n and Locale together with the new text, and no
                        // user Id is passed for updates.
                        var updateData = new Dictionary<string, object>
                        {
                            { "I18n", request.I18nId },
                            { "Locale", localeId },
                            { "Translation", translationDetail.Translation } // The translation value will be updated
                        };

                        // The record Id is taken from the stored translation and parsed as a Guid;
                        // a value that does not parse throws and ends in the generic error.
                        var updateRecordActionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().UpdateRecordById,
                            Data = new UpdateRecordByIdModel()
                            {
                                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS",
                                Id = Guid.Parse(existingTranslation["Id"].ToString()), // Use the existing translation record ID
                                Data = updateData
                            }
                        };
                        var updateResult = await _componentContext.RunAction(updateRecordActionRequest);
                        // Stops at the first failed update and returns its result; updates already
                        // applied to other locales remain.
                        if (!updateResult.Success)
                        {
                            return updateResult;
                        }
                    }
                }
            }

            // The success code is returned after all inserts and updates, even when no record
            // needed a change.
            return SuccessCodes.Get().Internationalization().TRANSLATIONS_UPDATED.GetAPIResult();
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: e.Message);
        }
    }
    /// <summary>
    /// Deletes the listed translation records and, separately, the i18n label record when an Id is
    /// given; either step can run alone. Translations are removed only for the Ids passed in. The
    /// results of the delete actions are not inspected, so success is reported whenever neither
    /// call throws.
    /// </summary>
    public async Task<APIResult> DeleteTranslations(List<Guid> translationIds, Guid? i18nId, HttpContext httpContext)
    {
        try
        {
            // If there are translationIds, delete those records
            if (translationIds != null && translationIds.Count > 0)
            {
                // All listed translations are removed in one request by their record Ids.
                var deleteTranslationsActionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS",
                        Ids = translationIds
                    }
                };
                // The returned result is discarded; only an exception would stop the method here.
                await _componentContext.RunAction(deleteTranslationsActionRequest);
            }

            // If i18nId is provided, delete the label from the I18n collection
            if (i18nId.HasValue)
            {
                // The label is deleted by its Id after the translation delete has run.
                var deleteI18nActionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordById,
                    Data = new DeleteRecordByIdModel()
                    {
                        Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N",
                        Id = i18nId.Value
                    }
                };
                // As with the translation delete, this result is discarded.
                await _componentContext.RunAction(deleteI18nActionRequest);
            }

            // The success code is returned when both steps finish without throwing, including when
            // neither argument selected anything to delete.
            return SuccessCodes.Get().Internationalization().TRANSLATIONS_DELETED.GetAPIResult();
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(message: e.Message);
        }
    }
    /// <summary>
    /// Inserts the caller's locale fields unchanged with the given user Id and returns the insert
    /// result as-is; nothing is validated, and GetUserLocale later matches the stored Locale and Id
    /// fields.
    /// </summary>
    public async Task<APIResult> InsertLocale(Dictionary<string, object> data, Guid userId)
    {
        var insertRecordActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                Data = data,
                UserId = userId,
            }
        };
        var result = await _componentContext.RunAction(insertRecordActionRequest);

        return result;
    }
    /// <summary>
    /// Updates the locale record with this Id using the given fields and returns the action result
    /// unchanged; no user Id is sent.
    /// </summary>
    public async Task<APIResult> UpdateLocale(Guid id, Dictionary<string, object> data, HttpContext httpContext)
    {

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                Id = id,
                Data = data
            }
        };
        var result = await _componentContext.RunAction(actionRequest);

        return result;
    }
    /// <summary>
    /// Deletes one locale record by Id and returns the action result unchanged; translations that
    /// reference the locale are not touched here.
    /// </summary>
    public async Task<APIResult> DeleteLocale(Guid id, HttpContext httpContext)
    {
        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                Id = id
            }
        };
        var result = await _componentContext.RunAction(actionRequest);

        return result;
    }
    /// <summary>
    /// Inserts currency fields unchanged with the caller's user Id and returns the insert result
    /// as-is.
    /// </summary>
    public async Task<APIResult> InsertCurrency(Dictionary<string, object> data, Guid userId)
    {
        var insertRecordActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES",
                UserId = userId,
                Data = data
            }
        };
        var result = await _componentContext.RunAction(insertRecordActionRequest);

        return result;
    }
    /// <summary>
    /// Updates the currency record by Id with the given fields and returns the action result
    /// unchanged.
    /// </summary>
    public async Task<APIResult> UpdateCurrency(Guid id, Dictionary<string, object> data, HttpContext httpContext)
    {

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES",
                Id = id,
                Data = data
            }
        };
        var result = await _componentContext.RunAction(actionRequest);

        return result;
    }
    /// <summary>
    /// Deletes one currency record by Id and returns the action result unchanged.
    /// </summary>
    public async Task<APIResult> DeleteCurrency(Guid id, HttpContext httpContext)
    {
        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES",
                Id = id
            }
        };
        var result = await _componentContext.RunAction(actionRequest);

        return result;
    }
    /// <summary>
    /// Inserts language fields unchanged with the user Id; GetUserLocale later reads their Code and
    /// DefaultLocale fields.
    /// </summary>
    public async Task<APIResult> InsertLanguage(Dictionary<string, object> data, Guid userId)
    {
        var insertRecordActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES",
                Data = data,
                UserId = userId
            }
        };
        var result = await _componentContext.RunAction(insertRecordActionRequest);

        return result;
    }
    /// <summary>
    /// Updates the language record by Id and returns the action result unchanged.
    /// </summary>
    public async Task<APIResult> UpdateLanguage(Guid id, Dictionary<string, object> data, HttpContext httpContext)
    {

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES",
                Id = id,
                Data = data
            }
        };
        var result = await _componentContext.RunAction(actionRequest);

        return result;
    }
    /// <summary>
    /// Deletes one language record by Id and returns the action result unchanged.
    /// </summary>
    public async Task<APIResult> DeleteLanguage(Guid id, HttpContext httpContext)
    {
        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES",
                Id = id
            }
        };
        var result = await _componentContext.RunAction(actionRequest);

        return result;
    }

    /// <summary>
    /// Resolves a requested locale code to a stored locale record through three fallbacks. First
    /// comes an exact, case-sensitive Locale match. Next is the first language whose Code starts
    /// with the part before the first "-", using that language's DefaultLocale as a locale Id. Last
    /// is the default-locale settings record, whose Value is also a locale Id. For example, "fr-CA"
    /// with no such locale tries "fr", finds a language with Code "fr", and returns the locale
    /// whose Id equals its DefaultLocale. No try block wraps this method.
    /// </summary>
    public async Task<APIResult> GetUserLocale(string locale)
    {
        // Blank input is rejected before any database read.
        if (string.IsNullOrWhiteSpace(locale))
            return ErrorCodes.Get().Internationalization().LOCALE_CANNOT_BE_NULL.GetAPIResult(errorMessageToken: "Locale");

        // Fetch all locales from the LOCALES collection
        var localesRecordsActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel()
            {
                Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES"
            }
        };

        var localesResult = await _componentContext.RunAction(localesRecordsActionRequest);
        // Data that is not a list of records becomes an empty list, so the exact match fails and
        // the language fallback is tried.
        var locales = localesResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

        // Check if the user's locale is available
        if (locale != null && locales.Count > 0 && locales.Any(x => x.ContainsKey("Locale") && x["Locale"]?.ToString() == locale))
        {
            // Locale matches, return user locale
            return SuccessCodes.Get().Internationalization().USER_LOCALE_LOADED.GetAPIResult(
                data: locales?.FirstOrDefault(x => x.ContainsKey("Locale") && x["Locale"]?.ToString() == locale)
            );
        }
        else
        {
            // Fetch all languages from the LANGUAGES collection
            var languagesRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES"
                }
            };

            // Languages are read only when the exact locale match fails.
            var languagesResult = await _componentContext.RunAction(languagesRecordsActionRequest);
            var languages = languagesResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

            // With no languages, resolution goes straight to the settings fallback.
            if (languages.Count > 0)
            {
                // Split the user's locale by "-"
                var splittedLocale = locale.Split("-").ToList();

                // Split always yields at least one part, e.g. "en" gives ["en"] and "pt-BR" gives
                // ["pt", "BR"].
                if (splittedLocale.Count > 0)
                {

                    // Fetch the first language from LANGUAGES where the "Code" column starts with splittedLocale[0]
                    var matchingLanguage = languages?.FirstOrDefault(x => x.ContainsKey("Code") && x["Code"]?.ToString().StartsWith(splittedLocale[0]) == true);

                    // StartsWith here is case-sensitive and uses the current culture, and the
                    // first language in collection order wins; e.g. both "en" and "en-GB" codes
                    // match "en".
                    if (matchingLanguage != null)
                    {
                        // Check if the row has the "DefaultLocale" column with a valid value
                        if (matchingLanguage.Count > 0 && matchingLanguage.ContainsKey("DefaultLocale") && matchingLanguage["DefaultLocale"] != null)
                        {
                            // DefaultLocale is compared with the locale Id field, not the Locale
                            // code; if it names no stored locale, resolution falls through to the
                            // settings record.
                            var defaultLocale = matchingLanguage["DefaultLocale"].ToString(); // Default locale

                            // Check if the default locale exists in the LOCALES collection
                            if (defaultLocale != null && locales.Count > 0 && locales.Any(x => x.ContainsKey("Id") && x["Id"]?.ToString() == defaultLocale))
                            {
                                // Returns the whole locale record dictionary as the result data.
                                return SuccessCodes.Get().Internationalization().USER_LOCALE_LOADED.GetAPIResult(
                                    data: locales?.FirstOrDefault(x => x.ContainsKey("Id") && x["Id"]?.ToString() == defaultLocale)
                                );
                            }
                        }
                    }
                }
            }

            // Fetch all settings from the SETTINGS collection
            var settingsRecordsActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_DATABASE_SETTINGS"
                }
            };

            // Execute the request to fetch all settings
            var allSettings = await _componentContext.RunAction(settingsRecordsActionRequest);

            // Extract the default locale setting
            var defaultSettingsLocaleRow = ((List<Dictionary<string, object>>)allSettings.Data)
                ?.FirstOrDefault(x => x["Key"] as string == "OBROVIK_PROVIDER_INTERNATIONALIZATION_DEFAULT_LOCALE");

            // Check if the Value exists in the row
            if (defaultSettingsLocaleRow != null && defaultSettingsLocaleRow.Count > 0 && defaultSettingsLocaleRow.ContainsKey("Value") && defaultSettingsLocaleRow["Value"] != null)
            {
                // The settings list is cast directly, so Data of another type throws
                // InvalidCastException, and a settings record without a Key entry throws
                // KeyNotFoundException; neither is caught here. The matched Value is treated as a
                // locale Id.
                var defaultSettingsLocale = defaultSettingsLocaleRow["Value"].ToString(); // Default locale
                // When this Id names no stored locale, or no settings row was found, the
                // locale-not-loaded error is returned.
                if (defaultSettingsLocale != null && locales.Count > 0 && locales.Any(x => x.ContainsKey("Id") && x["Id"]?.ToString() == defaultSettingsLocale))
                {
                    // Returns the locale record named by the settings value as the last successful
                    // fallback.
                    return SuccessCodes.Get().Internationalization().USER_LOCALE_LOADED.GetAPIResult(
                        data: locales?.FirstOrDefault(x => x.ContainsKey("Id") && x["Id"]?.ToString() == defaultSettingsLocale)
                    );
                }
            }

            // If no valid locale is found, return an appropriate error
            return ErrorCodes.Get().Internationalization().USER_LOCALE_NOT_LOADED.GetAPIResult();
        }
    }
    #endregion

}
