/*
 * String constants that name the wallet feature's data collections: wallets, wallet items,
 * item-to-gateway mappings, user wallets, the credit ledger and gifts.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

public static class DigitalWalletCollections
{
    /// <summary>
    /// These are const, so callers compiled against them keep the old text until they are rebuilt.
    /// </summary>
    public const string Wallets = "OBROVIK_APP_DIGITAL_WALLET_WALLETS";
    public const string WalletItems = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS";
    public const string WalletItemPaymentGateways = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS";
    public const string UserWallets = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS";

    public const string CreditLedger = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER";
    public const string Gifts = "OBROVIK_APP_DIGITAL_WALLET_GIFTS";
}
