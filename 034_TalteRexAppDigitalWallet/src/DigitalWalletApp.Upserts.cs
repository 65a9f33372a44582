/*
 * Turns a payment-gateway product into the wallet item, wallet code, credit value and allowed
 * price IDs it buys, and applies partial updates to gift and wallet records. The resolver walks a
 * chain of lookups: an active mapping row matched on product and gateway, then that row's wallet
 * item, then the item's wallet. It returns null as soon as any link is missing, inactive or
 * invalid. The two upsert methods read a model, require an existing record by Id, collect only the
 * fields the caller supplied, write them, then read the record again for the response.
 */
using System.Text.Json;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Payment;
using Microsoft.AspNetCore.Http;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
#if false // repeat: the build takes BridgePurchaseContext from DigitalWalletApp.ManagedCredits.cs
    /// <summary>
    /// Holds the resolved purchase data. AllowedPriceIds compares ordinally, so price IDs match
    /// case-sensitively even though the mapping lookup itself ignores case.
    /// </summary>
    private sealed class BridgePurchaseContext
    {
        public Guid WalletItemId { get; set; }
        public string WalletCode { get; set; } = "";
        public decimal ValueAmount { get; set; }
        public string ExternalProductId { get; set; } = "";
        public HashSet<string> AllowedPriceIds { get; set; } = new(StringComparer.Ordinal);
    }
#endif

    /// <summary>
    /// Null is the only failure value, so a missing mapping, an inactive item or wallet, a blank
    /// code and a non-positive value all look the same to the caller.
    /// </summary>
    private async Task<BridgePurchaseContext?> ResolveBridgePurchaseContextAsync(string productId, string gatewayName)
    {
        TalteRexComponentActionRequest mappingReq = new() {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                Parameters = new List<DatabaseQuerySearchItem> {
                    new DatabaseQuerySearchItem {
                        // All three conditions are case-insensitive equals, so a productId of
                        // "Prod_A" also matches a stored "prod_a".
                        Name = "ExternalProductId",
                        Condition = AttributeCondition.Equal,
                        Value = productId,
                        CaseSensitive = false
                    },
                    new DatabaseQuerySearchItem {
                        Name = "GatewayName",
                        Condition = AttributeCondition.Equal,
                        Value = gatewayName,
                        CaseSensitive = false
                    },
                    new DatabaseQuerySearchItem {
                        Name = "IsActive",
                        Condition = AttributeCondition.Equal,
                        Value = true,
                        CaseSensitive = false
                    }
                },
                SelectSettings = new SelectSettings {
                    PageSize = 5,
                    Page = 0
                }
            }
        };

        APIResult mappingResult = await _componentContext.Actions.RunAction(mappingReq);
        if (!mappingResult.Success)
        {
            return null;
        }

        // Only the first of up to five matching rows is used, and nothing here picks between
        // several active mappings for the same product and gateway.
        Dictionary<string, object?>? mappingRow = FirstRecord(mappingResult.Data);
        if (mappingRow == null)
        {
            return null;
        }

        Guid walletItemId = ReadGuidFromRecord(mappingRow, "WalletItem");
        Dictionary<string, object?>? walletItem = await FindWalletItemByIdAsync(walletItemId);
        // Passes defaultValue: true, so an item whose IsActive can't be read counts as active, and
        // only an explicit false rejects it.
        if (walletItem == null || !ReadBool(walletItem, "IsActive", true))
        {
            return null;
        }

        Guid walletId = ReadGuidFromRecord(walletItem, "Wallet");
        Dictionary<string, object?>? wallet = await FindWalletByIdAsync(walletId);
        if (wallet == null || !ReadBool(wallet, "IsActive", true))
        {
            return null;
        }

        string walletCode = ReadStringFromRecord(wallet, "Code");
        if (string.IsNullOrWhiteSpace(walletCode))
        {
            return null;
        }

        // The item must grant a positive amount, so a ValueAmount of 0 or -5 rejects the whole
        // purchase.
        decimal valueAmount = ReadDecimal(walletItem, "ValueAmount");
        if (valueAmount <= 0m)
        {
            return null;
        }

        // Only the values of the ExternalPriceMapping dictionary are used and its keys are
        // ignored. A missing or unparseable mapping yields an empty allowed set.
        Dictionary<string, string?>? priceMap = ParseStringDictionary(
            mappingRow.GetValueOrDefault("ExternalPriceMapping"));

        // Price IDs are trimmed, blank or null entries are dropped and duplicates collapse. For
        // example, {"m":" p_1 ","y":"","x":"p_1"} gives {"p_1"}. ExternalProductId keeps the
        // caller's casing, not the stored value.
        BridgePurchaseContext ctx = new() {
            WalletItemId = walletItemId,
            WalletCode = walletCode,
            ValueAmount = valueAmount,
            ExternalProductId = productId,
            AllowedPriceIds = new HashSet<string>(
                (priceMap?.Values ?? Enumerable.Empty<string?>())
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id!.Trim()),
                StringComparer.Ordinal)
        };

        return ctx;
    }

    public async Task<APIResult> UpdateGift(object? obj)
    {
        UpsertGiftModel? model = ActionHelper.DeserializeSingleValue<UpsertGiftModel>(obj);
        // A missing Id or Guid.Empty is rejected before any lookup, and the error names the field
        // "Id".
        if (model?.Id == null || model.Id == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
        }

        Dictionary<string, object?>? existing = await FindGiftByIdAsync(model.Id.Value);
        if (existing == null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND.GetAPIResult("");
        }

        // Only the fields that were supplied go into this dictionary, and every other column keeps
        // its stored value.
        Dictionary<string, object?> updates = new();

        // A blank name is ignored rather than stored, so this path can't clear a name.
        if (!string.IsNullOrWhiteSpace(model.Name))
        {
            updates["Name"] = model.Name.Trim();
        }

        // A CreditAmount of zero or less counts as not supplied, so 0 can never be written here.
        if (model.CreditAmount > 0)
        {
            updates["CreditAmount"] = model.CreditAmount;
        }

        // The wallet can be given by Id or by code. A failed resolution is returned as-is, and no
        // field is written.
        if (model.Wallet.HasValue || !string.IsNullOrWhiteSpace(model.WalletCode))
        {
            (APIResult walletResult, Guid? walletRef) = await ResolveGiftWalletIdAsync(model.Wallet, model.WalletCode);
            if (!walletResult.Success || !walletRef.HasValue)
            {
                return walletResult;
            }

            updates["Wallet"] = walletRef.Value;
        }

        // Unlike Name, any non-null Trigger is written. If normalizing gives null, an empty string
        // is stored, which clears the trigger.
        if (model.Trigger != null)
        {
            string? triggerCode = NormalizeGiftTrigger(model.Trigger);
            updates["Trigger"] = triggerCode ?? "";
        }
        if (model.IsActive.HasValue)
        {
            updates["IsActive"] = model.IsActive.Value;
        }
        if (model.SortOrder.HasValue)
        {
            updates["SortOrder"] = model.SortOrder.Value;
        }

        // When nothing was supplied, the enriched current row is returned without a database
        // write.
        if (updates.Count == 0)
        {
            SuccessCode noChanges = SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED;
            return noChanges.GetAPIResult(await EnrichGiftRowAsync(existing), null, "");
        }

        APIResult updateResult = await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_GIFTS", model.Id.Value, updates);
        if (!updateResult.Success)
        {
            return updateResult;
        }

        // The record is read again so the response shows the stored values. If that read fails,
        // the pre-update row is returned without enrichment.
        Dictionary<string, object?>? updated = await FindGiftByIdAsync(model.Id.Value);
        SuccessCode successCode = SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED;
        return successCode.GetAPIResult(updated == null ? existing : await EnrichGiftRowAsync(updated), null, "");
    }
    /// <summary>
    /// Follows the same partial-update pattern as UpsertGift for wallets, with fewer fields and no
    /// row enrichment.
    /// </summary>
    public async Task<APIResult> UpsertWallet(object? obj)
    {
        UpsertWalletModel? model = ActionHelper.DeserializeSingleValue<UpsertWalletModel>(obj);
        if (model?.Id == null || model.Id == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
        }

        Dictionary<string, object?>? existing = await FindWalletByIdAsync(model.Id.Value);
        if (existing == null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult("");
        }

        Dictionary<string, object?> updates = new();

        // A blank name is ignored, so an existing wallet name can't be cleared here.
        if (!string.IsNullOrWhiteSpace(model.Name))
        {
            updates["Name"] = model.Name.Trim();
        }

        if (model.IsActive.HasValue)
        {
            updates["IsActive"] = model.IsActive.Value;
        }

        if (model.SortOrder.HasValue)
        {
            updates["SortOrder"] = model.SortOrder.Value;
        }

        if (updates.Count == 0)
        {
            SuccessCode noChanges = SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED;
            // With no changes, the row read earlier is echoed back unchanged.
            return noChanges.GetAPIResult(existing, null, "");
        }

        APIResult updateResult = await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", model.Id.Value, updates);
        if (!updateResult.Success)
        {
            return updateResult;
        }

        // Unlike the gift path, there is no fallback here, so a failed second read yields a
        // success result with null data.
        Dictionary<string, object?>? updated = await FindWalletByIdAsync(model.Id.Value);
        SuccessCode successCode = SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED;
        return successCode.GetAPIResult(updated, null, "");
    }
}
