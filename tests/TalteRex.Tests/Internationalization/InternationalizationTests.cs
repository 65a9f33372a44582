/*
 * Tests the internationalization provider's actions through the shared host as root, with every
 * action name prefixed by Prefix. Each test adds its own uniquely suffixed locales, labels,
 * languages and currencies. It drives them through translation, lookup, fallback and deletion,
 * reading results back by label or locale id. Helpers assert success and unwrap Data for the
 * common cases.
 */
using System.Text.Json;

namespace TalteRex.Tests.Internationalization;

/// <summary>The internationalization provider with its i18n plugin, over the database provider.</summary>
[Collection(HostCollection.Name)]
public class InternationalizationTests(HostFixture host)
{
    private const string Prefix = "OBROVIK_PROVIDER_INTERNATIONALIZATION_";

    [Fact]
    public async Task Locale_language_currency_and_translations_are_added_read_updated_and_deleted()
    {
        // Six random hex characters keep this test's codes and labels apart from others in the
        // shared database.
        string suffix = Guid.NewGuid().ToString("N")[..6];
        string locale = "tt-" + suffix;
        Guid localeId = await Inserted("INSERT_LOCALE", new { Data = new { Locale = locale, Name = "Test" } });
        Guid languageId = await Inserted("INSERT_LANGUAGE", new { Data = new { Code = "tt" + suffix, Name = "Test language" } });
        Guid currencyId = await Inserted("INSERT_CURRENCY", new { Data = new { Code = "T" + suffix, Name = "Test money" } });
        string label = "label-" + suffix;
        // ADD_I18N returns the id of the new label, which translations are attached to.
        Guid i18nId = await Inserted("ADD_I18N", new { Label = label });

        // An empty TranslationId adds a new translation for that locale instead of updating one.
        await Succeeds("ADD_UPDATE_TRANSLATION", new { I18nId = i18nId, Locales = new Dictionary<Guid, object> { [localeId] = new { Translation = "Hello", TranslationId = "" } } });
        // The locale is matched without regard to case.
        Assert.Equal("Hello", (await Translations(locale.ToUpperInvariant())).GetProperty(label).GetString());

        var table = await host.RunAsRoot(Prefix + "GET_TRANSLATIONS", new { FilterText = label, PageSize = 10, Page = 1 });
        // The row's Locale object is keyed by locale id as a string; its cell holds the stored
        // translation's id.
        var cell = Assert.Single(table.GetProperty("Data").EnumerateArray()).GetProperty("Locale").GetProperty(localeId.ToString());
        string translationId = cell.GetProperty("TranslationId").GetString();
        // Passing that TranslationId updates the stored translation, so "Hi" replaces "Hello"
        // rather than adding a second one.
        await Succeeds("ADD_UPDATE_TRANSLATION", new { I18nId = i18nId, Locales = new Dictionary<Guid, object> { [localeId] = new { Translation = "Hi", TranslationId = translationId } } });
        Assert.Equal("Hi", (await Translations(locale)).GetProperty(label).GetString());

        // A locale that is not stored falls back to the default locale of the language it starts with.
        await Succeeds("UPDATE_LANGUAGE", new { Id = languageId, Data = new { DefaultLocale = localeId } });
        // "tt" plus the suffix plus "-ZZ" is not stored, but it starts with the language code
        // given this locale as default. For example, with suffix abc123, "ttabc123-ZZ" resolves to
        // "tt-abc123".
        var userLocale = await host.RunAsRoot(Prefix + "GET_USER_LOCALE", new { Locale = "tt" + suffix + "-ZZ" });
        Assert.Equal(locale, userLocale.GetProperty("Data").GetProperty("Locale").GetString());
        await Succeeds("UPDATE_CURRENCY", new { Id = currencyId, Data = new { Name = "Renamed money" } });
        await Succeeds("UPDATE_LOCALE", new { Id = localeId, Data = new { Name = "Renamed" } });
        var data = (await host.RunAsRoot(Prefix + "GET_DATA")).GetProperty("Data");
        Assert.Contains(data.GetProperty(Prefix + "CURRENCIES").EnumerateArray(), c => c.GetProperty("Name").GetString() == "Renamed money");

        // Once its translation is gone, the label no longer appears in the locale's map at all.
        await Succeeds("DELETE_TRANSLATIONS", new { TranslationIds = new[] { translationId }, I18nId = i18nId });
        Assert.False((await Translations(locale)).TryGetProperty(label, out _));
        await Succeeds("DELETE_CURRENCY", new { Id = currencyId });
        // The language, which names the locale as its default, is deleted before the locale
        // itself.
        await Succeeds("DELETE_LANGUAGE", new { Id = languageId });
        await Succeeds("DELETE_LOCALE", new { Id = localeId });
        data = (await host.RunAsRoot(Prefix + "GET_DATA")).GetProperty("Data");
        Assert.DoesNotContain(data.GetProperty(Prefix + "LOCALES").EnumerateArray(), l => l.GetProperty("Id").GetGuid() == localeId);
    }

    [Fact]
    public async Task Filtered_translations_are_the_unfiltered_rows_narrowed()
    {
        string suffix = Guid.NewGuid().ToString("N")[..6];
        Guid first = await Inserted("INSERT_LOCALE", new { Data = new { Locale = "ta-" + suffix, Name = "First" } });
        Guid second = await Inserted("INSERT_LOCALE", new { Data = new { Locale = "tb-" + suffix, Name = "Second" } });
        Guid hello = await Inserted("ADD_I18N", new { Label = "hello." + suffix });
        await Inserted("ADD_I18N", new { Label = "bye." + suffix });
        await Succeeds("ADD_UPDATE_TRANSLATION", new { I18nId = hello, Locales = new Dictionary<Guid, object>
        {
            [first] = new { Translation = "Hello", TranslationId = "" },
            [second] = new { Translation = "Bonjour " + suffix, TranslationId = "" },
        } });

        // A page size of 10000 fetches the unfiltered table in one page. Rows are kept as raw JSON
        // so filtered rows can be compared to them exactly.
        var all = (await Succeeds("GET_TRANSLATIONS", new { PageSize = 10000, Page = 1 })).GetProperty("Data").EnumerateArray()
            .Where(row => row.GetProperty("I18n").GetProperty("Label").GetString().EndsWith(suffix)).Select(row => row.ToString()).ToList();
        // Two labels were added, only the hello label has translations, and each yields one row.
        Assert.Equal(2, all.Count);
        // A label matches by its own text or by a translation's; a label without translations too.
        foreach (var (filter, expected) in new[] { (suffix.ToUpperInvariant(), all), ("bye." + suffix, all.Where(row => row.Contains("bye." + suffix)).ToList()),
            ("bonjour " + suffix, all.Where(row => row.Contains("hello." + suffix)).ToList()), ("nothing" + suffix, []) })
        {
            // Each filter must return exactly its expected rows, in the same order and with
            // identical content, and the pagination total must match. For example, the upper-cased
            // suffix still returns both rows.
            var table = await Succeeds("GET_TRANSLATIONS", new { FilterText = filter, PageSize = 10, Page = 1 });
            Assert.Equal(expected, table.GetProperty("Data").EnumerateArray().Select(row => row.ToString()));
            Assert.Equal(expected.Count, table.GetProperty("Meta").GetProperty("Pagination").GetProperty("Total").GetInt32());
        }
    }

    [Fact]
    public async Task Blank_labels_and_unknown_locales_without_a_default_are_refused()
    {
        // A label of only whitespace counts as blank.
        var blank = await host.RunAsRoot(Prefix + "ADD_I18N", new { Label = " " });
        Assert.Equal("LABEL_CANNOT_BE_NULL_EMPTY", blank.GetProperty("ErrorCode").GetString());
        // The zz- prefix names no stored language with a default, so there is nothing to fall back
        // to.
        var unknown = await host.RunAsRoot(Prefix + "GET_USER_LOCALE", new { Locale = "zz-" + Guid.NewGuid().ToString("N")[..6] });
        Assert.Equal("USER_LOCALE_NOT_LOADED", unknown.GetProperty("ErrorCode").GetString());
    }

    /// <summary>
    /// Returns the id an insert action places in Data.
    /// </summary>
    private async Task<Guid> Inserted(string action, object data)
    {
        JsonElement result = await Succeeds(action, data);
        return result.GetProperty("Data").GetGuid();
    }

    /// <summary>
    /// Prefixes the action, asserts success with the action name and result in the message, and
    /// returns the result.
    /// </summary>
    private async Task<JsonElement> Succeeds(string action, object data)
    {
        JsonElement result = await host.RunAsRoot(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result;
    }

    /// <summary>
    /// Returns the label-to-text map for a locale.
    /// </summary>
    private async Task<JsonElement> Translations(string locale) =>
        (await Succeeds("GET_TRANSLATIONS_BY_LOCALE", new { Locale = locale })).GetProperty("Data");
}
