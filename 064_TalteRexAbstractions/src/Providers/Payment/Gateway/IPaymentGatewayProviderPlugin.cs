/*
 * Typed payment gateway contract: lifecycle calls take a payment or session id plus an optional
 * options dictionary, catalogue calls take request models, and each call returns an awaitable
 * APIResult.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public interface IPaymentGatewayProviderPlugin
{
    Task<APIResult> CreatePayment(CreatePaymentRequestModel request);
    /// <summary>
    /// VerifyPayment and AbandonCheckout are keyed by a checkout session id, while refund, lookup
    /// and cancel use a payment id.
    /// </summary>
    Task<APIResult> VerifyPayment(string sessionId, Dictionary<string, object>? options = null);
    Task<APIResult> RefundPayment(string paymentId, Dictionary<string, object>? options = null);
    Task<APIResult> GetPayment(string paymentId, Dictionary<string, object>? options = null);
    Task<APIResult> CancelPayment(string paymentId, Dictionary<string, object>? options = null);
    Task<APIResult> AbandonCheckout(string sessionId, Dictionary<string, object>? options = null);
    /// <summary>
    /// Has no counterpart in IPaymentGatewayProvider and takes its payload untyped.
    /// </summary>
    Task<APIResult> HandleWebhook(object obj);
    Task<APIResult> GetProducts(GetProductsRequestModel? request = null);
    Task<APIResult> GetProduct(string productId);
    Task<APIResult> GetPrices();
    Task<APIResult> CreateProduct(CreateProductRequestModel request);
    Task<APIResult> UpdateProduct(UpdateProductRequestModel request);
    Task<APIResult> DeleteProduct(DeleteProductRequestModel request);
    /// <summary>
    /// History is looked up by user id, optionally narrowed by a store id.
    /// </summary>
    Task<APIResult> GetHistory(Guid userId, string? storeId = null);
}
