/*
 * Carries the label for a new i18n entry; null until set.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class AddI18nRequest
{
    public string? Label { get; set; }
}
