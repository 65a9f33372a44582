/*
 * Defines the commerce module's catalogue of error codes and a hook that reaches it from an
 * ErrorCodes value. Each readonly field builds one ErrorCode whose Code repeats the field name,
 * whose Message is that same code behind a fixed prefix, and whose Type is "Commerce" for every
 * entry. Callers reach the catalogue through the CommerceApp extension. It builds a fresh
 * CommerceAppErrorCodes, and with it fresh ErrorCode objects, on every call, so nothing is cached
 * or shared between calls.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce
{
    /// <summary>
    /// The fields are instance members, not static, so their ErrorCode objects exist only once an
    /// instance is created. readonly stops a field from being pointed at another object, but it
    /// does not by itself stop the ErrorCode's own properties from changing. When adding an entry,
    /// keep Code equal to the field name, and keep the Message prefix and Type the same as the
    /// rest, since every existing entry follows that pattern.
    /// </summary>
    public class CommerceAppErrorCodes
    {
        /// <summary>
        /// The entries from here down to DELETE_FAILED name no particular entity in their Code,
        /// unlike the store, product, variant, order, coupon and schema groups below them.
        /// </summary>
        public readonly ErrorCode DATA_NOT_VALID             = new ErrorCode { Code = "DATA_NOT_VALID",             Message = "OBROVIK_APP_ECOMMERCE_DATA_NOT_VALID",             Type = "Commerce" };
        public readonly ErrorCode ENTITY_NOT_SUPPORTED       = new ErrorCode { Code = "ENTITY_NOT_SUPPORTED",       Message = "OBROVIK_APP_ECOMMERCE_ENTITY_NOT_SUPPORTED",       Type = "Commerce" };
        public readonly ErrorCode RECORD_NOT_FOUND           = new ErrorCode { Code = "RECORD_NOT_FOUND",           Message = "OBROVIK_APP_ECOMMERCE_RECORD_NOT_FOUND",           Type = "Commerce" };
        public readonly ErrorCode ALREADY_EXISTS             = new ErrorCode { Code = "ALREADY_EXISTS",             Message = "OBROVIK_APP_ECOMMERCE_ALREADY_EXISTS",             Type = "Commerce" };
        public readonly ErrorCode REQUIRED_FIELD_MISSING     = new ErrorCode { Code = "REQUIRED_FIELD_MISSING",     Message = "OBROVIK_APP_ECOMMERCE_REQUIRED_FIELD_MISSING",     Type = "Commerce" };
        public readonly ErrorCode IN_USE                     = new ErrorCode { Code = "IN_USE",                     Message = "OBROVIK_APP_ECOMMERCE_IN_USE",                     Type = "Commerce" };
        public readonly ErrorCode SAVE_FAILED                = new ErrorCode { Code = "SAVE_FAILED",                Message = "OBROVIK_APP_ECOMMERCE_SAVE_FAILED",                Type = "Commerce" };
        public readonly ErrorCode DELETE_FAILED              = new ErrorCode { Code = "DELETE_FAILED",              Message = "OBROVIK_APP_ECOMMERCE_DELETE_FAILED",              Type = "Commerce" };
        public readonly ErrorCode STORE_TYPE_NOT_FOUND       = new ErrorCode { Code = "STORE_TYPE_NOT_FOUND",       Message = "OBROVIK_APP_ECOMMERCE_STORE_TYPE_NOT_FOUND",       Type = "Commerce" };
        public readonly ErrorCode STORE_SETUP_FAILED         = new ErrorCode { Code = "STORE_SETUP_FAILED",         Message = "OBROVIK_APP_ECOMMERCE_STORE_SETUP_FAILED",         Type = "Commerce" };
        public readonly ErrorCode SETTINGS_UPDATE_FAILED     = new ErrorCode { Code = "SETTINGS_UPDATE_FAILED",     Message = "OBROVIK_APP_ECOMMERCE_SETTINGS_UPDATE_FAILED",     Type = "Commerce" };
        public readonly ErrorCode PRODUCT_NOT_FOUND          = new ErrorCode { Code = "PRODUCT_NOT_FOUND",          Message = "OBROVIK_APP_ECOMMERCE_PRODUCT_NOT_FOUND",          Type = "Commerce" };
        public readonly ErrorCode VARIANT_NOT_FOUND          = new ErrorCode { Code = "VARIANT_NOT_FOUND",          Message = "OBROVIK_APP_ECOMMERCE_VARIANT_NOT_FOUND",          Type = "Commerce" };
        public readonly ErrorCode OUT_OF_STOCK               = new ErrorCode { Code = "OUT_OF_STOCK",               Message = "OBROVIK_APP_ECOMMERCE_OUT_OF_STOCK",               Type = "Commerce" };
        public readonly ErrorCode QUANTITY_NOT_ALLOWED       = new ErrorCode { Code = "QUANTITY_NOT_ALLOWED",       Message = "OBROVIK_APP_ECOMMERCE_QUANTITY_NOT_ALLOWED",       Type = "Commerce" };
        public readonly ErrorCode PRODUCT_NOT_AVAILABLE      = new ErrorCode { Code = "PRODUCT_NOT_AVAILABLE",      Message = "OBROVIK_APP_ECOMMERCE_PRODUCT_NOT_AVAILABLE",      Type = "Commerce" };
        public readonly ErrorCode ORDER_EMPTY                = new ErrorCode { Code = "ORDER_EMPTY",                Message = "OBROVIK_APP_ECOMMERCE_ORDER_EMPTY",                Type = "Commerce" };
        public readonly ErrorCode ORDER_NOT_FOUND            = new ErrorCode { Code = "ORDER_NOT_FOUND",            Message = "OBROVIK_APP_ECOMMERCE_ORDER_NOT_FOUND",            Type = "Commerce" };
        public readonly ErrorCode ORDER_CREATION_FAILED      = new ErrorCode { Code = "ORDER_CREATION_FAILED",      Message = "OBROVIK_APP_ECOMMERCE_ORDER_CREATION_FAILED",      Type = "Commerce" };
        /// <summary>
        /// Coupon rejection is split over five separate codes rather than one, so a caller
        /// comparing Code strings can tell which coupon case was reported.
        /// </summary>
        public readonly ErrorCode COUPON_INVALID             = new ErrorCode { Code = "COUPON_INVALID",             Message = "OBROVIK_APP_ECOMMERCE_COUPON_INVALID",             Type = "Commerce" };
        public readonly ErrorCode COUPON_NOT_STARTED         = new ErrorCode { Code = "COUPON_NOT_STARTED",         Message = "OBROVIK_APP_ECOMMERCE_COUPON_NOT_STARTED",         Type = "Commerce" };
        public readonly ErrorCode COUPON_EXPIRED             = new ErrorCode { Code = "COUPON_EXPIRED",             Message = "OBROVIK_APP_ECOMMERCE_COUPON_EXPIRED",             Type = "Commerce" };
        public readonly ErrorCode COUPON_USAGE_LIMIT_REACHED = new ErrorCode { Code = "COUPON_USAGE_LIMIT_REACHED", Message = "OBROVIK_APP_ECOMMERCE_COUPON_USAGE_LIMIT_REACHED", Type = "Commerce" };
        public readonly ErrorCode COUPON_MIN_ORDER_NOT_MET   = new ErrorCode { Code = "COUPON_MIN_ORDER_NOT_MET",   Message = "OBROVIK_APP_ECOMMERCE_COUPON_MIN_ORDER_NOT_MET",   Type = "Commerce" };
        public readonly ErrorCode SCHEMA_NOT_FOUND           = new ErrorCode { Code = "SCHEMA_NOT_FOUND",           Message = "OBROVIK_APP_ECOMMERCE_SCHEMA_NOT_FOUND",           Type = "Commerce" };
        public readonly ErrorCode SCHEMA_NOT_VALID           = new ErrorCode { Code = "SCHEMA_NOT_VALID",           Message = "OBROVIK_APP_ECOMMERCE_SCHEMA_NOT_VALID",           Type = "Commerce" };
    }

    /// <summary>
    /// Static, non-generic holder for the extension method, as C# requires of any class that
    /// declares extension methods.
    /// </summary>
    public static class CommerceAppErrorCodeExtension
    {
        /// <summary>
        /// Returns a new catalogue on each call, so two calls give distinct ErrorCode objects for
        /// the same entry. Compare entries by their Code string rather than by reference.
        /// </summary>
        public static CommerceAppErrorCodes CommerceApp(this ErrorCodes ec) => new CommerceAppErrorCodes();
    }
}
