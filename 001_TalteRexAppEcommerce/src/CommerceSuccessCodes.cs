/*
 * Mirrors the error catalogue for success outcomes. Each readonly field builds one SuccessCode
 * whose Code repeats the field name, whose Message is that code under a fixed prefix, and whose
 * Type is "Commerce". The CommerceApp extension on SuccessCodes returns a new
 * CommerceAppSuccessCodes on every call, so entries are rebuilt per access and never shared. Both
 * catalogues expose an extension named CommerceApp, so the receiver type, ErrorCodes or
 * SuccessCodes, decides which catalogue a call reaches.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce
{
    /// <summary>
    /// As with the error catalogue, the fields are per-instance. A new entry should keep Code equal
    /// to its field name and reuse the shared Message prefix and Type, so that it matches every
    /// existing entry.
    /// </summary>
    public class CommerceAppSuccessCodes
    {
        /// <summary>
        /// The generic load, save and delete outcomes carry no entity name, unlike the store,
        /// settings, product, order, coupon, dashboard and schema entries below them.
        /// </summary>
        public readonly SuccessCode RECORDS_LOADED       = new SuccessCode { Code = "RECORDS_LOADED",       Message = "OBROVIK_APP_ECOMMERCE_RECORDS_LOADED",       Type = "Commerce" };
        public readonly SuccessCode RECORD_LOADED        = new SuccessCode { Code = "RECORD_LOADED",        Message = "OBROVIK_APP_ECOMMERCE_RECORD_LOADED",        Type = "Commerce" };
        public readonly SuccessCode RECORD_SAVED         = new SuccessCode { Code = "RECORD_SAVED",         Message = "OBROVIK_APP_ECOMMERCE_RECORD_SAVED",         Type = "Commerce" };
        public readonly SuccessCode RECORDS_DELETED      = new SuccessCode { Code = "RECORDS_DELETED",      Message = "OBROVIK_APP_ECOMMERCE_RECORDS_DELETED",      Type = "Commerce" };
        public readonly SuccessCode STORE_TYPES_LOADED   = new SuccessCode { Code = "STORE_TYPES_LOADED",   Message = "OBROVIK_APP_ECOMMERCE_STORE_TYPES_LOADED",   Type = "Commerce" };
        public readonly SuccessCode SETTINGS_LOADED      = new SuccessCode { Code = "SETTINGS_LOADED",      Message = "OBROVIK_APP_ECOMMERCE_SETTINGS_LOADED",      Type = "Commerce" };
        public readonly SuccessCode SETTINGS_UPDATED     = new SuccessCode { Code = "SETTINGS_UPDATED",     Message = "OBROVIK_APP_ECOMMERCE_SETTINGS_UPDATED",     Type = "Commerce" };
        public readonly SuccessCode STORE_SETUP_COMPLETED = new SuccessCode { Code = "STORE_SETUP_COMPLETED", Message = "OBROVIK_APP_ECOMMERCE_STORE_SETUP_COMPLETED", Type = "Commerce" };
        public readonly SuccessCode PRODUCT_LOADED       = new SuccessCode { Code = "PRODUCT_LOADED",       Message = "OBROVIK_APP_ECOMMERCE_PRODUCT_LOADED",       Type = "Commerce" };
        public readonly SuccessCode PRODUCT_SAVED        = new SuccessCode { Code = "PRODUCT_SAVED",        Message = "OBROVIK_APP_ECOMMERCE_PRODUCT_SAVED",        Type = "Commerce" };
        public readonly SuccessCode PRODUCTS_DELETED     = new SuccessCode { Code = "PRODUCTS_DELETED",     Message = "OBROVIK_APP_ECOMMERCE_PRODUCTS_DELETED",     Type = "Commerce" };
        /// <summary>
        /// STOCK_ADJUSTED has no counterpart among the error codes, so the two lists are not
        /// one-to-one, and a success code does not imply a matching failure code.
        /// </summary>
        public readonly SuccessCode STOCK_ADJUSTED       = new SuccessCode { Code = "STOCK_ADJUSTED",       Message = "OBROVIK_APP_ECOMMERCE_STOCK_ADJUSTED",       Type = "Commerce" };
        public readonly SuccessCode ORDER_CREATED          = new SuccessCode { Code = "ORDER_CREATED",        Message = "OBROVIK_APP_ECOMMERCE_ORDER_CREATED",        Type = "Commerce" };
        public readonly SuccessCode ORDER_LOADED           = new SuccessCode { Code = "ORDER_LOADED",         Message = "OBROVIK_APP_ECOMMERCE_ORDER_LOADED",         Type = "Commerce" };
        public readonly SuccessCode ORDER_UPDATED          = new SuccessCode { Code = "ORDER_UPDATED",        Message = "OBROVIK_APP_ECOMMERCE_ORDER_UPDATED",        Type = "Commerce" };
        public readonly SuccessCode ORDERS_DELETED         = new SuccessCode { Code = "ORDERS_DELETED",       Message = "OBROVIK_APP_ECOMMERCE_ORDERS_DELETED",       Type = "Commerce" };
        public readonly SuccessCode COUPON_APPLIED         = new SuccessCode { Code = "COUPON_APPLIED",       Message = "OBROVIK_APP_ECOMMERCE_COUPON_APPLIED",       Type = "Commerce" };
        public readonly SuccessCode DASHBOARD_LOADED       = new SuccessCode { Code = "DASHBOARD_LOADED",     Message = "OBROVIK_APP_ECOMMERCE_DASHBOARD_LOADED",     Type = "Commerce" };
        public readonly SuccessCode PRODUCTS_LOADED        = new SuccessCode { Code = "PRODUCTS_LOADED",      Message = "OBROVIK_APP_ECOMMERCE_PRODUCTS_LOADED",      Type = "Commerce" };
        /// <summary>
        /// The schema outcomes cover single and bulk loading, saving, bulk deletion and
        /// regeneration.
        /// </summary>
        public readonly SuccessCode SCHEMA_LOADED  = new SuccessCode { Code = "SCHEMA_LOADED",  Message = "OBROVIK_APP_ECOMMERCE_SCHEMA_LOADED",  Type = "Commerce" };
        public readonly SuccessCode SCHEMAS_LOADED = new SuccessCode { Code = "SCHEMAS_LOADED", Message = "OBROVIK_APP_ECOMMERCE_SCHEMAS_LOADED", Type = "Commerce" };
        public readonly SuccessCode SCHEMA_SAVED   = new SuccessCode { Code = "SCHEMA_SAVED",   Message = "OBROVIK_APP_ECOMMERCE_SCHEMA_SAVED",   Type = "Commerce" };

        public readonly SuccessCode SCHEMAS_DELETED     = new SuccessCode { Code = "SCHEMAS_DELETED",     Message = "OBROVIK_APP_ECOMMERCE_SCHEMAS_DELETED",     Type = "Commerce" };
        public readonly SuccessCode SCHEMAS_REGENERATED = new SuccessCode { Code = "SCHEMAS_REGENERATED", Message = "OBROVIK_APP_ECOMMERCE_SCHEMAS_REGENERATED", Type = "Commerce" };
    }

    /// <summary>
    /// Static, non-generic holder, as C# requires for extension methods.
    /// </summary>
    public static class CommerceAppSuccessCodeExtension
    {
        /// <summary>
        /// Builds a new catalogue per call, so comparing entries from two calls by reference fails;
        /// match on Code instead.
        /// </summary>
        public static CommerceAppSuccessCodes CommerceApp(this SuccessCodes sc) => new CommerceAppSuccessCodes();
    }
}
