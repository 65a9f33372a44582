/*
 * Declares the wallet feature's operations: balance and ledger reads, credit deposits and
 * deductions, Stripe purchase and signup gift completion, create, list, update and delete for
 * wallets, wallet items, item gateway mappings and gifts, and listings of the store catalog and
 * gift triggers. Every method takes an untyped object and returns Task<APIResult>, so the compiler
 * cannot check the request shape; each implementation has to unpack and validate it at run time.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Interfaces;

public interface IDigitalWalletApp
{
    Task<APIResult> GetWalletBalance(object obj);
    Task<APIResult> GetCreditLedger(object obj);

    Task<APIResult> DepositCredits(object obj);
    Task<APIResult> DeductCredits(object obj);

    Task<APIResult> StripePurchaseComplete(object obj);
    Task<APIResult> SignupGiftComplete(object obj);

    Task<APIResult> ListWallets(object obj);
    Task<APIResult> CreateWallet(object obj);
    Task<APIResult> UpdateWallet(object obj);
    Task<APIResult> DeleteWallet(object obj);

    Task<APIResult> ListWalletItems(object obj);
    Task<APIResult> CreateWalletItem(object obj);
    Task<APIResult> UpdateWalletItem(object obj);
    Task<APIResult> DeleteWalletItem(object obj);

    Task<APIResult> ListWalletItemPaymentGateways(object obj);
    Task<APIResult> CreateWalletItemPaymentGateway(object obj);
    Task<APIResult> UpdateWalletItemPaymentGateway(object obj);
    Task<APIResult> DeleteWalletItemPaymentGateway(object obj);

    Task<APIResult> ListStoreCatalog(object obj);

    Task<APIResult> ListGiftTriggers(object obj);
    Task<APIResult> ListGifts(object obj);
    Task<APIResult> CreateGift(object obj);
    Task<APIResult> UpdateGift(object obj);
    Task<APIResult> DeleteGift(object obj);
}
