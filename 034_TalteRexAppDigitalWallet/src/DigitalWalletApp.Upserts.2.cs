/*
 * Reads and writes the digital wallet's records: a per-platform store catalog, listings of
 * wallets, gateway mappings and gifts, and create-or-update actions for wallets, wallet items,
 * gateway mappings and gifts. The public actions shown here take an untyped payload, turn it into
 * a model through ActionHelper and answer with an APIResult built from the app's success or error
 * codes. Wallet and item upserts insert when the model's Id is null or Guid.Empty and otherwise
 * update that Id, while the mapping upsert decides by looking up an existing row.
 * UpsertGiftMapping normalizes its input into a mapping model and hands it to
 * UpsertWalletItemPaymentGateway, which performs the write. UpsertGift only edits an existing gift
 * and sends only the fields the caller supplied.
 */
using System.Text.Json;
using System.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Builds the catalog in stages: find the wallet by code, load its active items, then for each
    /// item load its active gateway mappings and let SelectCatalogMapping pick one for the
    /// platform. An item with no chosen mapping is skipped, so it does not appear in the result at
    /// all.
    /// </summary>
    public async Task<APIResult> ListStoreCatalog(object? obj)
    {
        var model = ActionHelper.DeserializeSingleValue<ListStoreCatalogModel>(obj);
        if (model == null || string.IsNullOrWhiteSpace(model.WalletCode))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletCode");
        }

        // A missing or blank Platform falls back to "Web". A supplied value is trimmed, but its
        // casing is passed on as given.
        string platform = string.IsNullOrWhiteSpace(model.Platform) ? "Web" : model.Platform.Trim();

        var wallet = await FindWalletByCodeAsync(model.WalletCode.Trim());
        if (wallet == null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult("");
        }

        // An IsActive that can't be read counts as active. An inactive wallet returns the success
        // code with an empty array, so the caller sees the same result as a wallet with no
        // sellable items.
        bool walletActive = ReadBool(wallet, "IsActive", defaultValue: true);
        if (!walletActive)
        {
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED.GetAPIResult(Array.Empty<object>());
        }

        Guid walletId = ReadGuidFromRecord(wallet, "Id");
        // The stored Code is preferred. The trimmed request code is used only when the record
        // yields null.
        string walletCode = ReadStringFromRecord(wallet, "Code") ?? model.WalletCode.Trim();

        var items = await ListWalletItemRecordsAsync(walletId, activeOnly: true);
        var walletItems = new List<object>();

        foreach (var item in items)
        {
            var itemId = ReadGuidFromRecord(item, "Id");
            // This runs one mapping query per item, so a wallet with 10 active items makes 10
            // mapping queries after the item list.
            var mappings = await ListGatewayMappingRecordsAsync(itemId, activeOnly: true);

            var chosenMapping = SelectCatalogMapping(mappings, platform);
            if (chosenMapping == null)
            {
                continue;
            }

            var externalMap = ParseStringDictionary(chosenMapping.GetValueOrDefault("ExternalPriceMapping"));
            // A "default" key wins, even when its value is blank. Otherwise the first value the
            // dictionary enumerates is used, and a null or empty map gives null. For example,
            // {"monthly":"p_m","default":"p_d"} gives "p_d", and {"monthly":"p_m"} gives "p_m".
            string? externalPriceId =
                externalMap is not null && externalMap.TryGetValue("default", out var defaultPriceId)
                    ? defaultPriceId
                    : externalMap?.Values.FirstOrDefault();

            // Rows keep the order in which ListWalletItemRecordsAsync returned the items.
            // SortOrder is copied into the row but not used to sort here.
            walletItems.Add(new
            {
                WalletCode = walletCode,
                ItemId = itemId,
                Name = ReadStringFromRecord(item, "Name"),
                Sku = ReadStringFromRecord(item, "Sku"),
                ValueAmount = ReadDecimal(item, "ValueAmount"),
                SortOrder = ReadInt(item, "SortOrder"),
                GatewayName = ReadStringFromRecord(chosenMapping, "GatewayName"),
                ExternalProductId = ReadStringFromRecord(chosenMapping, "ExternalProductId"),
                ExternalPriceId = externalPriceId,
                AllowedPlatforms = ParseStringList(chosenMapping.GetValueOrDefault("AllowedPlatforms"))
            });
        }

        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED.GetAPIResult(walletItems);
    }

    public async Task<APIResult> ListGatewayMappings(object? obj)
    {
        var model = ActionHelper.DeserializeSingleValue<ListWalletItemPaymentGatewaysModel>(obj);
        if (model == null || model.WalletItemId == null || model.WalletItemId == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletItemId");
        }

        // Only an explicit ActiveOnly of false lists inactive mappings too. Null and true both
        // filter to active rows.
        var records = await ListGatewayMappingRecordsAsync(model.WalletItemId.Value, activeOnly: model.ActiveOnly != false);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED.GetAPIResult(records);
    }

    public async Task<APIResult> ListWallets(object? obj)
    {
        var model = ActionHelper.DeserializeSingleValue<ListWalletsModel>(obj);
        // A missing payload also means active only.
        bool activeOnly = model == null || model.ActiveOnly != false;
        var records = await ListWalletRecordsAsync(activeOnly);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(records);
    }

    public async Task<APIResult> UpsertWallet(object? obj)
    {
        try
        {
            var model = ActionHelper.DeserializeSingleValue<UpsertWalletModel>(obj);
            if (model == null || string.IsNullOrWhiteSpace(model.Code) || string.IsNullOrWhiteSpace(model.Name))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("");
            }

            // Code and Name are required for both insert and update, so an update must resend them
            // even when they don't change.
            bool isInsert = model.Id == null || model.Id == Guid.Empty;
            string code = model.Code.Trim();
            string name = model.Name.Trim();
            string? currency = string.IsNullOrWhiteSpace(model.Currency) ? null : model.Currency.Trim();

            if (isInsert)
            {
                // An insert whose code already exists writes nothing. It returns the stored row
                // under the ALREADY_SAVED success code, and the supplied Name, Currency and
                // IsActive are ignored.
                var existing = await FindWalletByCodeAsync(code);
                if (existing != null)
                {
                    return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ALREADY_SAVED.GetAPIResult(existing);
                }

                InsertRecordModel insertRecord = new(
                    "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
                    new Dictionary<string, object?>
                    {
                        ["Code"] = code,
                        ["Name"] = name,
                        ["Currency"] = currency,
                        ["IsActive"] = model.IsActive ?? true
                    });

                var insertResult = await InsertRecordAsync(insertRecord);
                if (!insertResult.Success)
                {
                    return insertResult;
                }

                // The row is read again by code so the response shows stored values. If that read
                // returns null, a small object holding only Code and Name is returned instead.
                var created = await FindWalletByCodeAsync(code);
                return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED.GetAPIResult((object?)created ?? new { Code = code, Name = name });
            }

            // Currency is always part of the update, so an update that omits it (null becomes null
            // at the trim step) clears the stored currency. IsActive is written only when
            // supplied.
            Dictionary<string, object?> updateData = new()
            {
                ["Code"] = code,
                ["Name"] = name,
                ["Currency"] = currency
            };

            if (model.IsActive != null)
            {
                updateData["IsActive"] = model.IsActive.Value;
            }

            var updateResult = await UpdateRecordByIdAsync(
                "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
                model.Id!.Value,
                updateData);

            if (!updateResult.Success)
            {
                return updateResult;
            }

            var updated = await FindWalletByIdAsync(model.Id.Value);
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED.GetAPIResult((object?)updated ?? new { Id = model.Id, Code = code, Name = name });
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown during deserialization, becomes
            // WALLET_SAVE_FAILED carrying the exception.
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVE_FAILED.GetAPIResult(ex);
        }
    }

    public async Task<APIResult> UpsertWalletItem(object? obj)
    {
        try
        {
            var model = ActionHelper.DeserializeSingleValue<UpsertWalletItemModel>(obj);
            if (model == null || model.WalletId == null || model.WalletId == Guid.Empty || string.IsNullOrWhiteSpace(model.Sku) || string.IsNullOrWhiteSpace(model.Name))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("");
            }

            // Negative values are clamped, so -5 is stored as 0 and 12.5 stays 12.5.
            decimal valueAmount = Math.Max(decimal.Zero, model.ValueAmount);
            bool isInsert = model.Id == null || model.Id == Guid.Empty;

            if (isInsert)
            {
                // RewardAmount is set to 0 only on insert. The update path never writes it, so an
                // existing reward amount survives updates.
                InsertRecordModel insertRecord = new(
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                    new Dictionary<string, object?>
                    {
                        ["Wallet"] = model.WalletId.Value,
                        ["Sku"] = model.Sku.Trim(),
                        ["Name"] = model.Name.Trim(),
                        ["ValueAmount"] = valueAmount,
                        ["RewardAmount"] = 0m,
                        ["IsActive"] = model.IsActive ?? true
                    });

                // Without a SortOrder the column is left out, so the store's own default applies.
                if (model.SortOrder != null)
                {
                    insertRecord.Values["SortOrder"] = model.SortOrder.Value;
                }

                var insertResult = await InsertRecordAsync(insertRecord);
                if (!insertResult.Success)
                {
                    return insertResult;
                }

                // Only the new record's Id is returned, and only when the insert result's Data is
                // an InsertRecordResult. Otherwise the success result carries null.
                object? insertedData = insertResult.Data is InsertRecordResult insertResultData ? insertResultData.Id : null;
                return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED.GetAPIResult(insertedData);
            }

            // Wallet, Sku, Name and ValueAmount are always rewritten on update. IsActive and
            // SortOrder change only when supplied.
            Dictionary<string, object?> updateData = new()
            {
                ["Wallet"] = model.WalletId.Value,
                ["Sku"] = model.Sku.Trim(),
                ["Name"] = model.Name.Trim(),
                ["ValueAmount"] = valueAmount
            };

            if (model.IsActive != null)
            {
                updateData["IsActive"] = model.IsActive.Value;
            }

            if (model.SortOrder != null)
            {
                updateData["SortOrder"] = model.SortOrder.Value;
            }

            var updateResult = await UpdateRecordByIdAsync(
                "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                model.Id!.Value,
                updateData);

            // The raw update result is returned rather than ITEM_SAVED, and the row is not read
            // again.
            return updateResult;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVE_FAILED.GetAPIResult(ex);
        }
    }

    public async Task<APIResult> UpsertGiftMapping(object? obj)
    {
        try
        {
            var model = ActionHelper.DeserializeSingleValue<UpsertGiftMappingModel>(obj);
            // ProductCode is required even when ExternalProductCode is given, although
            // ExternalProductCode then takes its place.
            if (model == null || model.WalletItemId == null || model.WalletItemId == Guid.Empty || string.IsNullOrWhiteSpace(model.GatewayCode) || String.IsNullOrWhiteSpace(model.ProductCode))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("");
            }

            string gatewayCode = model.GatewayCode.NormalizeCode() ?? "";
            // NormalizeCode can reduce a non-blank input to null or blank, so the code is checked
            // again after normalizing and the error then names GatewayCode.
            if(string.IsNullOrWhiteSpace(gatewayCode))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("GatewayCode");
            }
            var allowedPlatforms = ParseStringList(model.AllowedPlatforms);
            var externalPriceMap = ParseStringDictionary(model.ExternalPriceMapping);

            string gatewayName = model.GatewayName?.Trim() ?? GetGatewayName(gatewayCode);

            // ExternalProductCode wins when it is non-blank, and ProductCode is used otherwise.
            // Both go through NormalizeCode, and a null result becomes an empty string.
            string? productCode = string.IsNullOrWhiteSpace(model.ExternalProductCode) ? model.ProductCode.NormalizeCode() ?? "" : model.ExternalProductCode.NormalizeCode() ?? "";

            // The existing mapping is matched on item and normalized gateway code. Its Id is
            // copied only when the stored value is a Guid, so UpsertWalletItemPaymentGateway finds
            // the row by Id and updates it instead of inserting.
            var mapping = await FindGatewayMappingAsync(model.WalletItemId.Value, gatewayCode);
            var upsertMappingModel = new UpsertWalletItemPaymentGatewayModel{
                Id = mapping?.GetValueOrDefault("Id") is Guid id ? id : null,
                WalletItemId = model.WalletItemId.Value,
                IsActive = model.IsActive ?? true,
                AllowedPlatforms = allowedPlatforms,
                ExternalPriceMapping = externalPriceMap,
                GatewayName = model.GatewayName ?? gatewayName,
                GatewayCode = gatewayCode,
                ExternalProductCode = productCode
            };

            if (mapping == null)
            {
                return await UpsertWalletItemPaymentGateway(upsertMappingModel);
            }

            return await UpsertWalletItemPaymentGateway(upsertMappingModel);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_MAPPING_SAVE_FAILED.GetAPIResult(ex);
        }
    }

    public async Task<APIResult> UpsertWalletItemPaymentGateway(
        object? obj)
    {
        try
        {
            var model = ActionHelper.DeserializeSingleValue<UpsertWalletItemPaymentGatewayModel>(obj);
            // Only a null WalletItemId is rejected here, so Guid.Empty passes this check.
            if (model == null || model.WalletItemId == null || String.IsNullOrWhiteSpace(model.GatewayCode))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("");
            }

            // This path normalizes with NormalizeGatewayCode and reports a failure with
            // INVALID_PAYMENT_GATEWAY_CODE, not the generic invalid-request code.
            string gatewayCode = NormalizeGatewayCode(model.GatewayCode) ?? "";
            if(string.IsNullOrWhiteSpace(gatewayCode))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_PAYMENT_GATEWAY_CODE.GetAPIResult("GatewayCode");
            }

            var allowedPlatforms = ParseStringList(model.AllowedPlatforms);
            var externalPriceMap = ParseStringDictionary(model.ExternalPriceMapping);
            // A mapping can't be saved without a provider price ID resolved from
            // ExternalPriceMapping. A missing map, or one from which nothing resolves, stops the
            // request before any lookup or write.
            var providerPriceId = ResolveProviderPriceId(externalPriceMap);

            if (string.IsNullOrWhiteSpace(providerPriceId))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Valid Provider Price Id is required. ExternalPriceMapping");
            }

            string gatewayName = model.GatewayName?.Trim() ?? GetGatewayName(gatewayCode);

            // A blank ExternalProductCode is stored as null, unlike UpsertGiftMapping, which falls
            // back to ProductCode.
            string? productCode = string.IsNullOrWhiteSpace(model.ExternalProductCode) ? null : model.ExternalProductCode.NormalizeCode() ?? "";

            // A non-empty Id is looked up directly. Without one, the lookup uses item and gateway
            // code, so repeating a request for the same pair updates the row rather than adding a
            // second. An Id that matches nothing falls through to an insert.
            var mapping = (model.Id != null && model.Id != Guid.Empty) ? await FindGatewayMappingByIdAsync(model.Id.Value) : await FindGatewayMappingAsync(model.WalletItemId.Value, gatewayCode);
            if (mapping == null)
            {
                // The platform list and the price map are stored as JSON strings, and a null value
                // stays null.
                Dictionary<string, object?> insertData = new()
                {
                    ["WalletItem"] = model.WalletItemId.Value,
                    ["GatewayName"] = model.GatewayName ?? gatewayName,
                    ["GatewayCode"] = gatewayCode,
                    ["ExternalProductCode"] = productCode,
                    ["AllowedPlatforms"] = allowedPlatforms is null ? null : JsonSerializer.Serialize(allowedPlatforms),
                    ["ExternalPriceMapping"] = externalPriceMap is null ? null : JsonSerializer.Serialize(externalPriceMap),
                    ["IsActive"] = model.IsActive ?? true
                };
                InsertRecordModel insertRecord = new(
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_PAYMENT_GATEWAYS",
                    insertData);

                var response = await InsertRecordAsync(insertRecord);

                // A successful insert returns GATEWAY_MAPPING_ADDED with null data, so the new
                // row's Id is not passed back.
                return response.Success
                    ? SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_ADDED.GetAPIResult(null)
                    : response;
            }
            else
            {
                // Every column is rewritten, so omitting AllowedPlatforms or ExternalProductCode
                // clears the stored value. WalletItem is not part of the update, so a row found by
                // Id keeps its original item.
                Dictionary<string, object?> updateData = new()
                {
                    ["IsActive"] = model.IsActive ?? true,
                    ["GatewayName"] = model.GatewayName ?? gatewayName,
                    ["GatewayCode"] = gatewayCode,
                    ["ExternalProductCode"] = productCode,
                    ["AllowedPlatforms"] = allowedPlatforms is null ? null : JsonSerializer.Serialize(allowedPlatforms),
                    ["ExternalPriceMapping"] = externalPriceMap is null ? null : JsonSerializer.Serialize(externalPriceMap)
                };

                return await UpdateRecordByIdAsync(
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_PAYMENT_GATEWAYS",
                    ReadGuidFromRecord(mapping, "Id"),
                    updateData);
            }
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_MAPPING_SAVE_FAILED.GetAPIResult(ex);
        }
    }

     public async Task<APIResult> ListGifts(object? obj)
    { 
        try
        {
            var model = ActionHelper.DeserializeSingleValue<ListGiftsModel>(obj);
            // ActiveOnly follows the same rule as the other list actions: only an explicit false
            // includes inactive gifts.
            bool activeOnly = model == null || model.ActiveOnly != false;
            // A blank Trigger means no trigger filter. Otherwise the filter uses the value
            // returned by NormalizeGiftTrigger.
            string? trigger = string.IsNullOrWhiteSpace(model?.Trigger)
                ? null
                : NormalizeGiftTrigger(model.Trigger);

            var records = await ListGiftRecordsAsync(activeOnly, trigger);
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED.GetAPIResult(records);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFTS_FAILED.GetAPIResult(ex);
        }
    }

    /// <summary>
    /// This action never creates a gift. The Id must be present, non-empty and already stored, and
    /// only the supplied fields are changed.
    /// </summary>
    public async Task<APIResult> UpsertGift(object? obj)
    {
        var model = ActionHelper.DeserializeSingleValue<UpsertGiftModel>(obj);
        if (model == null || model.Id == null || model.Id == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
        }

        var existing = await FindGiftByIdAsync(model.Id.Value);
        if (existing == null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND.GetAPIResult("");
        }

        var updateData = new Dictionary<string, object?>();

        if (!string.IsNullOrWhiteSpace(model.Name))
        {
            updateData["Name"] = model.Name.Trim();
        }

        // A CreditAmount of zero or less is treated as absent, so this action can't set a credit
        // amount to 0.
        if (model.CreditAmount > decimal.Zero)
        {
            updateData["CreditAmount"] = model.CreditAmount;
        }

        if (model.Wallet != null || !string.IsNullOrWhiteSpace(model.WalletCode))
        {
            // The wallet is resolved from either an Id or a code. If that fails, the resolver's
            // own result is returned and nothing is written.
            var (walletError, resolvedWalletId) = await ResolveGiftWalletIdAsync(model.Wallet, model.WalletCode);
            if (!walletError.Success || resolvedWalletId == null)
            {
                return walletError;
            }

            updateData["Wallet"] = resolvedWalletId.Value;
        }

        if (model.Trigger != null)
        {
            // Any non-null Trigger is written, and a value that normalizes to null is stored as an
            // empty string.
            updateData["Trigger"] = NormalizeGiftTrigger(model.Trigger) ?? "";
        }

        if (model.IsActive != null)
        {
            updateData["IsActive"] = model.IsActive.Value;
        }

        if (model.SortOrder != null)
        {
            updateData["SortOrder"] = model.SortOrder.Value;
        }

        // With nothing to change, no write happens and the current row is returned after
        // EnrichGiftRowAsync.
        if (updateData.Count == 0)
        {
            var unchanged =  SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED.GetAPIResult(await EnrichGiftRowAsync(existing));
            return unchanged;
        }

        var updateResult = await UpdateRecordByIdAsync(
            "OBROVIK_APP_DIGITAL_WALLET_GIFTS",
            model.Id.Value,
            updateData);

        if (!updateResult.Success)
        {
            return updateResult;
        }

        var updated = await FindGiftByIdAsync(model.Id.Value);
        // If the second read returns null, the pre-update row is returned without enrichment.
        var updatedWithWallet =  SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED.GetAPIResult(updated != null ? await EnrichGiftRowAsync(updated) : existing);
        return updatedWithWallet;
    }

    public Task<APIResult> ClaimGift(object? obj)
    {
        return Task.FromResult(
            ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_CLAIM_FAILED.GetAPIResult(
                new OperationCanceledException("Digital wallet ClaimGift action is not implemented yet.")));
    }

    public Task<APIResult> GetWalletBootstrap(object? obj)
    {
        var notImplemented = new OperationCanceledException("Digital wallet GetWalletBootstrap action is not implemented yet.");
        return Task.FromResult(ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_BOOTSTRAP_FAILED.GetAPIResult(notImplemented));
    }

    public Task<APIResult> OnPaymentWebhook(object? obj)
    {
        var notImplemented = new OperationCanceledException("Digital wallet OnPaymentWebhook action is not implemented yet.");
        return Task.FromResult(ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WEBHOOK_FAILED.GetAPIResult(notImplemented));
    }

    public Task<APIResult> ResolvePaymentOptions(object? obj)
    {
        var notImplemented = new OperationCanceledException("Digital wallet ResolvePaymentOptions action is not implemented yet.");
        return Task.FromResult(ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PAYMENT_RESOLVE_FAILED.GetAPIResult(notImplemented));
    }
}
