/*
 * Declares the shop's operations as one asynchronous contract, grouped into setup, admin and
 * storefront sections. Every member takes a single untyped object and returns a Task of APIResult,
 * so a caller can invoke any operation through the same shape. The fields each argument must carry
 * are set only by the implementation. No member takes a cancellation token or returns a typed
 * payload, so results and failures both travel inside APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce.Interfaces;

/// <summary>
/// Implementations must supply every member, since the interface gives no default bodies.
/// </summary>
public interface ICommerceApp
{
    // ── Setup ──
    Task<APIResult> GetStoreTypes(object obj);
    Task<APIResult> GetSettings(object obj);
    Task<APIResult> UpdateSettings(object obj);
    Task<APIResult> SetupStore(object obj);
    Task<APIResult> ExportStore(object obj);
    Task<APIResult> ImportStore(object obj);
    Task<APIResult> ResetStore(object obj);

    // ── Admin ──
    Task<APIResult> GetDashboard(object obj);
    Task<APIResult> GetRecords(object obj);
    Task<APIResult> GetRecord(object obj);
    Task<APIResult> SaveRecord(object obj);
    Task<APIResult> DeleteRecords(object obj);
    Task<APIResult> GetProduct(object obj);
    Task<APIResult> SaveProduct(object obj);
    Task<APIResult> DeleteProducts(object obj);
    Task<APIResult> DuplicateProduct(object obj);
    Task<APIResult> AdjustStock(object obj);
    /// <summary>
    /// PreviewOrder and CreateOrder have the same signature, so the contract itself does not link a
    /// preview to the order later created.
    /// </summary>
    Task<APIResult> PreviewOrder(object obj);
    Task<APIResult> CreateOrder(object obj);
    Task<APIResult> GetOrder(object obj);
    Task<APIResult> UpdateOrder(object obj);
    Task<APIResult> DeleteOrders(object obj);
    Task<APIResult> ValidateCoupon(object obj);
    Task<APIResult> GetProducts(object obj);

    Task<APIResult> GetSchema(object obj);
    Task<APIResult> ListSchemas(object obj);
    Task<APIResult> SaveSchema(object obj);
    Task<APIResult> DeleteSchemas(object obj);
    Task<APIResult> RegenerateSchemas(object obj);

    Task<APIResult> GetProductSeo(object obj);
    Task<APIResult> GetSitemap(object obj);

    Task<APIResult> GetOffers(object obj);
    Task<APIResult> GetStores(object obj);
    Task<APIResult> GetStore(object obj);
    Task<APIResult> RevealOffer(object obj);
    Task<APIResult> VoteOffer(object obj);
    Task<APIResult> SubmitOffer(object obj);
    Task<APIResult> Subscribe(object obj);

    // ── Storefront ──
    Task<APIResult> GetStorefront(object obj);
    Task<APIResult> GetStorefrontCategories(object obj);
    Task<APIResult> GetStorefrontPriceRanges(object obj);
    Task<APIResult> GetCatalog(object obj);
    Task<APIResult> GetStorefrontProduct(object obj);
    Task<APIResult> PriceCart(object obj);
    Task<APIResult> PlaceOrder(object obj);
    Task<APIResult> GetOrderStatus(object obj);
    Task<APIResult> GetWishlist(object obj);
    Task<APIResult> SaveToWishlist(object obj);

    Task<APIResult> GetStorefrontSeo(object obj);
    /// <summary>
    /// ServeSitemap and ServeRobots also return APIResult, so any plain-text response has to be
    /// carried inside that result.
    /// </summary>
    Task<APIResult> ServeSitemap(object obj);
    Task<APIResult> ServeRobots(object obj);
}
