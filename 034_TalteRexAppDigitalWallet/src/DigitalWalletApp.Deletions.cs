/*
 * Back-office handlers that each deserialize a loosely typed request into a small model and return
 * an APIResult carrying a success or error code. Listing reads gift records through a filter and
 * enriches each row before returning them. Every delete follows the same order: validate the Id,
 * confirm the record exists, handle dependents, then delete by table name and Id through the
 * shared DeleteRecordByIdAsync. Wallets are refused while they hold items, whereas wallet items
 * first remove their gateway links.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using Microsoft.AspNetCore.Http;
using System.Text.Json.Serialization;
using System.Security.Claims;
using System.Text.Json;

namespace TalteRex.App.Digital.Wallet
{
    public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
    {
        public async Task<APIResult> ListGifts(object? obj)
        {
            ListGiftsModel? model = ActionHelper.DeserializeSingleValue<ListGiftsModel>(obj);
            // A missing model or a null ActiveOnly still means active only, so only an explicit
            // false lists every gift.
            bool activeOnly = model?.ActiveOnly != false;
            // A blank or whitespace trigger becomes null, so it is not used as a filter value, and
            // any other trigger is trimmed, so " welcome " is passed as "welcome".
            string? trigger = string.IsNullOrWhiteSpace(model?.Trigger) ? null : model.Trigger.Trim();

            var records = await ListGiftRecordsAsync(activeOnly, trigger);
            var items = new List<object>();

            // Rows are enriched one at a time, and the result keeps the order the records came
            // back in.
            foreach (var row in records)
            {
                items.Add(await EnrichGiftRowAsync(row));
            }

            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED.GetAPIResult(items, null, "");
        }

        public async Task<APIResult> DeleteGift(object? obj)
        {
            DeleteByIdModel? model = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);
            // A null model, a missing Id and Guid.Empty are all rejected the same way, naming the
            // "Id" field.
            if (model?.Id is null || model.Id.Value == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
            }

            // The lookup comes first so that an unknown Id returns the gift-not-found code instead
            // of the result of a delete.
            var record = await FindGiftByIdAsync(model.Id.Value);
            if (record is null)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND.GetAPIResult("");
            }

            return await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_GIFTS", model.Id.Value);
        }

#if false // repeat: the build takes DeleteWallet from DigitalWalletApp.Wallets.cs
        private async Task<APIResult> DeleteWallet(object? obj)
        {
            DeleteByIdModel? model = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);
            if (model?.Id is null || model.Id.Value == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
            }

            var wallet = await FindWalletByIdAsync(model.Id.Value);
            if (wallet is null)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult("");
            }

            var items = await ListWalletItemRecordsAsync(model.Id.Value, false);
            // Any item at all blocks deletion, so the wallet's items must be deleted first.
            if (items.Count > 0)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_ITEMS.GetAPIResult("");
            }

            return await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", model.Id.Value);
        }
#endif

#if false // repeat: the build takes DeleteWalletItem from DigitalWalletApp.Wallets.cs
        private async Task<APIResult> DeleteWalletItem(object? obj)
        {
            DeleteByIdModel? model = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);
            if (model?.Id is null || model.Id.Value == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
            }

            var item = await FindWalletItemByIdAsync(model.Id.Value);
            if (item is null)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND.GetAPIResult("");
            }

            var gateways = await ListGatewayMappingRecordsAsync(model.Id.Value, false);
            // Gateway links go before the item itself, and the loop stops at the first failed
            // delete and returns that failure, so the item is then not deleted.
            foreach (var gateway in gateways)
            {
                var deleted = await DeleteRecordByIdAsync(
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                    ReadGuidFromRecord(gateway, "Id"));

                if (!deleted.Success)
                {
                    return deleted;
                }
            }

            return await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS", model.Id.Value);
        }
#endif

        private async Task<APIResult> DeleteGatewayMapping(object? obj)
        {
            DeleteByIdModel? model = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);
            if (model?.Id is null || model.Id.Value == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
            }

            var record = await FindGatewayMappingByIdAsync(model.Id.Value);
            if (record is null)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND.GetAPIResult("");
            }

            return await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", model.Id.Value);
        }
    }
}
