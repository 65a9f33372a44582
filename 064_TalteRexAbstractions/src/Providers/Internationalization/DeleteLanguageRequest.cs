/*
 * Identifies the language to delete by its Guid.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class DeleteLanguageRequest
{
    public Guid Id { get; set; }
}
