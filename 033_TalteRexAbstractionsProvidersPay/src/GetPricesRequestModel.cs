/*
 * Carries only an optional Plugin string; the plugin's GetPrices method takes no arguments.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class GetPricesRequestModel
{
    public string? Plugin { get; set; }
}
