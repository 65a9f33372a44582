/*
 * Applies partial updates to three kinds of stored records, each found by id: wallets, wallet
 * items and item-to-gateway mappings. Each action deserializes the request, rejects a missing or
 * empty id, loads the current row and returns a not-found error if it is absent. It then builds a
 * column-to-value dictionary from only the fields the request supplied. An empty dictionary
 * returns the loaded row as a success without writing. Otherwise the row is updated and read
 * again, so the response shows what was stored. Code, WalletCode, WalletItemId and GatewayName are
 * never written, so these actions neither create records nor move them.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.ErrorCodes;
using TalteRex.Abstractions.SuccessCodes;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    public async Task<APIResult> UpsertWalletAction(object? obj)
    {
        UpsertWalletModel? model = ActionHelper.DeserializeSingleValue<UpsertWalletModel>(obj);
        // A null model and a null id both fail the first test, and Guid.Empty is rejected as well,
        // so only a real id goes on to the lookup.
        if (model?.Id is null || model.Id == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
        }

        Dictionary<string, object>? existing = await FindWalletByIdAsync(model.Id.Value);
        if (existing is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult("");
        }

        // Only keys added here are written, so every column left out keeps its stored value.
        Dictionary<string, object> values = [];
        // A blank or whitespace-only name counts as not supplied, so a name can be changed but
        // never cleared.
        if (!string.IsNullOrWhiteSpace(model.Name))
        {
            values["Name"] = model.Name!.Trim();
        }
        if (model.IsActive.HasValue)
        {
            values["IsActive"] = model.IsActive.Value;
        }
        if (model.SortOrder.HasValue)
        {
            values["SortOrder"] = model.SortOrder.Value;
        }

        // Nothing to change, so the existing row is returned with the saved code and no write
        // takes place.
        if (values.Count == 0)
        {
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED.GetAPIResult(existing, null);
        }

        // A failed update is passed back to the caller as it is, and the re-read below is skipped.
        APIResult updateResult = await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", model.Id.Value, values);
        if (!updateResult.Success)
        {
            return updateResult;
        }

        // Reading the row again returns stored values, including columns this request did not
        // touch.
        Dictionary<string, object>? updated = await FindWalletByIdAsync(model.Id.Value);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED.GetAPIResult(updated, null);
    }

    public async Task<APIResult> UpsertWalletItemAction(object? obj)
    {
        UpsertWalletItemModel? model = ActionHelper.DeserializeSingleValue<UpsertWalletItemModel>(obj);
        if (model?.Id is null || model.Id == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
        }

        Dictionary<string, object>? existing = await FindWalletItemByIdAsync(model.Id.Value);
        if (existing is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND.GetAPIResult("");
        }

        Dictionary<string, object> values = [];
        if (!string.IsNullOrWhiteSpace(model.Name))
        {
            values["Name"] = model.Name!.Trim();
        }
        // Only null skips Sku; an empty or whitespace value trims to "" and clears it, so "  " is
        // stored as "".
        if (model.Sku is not null)
        {
            values["Sku"] = model.Sku.Trim();
        }
        // ValueAmount is not nullable, so 0 stands for not supplied; a request with 0 or a
        // negative amount leaves the stored amount unchanged.
        if (model.ValueAmount > 0)
        {
            values["ValueAmount"] = model.ValueAmount;
        }
        if (model.IsActive.HasValue)
        {
            values["IsActive"] = model.IsActive.Value;
        }
        if (model.SortOrder.HasValue)
        {
            values["SortOrder"] = model.SortOrder.Value;
        }

        if (values.Count == 0)
        {
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED.GetAPIResult(existing, null);
        }

        APIResult updateResult = await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS", model.Id.Value, values);
        if (!updateResult.Success)
        {
            return updateResult;
        }

        Dictionary<string, object>? updated = await FindWalletItemByIdAsync(model.Id.Value);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED.GetAPIResult(updated, null);
    }

    public async Task<APIResult> UpsertWalletItemPaymentGatewayAction(object? obj)
    {
        UpsertWalletItemPaymentGatewayModel? model = ActionHelper.DeserializeSingleValue<UpsertWalletItemPaymentGatewayModel>(obj);
        if (model?.Id is null || model.Id == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
        }

        Dictionary<string, object>? existing = await FindGatewayMappingByIdAsync(model.Id.Value);
        if (existing is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND.GetAPIResult("");
        }

        Dictionary<string, object> values = [];
        // As with Name, a blank product id is ignored rather than clearing the stored one.
        if (!string.IsNullOrWhiteSpace(model.ExternalProductId))
        {
            values["ExternalProductId"] = model.ExternalProductId!.Trim();
        }
        if (model.AllowedPlatforms is not null)
        {
            // The list is normalized and stored as JSON text; an empty list is not null, so it
            // still replaces the stored value.
            values["AllowedPlatforms"] = System.Text.Json.JsonSerializer.Serialize(NormalizePlatforms(model.AllowedPlatforms));
        }
        if (model.ExternalPriceMapping is not null)
        {
            // The mapping is stored as a JSON object string, so { "a": "b" } becomes {"a":"b"}.
            values["ExternalPriceMapping"] = System.Text.Json.JsonSerializer.Serialize(model.ExternalPriceMapping);
        }
        if (model.IsActive.HasValue)
        {
            values["IsActive"] = model.IsActive.Value;
        }

        if (values.Count == 0)
        {
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED.GetAPIResult(existing, null);
        }

        APIResult updateResult = await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", model.Id.Value, values);
        if (!updateResult.Success)
        {
            return updateResult;
        }

        Dictionary<string, object>? updated = await FindGatewayMappingByIdAsync(model.Id.Value);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED.GetAPIResult(updated, null);
    }
}
