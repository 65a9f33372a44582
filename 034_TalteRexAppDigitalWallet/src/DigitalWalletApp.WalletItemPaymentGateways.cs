/*
 * Maintains the per-item payment options, each a row that links a wallet item to one named
 * gateway. Also builds the gift listings, which pair gift records with billing-wallet credit items
 * and manifest triggers. Every gateway write first normalises the name with
 * NormalizePaymentGatewayValue and checks it against IsKnownPaymentGateway. The pair of wallet
 * item and normalised gateway name identifies a row for updates and deletes. Creates and updates
 * reuse ListWalletItemPaymentGateways to read back the saved row. ListGifts and ListGiftTriggers
 * both read GetManifestGiftTriggers and match trigger names without regard to case.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp
{
    // ------------------------------------------------------------------
    // Ranked payment gateways per wallet item (badges + webview flag).
    // ------------------------------------------------------------------

    public async Task<APIResult> ListWalletItemPaymentGateways(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<ListWalletItemPaymentGatewaysModel>(obj);
        if (request == null || string.IsNullOrWhiteSpace(request.WalletItemId))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletItemId");
        }

        // WalletItemId arrives as text and is parsed here, so a non-Guid value gets its own error
        // message before any query runs.
        if (!Guid.TryParse(request.WalletItemId.Trim(), out var walletItemId))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Invalid WalletItemId");
        }

        // Rows are filtered only on the WalletItem column, so every gateway row of the item is
        // returned, unpaged.
        var list = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = DigitalWalletExtension.WalletItemPaymentGatewaysCollection,
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new()
                    {
                        Name = "WalletItem",
                        Condition = AttributeCondition.Equal,
                        Value = walletItemId
                    }
                },
                SelectSettings = new SelectSettings { Page = -1, PageSize = -1 }
            }
        });

        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED.GetAPIResult(list.Data);
    }

    public async Task<APIResult> CreateWalletItemPaymentGateway(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<UpsertWalletItemPaymentGatewayModel>(obj);
        // Create, update and delete all require a non-empty WalletItemId and a non-blank
        // GatewayName, and the name must be known once normalised.
        if (request == null || request.WalletItemId == Guid.Empty || string.IsNullOrWhiteSpace(request.GatewayName))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletItemId and GatewayName required");
        }

        // The name is normalised before validation and storage, so every later lookup by gateway
        // must use the same normalised form.
        var gatewayName = NormalizePaymentGatewayValue(request.GatewayName);
        if (!DigitalWalletExtension.IsKnownPaymentGateway(gatewayName))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult(
                $"Unknown gateway '{request.GatewayName}' — must match a known PaymentGateway TypeCode extension value (e.g. Stripe, GooglePlayBilling, RevenueCat).");
        }

        var insert = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = DigitalWalletExtension.WalletItemPaymentGatewaysCollection,
                Data = BuildWalletItemPaymentGatewayWriteData(request, gatewayName)
            }
        });

        if (!insert.Success)
        {
            return insert;
        }

        // The list action is called with a model instance, and the row matching the item and the
        // normalised gateway name is picked from its data. The reply therefore reflects the stored
        // values rather than the request.
        var items = await ListWalletItemPaymentGateways(new ListWalletItemPaymentGatewaysModel { WalletItemId = request.WalletItemId.ToString() });
        var updated = FindWalletItemPaymentGatewayById(items.Data, request.WalletItemId, gatewayName);

        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED.GetAPIResult(updated);
    }

    public async Task<APIResult> UpdateWalletItemPaymentGateway(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<UpsertWalletItemPaymentGatewayModel>(obj);
        if (request == null || request.WalletItemId == Guid.Empty || string.IsNullOrWhiteSpace(request.GatewayName))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletItemId and GatewayName required");
        }

        var gatewayName = NormalizePaymentGatewayValue(request.GatewayName);
        if (!DigitalWalletExtension.IsKnownPaymentGateway(gatewayName))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult(
                $"Unknown gateway '{request.GatewayName}' — must match a known PaymentGateway TypeCode extension value (e.g. Stripe, GooglePlayBilling, RevenueCat).");
        }

        // The row to change is found by item and normalised gateway name. The gateway name
        // therefore selects the row and cannot itself be changed through an update.
        var existing = await FindWalletItemPaymentGatewayRowAsync(request.WalletItemId, gatewayName);
        if (existing == null || ReadGuidFromRecord(existing, "Id") == Guid.Empty)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND.GetAPIResult();
        }

        // The request is serialised and coerced back into a dictionary so
        // BuildWalletItemPaymentGatewayWriteData can take it as loose fields, the same shape used
        // when inserting. The null-forgiving operator relies on a serialised request always
        // coercing to a dictionary.
        var narrowed = CoerceDictionary(ActionHelper.DeserializeSingleValue<object>(
            System.Text.Json.JsonSerializer.SerializeToElement(request)))!;
        // TryAdd only adds GatewayName when the serialised request lacks it; the normalised name
        // is also passed to the builder separately.
        narrowed.TryAdd("GatewayName", gatewayName);
        // Removing WalletItemId here, and WalletItem from the built data below, keeps the row
        // attached to its current wallet item.
        narrowed.Remove("WalletItemId");

        var data = BuildWalletItemPaymentGatewayWriteData(narrowed, gatewayName);
        data.Remove("WalletItem");

        var update = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
                Collection = DigitalWalletExtension.WalletItemPaymentGatewaysCollection,
                Id = ReadGuidFromRecord(existing, "Id"),
                Data = data
            }
        });

        if (!update.Success)
        {
            return update;
        }

        var items = await ListWalletItemPaymentGateways(new ListWalletItemPaymentGatewaysModel { WalletItemId = request.WalletItemId.ToString() });
        var updated = FindWalletItemPaymentGatewayById(items.Data, request.WalletItemId, gatewayName);

        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED.GetAPIResult(updated);
    }

    public async Task<APIResult> DeleteWalletItemPaymentGateway(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<DeleteWalletItemPaymentGatewayModel>(obj);
        if (request == null || request.WalletItemId == Guid.Empty || string.IsNullOrWhiteSpace(request.GatewayName))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletItemId and GatewayName required");
        }

        var gatewayName = NormalizePaymentGatewayValue(request.GatewayName);
        if (!DigitalWalletExtension.IsKnownPaymentGateway(gatewayName))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult(
                $"Unknown gateway '{request.GatewayName}' — must match a known PaymentGateway TypeCode extension value (e.g. Stripe, GooglePlayBilling, RevenueCat).");
        }

        // Deletion uses the same lookup by item and normalised gateway as updates. It reports
        // NOT_FOUND when no row matches or the matched row has no Id, and otherwise returns the
        // provider's delete result unchanged.
        var existing = await FindWalletItemPaymentGatewayRowAsync(request.WalletItemId, gatewayName);
        if (existing == null || ReadGuidFromRecord(existing, "Id") == Guid.Empty)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_NOT_FOUND.GetAPIResult();
        }

        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel
            {
                Collection = DigitalWalletExtension.WalletItemPaymentGatewaysCollection,
                Id = ReadGuidFromRecord(existing, "Id")
            }
        });
    }

#if false // repeat: ListGifts is built from DigitalWalletApp.Deletions.cs, which reads the gift rows that CreateGift and UpdateGift write (Wallet, CreditAmount, Trigger)
    public async Task<APIResult> ListGifts(object? obj)
    {
        // When the flag is set, gifts stored with IsActive false are dropped. A gift with no
        // IsActive value is read with a default of true, so it counts as active.
        var onlyActive = TryReadGiftsOnlyActiveFlag(obj);

        var giftsResult = await ListGiftRecordsAsync();
        if (!giftsResult.Success)
        {
            return giftsResult;
        }

        // The billing wallet and its items are loaded before the empty-gifts check, so a failure
        // to resolve them is returned even when there are no gifts.
        var (walletResolveResult, poolId) = await ResolveWalletPoolIdAsync(null, BillingWalletCode);
        if (!walletResolveResult.Success || poolId == null)
        {
            return walletResolveResult;
        }

        var walletItemsResult = await ListWalletItemRecordsAsync(poolId.Value);
        if (!walletItemsResult.Success)
        {
            return walletItemsResult;
        }

        // With no gift records, an empty list is returned without reading the manifest triggers.
        if (giftsResult.Records.Count == 0)
        {
            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED.GetAPIResult(new List<object>());
        }

        var triggers = GetManifestGiftTriggers();
        var result = new List<object>();

        foreach (var gift in giftsResult.Records)
        {
            if (onlyActive && !ReadBoolFromRecord(gift, "IsActive", true))
            {
                continue;
            }

            var giftId = ReadGuidFromRecord(gift, "Id");
            var creditItemId = ReadOptionalGuidFromRecord(gift, "CreditWalletItem");
            // A gift with no CreditWalletItem, or whose item is not among the billing wallet's
            // items, is skipped without being reported.
            if (creditItemId == null)
            {
                continue;
            }

            var creditItem = walletItemsResult.Records.FirstOrDefault(row => ReadGuidFromRecord(row, "Id") == creditItemId.Value);
            if (creditItem == null)
            {
                continue;
            }

            var triggerName = ReadStringFromRecord(gift, "TriggerName");
            // The first manifest trigger whose ResolvedName matches without regard to case
            // supplies the metadata. If none matches, or I18n, Value, Label and Action are all
            // blank, TriggerMetadata is null. For example, a gift with TriggerName "signup" and a
            // manifest trigger "SignUp" that has only a Label still gets metadata.
            var triggerMetadata = triggers.FirstOrDefault(trigger => string.Equals(trigger.ResolvedName, triggerName, StringComparison.OrdinalIgnoreCase));

            result.Add(new
            {
                Id = giftId,
                TriggerName = triggerName,
                TriggerMetadata = triggerMetadata == null ||
                                  (string.IsNullOrWhiteSpace(triggerMetadata.I18n) &&
                                   string.IsNullOrWhiteSpace(triggerMetadata.Value) &&
                                   string.IsNullOrWhiteSpace(triggerMetadata.Label) &&
                                   string.IsNullOrWhiteSpace(triggerMetadata.Action))
                    ? null
                    : new
                    {
                        Action = triggerMetadata.Action,
                        Value = triggerMetadata.Value,
                        Label = triggerMetadata.Label,
                        I18n = triggerMetadata.I18n
                    },
                Name = ReadStringFromRecord(gift, "Name"),
                Description = ReadStringFromRecord(gift, "Description"),
                IsActive = ReadBoolFromRecord(gift, "IsActive", true),
                SortOrder = ReadIntFromRecord(gift, "SortOrder", 0),
                CreditWalletItem = new
                {
                    Id = ReadGuidFromRecord(creditItem, "Id"),
                    Name = ReadStringFromRecord(creditItem, "Name"),
                    Sku = ReadStringFromRecord(creditItem, "Sku"),
                    ValueAmount = ReadDecimalFromRecord(creditItem, "ValueAmount"),
                    IsActive = ReadBoolFromRecord(creditItem, "IsActive", true),
                    SortOrder = ReadIntFromRecord(creditItem, "SortOrder", 0)
                }
            });
        }

        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED.GetAPIResult(result);
    }
#endif

    /// <summary>
    /// Lists gift trigger names declared in the manifest <c>Triggers</c> array.
    /// </summary>
    public Task<APIResult> ListGiftTriggers(object? obj)
    {
        // The list is built from the manifest alone with no database access, which is why the
        // result is wrapped in Task.FromResult.
        var list = new List<object>();
        // Names are deduplicated without regard to case and the first occurrence wins, so a later
        // "SignUp" after "signup" is dropped along with its metadata. Triggers with a blank
        // resolved name are skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var trigger in GetManifestGiftTriggers())
        {
            var resolved = trigger.ResolvedName;
            if (string.IsNullOrWhiteSpace(resolved) || !seen.Add(resolved))
            {
                continue;
            }

            // Blank Value, Label and I18n become null, while a blank Action becomes an empty
            // string, so Action is always a string in the reply.
            var value = string.IsNullOrWhiteSpace(trigger.Value) ? null : trigger.Value.Trim();
            var label = string.IsNullOrWhiteSpace(trigger.Label) ? null : trigger.Label.Trim();
            var i18n = string.IsNullOrWhiteSpace(trigger.I18n) ? null : trigger.I18n.Trim();

            list.Add(new
            {
                Name = resolved,
                Action = string.IsNullOrWhiteSpace(trigger.Action) ? "" : trigger.Action.Trim(),
                Value = value,
                Label = label,
                I18n = i18n
            });
        }

        return Task.FromResult(DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_GIFT_TRIGGERS_LOADED.GetAPIResult(list));
    }
}
