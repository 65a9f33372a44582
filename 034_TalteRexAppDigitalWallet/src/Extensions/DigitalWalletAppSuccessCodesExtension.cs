/*
 * Defines the wallet feature's success codes and exposes them through a DigitalWalletApp extension
 * on SuccessCodes. Each field builds a SuccessCode whose Code and Message both repeat the field
 * name, with Type set to DigitalWallet and AdditionalSuccessInformation left null. Every extension
 * call creates a fresh DigitalWalletAppSuccessCodes with fresh SuccessCode objects, so no state is
 * shared between calls.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Extensions;

/// <summary>
/// Holds 18 codes built the same way; keep Code and Message equal to the field name when adding
/// one, as the existing entries do.
/// </summary>
public class DigitalWalletAppSuccessCodes
{
    /// <summary>
    /// SuccessCode takes AdditionalSuccessInformation where ErrorCode takes
    /// AdditionalErrorInformation, so an entry copied from the error-code class must have that
    /// property renamed or it will not compile.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    /// <summary>
    /// Deposit and deduct each have their own code, so a caller can tell the direction of a balance
    /// change from the Code alone.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEPOSITED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEPOSITED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEPOSITED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE",
        Message = "OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    /// <summary>
    /// A skipped purchase is declared as a SuccessCode, not an ErrorCode, so that outcome is
    /// reported on the success side even though the name says nothing was done.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE",
        Message = "OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    /// <summary>
    /// Also a SuccessCode: a repeated request can be answered as a success with this Code rather
    /// than as a failure.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    /// <summary>
    /// Only LOADED and SAVED codes appear for wallets, items, gateway mappings and gifts; this
    /// class defines no separate created, updated or deleted code for them.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS_LOADED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    /// <summary>
    /// Gift triggers and gifts each have their own LOADED code, so the two list results can be told
    /// apart by Code.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GIFT_TRIGGERS_LOADED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GIFT_TRIGGERS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GIFT_TRIGGERS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };

    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED = new SuccessCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED",
        AdditionalSuccessInformation = null,
        Type = "DigitalWallet"
    };
}

public static class DigitalWalletAppSuccessCodeExtension
{
    /// <summary>
    /// The sc argument is never read; it only anchors the call on SuccessCodes, and each call
    /// allocates a new set of codes.
    /// </summary>
    public static DigitalWalletAppSuccessCodes DigitalWalletApp(this SuccessCodes sc) => new DigitalWalletAppSuccessCodes();
}
