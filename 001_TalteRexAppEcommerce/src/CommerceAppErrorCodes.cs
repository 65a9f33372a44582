/*
 * Defines the error results the online-store module reports. Each is an ErrorCode with a short
 * Code, a Message key for the displayed text, and the Type Commerce shared by all of them. Callers
 * obtain them through the CommerceApp extension on ErrorCodes, which constructs a new
 * CommerceAppErrorCodes, and with it a new set of ErrorCode objects, on every call. Code always
 * equals the field name, and Message is that name with OBROVIK_APP_ECOMMERCE_ in front, so either
 * string identifies an error across instances even though the objects differ.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce;

/// <summary>
/// readonly fixes each field's reference for the life of the instance. The field initializers run
/// again for every new instance, so two instances never share an ErrorCode object.
/// </summary>
public class CommerceAppErrorCodes
{
    /// <summary>
    /// Worked example of the pattern every entry follows: Code DATA_NOT_VALID gives Message
    /// OBROVIK_APP_ECOMMERCE_DATA_NOT_VALID. AdditionalErrorInformation starts as null, so an entry
    /// used straight from here carries no extra detail.
    /// </summary>
    public readonly ErrorCode DATA_NOT_VALID = new ErrorCode()
    {
        Code = "DATA_NOT_VALID",
        Message = "OBROVIK_APP_ECOMMERCE_DATA_NOT_VALID",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode ENTITY_NOT_SUPPORTED = new ErrorCode()
    {
        Code = "ENTITY_NOT_SUPPORTED",
        Message = "OBROVIK_APP_ECOMMERCE_ENTITY_NOT_SUPPORTED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode RECORD_NOT_FOUND = new ErrorCode()
    {
        Code = "RECORD_NOT_FOUND",
        Message = "OBROVIK_APP_ECOMMERCE_RECORD_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode ALREADY_EXISTS = new ErrorCode()
    {
        Code = "ALREADY_EXISTS",
        Message = "OBROVIK_APP_ECOMMERCE_ALREADY_EXISTS",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode REQUIRED_FIELD_MISSING = new ErrorCode()
    {
        Code = "REQUIRED_FIELD_MISSING",
        Message = "OBROVIK_APP_ECOMMERCE_REQUIRED_FIELD_MISSING",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode IN_USE = new ErrorCode()
    {
        Code = "IN_USE",
        Message = "OBROVIK_APP_ECOMMERCE_IN_USE",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode SAVE_FAILED = new ErrorCode()
    {
        Code = "SAVE_FAILED",
        Message = "OBROVIK_APP_ECOMMERCE_SAVE_FAILED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode DELETE_FAILED = new ErrorCode()
    {
        Code = "DELETE_FAILED",
        Message = "OBROVIK_APP_ECOMMERCE_DELETE_FAILED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode STORE_TYPE_NOT_FOUND = new ErrorCode()
    {
        Code = "STORE_TYPE_NOT_FOUND",
        Message = "OBROVIK_APP_ECOMMERCE_STORE_TYPE_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode STORE_SETUP_FAILED = new ErrorCode()
    {
        Code = "STORE_SETUP_FAILED",
        Message = "OBROVIK_APP_ECOMMERCE_STORE_SETUP_FAILED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    /// <summary>
    /// Unlike the other entries, this initializer never assigns AdditionalErrorInformation. The
    /// property therefore keeps whatever default ErrorCode gives it, not an explicit null.
    /// </summary>
    public readonly ErrorCode BACKUP_INVALID = new ErrorCode()
    {
        Code = "BACKUP_INVALID",
        Message = "OBROVIK_APP_ECOMMERCE_BACKUP_INVALID",
        Type = "Commerce",
    };

    public readonly ErrorCode SETTINGS_UPDATE_FAILED = new ErrorCode()
    {
        Code = "SETTINGS_UPDATE_FAILED",
        Message = "OBROVIK_APP_ECOMMERCE_SETTINGS_UPDATE_FAILED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    /// <summary>
    /// PRODUCT_NOT_FOUND and VARIANT_NOT_FOUND are codes distinct from the generic RECORD_NOT_FOUND
    /// above. Code that compares results must check for each one it expects, not the generic code
    /// alone.
    /// </summary>
    public readonly ErrorCode PRODUCT_NOT_FOUND = new ErrorCode()
    {
        Code = "PRODUCT_NOT_FOUND",
        Message = "OBROVIK_APP_ECOMMERCE_PRODUCT_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode VARIANT_NOT_FOUND = new ErrorCode()
    {
        Code = "VARIANT_NOT_FOUND",
        Message = "OBROVIK_APP_ECOMMERCE_VARIANT_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    /// <summary>
    /// OUT_OF_STOCK, QUANTITY_NOT_ALLOWED and PRODUCT_NOT_AVAILABLE are separate values. A caller
    /// can therefore report which condition a cart line failed instead of one shared rejection.
    /// </summary>
    public readonly ErrorCode OUT_OF_STOCK = new ErrorCode()
    {
        Code = "OUT_OF_STOCK",
        Message = "OBROVIK_APP_ECOMMERCE_OUT_OF_STOCK",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode QUANTITY_NOT_ALLOWED = new ErrorCode()
    {
        Code = "QUANTITY_NOT_ALLOWED",
        Message = "OBROVIK_APP_ECOMMERCE_QUANTITY_NOT_ALLOWED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode PRODUCT_NOT_AVAILABLE = new ErrorCode()
    {
        Code = "PRODUCT_NOT_AVAILABLE",
        Message = "OBROVIK_APP_ECOMMERCE_PRODUCT_NOT_AVAILABLE",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode ORDER_EMPTY = new ErrorCode()
    {
        Code = "ORDER_EMPTY",
        Message = "OBROVIK_APP_ECOMMERCE_ORDER_EMPTY",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode ORDER_NOT_FOUND = new ErrorCode()
    {
        Code = "ORDER_NOT_FOUND",
        Message = "OBROVIK_APP_ECOMMERCE_ORDER_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode ORDER_CREATION_FAILED = new ErrorCode()
    {
        Code = "ORDER_CREATION_FAILED",
        Message = "OBROVIK_APP_ECOMMERCE_ORDER_CREATION_FAILED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    /// <summary>
    /// The five coupon entries are distinct values, so a caller can tell which coupon check failed
    /// rather than receiving one generic rejection.
    /// </summary>
    public readonly ErrorCode COUPON_INVALID = new ErrorCode()
    {
        Code = "COUPON_INVALID",
        Message = "OBROVIK_APP_ECOMMERCE_COUPON_INVALID",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode COUPON_NOT_STARTED = new ErrorCode()
    {
        Code = "COUPON_NOT_STARTED",
        Message = "OBROVIK_APP_ECOMMERCE_COUPON_NOT_STARTED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode COUPON_EXPIRED = new ErrorCode()
    {
        Code = "COUPON_EXPIRED",
        Message = "OBROVIK_APP_ECOMMERCE_COUPON_EXPIRED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode COUPON_USAGE_LIMIT_REACHED = new ErrorCode()
    {
        Code = "COUPON_USAGE_LIMIT_REACHED",
        Message = "OBROVIK_APP_ECOMMERCE_COUPON_USAGE_LIMIT_REACHED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode COUPON_MIN_ORDER_NOT_MET = new ErrorCode()
    {
        Code = "COUPON_MIN_ORDER_NOT_MET",
        Message = "OBROVIK_APP_ECOMMERCE_COUPON_MIN_ORDER_NOT_MET",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode SCHEMA_NOT_FOUND = new ErrorCode()
    {
        Code = "SCHEMA_NOT_FOUND",
        Message = "OBROVIK_APP_ECOMMERCE_SCHEMA_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode SCHEMA_NOT_VALID = new ErrorCode()
    {
        Code = "SCHEMA_NOT_VALID",
        Message = "OBROVIK_APP_ECOMMERCE_SCHEMA_NOT_VALID",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    /// <summary>
    /// DEALS_DISABLED, STOREFRONT_DISABLED and SIGN_IN_REQUIRED carry the same Type as every other
    /// entry. Grouping by Type cannot separate these access refusals from data errors; only Code
    /// can.
    /// </summary>
    public readonly ErrorCode DEALS_DISABLED = new ErrorCode()
    {
        Code = "DEALS_DISABLED",
        Message = "OBROVIK_APP_ECOMMERCE_DEALS_DISABLED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode STOREFRONT_DISABLED = new ErrorCode()
    {
        Code = "STOREFRONT_DISABLED",
        Message = "OBROVIK_APP_ECOMMERCE_STOREFRONT_DISABLED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };

    public readonly ErrorCode SIGN_IN_REQUIRED = new ErrorCode()
    {
        Code = "SIGN_IN_REQUIRED",
        Message = "OBROVIK_APP_ECOMMERCE_SIGN_IN_REQUIRED",
        AdditionalErrorInformation = null,
        Type = "Commerce",
    };
}

public static class CommerceAppErrorCodeExtension
{
    /// <summary>
    /// Every entry is rebuilt on each call, so an ErrorCode from this call and one from an earlier
    /// call are different references. Compare their Code strings instead of the objects.
    /// </summary>
    public static CommerceAppErrorCodes CommerceApp(
        this ErrorCodes ec)
    {
        return new CommerceAppErrorCodes();
    }
}
