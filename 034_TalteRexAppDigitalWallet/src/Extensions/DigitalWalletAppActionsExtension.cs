/*
 * Exposes the wallet feature's action name strings through a DigitalWallet extension on
 * AppActions, so a caller reaches them with a call such as
 * actions.DigitalWallet().GetWalletBalance. Each call builds a fresh DigitalWalletAppActions, so
 * no state is shared between calls. The 24 field names match the 24 method names of
 * IDigitalWalletApp one for one, so adding an operation means adding a field here as well.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Extensions;

public class DigitalWalletAppActions
{
    /// <summary>
    /// These are plain public fields, neither const nor readonly, so any holder can overwrite one;
    /// such a change stays on that one instance and is gone on the next DigitalWallet call.
    /// </summary>
    public string GetWalletBalance = "OBROVIK_APP_DIGITAL_WALLET_GET_WALLET_BALANCE";
    public string GetCreditLedger = "OBROVIK_APP_DIGITAL_WALLET_GET_CREDIT_LEDGER";
    public string DepositCredits = "OBROVIK_APP_DIGITAL_WALLET_DEPOSIT_CREDITS";
    public string DeductCredits = "OBROVIK_APP_DIGITAL_WALLET_DEDUCT_CREDITS";
    public string StripePurchaseComplete = "OBROVIK_APP_DIGITAL_WALLET_STRIPE_PURCHASE_COMPLETE";
    /// <summary>
    /// Unlike the member name, this value has no _COMPLETE suffix, so code that builds the string
    /// from the member name will not match it.
    /// </summary>
    public string SignupGiftComplete = "OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT";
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
    public string ListStoreCatalog = "OBROVIK_APP_DIGITAL_WALLET_LIST_STORE_CATALOG";
    public string ListGiftTriggers = "OBROVIK_APP_DIGITAL_WALLET_LIST_GIFT_TRIGGERS";
    public string ListGifts = "OBROVIK_APP_DIGITAL_WALLET_LIST_GIFTS";
    public string CreateGift = "OBROVIK_APP_DIGITAL_WALLET_CREATE_GIFT";
    public string UpdateGift = "OBROVIK_APP_DIGITAL_WALLET_UPDATE_GIFT";
    public string DeleteGift = "OBROVIK_APP_DIGITAL_WALLET_DELETE_GIFT";
}

public static class DigitalWalletAppActionsExtension
{
    /// <summary>
    /// The ev argument is never read; it only lets the call hang off an AppActions instance.
    /// </summary>
    public static DigitalWalletAppActions DigitalWallet(this AppActions ev) => new DigitalWalletAppActions();
}
