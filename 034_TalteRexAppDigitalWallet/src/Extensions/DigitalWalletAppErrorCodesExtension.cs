/*
 * Defines the wallet feature's error codes and exposes them through a DigitalWalletApp extension
 * on ErrorCodes. Each field builds an ErrorCode whose Code and Message both repeat the field name,
 * with Type set to DigitalWallet and AdditionalErrorInformation left null. Every call to the
 * extension creates a new DigitalWalletAppErrorCodes, and with it a new set of ErrorCode objects,
 * so nothing set on one result carries over to the next call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Extensions;

/// <summary>
/// All 15 fields follow the same shape; a new one should copy it so Code, Message and the field
/// name stay identical, as Message here holds the code text rather than readable prose.
/// </summary>
public class DigitalWalletAppErrorCodes
{
    /// <summary>
    /// readonly fixes which ErrorCode object the field holds, not the values inside it; the
    /// initializer runs once for each DigitalWalletAppErrorCodes instance that is created.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA",
        Message = "OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID",
        Message = "OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    /// <summary>
    /// Like every code here, Type is DigitalWallet, which is the value that groups these codes
    /// apart from codes defined for other features.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE",
        Message = "OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_STRIPE_CONTEXT_MISSING = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_STRIPE_CONTEXT_MISSING",
        Message = "OBROVIK_APP_DIGITAL_WALLET_STRIPE_CONTEXT_MISSING",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_ENROLLMENT_FAILED = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_ENROLLMENT_FAILED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_ENROLLMENT_FAILED",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    /// <summary>
    /// This code and the next share the CREDIT_TYPE prefix: one for a credit type that is absent
    /// from the request, one for a credit type that is given but not found.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_REQUIRED = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_REQUIRED",
        Message = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_REQUIRED",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_NOT_FOUND = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_TYPE_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    /// <summary>
    /// Its Code differs from WALLET_NOT_FOUND above only in the suffix, so any matching on Code
    /// must use the full string, not a prefix.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_ITEMS = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_ITEMS",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_ITEMS",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };

    public readonly ErrorCode OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND = new ErrorCode
    {
        Code = "OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND",
        Message = "OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "DigitalWallet"
    };
}

/// <summary>
/// This class and the success-code one both declare a method named DigitalWalletApp; the compiler
/// picks between them by receiver type, ErrorCodes here and SuccessCodes there.
/// </summary>
public static class DigitalWalletAppErrorCodeExtension
{
    /// <summary>
    /// The ec argument is never read. Since each call returns new objects, two calls yield
    /// ErrorCode instances that are not the same reference, so keep one result if you need to
    /// compare by reference.
    /// </summary>
    public static DigitalWalletAppErrorCodes DigitalWalletApp(this ErrorCodes ec) => new DigitalWalletAppErrorCodes();
}
