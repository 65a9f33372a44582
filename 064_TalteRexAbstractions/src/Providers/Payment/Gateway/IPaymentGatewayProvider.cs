/*
 * Declares payment and catalogue operations: creating, verifying, refunding, fetching, cancelling
 * and abandoning payments, reading history, prices and products, and managing products. Each takes
 * one untyped object and returns an awaitable APIResult.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public interface IPaymentGatewayProvider
{
    Task<APIResult> CreatePayment(object obj);
    Task<APIResult> VerifyPayment(object obj);
    Task<APIResult> RefundPayment(object obj);
    Task<APIResult> GetPayment(object obj);
    Task<APIResult> GetHistory(object obj);
    Task<APIResult> CancelPayment(object obj);
    Task<APIResult> AbandonCheckout(object obj);
    Task<APIResult> GetProducts(object obj);
    Task<APIResult> GetProduct(object obj);
    Task<APIResult> GetPrices(object obj);
    Task<APIResult> CreateProduct(object obj);
    Task<APIResult> UpdateProduct(object obj);
    Task<APIResult> DeleteProduct(object obj);
}
