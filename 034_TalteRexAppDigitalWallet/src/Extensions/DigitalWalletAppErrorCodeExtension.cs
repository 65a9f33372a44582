/*
 * Defines the wallet module's failure codes and makes them reachable from the shared ErrorCodes
 * type through an extension method, so a caller writes ErrorCodes.DigitalWalletApp() and then
 * picks a field. Every entry repeats one pattern: Code and Message both hold the field's own name
 * as a string, and Type is always DigitalWallet, which groups all of these failures under one
 * type. The extension builds a new holder on every call, so all field initializers run again and
 * no ErrorCode object is shared between two calls.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Extensions;

/// <summary>
/// The codes are instance readonly fields, not static ones, so they can only be read through an
/// object, which the extension below creates. A new code should copy the pattern, with Code and
/// Message set to the field name and Type set to DigitalWallet.
/// </summary>
public class DigitalWalletAppErrorCodes
{
    /// <summary>
    /// Message is the same text as Code, so anything that displays Message shows this raw key
    /// rather than a sentence.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA",
        Message = "OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID",
        Message = "OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_NOT_USED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_NOT_USED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_NOT_USED",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_UNAVAILABLE = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_UNAVAILABLE",
        Message = "OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_UNAVAILABLE",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE",
        Message = "OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE",
        Type = "DigitalWallet"
    };
    /// <summary>
    /// Named for the Stripe gateway, the same name held by DigitalWalletGatewayNames.Stripe and
    /// used in the Stripe_Purchase ledger type and the StripePurchaseComplete method.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_STRIPE_CONTEXT_MISSING = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_STRIPE_CONTEXT_MISSING",
        Message = "OBROVIK_APP_DIGITAL_WALLET_STRIPE_CONTEXT_MISSING",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_ENROLLMENT_FAILED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_ENROLLMENT_FAILED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_ENROLLMENT_FAILED",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_REQUIRED = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_REQUIRED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_REQUIRED",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_NOT_FOUND = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_NOT_FOUND",
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND",
        Type = "DigitalWallet"
    };
    /// <summary>
    /// Distinct from WALLET_NOT_FOUND: this one is named for a wallet that exists but still holds
    /// wallet items.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_ITEMS = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_ITEMS",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_ITEMS",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND",
        Type = "DigitalWallet"
    };
    /// <summary>
    /// Named for the wallet item payment gateway mappings, which have their own
    /// WalletItemPaymentGateways collection name and their own group of CRUD methods in
    /// IDigitalWalletApp.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND",
        Type = "DigitalWallet"
    };
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_PLAN_NOT_FOUND = new()
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_PLAN_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_PLAN_NOT_FOUND",
        Type = "DigitalWallet"
    };
}

/// <summary>
/// A separate static class is needed because C# only allows extension methods in a non-generic
/// static class.
/// </summary>
public static class DigitalWalletAppErrorCodeExtension
{
    /// <summary>
    /// Returns a fresh DigitalWalletAppErrorCodes on each call. The fields are readonly, so a
    /// caller that needs several codes can keep the returned object instead of calling again.
    /// </summary>
    public static DigitalWalletAppErrorCodes DigitalWalletApp(this ErrorCodes ec)
    {
        return new DigitalWalletAppErrorCodes();
    }
}
