/*
 * Metadata key names, plus two values defined for the purchase_type key.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

public static class DigitalWalletMetadataKeys
{
    public const string PurchaseType = "purchase_type";
    public const string CourseId = "course_id";
    public const string CreditPrice = "credit_price";
    public const string StripeAmountCents = "stripe_amount_cents";
    public const string UserId = "user_id";
    public const string CreditType = "credit_type";
    public const string Credits = "credits";

    public const string ProductId = "product_id";

    /// <summary>
    /// These two are values stored under the PurchaseType key, not keys themselves, so they belong
    /// on the value side of a metadata entry.
    /// </summary>
    public const string PurchaseTypeTopUp = "top_up";
    public const string PurchaseTypeHybridCheckout = "hybrid_checkout";
}
