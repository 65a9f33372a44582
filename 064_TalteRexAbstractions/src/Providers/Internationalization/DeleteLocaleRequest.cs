/*
 * Identifies the locale to delete by its Guid.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class DeleteLocaleRequest
{
    public Guid Id { get; set; }
}
