/*
 * Carries the locale string whose translations are requested; it may be null.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class GetTranslationsByLocaleRequest
{
    public string? Locale { get; set; }
}
