/*
 * Supplies the action identifiers that the online-store module's admin and storefront handlers are
 * keyed by, with one string field per action. Callers reach them through the Commerce extension on
 * AppActions. Every value is the prefix OBROVIK_APP_ECOMMERCE_ followed by the field name in upper
 * snake case, so the strings stay unique as long as the field names do.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce;

/// <summary>
/// The fields are plain public strings, not constants or readonly, so code holding an instance can
/// reassign one. Such a change lives only in that instance and is never seen by a later Commerce()
/// call.
/// </summary>
public class CommerceAppActions
{
    /// <summary>
    /// Worked naming rule: GetStoreTypes splits at its capitals into GET_STORE_TYPES, giving
    /// OBROVIK_APP_ECOMMERCE_GET_STORE_TYPES. A new action should follow the same rule so that its
    /// string cannot collide with an existing one.
    /// </summary>
    public string GetStoreTypes = "OBROVIK_APP_ECOMMERCE_GET_STORE_TYPES";
    public string GetSettings = "OBROVIK_APP_ECOMMERCE_GET_SETTINGS";
    public string UpdateSettings = "OBROVIK_APP_ECOMMERCE_UPDATE_SETTINGS";
    public string SetupStore = "OBROVIK_APP_ECOMMERCE_SETUP_STORE";
    public string ExportStore = "OBROVIK_APP_ECOMMERCE_EXPORT_STORE";
    public string ImportStore = "OBROVIK_APP_ECOMMERCE_IMPORT_STORE";
    public string ResetStore = "OBROVIK_APP_ECOMMERCE_RESET_STORE";

    public string GetDashboard = "OBROVIK_APP_ECOMMERCE_GET_DASHBOARD";

    /// <summary>
    /// The record actions are separate strings from the product, order and schema actions below, so
    /// a handler keyed on GetRecord never receives a GetProduct request by accident.
    /// </summary>
    public string GetRecords = "OBROVIK_APP_ECOMMERCE_GET_RECORDS";
    public string GetRecord = "OBROVIK_APP_ECOMMERCE_GET_RECORD";
    public string SaveRecord = "OBROVIK_APP_ECOMMERCE_SAVE_RECORD";
    public string DeleteRecords = "OBROVIK_APP_ECOMMERCE_DELETE_RECORDS";

    public string GetProduct = "OBROVIK_APP_ECOMMERCE_GET_PRODUCT";
    public string SaveProduct = "OBROVIK_APP_ECOMMERCE_SAVE_PRODUCT";
    public string DeleteProducts = "OBROVIK_APP_ECOMMERCE_DELETE_PRODUCTS";
    public string DuplicateProduct = "OBROVIK_APP_ECOMMERCE_DUPLICATE_PRODUCT";
    public string AdjustStock = "OBROVIK_APP_ECOMMERCE_ADJUST_STOCK";

    public string PreviewOrder = "OBROVIK_APP_ECOMMERCE_PREVIEW_ORDER";
    public string CreateOrder = "OBROVIK_APP_ECOMMERCE_CREATE_ORDER";
    public string GetOrder = "OBROVIK_APP_ECOMMERCE_GET_ORDER";
    public string UpdateOrder = "OBROVIK_APP_ECOMMERCE_UPDATE_ORDER";
    public string DeleteOrders = "OBROVIK_APP_ECOMMERCE_DELETE_ORDERS";
    public string ValidateCoupon = "OBROVIK_APP_ECOMMERCE_VALIDATE_COUPON";

    public string GetProducts = "OBROVIK_APP_ECOMMERCE_GET_PRODUCTS";

    public string GetSchema = "OBROVIK_APP_ECOMMERCE_GET_SCHEMA";
    public string ListSchemas = "OBROVIK_APP_ECOMMERCE_LIST_SCHEMAS";
    public string SaveSchema = "OBROVIK_APP_ECOMMERCE_SAVE_SCHEMA";
    public string DeleteSchemas = "OBROVIK_APP_ECOMMERCE_DELETE_SCHEMAS";
    public string RegenerateSchemas = "OBROVIK_APP_ECOMMERCE_REGENERATE_SCHEMAS";
    public string GetProductSeo = "OBROVIK_APP_ECOMMERCE_GET_PRODUCT_SEO";
    public string GetSitemap = "OBROVIK_APP_ECOMMERCE_GET_SITEMAP";

    public string GetOffers = "OBROVIK_APP_ECOMMERCE_GET_OFFERS";
    public string GetStores = "OBROVIK_APP_ECOMMERCE_GET_STORES";
    public string GetStore = "OBROVIK_APP_ECOMMERCE_GET_STORE";
    public string RevealOffer = "OBROVIK_APP_ECOMMERCE_REVEAL_OFFER";
    public string VoteOffer = "OBROVIK_APP_ECOMMERCE_VOTE_OFFER";
    public string SubmitOffer = "OBROVIK_APP_ECOMMERCE_SUBMIT_OFFER";
    public string Subscribe = "OBROVIK_APP_ECOMMERCE_SUBSCRIBE";

    public string GetStorefront = "OBROVIK_APP_ECOMMERCE_GET_STOREFRONT";
    public string GetStorefrontCategories = "OBROVIK_APP_ECOMMERCE_GET_STOREFRONT_CATEGORIES";
    public string GetStorefrontPriceRanges = "OBROVIK_APP_ECOMMERCE_GET_STOREFRONT_PRICE_RANGES";
    public string GetCatalog = "OBROVIK_APP_ECOMMERCE_GET_CATALOG";
    public string GetStorefrontProduct = "OBROVIK_APP_ECOMMERCE_GET_STOREFRONT_PRODUCT";
    public string PriceCart = "OBROVIK_APP_ECOMMERCE_PRICE_CART";
    public string PlaceOrder = "OBROVIK_APP_ECOMMERCE_PLACE_ORDER";
    public string GetOrderStatus = "OBROVIK_APP_ECOMMERCE_GET_ORDER_STATUS";
    public string GetWishlist = "OBROVIK_APP_ECOMMERCE_GET_WISHLIST";
    public string SaveToWishlist = "OBROVIK_APP_ECOMMERCE_SAVE_TO_WISHLIST";
    public string GetStorefrontSeo = "OBROVIK_APP_ECOMMERCE_GET_STOREFRONT_SEO";
    public string ServeSitemap = "OBROVIK_APP_ECOMMERCE_SERVE_SITEMAP";
    public string ServeRobots = "OBROVIK_APP_ECOMMERCE_SERVE_ROBOTS";
}

public static class CommerceAppActionsExtension
{
    /// <summary>
    /// Builds a new CommerceAppActions on every call, so each caller sees the field values exactly
    /// as initialized, whatever was assigned through an earlier instance.
    /// </summary>
    public static CommerceAppActions Commerce(
        this AppActions ev)
    {
        return new CommerceAppActions();
    }
}
