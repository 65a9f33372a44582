/*
 * Holds the string identifiers for every commerce app action and makes them reachable from
 * AppActions through the Commerce extension. Callers use these values to name the action they
 * invoke.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce;

/// <summary>
/// Each member is a public instance field, not a constant, so the values can only be read through
/// an instance.
/// </summary>
public class CommerceAppActions
{
    public string GetStoreTypes = "OBROVIK_APP_ECOMMERCE_GET_STORE_TYPES";
    public string GetSettings = "OBROVIK_APP_ECOMMERCE_GET_SETTINGS";
    public string UpdateSettings = "OBROVIK_APP_ECOMMERCE_UPDATE_SETTINGS";
    public string SetupStore = "OBROVIK_APP_ECOMMERCE_SETUP_STORE";
    public string GetDashboard = "OBROVIK_APP_ECOMMERCE_GET_DASHBOARD";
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
}

public static class CommerceAppActionsExtension
{
    /// <summary>
    /// The AppActions argument is ignored; each call returns a new CommerceAppActions carrying the
    /// same identifier values.
    /// </summary>
    public static CommerceAppActions Commerce(this AppActions _) => new();
}
