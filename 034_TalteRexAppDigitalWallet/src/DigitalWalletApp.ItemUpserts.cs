/*
 * Partially updates an existing wallet item or its payment-gateway mapping. Each method
 * deserializes the request, rejects a missing or empty Id, and loads the current record, returning
 * a not-found error if there is none. It then builds a dictionary holding only the fields the
 * request carries in usable form. If that dictionary is empty, the loaded record is returned with
 * the saved code and nothing is written. Otherwise the changes go to UpdateRecordByIdAsync for the
 * named table, and the record is read again so the reply shows what was stored. Neither method
 * ever creates a record.
 */
using System.Security.Claims;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    public async Task<APIResult> UpsertWalletItem(object obj)
    {
        var walletItem = ActionHelper.DeserializeSingleValue<UpsertWalletItemModel>(obj);
        // The null-conditional sends a null model and a null Id down the same error path as
        // Guid.Empty.
        if (walletItem?.Id == null || walletItem.Id == Guid.Empty)
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");

        var existing = await FindWalletItemByIdAsync(walletItem.Id.Value);
        if (existing == null)
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND.GetAPIResult();

        // Keys name the fields to change, and any field left out of the dictionary keeps its
        // stored value.
        var updates = new Dictionary<string, object?>();
        // Name counts only when it is non-blank, but Sku counts whenever it is non-null. So an
        // all-space Sku trims to an empty string and is written, while an all-space Name is
        // ignored.
        if (!string.IsNullOrWhiteSpace(walletItem.Name)) updates["Name"] = walletItem.Name.Trim();
        if (walletItem.Sku != null) updates["Sku"] = walletItem.Sku.Trim();
        // Only positive amounts are applied: 5 is written, but 0 or -1 is skipped, so this path
        // cannot set ValueAmount to zero.
        if (walletItem.ValueAmount > 0) updates["ValueAmount"] = walletItem.ValueAmount;
        if (walletItem.IsActive != null) updates["IsActive"] = walletItem.IsActive.Value;
        if (walletItem.SortOrder != null) updates["SortOrder"] = walletItem.SortOrder.Value;

        if (updates.Count == 0)
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED.GetAPIResult(existing);

        var result = await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS", walletItem.Id.Value, updates);
        // A failed write returns before the re-read, passing the update's own result back
        // unchanged.
        if (!result.Success) return result;

        var updated = await FindWalletItemByIdAsync(walletItem.Id.Value);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED.GetAPIResult(updated);
    }

    public async Task<APIResult> UpsertWalletItemPaymentGateway(object obj)
    {
        var mapping = ActionHelper.DeserializeSingleValue<UpsertWalletItemPaymentGatewayModel>(obj);
        if (mapping?.Id == null || mapping.Id == Guid.Empty)
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");

        var existing = await FindGatewayMappingByIdAsync(mapping.Id.Value);
        if (existing == null)
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND.GetAPIResult();

        var updates = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(mapping.ExternalProductId)) updates["ExternalProductId"] = mapping.ExternalProductId.Trim();
        // Platforms pass through NormalizePlatforms and are stored as a JSON array string. An
        // empty but non-null list is still written, as "[]".
        if (mapping.AllowedPlatforms != null) updates["AllowedPlatforms"] = JsonSerializer.Serialize(NormalizePlatforms(mapping.AllowedPlatforms));
        if (mapping.ExternalPriceMapping != null) updates["ExternalPriceMapping"] = JsonSerializer.Serialize(mapping.ExternalPriceMapping);
        if (mapping.IsActive != null) updates["IsActive"] = mapping.IsActive.Value;

        if (updates.Count == 0)
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED.GetAPIResult(existing);

        var result = await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", mapping.Id.Value, updates);
        if (!result.Success) return result;

        var updated = await FindGatewayMappingByIdAsync(mapping.Id.Value);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED.GetAPIResult(updated);
    }
}
