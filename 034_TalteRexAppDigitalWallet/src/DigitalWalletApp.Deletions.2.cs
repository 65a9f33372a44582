/*
 * Handles delete requests for wallets, wallet items and gateway mappings, plus a gift listing
 * request. Each delete action deserializes a DeleteByIdModel, rejects a missing or empty Id with
 * an invalid-request error naming "Id", confirms the record exists, and only then deletes it by
 * Id. A wallet is deleted only when it has no items. A wallet item is deleted only after all of
 * its gateway mappings have been removed. Gift listing turns optional filters into query arguments
 * and enriches each returned row.
 */
using System.Security.Claims;
using System.Text.Json;
using TalteRex.Abstractions.Config;
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    #region Wallet Actions
    public async Task<APIResult> DeleteWalletAction(object? obj)
    {
        DeleteByIdModel? model = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);

        // A null model, a null Id and Guid.Empty all fail here, so later steps can safely use
        // Id.Value.
        if (model?.Id is null || model.Id == Guid.Empty)
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult(data: "Id");

        if (await FindWalletByIdAsync(model.Id.Value) is null)
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();

        // Any returned item blocks the delete with WALLET_HAS_ITEMS, so callers must delete a
        // wallet's items first.
        List<Dictionary<string, object>> items = await ListWalletItemRecordsAsync(model.Id.Value, false);
        if (items.Count > 0)
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_ITEMS.GetAPIResult();

        return await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", model.Id.Value);
    }

    public async Task<APIResult> DeleteWalletItemAction(object? obj)
    {
        DeleteByIdModel? model = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);

        if (model?.Id is null || model.Id == Guid.Empty)
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult(data: "Id");

        if (await FindWalletItemByIdAsync(model.Id.Value) is null)
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND.GetAPIResult();

        // Mappings are removed before the item itself, one record per loop pass.
        List<Dictionary<string, object>> mappings = await ListGatewayMappingRecordsAsync(model.Id.Value, false);
        foreach (Dictionary<string, object> mapping in mappings)
        {
            Guid mappingId = ReadGuidFromRecord(mapping, "Id");
            APIResult deleteResult = await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", mappingId);
            // The first failed mapping delete is returned as is, and the item delete below is
            // never attempted.
            if (!deleteResult.Success)
                return deleteResult;
        }

        return await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS", model.Id.Value);
    }

    public async Task<APIResult> DeleteGatewayMappingAction(object? obj)
    {
        DeleteByIdModel? model = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);

        if (model?.Id is null || model.Id == Guid.Empty)
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult(data: "Id");

        if (await FindGatewayMappingByIdAsync(model.Id.Value) is null)
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND.GetAPIResult();

        return await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", model.Id.Value);
    }
    #endregion

    #region Gift Actions
    public async Task<APIResult> ListGiftsAction(object? obj)
    {
        ListGiftsModel? model = ActionHelper.DeserializeSingleValue<ListGiftsModel>(obj);
        // When the model or its ActiveOnly is null, the comparison yields true, so only an
        // explicit false lists inactive gifts as well.
        bool activeOnly = model?.ActiveOnly != false;
        // A blank or whitespace trigger becomes null. Otherwise it is trimmed, so " x " filters on
        // "x".
        string? trigger = string.IsNullOrWhiteSpace(model?.Trigger) ? null : model.Trigger.Trim();

        List<Dictionary<string, object>> rows = await ListGiftRecordsAsync(activeOnly, trigger);
        List<object> data = [];
        // Rows are enriched one at a time, and the output keeps the order that
        // ListGiftRecordsAsync returned them in.
        foreach (Dictionary<string, object> row in rows)
            data.Add(await EnrichGiftRowAsync(row));
        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED.GetAPIResult(data: data);
    }
    #endregion
}
