/*
 * Storage collection names for wallets, items, gateway mappings, user wallets, the ledger, gifts
 * and billing, each built from the OBROVIK_APP_DIGITAL_WALLET_ prefix plus the entity name.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

public static class DigitalWalletCollections
{
    public const string Wallets = "OBROVIK_APP_DIGITAL_WALLET_WALLETS";
    public const string WalletItems = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS";
    public const string WalletItemPaymentGateways = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS";
    public const string UserWallets = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS";
    /// <summary>
    /// Its rows carry a Transaction_Type from DigitalWalletTransactionTypes.
    /// </summary>
    public const string CreditLedger = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER";
    public const string Gifts = "OBROVIK_APP_DIGITAL_WALLET_GIFTS";
    public const string OrganizationBilling = "OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING";
}
