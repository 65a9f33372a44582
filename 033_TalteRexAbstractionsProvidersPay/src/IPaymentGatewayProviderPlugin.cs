/*
 * The typed contract that a payment gateway plugin implements. Each operation is asynchronous and
 * returns an APIResult. Most take an id string and an optional options dictionary, or one of the
 * request models. ChargeSavedPaymentMethod and CreateBillingPortalSession have default bodies that
 * return a generic error result, so a plugin only needs to implement them if it supports those
 * features.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;
/// <summary>
/// C# reaches the default interface bodies only through an IPaymentGatewayProviderPlugin reference.
/// A class that does not override them does not expose them as its own methods.
/// </summary>
public interface IPaymentGatewayProviderPlugin
{
    Task<APIResult> CreatePayment(CreatePaymentRequestModel request);
    /// <summary>
    /// Verification is keyed by a checkout session id, not a payment id, as is AbandonCheckout.
    /// </summary>
    Task<APIResult> VerifyPayment(string sessionId, Dictionary<string, object>? options = null);
    Task<APIResult> RefundPayment(string paymentId, Dictionary<string, object>? options = null);
    Task<APIResult> GetPayment(string paymentId, Dictionary<string, object>? options = null);
    Task<APIResult> CancelPayment(string paymentId, Dictionary<string, object>? options = null);
    Task<APIResult> AbandonCheckout(string sessionId, Dictionary<string, object>? options = null);
    /// <summary>
    /// The webhook input is untyped; HandleWebhookRequestModel has the payload, signature and
    /// options fields that could be passed here.
    /// </summary>
    Task<APIResult> HandleWebhook(object obj);
    Task<APIResult> GetProducts(GetProductsRequestModel? request = null);
    Task<APIResult> GetProduct(string productId);
    Task<APIResult> GetPrices();
    Task<APIResult> CreateProduct(CreateProductRequestModel request);
    Task<APIResult> UpdateProduct(UpdateProductRequestModel request);
    Task<APIResult> DeleteProduct(DeleteProductRequestModel request);
    /// <summary>
    /// These two parameters mirror the UserId and StoreId fields of GetHistoryRequestModel.
    /// </summary>
    Task<APIResult> GetHistory(Guid userId, string? storeId = null);
    /// <summary>Charge a buyer-saved card off-session (subscription auto-pay).</summary>
    Task<APIResult> ChargeSavedPaymentMethod(ChargeSavedPaymentMethodModel request)
        => Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("This payment gateway cannot charge saved cards."));

    /// <summary>Hosted customer billing portal page.</summary>
    Task<APIResult> CreateBillingPortalSession(CreateBillingPortalSessionModel request)
        => Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
            "This payment gateway has no billing portal. Configure Stripe Billing Portal in the dashboard (test mode) when using Stripe."));
}
