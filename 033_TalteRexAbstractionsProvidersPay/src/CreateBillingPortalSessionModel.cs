/*
 * Asks for a billing portal session for an organization. ReturnUrl is nullable, and the default
 * plugin implementation always returns a generic error.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

/// <summary>Request a hosted customer-portal URL for the organization.</summary>
public class CreateBillingPortalSessionModel
{
    public string? Plugin { get; set; }
    public Guid OrganizationId { get; set; }
    public string? ReturnUrl { get; set; }
}
