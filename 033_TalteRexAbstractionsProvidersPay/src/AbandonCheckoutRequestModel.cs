/*
 * Carries an optional Plugin string and the checkout session id to abandon; SessionId defaults to
 * empty.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class AbandonCheckoutRequestModel
{
    public string? Plugin { get; set; }
    public string SessionId { get; set; } = "";
}
