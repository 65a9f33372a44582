/*
 * Holds one translation's text and its optional string id.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class TranslationDetail
{
    public string? Translation { get; set; }
    public string? TranslationId { get; set; }
}
