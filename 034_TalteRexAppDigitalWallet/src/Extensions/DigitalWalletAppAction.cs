/*
 * Maps each wallet operation to the string action name the host uses to route a request. The names
 * are grouped into balance and ledger reads, deposits and debits, purchase and sign-up hooks, and
 * list, create, update and delete sets for wallets, items, gateway mappings and gifts. The
 * DigitalWallet extension on AppActions hands out these names as a fresh object on every call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Extensions;

/// <summary>
/// The members are public instance fields, not constants, so they can be reassigned. Because every
/// DigitalWallet() call builds a new instance, a change made to one instance is never seen through
/// another.
/// </summary>
public class DigitalWalletAppActions
{
    /// <summary>
    /// The "My" variants pair with the plain reads but are routed as separate actions.
    /// </summary>
    public string GetWalletBalance = "OBROVIK_APP_DIGITAL_WALLET_GET_WALLET_BALANCE";
    public string GetCreditLedger = "OBROVIK_APP_DIGITAL_WALLET_GET_CREDIT_LEDGER";
    public string GetMyWalletBalance = "OBROVIK_APP_DIGITAL_WALLET_GET_MY_WALLET_BALANCE";
    public string GetMyCreditLedger = "OBROVIK_APP_DIGITAL_WALLET_GET_MY_CREDIT_LEDGER";

    /// <summary>
    /// Deposits and debits are separate names, so one action never handles both directions.
    /// </summary>
    public string DepositCredits = "OBROVIK_APP_DIGITAL_WALLET_DEPOSIT_CREDITS";
    public string DeductCredits = "OBROVIK_APP_DIGITAL_WALLET_DEDUCT_CREDITS";

    /// <summary>
    /// The purchase-complete and sign-up-gift names are the hook entry points whose requests carry
    /// runtime-set hook data.
    /// </summary>
    public string StripePurchaseComplete = "OBROVIK_APP_DIGITAL_WALLET_STRIPE_PURCHASE_COMPLETE";
    public string SignupGiftComplete = "OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT";

    /// <summary>
    /// Wallets, items, gateway mappings and gifts each follow the same list, create, update and
    /// delete naming pattern. Create and update are separate actions even though both use an Upsert
    /// model.
    /// </summary>
    public string ListWallets = "OBROVIK_APP_DIGITAL_WALLET_LIST_WALLETS";
    public string CreateWallet = "OBROVIK_APP_DIGITAL_WALLET_CREATE_WALLET";
    public string UpdateWallet = "OBROVIK_APP_DIGITAL_WALLET_UPDATE_WALLET";
    public string DeleteWallet = "OBROVIK_APP_DIGITAL_WALLET_DELETE_WALLET";

    public string ListWalletItems = "OBROVIK_APP_DIGITAL_WALLET_LIST_WALLET_ITEMS";
    public string CreateWalletItem = "OBROVIK_APP_DIGITAL_WALLET_CREATE_WALLET_ITEM";
    public string UpdateWalletItem = "OBROVIK_APP_DIGITAL_WALLET_UPDATE_WALLET_ITEM";
    public string DeleteWalletItem = "OBROVIK_APP_DIGITAL_WALLET_DELETE_WALLET_ITEM";

    public string ListWalletItemPaymentGateways = "OBROVIK_APP_DIGITAL_WALLET_LIST_WALLET_ITEM_PAYMENT_GATEWAYS";
    public string CreateWalletItemPaymentGateway = "OBROVIK_APP_DIGITAL_WALLET_CREATE_WALLET_ITEM_PAYMENT_GATEWAY";
    public string UpdateWalletItemPaymentGateway = "OBROVIK_APP_DIGITAL_WALLET_UPDATE_WALLET_ITEM_PAYMENT_GATEWAY";
    public string DeleteWalletItemPaymentGateway = "OBROVIK_APP_DIGITAL_WALLET_DELETE_WALLET_ITEM_PAYMENT_GATEWAY";

    /// <summary>
    /// The catalog has only a list action, with no write counterpart here.
    /// </summary>
    public string ListStoreCatalog = "OBROVIK_APP_DIGITAL_WALLET_LIST_STORE_CATALOG";

    /// <summary>
    /// Gift triggers are listed by their own action, separate from the gifts themselves.
    /// </summary>
    public string ListGiftTriggers = "OBROVIK_APP_DIGITAL_WALLET_LIST_GIFT_TRIGGERS";
    public string ListGifts = "OBROVIK_APP_DIGITAL_WALLET_LIST_GIFTS";
    public string CreateGift = "OBROVIK_APP_DIGITAL_WALLET_CREATE_GIFT";
    public string UpdateGift = "OBROVIK_APP_DIGITAL_WALLET_UPDATE_GIFT";
    public string DeleteGift = "OBROVIK_APP_DIGITAL_WALLET_DELETE_GIFT";
}

/// <summary>
/// Hangs the wallet action names off AppActions so callers can reach them from that shared entry
/// point.
/// </summary>
public static class DigitalWalletAppActionsExtension
{
    /// <summary>
    /// The AppActions receiver is a discard and is never read, so the result does not depend on
    /// which instance is used.
    /// </summary>
    public static DigitalWalletAppActions DigitalWallet(this AppActions _)
    {
        return new DigitalWalletAppActions();
    }
}
