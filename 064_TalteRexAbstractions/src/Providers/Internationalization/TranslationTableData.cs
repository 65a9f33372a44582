/*
 * Shapes one translation table row: an i18n entry with its id and label, plus translations keyed
 * by locale string, each with its own text and id.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class TranslationTableData
{
    public I18n? I18n { get; set; }
    public Dictionary<string, LocaleTranslation>? Locale { get; set; }
}
public class I18n
{
    public string? Id { get; set; }
    public string? Label { get; set; }
}
public class LocaleTranslation
{
    public string? Translation { get; set; }
    public string? TranslationId { get; set; }
}
