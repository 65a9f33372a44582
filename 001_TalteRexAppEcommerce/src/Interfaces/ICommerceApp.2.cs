/*
 * Declares the commerce app's operations as one contract: every method takes a single untyped
 * object argument and asynchronously returns an APIResult, so payload shapes are agreed outside
 * the type system. Methods are grouped for store setup, dashboard, catalog records, admin products
 * and stock, orders and coupons, storefront listing, and schemas.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce.Interfaces;

public interface ICommerceApp
{
    // store construction
    Task<APIResult> GetStoreTypes(object obj);
    Task<APIResult> GetSettings(object obj);
    Task<APIResult> UpdateSettings(object obj);
    Task<APIResult> SetupStore(object obj);

    // admin dashboard
    Task<APIResult> GetDashboard(object obj);

    // products catalog
    Task<APIResult> GetRecords(object obj);
    Task<APIResult> GetRecord(object obj);
    Task<APIResult> SaveRecord(object obj);
    /// <summary>
    /// The plural delete methods take the same object parameter as single-item ones, so the
    /// signature alone does not say whether one or many identifiers are passed.
    /// </summary>
    Task<APIResult> DeleteRecords(object obj);

    // product entity / inventory (admin)
    Task<APIResult> GetProduct(object obj);
    Task<APIResult> SaveProduct(object obj);
    Task<APIResult> DeleteProducts(object obj);
    Task<APIResult> DuplicateProduct(object obj);
    Task<APIResult> AdjustStock(object obj);

    // orders
    Task<APIResult> PreviewOrder(object obj);
    Task<APIResult> CreateOrder(object obj);
    Task<APIResult> GetOrder(object obj);
    Task<APIResult> UpdateOrder(object obj);
    Task<APIResult> DeleteOrders(object obj);
    Task<APIResult> ValidateCoupon(object obj);

    // storefront
    Task<APIResult> GetProducts(object obj);

    // schemas
    Task<APIResult> GetSchema(object obj);
    Task<APIResult> ListSchemas(object obj);
    Task<APIResult> SaveSchema(object obj);
    Task<APIResult> DeleteSchemas(object obj);
    Task<APIResult> RegenerateSchemas(object obj);
}
