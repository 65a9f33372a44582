/*
 * The untyped facade for payment gateway operations. Every method takes a single object and
 * returns Task<APIResult>. It covers the same payment and product calls as the plugin contract,
 * but has no webhook, saved-card or billing-portal method.
 */
using TalteRex.Abstractions.Core;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Providers.Payment.Gateway
{
    public interface IPaymentGatewayProvider
    {
        Task<APIResult> CreatePayment(object obj);
        Task<APIResult> VerifyPayment(object obj);
        Task<APIResult> RefundPayment(object obj);
        Task<APIResult> GetPayment(object obj);
        /// <summary>
        /// Here history takes one object, while the plugin splits it into a userId and a storeId.
        /// </summary>
        Task<APIResult> GetHistory(object obj);
        Task<APIResult> CancelPayment(object obj);
        Task<APIResult> AbandonCheckout(object obj);
        Task<APIResult> GetProducts(object obj);
        Task<APIResult> GetProduct(object obj);
        /// <summary>
        /// GetPrices takes an object here even though the plugin method takes none;
        /// GetPricesRequestModel carries only Plugin.
        /// </summary>
        Task<APIResult> GetPrices(object obj);
        Task<APIResult> CreateProduct(object obj);
        Task<APIResult> UpdateProduct(object obj);
        Task<APIResult> DeleteProduct(object obj);
    }
}
