/*
 * Contract for all wallet operations: balance and ledger reads, credit deposit and deduction,
 * Stripe purchase and signup gift completion, and CRUD for wallets, items, gateway mappings and
 * gifts. Every method takes a plain object, so the request has no compile-time shape, and every
 * method returns Task<APIResult>.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Interfaces;

/// <summary>
/// Every call must be awaited, and no member takes a CancellationToken, so this contract gives no
/// way to cancel a call.
/// </summary>
public interface IDigitalWalletApp
{
    // Wallet balance / ledger
    Task<APIResult> GetWalletBalance(object obj);
    Task<APIResult> GetCreditLedger(object obj);

    // "me" variants — caller's own wallet
    Task<APIResult> GetMyWalletBalance(object obj);
    Task<APIResult> GetMyCreditLedger(object obj);

    // Direct credit deposit / deduction
    Task<APIResult> DepositCredits(object obj);
    Task<APIResult> DeductCredits(object obj);

    // Stripe purchase fulfilment
    Task<APIResult> StripePurchaseComplete(object obj);

    // Signup gift
    Task<APIResult> SignupGiftComplete(object obj);

    // Wallet CRUD
    Task<APIResult> ListWallets(object obj);
    Task<APIResult> CreateWallet(object obj);
    Task<APIResult> UpdateWallet(object obj);
    Task<APIResult> DeleteWallet(object obj);

    // Wallet item management
    Task<APIResult> ListWalletItems(object obj);
    Task<APIResult> CreateWalletItem(object obj);
    Task<APIResult> UpdateWalletItem(object obj);
    Task<APIResult> DeleteWalletItem(object obj);

    // Wallet item payment gateway mapping management
    Task<APIResult> ListWalletItemPaymentGateways(object obj);
    /// <summary>
    /// Wallets, wallet items, gateway mappings and gifts each get the same four list, create,
    /// update and delete methods.
    /// </summary>
    Task<APIResult> CreateWalletItemPaymentGateway(object obj);
    Task<APIResult> UpdateWalletItemPaymentGateway(object obj);
    Task<APIResult> DeleteWalletItemPaymentGateway(object obj);

    // Store catalog
    Task<APIResult> ListStoreCatalog(object obj);

    // Gift triggers
    Task<APIResult> ListGiftTriggers(object obj);

    // Gift management
    Task<APIResult> ListGifts(object obj);
    Task<APIResult> CreateGift(object obj);
    Task<APIResult> UpdateGift(object obj);
    Task<APIResult> DeleteGift(object obj);
}
