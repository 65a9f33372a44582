/*
 * Key and value strings for metadata JSON. The keys are lower snake case, unlike the Pascal_Snake
 * ledger types.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

/// <summary>
/// Keys and values used inside metadata JSON.
/// </summary>
public static class DigitalWalletMetadataKeys
{
    /// <summary>
    /// Its value is meant to be one of the purchase type values at the bottom: top_up or
    /// hybrid_checkout.
    /// </summary>
    public const string PurchaseType = "purchase_type";
    public const string CourseId = "course_id";
    public const string CreditPrice = "credit_price";
    public const string StripeAmountCents = "stripe_amount_cents";
    public const string UserId = "user_id";
    public const string OrganizationId = "organization_id";
    public const string CreditType = "credit_type";
    public const string Credits = "credits";
    public const string ProductId = "product_id";
    public const string PriceId = "price_id";

    // ----- Purchase type values -----
    public const string PurchaseTypeTopUp = "top_up";
    public const string PurchaseTypeHybridCheckout = "hybrid_checkout";
}
