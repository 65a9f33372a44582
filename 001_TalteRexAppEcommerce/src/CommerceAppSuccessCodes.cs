/*
 * Defines the success results the online-store module reports. Each is a SuccessCode whose Code
 * equals the field name, whose Message key is that name with OBROVIK_APP_ECOMMERCE_ in front, and
 * whose Type is Commerce. The CommerceApp extension on SuccessCodes constructs a new
 * CommerceAppSuccessCodes, and so new SuccessCode objects, on every call, which means no instance
 * is shared between callers. Most loading, saving and deleting outcomes appear in both singular
 * and plural forms, each with its own code.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce;

/// <summary>
/// Each readonly field gets its object from its initializer at construction and cannot be pointed
/// at another object afterwards. A later CommerceApp() call builds a separate set.
/// </summary>
public class CommerceAppSuccessCodes
{
    /// <summary>
    /// Worked example: RECORDS_LOADED has Message OBROVIK_APP_ECOMMERCE_RECORDS_LOADED, and
    /// RECORD_LOADED below differs from it by one letter. Matching on Code must therefore compare
    /// whole strings, since a StartsWith check on RECORD would accept both.
    /// </summary>
    public readonly SuccessCode RECORDS_LOADED = new SuccessCode()
    {
        Code = "RECORDS_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_RECORDS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode RECORD_LOADED = new SuccessCode()
    {
        Code = "RECORD_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_RECORD_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode RECORD_SAVED = new SuccessCode()
    {
        Code = "RECORD_SAVED",
        Message = "OBROVIK_APP_ECOMMERCE_RECORD_SAVED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode RECORDS_DELETED = new SuccessCode()
    {
        Code = "RECORDS_DELETED",
        Message = "OBROVIK_APP_ECOMMERCE_RECORDS_DELETED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode STORE_TYPES_LOADED = new SuccessCode()
    {
        Code = "STORE_TYPES_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_STORE_TYPES_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode SETTINGS_LOADED = new SuccessCode()
    {
        Code = "SETTINGS_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_SETTINGS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode SETTINGS_UPDATED = new SuccessCode()
    {
        Code = "SETTINGS_UPDATED",
        Message = "OBROVIK_APP_ECOMMERCE_SETTINGS_UPDATED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode STORE_SETUP_COMPLETED = new SuccessCode()
    {
        Code = "STORE_SETUP_COMPLETED",
        Message = "OBROVIK_APP_ECOMMERCE_STORE_SETUP_COMPLETED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    /// <summary>
    /// STORE_EXPORTED, STORE_IMPORTED and STORE_RESET never assign AdditionalSuccessInformation.
    /// They keep SuccessCode's default for it instead of the explicit null the other entries set.
    /// </summary>
    public readonly SuccessCode STORE_EXPORTED = new SuccessCode()
    {
        Code = "STORE_EXPORTED",
        Message = "OBROVIK_APP_ECOMMERCE_STORE_EXPORTED",
        Type = "Commerce"
    };

    public readonly SuccessCode STORE_IMPORTED = new SuccessCode()
    {
        Code = "STORE_IMPORTED",
        Message = "OBROVIK_APP_ECOMMERCE_STORE_IMPORTED",
        Type = "Commerce"
    };

    public readonly SuccessCode STORE_RESET = new SuccessCode()
    {
        Code = "STORE_RESET",
        Message = "OBROVIK_APP_ECOMMERCE_STORE_RESET",
        Type = "Commerce"
    };

    public readonly SuccessCode PRODUCT_LOADED = new SuccessCode()
    {
        Code = "PRODUCT_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_PRODUCT_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode PRODUCT_SAVED = new SuccessCode()
    {
        Code = "PRODUCT_SAVED",
        Message = "OBROVIK_APP_ECOMMERCE_PRODUCT_SAVED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode PRODUCTS_DELETED = new SuccessCode()
    {
        Code = "PRODUCTS_DELETED",
        Message = "OBROVIK_APP_ECOMMERCE_PRODUCTS_DELETED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode STOCK_ADJUSTED = new SuccessCode()
    {
        Code = "STOCK_ADJUSTED",
        Message = "OBROVIK_APP_ECOMMERCE_STOCK_ADJUSTED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    /// <summary>
    /// ORDER_CREATED and ORDER_UPDATED are separate codes, so the Code returned tells a caller
    /// whether an order was first created or later changed.
    /// </summary>
    public readonly SuccessCode ORDER_CREATED = new SuccessCode()
    {
        Code = "ORDER_CREATED",
        Message = "OBROVIK_APP_ECOMMERCE_ORDER_CREATED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode ORDER_LOADED = new SuccessCode()
    {
        Code = "ORDER_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_ORDER_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode ORDER_UPDATED = new SuccessCode()
    {
        Code = "ORDER_UPDATED",
        Message = "OBROVIK_APP_ECOMMERCE_ORDER_UPDATED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode ORDERS_DELETED = new SuccessCode()
    {
        Code = "ORDERS_DELETED",
        Message = "OBROVIK_APP_ECOMMERCE_ORDERS_DELETED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    /// <summary>
    /// COUPON_APPLIED is the single success counterpart to the five coupon error codes. Each
    /// rejection reason has its own error, while acceptance has only this one code.
    /// </summary>
    public readonly SuccessCode COUPON_APPLIED = new SuccessCode()
    {
        Code = "COUPON_APPLIED",
        Message = "OBROVIK_APP_ECOMMERCE_COUPON_APPLIED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode DASHBOARD_LOADED = new SuccessCode()
    {
        Code = "DASHBOARD_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_DASHBOARD_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode PRODUCTS_LOADED = new SuccessCode()
    {
        Code = "PRODUCTS_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_PRODUCTS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode SCHEMA_LOADED = new SuccessCode()
    {
        Code = "SCHEMA_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_SCHEMA_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode SCHEMAS_LOADED = new SuccessCode()
    {
        Code = "SCHEMAS_LOADED",
        Message = "OBROVIK_APP_ECOMMERCE_SCHEMAS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode SCHEMA_SAVED = new SuccessCode()
    {
        Code = "SCHEMA_SAVED",
        Message = "OBROVIK_APP_ECOMMERCE_SCHEMA_SAVED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    public readonly SuccessCode SCHEMAS_DELETED = new SuccessCode()
    {
        Code = "SCHEMAS_DELETED",
        Message = "OBROVIK_APP_ECOMMERCE_SCHEMAS_DELETED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };

    /// <summary>
    /// SCHEMAS_REGENERATED differs from SCHEMA_SAVED and SCHEMAS_LOADED, so a caller can tell a
    /// bulk rebuild apart from a single save by Code alone.
    /// </summary>
    public readonly SuccessCode SCHEMAS_REGENERATED = new SuccessCode()
    {
        Code = "SCHEMAS_REGENERATED",
        Message = "OBROVIK_APP_ECOMMERCE_SCHEMAS_REGENERATED",
        AdditionalSuccessInformation = null,
        Type = "Commerce"
    };
}

public static class CommerceAppSuccessCodeExtension
{
    /// <summary>
    /// Because the SuccessCode objects are new on each call, an identity comparison against an
    /// entry taken from another call fails. Compare by Code.
    /// </summary>
    public static CommerceAppSuccessCodes CommerceApp(
        this SuccessCodes sc)
    {
        return new CommerceAppSuccessCodes();
    }
}
