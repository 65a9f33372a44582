/*
 * String constants labelling seven transaction kinds: Stripe purchase, Apple and Google in-app
 * purchase, course unlock, top-up, refund and signup gift.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

public static class DigitalWalletTransactionTypes
{
    public const string StripePurchase = "Stripe_Purchase";
    public const string IapApple = "IAP_Apple";
    public const string IapGoogle = "IAP_Google";
    public const string CourseUnlock = "Course_Unlock";
    public const string TopUp = "TopUp";
    public const string Refund = "Refund";
    public const string SignupGift = "Signup_Gift";
}
