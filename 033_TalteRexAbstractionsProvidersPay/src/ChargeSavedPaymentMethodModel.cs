/*
 * Describes an off-session charge for an organization. PriceId, IdempotencyKey and Description are
 * all nullable. When this goes to a plugin without its own implementation, the result is always
 * the generic error.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

/// <summary>Off-session charge against an organization's saved default card (subscription auto-pay).</summary>
public class ChargeSavedPaymentMethodModel
{
    public string? Plugin { get; set; }
    public Guid OrganizationId { get; set; }
    public string? PriceId { get; set; }
    public string? IdempotencyKey { get; set; }
    public string? Description { get; set; }
}
