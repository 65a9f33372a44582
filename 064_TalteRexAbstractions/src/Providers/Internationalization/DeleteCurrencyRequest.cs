/*
 * Identifies the currency to delete by its Guid.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class DeleteCurrencyRequest
{
    public Guid Id { get; set; }
}
