/*
 * Ledger transaction type strings. Most use Pascal_Snake form, but TopUp has no underscore, so
 * values must be copied exactly and not derived from the constant names.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

/// <summary>
/// Values for <c>Transaction_Type</c> on
/// <c>OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER</c>.
/// </summary>
public static class DigitalWalletTransactionTypes
{
    public const string StripePurchase = "Stripe_Purchase";
    public const string IapApple = "IAP_Apple";
    public const string IapGoogle = "IAP_Google";
    public const string CourseUnlock = "Course_Unlock";
    /// <summary>
    /// Differs in form from Auto_TopUp here and from top_up among the metadata purchase types, so
    /// these sets cannot be mapped to each other by casing alone.
    /// </summary>
    public const string TopUp = "TopUp";
    public const string Refund = "Refund";
    public const string SignupGift = "Signup_Gift";
    public const string PlanCharge = "Plan_Charge";
    public const string MigrationCredit = "Migration_Credit";

    // ----- Allowance-system ledger types -----
    public const string PlanAllowance = "Plan_Allowance";
    public const string AllowanceExpired = "Allowance_Expired";
    public const string AutoTopUp = "Auto_TopUp";

    // ----- Shadow-credit ledger types -----
    public const string ShadowGrant = "Shadow_Grant";
    public const string ShadowUsage = "Shadow_Usage";
}
