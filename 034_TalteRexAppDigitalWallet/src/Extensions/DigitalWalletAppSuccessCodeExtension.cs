/*
 * Defines the wallet module's success codes and exposes them through an extension method on the
 * shared SuccessCodes type, mirroring the failure codes beside them. Each entry sets Code and
 * Message to its own field name and Type to DigitalWallet. That is the same Type the failure codes
 * use, so a result's kind comes from whether it holds a SuccessCode or an ErrorCode, not from
 * Type. The extension creates a new holder on every call, so the codes are rebuilt each time
 * rather than cached.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Extensions;

/// <summary>
/// Most codes come in loaded and saved pairs per entity, such as WALLETS_LOADED and WALLET_SAVED,
/// matching the list, create and update groups in IDigitalWalletApp.
/// </summary>
public class DigitalWalletAppSuccessCodes
{
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEPOSITED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEPOSITED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEPOSITED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE",
        Message = "OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE",
        Type = "DigitalWallet"
    };
    /// <summary>
    /// Purchase skipped is a success code, so a purchase that was not carried out is still reported
    /// through the success set rather than as a failure.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE",
        Message = "OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE",
        Type = "DigitalWallet"
    };
    /// <summary>
    /// Also a success code: a result marking work as already processed is classed as success. It
    /// sits beside the failure code for a missing idempotency key.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED",
        Type = "DigitalWallet"
    };
    /// <summary>
    /// The class holds one saved code per entity and no separate created, updated or deleted code
    /// for wallets.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS_LOADED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED",
        Type = "DigitalWallet"
    };
    /// <summary>
    /// Gateway mapping codes follow the same loaded and saved pair as wallets, wallet items and
    /// gifts.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GIFT_TRIGGERS_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GIFT_TRIGGERS_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GIFT_TRIGGERS_LOADED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED",
        Type = "DigitalWallet"
    };
    /// <summary>
    /// The billing and plan codes share their names with the OrganizationBilling collection, the
    /// Plan_Charge ledger type and the PLAN_NOT_FOUND failure code.
    /// </summary>
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_BILLING_LOADED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_BILLING_LOADED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_BILLING_LOADED",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_BILLING_RUN = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_BILLING_RUN",
        Message = "OBROVIK_APP_DIGITAL_WALLET_BILLING_RUN",
        Type = "DigitalWallet"
    };
    public readonly SuccessCode OBROVIK_APP_DIGITAL_WALLET_PLAN_CHANGED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_PLAN_CHANGED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_PLAN_CHANGED",
        Type = "DigitalWallet"
    };
}

public static class DigitalWalletAppSuccessCodeExtension
{
    /// <summary>
    /// Returns a new DigitalWalletAppSuccessCodes on each call, reached as
    /// SuccessCodes.DigitalWalletApp() in the same way the failure codes hang off ErrorCodes.
    /// </summary>
    public static DigitalWalletAppSuccessCodes DigitalWalletApp(this SuccessCodes sc)
    {
        return new DigitalWalletAppSuccessCodes();
    }
}
