/*
 * Implements the wallet catalogue's admin and query actions. It covers wallets, their items, each
 * item's payment-gateway mappings and gifts, plus a store catalogue and a bridge-purchase lookup.
 * Each public action deserializes its loosely typed request, validates required fields, and runs
 * database actions through the component context. It then re-reads the affected rows so the caller
 * gets the stored state rather than the request echo. Wallet codes are trimmed and lowercased
 * before they are stored or matched. Rows travel as string-keyed dictionaries, and the static Read
 * helpers turn their loosely typed values into numbers and flags.
 */
using System.Globalization;
using System.Text.Json;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Reads an optional whole number from a record or context dictionary. A missing key, a null
    /// value or text that does not parse yields null rather than zero. Boxed long and int values
    /// are returned directly. A decimal is cast, so 12.9 becomes 12 and -3.7 becomes -3. Any other
    /// type goes through its ToString form and must parse as an invariant-culture integer: "42"
    /// works, but "4.2" or "1,000" gives null.
    /// </summary>
    private static long? ReadLong(Dictionary<string, object?> context, string key)
    {
        if (!context.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        if (value is long longValue)
        {
            return longValue;
        }

        if (value is int intValue)
        {
            return intValue;
        }

        // Casting a decimal to long throws OverflowException when the value is outside the long
        // range, so such input does not fall through to null.
        if (value is decimal decimalValue)
        {
            return (long)decimalValue;
        }

        if (long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Missing, null or unparseable values all read as false, so callers cannot tell an absent flag
    /// from an explicit false. Text accepted by bool.TryParse, such as "True" or "false" in any
    /// case, is honoured.
    /// </summary>
    private static bool ReadBoolFromContext(Dictionary<string, object?> context, string key)
    {
        if (!context.TryGetValue(key, out var value) || value is null)
        {
            return false;
        }

        if (value is bool boolValue)
        {
            return boolValue;
        }

        // Both conditions must hold: "yes" fails to parse and gives false, and "False" parses to
        // false.
        return bool.TryParse(value.ToString(), out var parsed) && parsed;
    }

    /// <summary>
    /// Reads a money-style amount and defaults to 0 when the key is missing, the value is null or
    /// the value cannot be parsed. As a result, a broken value cannot be told apart from a real
    /// zero amount.
    /// </summary>
    private static decimal ReadDecimal(Dictionary<string, object?> record, string key)
    {
        if (!record.TryGetValue(key, out var value) || value is null)
        {
            return 0m;
        }

        if (value is decimal decimalValue)
        {
            return decimalValue;
        }

        // Converting a double or float to decimal throws OverflowException for NaN, infinity or
        // magnitudes beyond the decimal range, and keeps only about the float's own precision.
        if (value is double doubleValue)
        {
            return (decimal)doubleValue;
        }

        if (value is float floatValue)
        {
            return (decimal)floatValue;
        }

        if (value is int intValue)
        {
            return intValue;
        }

        if (value is long longValue)
        {
            return longValue;
        }

        // NumberStyles.Number with the invariant culture accepts forms such as "1,234.50" and
        // "-5". Currency symbols and exponents such as "1e3" are rejected, and those return 0.
        if (!decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
        {
            return 0m;
        }

        return parsed;
    }

    /// <summary>
    /// Classifies a failed database result as a uniqueness conflict by searching the error code,
    /// message and extra information for "unique" or "duplicate", ignoring case. Null parts
    /// interpolate as empty text, so a result with no error details returns false.
    /// </summary>
    private static bool IsUniqueViolation(APIResult result)
    {
        var text = $"{result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}";
        return text.Contains("unique", StringComparison.OrdinalIgnoreCase) || text.Contains("duplicate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With no request, or no ActiveOnly value, only active wallets are listed. An explicit false
    /// lists inactive wallets too.
    /// </summary>
    public async Task<APIResult> ListWallets(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.ListWalletsModel>(obj);
        var activeOnly = request?.ActiveOnly ?? true;
        var rows = await ListWalletRecordsAsync(activeOnly);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(rows);
    }

    /// <summary>
    /// Adds a wallet after checking that its normalized code is not taken. The check and the insert
    /// are separate calls, so uniqueness rests on that lookup unless the store enforces it itself.
    /// </summary>
    public async Task<APIResult> CreateWallet(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.UpsertWalletModel>(obj);
        if (request is null || string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Code and Name required");
        }

        // Codes are stored trimmed and lowercased, so " Gold " and "gold" are the same wallet.
        // Update and delete apply the same normalization before matching.
        var code = request.Code.Trim().ToLowerInvariant();
        var existing = await FindWalletByCodeAsync(code);
        if (existing is not null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Wallet code already exists");
        }

        var insertRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
                Data = new Dictionary<string, object?>
                {
                    ["Code"] = code,
                    ["Name"] = request.Name.Trim(),
                    ["IsActive"] = request.IsActive ?? true,
                    ["SortOrder"] = request.SortOrder ?? 0
                }
            }
        };

        // A failed insert result is returned unchanged, so the caller sees the database provider's
        // own error instead of a wallet error code.
        var inserted = await _componentContext.Actions.RunAction(insertRecord);
        if (!inserted.Success)
        {
            return inserted;
        }

        // Re-reads the wallet by code so the response carries the stored row, including its
        // generated Id, rather than the submitted fields.
        var created = await FindWalletByCodeAsync(code);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED.GetAPIResult(created);
    }

    /// <summary>
    /// Overwrites Name, IsActive and SortOrder of the wallet matched by normalized code. The code
    /// itself cannot be changed here, because it is only used as the filter.
    /// </summary>
    public async Task<APIResult> UpdateWallet(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.UpsertWalletModel>(obj);
        if (request is null || string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Code and Name required");
        }

        // No existence check is made before the update. An unknown code leads to whatever the
        // provider does with a filter that matches nothing, and the re-read then returns null as
        // the payload.
        var code = request.Code.Trim().ToLowerInvariant();
        // IsActive and SortOrder fall back to true and 0 when omitted, so an update that leaves
        // them out resets them rather than keeping the stored values.
        var updateRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecord,
            Data = new UpdateRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
                Data = new Dictionary<string, object?>
                {
                    ["Name"] = request.Name.Trim(),
                    ["IsActive"] = request.IsActive ?? true,
                    ["SortOrder"] = request.SortOrder ?? 0
                },
                Query = new GetRecordsModel
                {
                    Where = new Dictionary<string, object?> { ["Code"] = code },
                    Select = ["Id"],
                    IncludeTotal = false,
                    Paging = false
                }
            }
        };

        var updated = await _componentContext.Actions.RunAction(updateRecord);
        if (!updated.Success)
        {
            return updated;
        }

        var row = await FindWalletByCodeAsync(code);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED.GetAPIResult(row);
    }

    /// <summary>
    /// Removes a wallet in dependency order. It refuses while any gift still points at the wallet,
    /// deletes every item of the wallet one record at a time, and finally deletes the wallet row by
    /// code. A failure part-way returns early, which can leave some items already deleted.
    /// </summary>
    public async Task<APIResult> DeleteWallet(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.DeleteWalletModel>(obj);
        if (request is null || string.IsNullOrWhiteSpace(request.Code))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Code required");
        }

        var code = request.Code.Trim().ToLowerInvariant();
        var item = await FindWalletByCodeAsync(code);
        if (item is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        // The wallet's Id, not its code, links gifts and items, so it is read from the found
        // record before counting or listing children.
        var walletId = ReadGuidFromRecord(item, "Id");
        var giftCountResult = await CountGiftsForWalletAsync(walletId);
        if (!giftCountResult.Success)
        {
            return giftCountResult;
        }

        // The count is read from the "Count" key of the result's data dictionary. If the data is
        // not that dictionary type, an empty dictionary is used, ReadLong gives null, null is not
        // greater than zero and the delete proceeds.
        if (giftCountResult.Success && ReadLong(giftCountResult.Data as Dictionary<string, object> ?? [], "Count") is > 0)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_HAS_LINKED_GIFTS.GetAPIResult("");
        }

        // Re-lists the wallet's items after each batch and stops as soon as none remain. A listing
        // that returns only part of the rows per call is drained over several passes, but the loop
        // is capped at 50 passes.
        for (var page = 0; page < 50; page++)
        {
            // Passing false lists inactive items too, so hidden items are deleted as well and no
            // item row is left pointing at the removed wallet.
            var rows = await ListWalletItemRecordsAsync(walletId, false);
            if (rows.Count == 0)
            {
                break;
            }

            // Each item is deleted by its own Id, one database call per item, and the first failed
            // delete aborts the whole operation with that result.
            foreach (var row in rows)
            {
                var itemId = ReadGuidFromRecord(row, "Id");
                var deleteItem = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecord,
                    Data = new DeleteRecordModel
                    {
                        Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                        Query = new GetRecordsModel
                        {
                            Where = new Dictionary<string, object?> { ["Id"] = itemId },
                            Select = ["Id"],
                            IncludeTotal = false,
                            Paging = false
                        }
                    }
                };
                var deletedItem = await _componentContext.Actions.RunAction(deleteItem);
                if (!deletedItem.Success)
                {
                    return deletedItem;
                }
            }
        }

        // The wallet row is deleted only after all items are gone, and it is matched by normalized
        // code rather than by Id.
        var deleteWallet = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecord,
            Data = new DeleteRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
                Query = new GetRecordsModel
                {
                    Where = new Dictionary<string, object?> { ["Code"] = code },
                    Select = ["Id"],
                    IncludeTotal = false,
                    Paging = false
                }
            }
        };

        var deleted = await _componentContext.Actions.RunAction(deleteWallet);
        if (!deleted.Success)
        {
            return deleted;
        }

        // The response echoes only the normalized code, since the row no longer exists to be
        // re-read.
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_DELETED.GetAPIResult(new
        {
            code
        });
    }

    /// <summary>
    /// Lists the items of one wallet, by default only the active ones. The wallet is found by code
    /// first, and its Id then filters the item rows.
    /// </summary>
    public async Task<APIResult> ListWalletItems(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.ListWalletItemsModel>(obj);
        if (request is null || string.IsNullOrWhiteSpace(request.WalletCode))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletCode");
        }

        // The code is trimmed here but not lowercased before the lookup, so how mixed-case input
        // matches depends on FindWalletByCodeAsync.
        var wallet = await FindWalletByCodeAsync(request.WalletCode.Trim());
        if (wallet is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        var walletId = ReadGuidFromRecord(wallet, "Id");
        var activeOnly = request.ActiveOnly ?? true;
        var rows = await ListWalletItemRecordsAsync(walletId, activeOnly);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS_LOADED.GetAPIResult(rows);
    }

    /// <summary>
    /// Inserts an item under the wallet found by code, stores Sku as empty text when omitted, and
    /// requires a positive ValueAmount.
    /// </summary>
    public async Task<APIResult> CreateWalletItem(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.UpsertWalletItemModel>(obj);
        if (request is null || string.IsNullOrWhiteSpace(request.WalletCode) || string.IsNullOrWhiteSpace(request.Name))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletCode and Name required");
        }

        // A zero or negative amount is rejected before any database call, for example ValueAmount
        // 0 or -5.
        if (request.ValueAmount <= 0)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID.GetAPIResult();
        }

        var wallet = await FindWalletByCodeAsync(request.WalletCode.Trim());
        if (wallet is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        var walletId = ReadGuidFromRecord(wallet, "Id");
        var insertRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                Data = new Dictionary<string, object?>
                {
                    ["Wallet"] = walletId,
                    ["Name"] = request.Name.Trim(),
                    ["Sku"] = request.Sku?.Trim() ?? "",
                    ["ValueAmount"] = request.ValueAmount,
                    ["IsActive"] = request.IsActive ?? true,
                    ["SortOrder"] = request.SortOrder ?? 0
                }
            }
        };

        var inserted = await _componentContext.Actions.RunAction(insertRecord);
        if (!inserted.Success)
        {
            return inserted;
        }

        // The new row is identified by listing all of the wallet's items and taking the first
        // whose Name matches the trimmed request name, ignoring case. If two items share a name,
        // the one returned may not be the one just inserted.
        var itemRow = (await ListWalletItemRecordsAsync(walletId, false))
            .FirstOrDefault(row => string.Equals(ReadStringFromRecord(row, "Name"), request.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED.GetAPIResult(itemRow);
    }

    /// <summary>
    /// Updates one item, matched by both ItemId and the owning wallet's Id. An item cannot be
    /// edited through a different wallet's code.
    /// </summary>
    public async Task<APIResult> UpdateWalletItem(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.UpsertWalletItemModel>(obj);
        if (request is null || request.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(request.WalletCode) || string.IsNullOrWhiteSpace(request.Name))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("ItemId, WalletCode, Name required");
        }

        if (request.ValueAmount <= 0)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID.GetAPIResult();
        }

        // Resolving the wallet first both validates the code and supplies the Id that scopes the
        // update filter.
        var wallet = await FindWalletByCodeAsync(request.WalletCode.Trim());
        if (wallet is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        var walletId = ReadGuidFromRecord(wallet, "Id");
        // Omitted Sku, IsActive and SortOrder are written as empty text, true and 0, so a partial
        // request overwrites those columns.
        var updateRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecord,
            Data = new UpdateRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                Data = new Dictionary<string, object?>
                {
                    ["Name"] = request.Name.Trim(),
                    ["Sku"] = request.Sku?.Trim() ?? "",
                    ["ValueAmount"] = request.ValueAmount,
                    ["IsActive"] = request.IsActive ?? true,
                    ["SortOrder"] = request.SortOrder ?? 0
                },
                Query = new GetRecordsModel
                {
                    Where = new Dictionary<string, object?>
                    {
                        ["Id"] = request.ItemId,
                        ["Wallet"] = walletId
                    },
                    Select = ["Id"],
                    IncludeTotal = false,
                    Paging = false
                }
            }
        };

        var updated = await _componentContext.Actions.RunAction(updateRecord);
        if (!updated.Success)
        {
            return updated;
        }

        // The saved row is found among all of the wallet's items, active or not, by Id. If the
        // filter matched nothing, this is null.
        var row = (await ListWalletItemRecordsAsync(walletId, false))
            .FirstOrDefault(record => ReadGuidFromRecord(record, "Id") == request.ItemId);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED.GetAPIResult(row);
    }

    /// <summary>
    /// Deletes one item, but only when it belongs to the wallet named by code, because the delete
    /// filter combines Id and Wallet.
    /// </summary>
    public async Task<APIResult> DeleteWalletItem(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.DeleteWalletItemModel>(obj);
        if (request is null || string.IsNullOrWhiteSpace(request.WalletCode) || request.ItemId == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletCode and ItemId required");
        }

        var wallet = await FindWalletByCodeAsync(request.WalletCode.Trim());
        if (wallet is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        var walletId = ReadGuidFromRecord(wallet, "Id");
        // Only this item row is deleted here. Its payment-gateway mappings are not removed in this
        // method.
        var deleteRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecord,
            Data = new DeleteRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                Query = new GetRecordsModel
                {
                    Where = new Dictionary<string, object?>
                    {
                        ["Id"] = request.ItemId,
                        ["Wallet"] = walletId
                    },
                    Select = ["Id"],
                    IncludeTotal = false,
                    Paging = false
                }
            }
        };

        var deleted = await _componentContext.Actions.RunAction(deleteRecord);
        if (!deleted.Success)
        {
            return deleted;
        }

        // The echoed wallet code is normalized the same way stored codes are, and the Id is sent
        // as text.
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_DELETED.GetAPIResult(new
        {
            walletCode = request.WalletCode.Trim().ToLowerInvariant(),
            itemId = request.ItemId.ToString()
        });
    }

    /// <summary>
    /// Returns every gateway mapping stored for one item. Unlike the catalogue, it does not call
    /// the overload that takes the extra true argument.
    /// </summary>
    public async Task<APIResult> ListWalletItemPaymentGateways(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.ListWalletItemPaymentGatewaysModel>(obj);
        if (request is null || request.ItemId == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("ItemId required");
        }

        var rows = await ListWalletItemPaymentGatewayRecordsAsync(request.ItemId);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS_LOADED.GetAPIResult(rows);
    }

    /// <summary>
    /// Links an item to a payment gateway and product id, after checking that the item exists and
    /// that no mapping with the same item, gateway name and product id is already stored.
    /// </summary>
    public async Task<APIResult> CreateWalletItemPaymentGateway(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.UpsertWalletItemPaymentGatewayModel>(obj);
        if (request is null || request.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(request.GatewayName))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("ItemId and GatewayName required");
        }

        if (!await WalletItemExistsAsync(request.ItemId))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND.GetAPIResult();
        }

        // A missing product id is stored as empty text, so two mappings for the same gateway
        // without product ids count as duplicates.
        var productId = request.ProductId?.Trim() ?? "";
        var gatewayName = request.GatewayName.Trim();
        // This lookup is the only duplicate guard shown. Two concurrent creates can both pass it
        // before either insert runs.
        if (await FindWalletItemMappingAsync(request.ItemId, gatewayName, productId) is not null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAY_DUPLICATE.GetAPIResult();
        }

        var insertRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                Data = new Dictionary<string, object?>
                {
                    ["WalletItem"] = request.ItemId,
                    ["GatewayName"] = gatewayName,
                    ["ProductId"] = productId,
                    ["AllowedPlatforms"] = request.AllowedPlatforms?.Trim() ?? "",
                    ["IsActive"] = request.IsActive ?? true,
                    ["SortOrder"] = request.SortOrder ?? 0
                }
            }
        };

        var inserted = await _componentContext.Actions.RunAction(insertRecord);
        if (!inserted.Success)
        {
            return inserted;
        }

        // The response is the item's full mapping list after the insert, not only the new row.
        var rows = await ListWalletItemPaymentGatewayRecordsAsync(request.ItemId);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAY_SAVED.GetAPIResult(rows);
    }

    /// <summary>
    /// Edits a mapping's ProductId, AllowedPlatforms, IsActive and SortOrder. GatewayName is
    /// required in the request, but it is not among the written fields.
    /// </summary>
    public async Task<APIResult> UpdateWalletItemPaymentGateway(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.UpsertWalletItemPaymentGatewayModel>(obj);
        if (request is null || request.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(request.GatewayName))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("ItemId and GatewayName required");
        }

        if (!await WalletItemExistsAsync(request.ItemId))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND.GetAPIResult();
        }

        // The mapping must be among the item's own mappings, matched by MappingId, before any
        // update is sent.
        var existing = (await ListWalletItemPaymentGatewayRecordsAsync(request.ItemId))
            .FirstOrDefault(row => ReadGuidFromRecord(row, "Id") == request.MappingId);
        if (existing is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAY_NOT_FOUND.GetAPIResult();
        }

        // With an empty MappingId the lookup above has already failed, so a request without
        // MappingId gets the mapping-not-found error rather than this message.
        if (request.MappingId == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("MappingId required");
        }

        // This uses the same two-key filter as delete, Id plus WalletItem, so a mapping can only
        // be changed through the item it belongs to.
        var updateRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecord,
            Data = new UpdateRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                Data = new Dictionary<string, object?>
                {
                    ["ProductId"] = request.ProductId?.Trim() ?? "",
                    ["AllowedPlatforms"] = request.AllowedPlatforms?.Trim() ?? "",
                    ["IsActive"] = request.IsActive ?? true,
                    ["SortOrder"] = request.SortOrder ?? 0
                },
                Query = new GetRecordsModel
                {
                    Where = new Dictionary<string, object?>
                    {
                        ["Id"] = request.MappingId,
                        ["WalletItem"] = request.ItemId
                    },
                    Select = ["Id"],
                    IncludeTotal = false,
                    Paging = false
                }
            }
        };

        var updated = await _componentContext.Actions.RunAction(updateRecord);
        if (!updated.Success)
        {
            return updated;
        }

        var rows = await ListWalletItemPaymentGatewayRecordsAsync(request.ItemId);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAY_SAVED.GetAPIResult(rows);
    }

    /// <summary>
    /// Deletes one mapping by MappingId and ItemId together, without a prior existence check. Both
    /// ids must be non-empty.
    /// </summary>
    public async Task<APIResult> DeleteWalletItemPaymentGateway(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.DeleteWalletItemPaymentGatewayModel>(obj);
        if (request is null || request.MappingId == Guid.Empty || request.ItemId == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("MappingId and ItemId required");
        }

        // If the pair matches nothing, the outcome depends on how the provider treats an empty
        // match. The success response echoes the ids either way.
        var deleteRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecord,
            Data = new DeleteRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                Query = new GetRecordsModel
                {
                    Where = new Dictionary<string, object?>
                    {
                        ["Id"] = request.MappingId,
                        ["WalletItem"] = request.ItemId
                    },
                    Select = ["Id"],
                    IncludeTotal = false,
                    Paging = false
                }
            }
        };

        var deleted = await _componentContext.Actions.RunAction(deleteRecord);
        if (!deleted.Success)
        {
            return deleted;
        }

        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAY_DELETED.GetAPIResult(new
        {
            itemId = request.ItemId.ToString(),
            mappingId = request.MappingId.ToString()
        });
    }

    /// <summary>
    /// Builds the storefront list for one platform. For every active item of every active wallet,
    /// it makes one entry per active gateway mapping allowed on that platform. It then keeps one
    /// entry per product key and orders the survivors by combined sort order.
    /// </summary>
    public async Task<APIResult> ListStoreCatalog(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.ListStoreCatalogModel>(obj);
        // The platform is normalized once and then used for both the AllowedPlatforms filtering
        // and the preferred-gateway tie-break below.
        var platform = NormalizePlatform(request?.Platform);
        // This runs one query per wallet plus one per item, so the number of database calls grows
        // with the catalogue size.
        var walletRows = await ListWalletRecordsAsync(true);

        var entries = new List<StoreCatalogEntry>();
        foreach (var wallet in walletRows)
        {
            var walletId = ReadGuidFromRecord(wallet, "Id");
            var walletCode = ReadStringFromRecord(wallet, "Code");
            var walletName = ReadStringFromRecord(wallet, "Name");
            var items = await ListWalletItemRecordsAsync(walletId, true);

            foreach (var item in items)
            {
                var itemId = ReadGuidFromRecord(item, "Id");
                var mappings = await ListWalletItemPaymentGatewayRecordsAsync(itemId, true);
                var allowedMappings = mappings
                    .Where(mapping => PlatformAllowed(mapping, platform))
                    .ToList();
                // Items with no mapping usable on this platform are left out of the catalogue
                // entirely.
                if (allowedMappings.Count == 0)
                {
                    continue;
                }

                // The item's Sku, or the wallet code when the Sku is blank, becomes the fallback
                // identifier. It serves both as the catalogue Sku when a mapping has no product id
                // and as the grouping key.
                var skuFallback = ReadStringFromRecord(item, "Sku").Trim();
                if (skuFallback.Length == 0)
                {
                    skuFallback = walletCode;
                }

                foreach (var mapping in allowedMappings)
                {
                    var gatewayName = ReadStringFromRecord(mapping, "GatewayName");
                    var linkedProductId = ReadStringFromRecord(mapping, "ProductId").Trim();
                    // A mapping's own product id wins. For example, product id "coins_100" gives
                    // CatalogSku "coins_100", and a blank product id on item Sku "gold-s" gives
                    // "gold-s".
                    var catalogSku = linkedProductId.Length > 0 ? linkedProductId : skuFallback;
                    // SortOrder combines item and mapping order as item times 1000 plus mapping,
                    // so item 3 with mapping 7 gives 3007. If either stored value is missing, the
                    // sum is null, and nulls sort before any number.
                    entries.Add(new StoreCatalogEntry
                    {
                        WalletCode = walletCode,
                        WalletName = walletName,
                        WalletItemSku = skuFallback,
                        WalletItemName = ReadStringFromRecord(item, "Name"),
                        ValueAmount = ReadDecimal(item, "ValueAmount"),
                        GatewayName = gatewayName,
                        ProductId = linkedProductId,
                        CatalogSku = catalogSku,
                        AllowedPlatforms = ReadStringFromRecord(mapping, "AllowedPlatforms"),
                        SuccessRetryAllowed = ReadBoolFromRecord(mapping, "SuccessRetryAllowed", gatewayName, true),
                        FailureRetryAllowed = ReadBoolFromRecord(mapping, "FailureRetryAllowed", gatewayName, false),
                        GatewayDisplayPriority = ReadLong(mapping, "GatewayDisplayPriority"),
                        ClickStripeUrl = ReadStringFromRecord(mapping, "ClickStripeUrl"),
                        ClickNowPaymentsInvoiceUrl = ReadStringFromRecord(mapping, "ClickNowPaymentsInvoiceUrl"),
                        ClickPaypalOrderUrl = ReadStringFromRecord(mapping, "ClickPaypalOrderUrl"),
                        ClickMyFatoorahInvoiceUrl = ReadStringFromRecord(mapping, "ClickMyFatoorahInvoiceUrl"),
                        ClickRevenueCatCheckoutUrl = ReadStringFromRecord(mapping, "ClickRevenueCatCheckoutUrl"),
                        SortOrder = ReadLong(item, "SortOrder") * 1000 + ReadLong(mapping, "SortOrder")
                    });
                }
            }
        }

        // Entries sharing a product key collapse to one. The key is the product id when set,
        // otherwise the fallback Sku, compared case-sensitively, so "Coins" and "coins" stay
        // separate.
        var grouped = entries
            .GroupBy(entry => string.IsNullOrWhiteSpace(entry.ProductId) ? entry.WalletItemSku : entry.ProductId, StringComparer.Ordinal)
            .Select(group =>
            {
                // Within a group, any entry with a non-zero display priority beats those without
                // one. Lower priorities win among them, then the platform's preferred gateway,
                // then the lowest SortOrder. For example, on Android with Stripe and RevenueCat
                // both at priority 0, RevenueCat wins, but if Stripe has priority 2, Stripe wins.
                var sorted = group
                    .OrderByDescending(entry => (entry.GatewayDisplayPriority ?? 0) != 0)
                    .ThenBy(entry => entry.GatewayDisplayPriority)
                    .ThenByDescending(entry => string.Equals(entry.GatewayName, PreferredGatewayForPlatform(platform), StringComparison.OrdinalIgnoreCase))
                    .ThenBy(entry => entry.SortOrder)
                    .ToList();
                // A group always has at least one entry, so taking the first element cannot fail.
                return sorted[0];
            })
            .OrderBy(entry => entry.SortOrder)
            .ToList();

        // Each surviving entry is flattened into a dictionary. The outward keys "Sku", "Name" and
        // "Amount" carry CatalogSku, WalletItemName and ValueAmount.
        var catalog = grouped.Select(entry => new Dictionary<string, object?>
        {
            ["Sku"] = entry.CatalogSku,
            ["WalletCode"] = entry.WalletCode,
            ["WalletName"] = entry.WalletName,
            ["WalletItemSku"] = entry.WalletItemSku,
            ["Name"] = entry.WalletItemName,
            ["Amount"] = entry.ValueAmount,
            ["GatewayName"] = entry.GatewayName,
            ["ProductId"] = entry.ProductId,
            ["AllowedPlatforms"] = entry.AllowedPlatforms,
            ["SuccessRetryAllowed"] = entry.SuccessRetryAllowed,
            ["FailureRetryAllowed"] = entry.FailureRetryAllowed,
            ["GatewayDisplayPriority"] = entry.GatewayDisplayPriority,
            ["ClickStripeUrl"] = entry.ClickStripeUrl,
            ["ClickNowPaymentsInvoiceUrl"] = entry.ClickNowPaymentsInvoiceUrl,
            ["ClickPaypalOrderUrl"] = entry.ClickPaypalOrderUrl,
            ["ClickMyFatoorahInvoiceUrl"] = entry.ClickMyFatoorahInvoiceUrl,
            ["ClickRevenueCatCheckoutUrl"] = entry.ClickRevenueCatCheckoutUrl,
            ["SortOrder"] = entry.SortOrder
        }).ToList();

        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED.GetAPIResult(catalog);
    }

    /// <summary>
    /// Picks one mapping for a platform from a list: the first allowed mapping on the preferred
    /// gateway, otherwise the first allowed one, or null when none is allowed. The list order
    /// decides among equals.
    /// </summary>
    private static Dictionary<string, object?>? SelectCatalogMapping(List<Dictionary<string, object?>> mappings, string? platform)
    {
        var allowed = mappings.Where(row => PlatformAllowed(row, platform)).ToList();
        if (allowed.Count == 0)
        {
            return null;
        }

        var preferredGateway = PreferredGatewayForPlatform(platform);
        return allowed.FirstOrDefault(row => string.Equals(ReadStringFromRecord(row, "GatewayName"), preferredGateway, StringComparison.OrdinalIgnoreCase))
               ?? allowed[0];
    }

    /// <summary>
    /// Android and iOS, in any case, prefer "RevenueCat". Every other value, including null or
    /// unknown platforms, prefers "Stripe".
    /// </summary>
    private static string PreferredGatewayForPlatform(string? platform)
    {
        if (string.Equals(platform, "Android", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(platform, "iOS", StringComparison.OrdinalIgnoreCase))
        {
            return "RevenueCat";
        }

        return "Stripe";
    }

    /// <summary>
    /// Lists gifts filtered by active state and an optional trimmed trigger, then enriches each row
    /// one at a time, which costs one call per gift.
    /// </summary>
    public async Task<APIResult> ListGifts(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.ListGiftsModel>(obj);
        var activeOnly = request?.ActiveOnly ?? true;
        var triggerFilter = request?.Trigger?.Trim();
        var rows = await ListGiftRecordsAsync(activeOnly, triggerFilter);
        // Each row is replaced in place by its enriched form, so the list keeps its original
        // order.
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i] = await EnrichGiftRowAsync(rows[i]);
        }

        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFTS_LOADED.GetAPIResult(rows);
    }

    /// <summary>
    /// Builds the trigger choices from the manifest without touching the database, which is why it
    /// returns a completed task.
    /// </summary>
    public Task<APIResult> ListGiftTriggers(object? obj)
    {
        var triggers = new List<object>();
        // Triggers are de-duplicated by resolved name, ignoring case. The first occurrence wins,
        // and entries with a blank name are skipped.
        var seenFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var trigger in GetManifestGiftTriggers())
        {
            var functionName = trigger.ResolvedName;
            if (string.IsNullOrWhiteSpace(functionName) || !seenFunctions.Add(functionName))
            {
                continue;
            }

            // Blank Label, Value and I18n become null rather than empty text, while a blank Action
            // becomes empty text.
            var label = string.IsNullOrWhiteSpace(trigger.Label) ? null : trigger.Label.Trim();
            var value = string.IsNullOrWhiteSpace(trigger.Value) ? null : trigger.Value.Trim();
            var i18n = string.IsNullOrWhiteSpace(trigger.I18n) ? null : trigger.I18n.Trim();

            triggers.Add(new
            {
                Name = functionName,
                Action = string.IsNullOrWhiteSpace(trigger.Action) ? "" : trigger.Action.Trim(),
                Value = value,
                Label = label,
                I18n = i18n
            });
        }

        return Task.FromResult(SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_TRIGGERS_LOADED.GetAPIResult(triggers));
    }

    /// <summary>
    /// Inserts a gift tied to a wallet resolved from either an id or a code, requires a positive
    /// CreditAmount and stores the normalized trigger, or empty text when none is given.
    /// </summary>
    public async Task<APIResult> CreateGift(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.UpsertGiftModel>(obj);
        if (request is null || string.IsNullOrWhiteSpace(request.Name))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Name required");
        }

        if (request.CreditAmount <= 0)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID.GetAPIResult();
        }

        // The resolver returns an error result paired with a nullable id. A failed result or a
        // null id ends the request with that result.
        var (walletError, walletId) = await ResolveGiftWalletIdAsync(request.Wallet, request.WalletCode);
        if (!walletError.Success || walletId is null)
        {
            return walletError;
        }

        // A null normalized trigger is stored as empty text.
        var normalizedTrigger = NormalizeGiftTrigger(request.Trigger);

        var insertRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_GIFTS",
                Data = new Dictionary<string, object?>
                {
                    ["Name"] = request.Name.Trim(),
                    ["Wallet"] = walletId.Value,
                    ["CreditAmount"] = request.CreditAmount,
                    ["Trigger"] = normalizedTrigger ?? "",
                    ["IsActive"] = request.IsActive ?? true,
                    ["SortOrder"] = request.SortOrder ?? 0
                }
            }
        };

        var result = await _componentContext.Actions.RunAction(insertRecord);
        if (!result.Success)
        {
            return result;
        }

        // All gifts, active or not, are re-read to find the inserted row, since the insert result
        // is not used to locate it.
        var allRows = await ListGiftRecordsAsync(false, null);
        // The match is by wallet and exact trimmed name. When several gifts match, the one with
        // the greatest CreatedOn text is taken, so the choice relies on CreatedOn text sorting in
        // time order.
        var created = allRows
            .Where(row => ReadGuidFromRecord(row, "Wallet") == walletId.Value
                          && string.Equals(ReadStringFromRecord(row, "Name"), request.Name.Trim(), StringComparison.Ordinal))
            .OrderByDescending(row => ReadStringFromRecord(row, "CreatedOn"))
            .FirstOrDefault();

        // If no matching row is found, the raw insert result data is returned, without enrichment.
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED.GetAPIResult(
            created is not null ? await EnrichGiftRowAsync(created) : result.Data);
    }

    /// <summary>
    /// Rewrites every gift field on the row with the given Id, re-resolving the wallet and
    /// renormalizing the trigger exactly as creation does.
    /// </summary>
    public async Task<APIResult> UpdateGift(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.UpsertGiftModel>(obj);
        if (request is null || request.Id is null || request.Id == Guid.Empty || string.IsNullOrWhiteSpace(request.Name))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id and Name required");
        }

        if (request.CreditAmount <= 0)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID.GetAPIResult();
        }

        // The wallet is resolved again on every update, so a gift can be moved to another wallet.
        // Omitted IsActive and SortOrder reset to true and 0.
        var (walletError, walletId) = await ResolveGiftWalletIdAsync(request.Wallet, request.WalletCode);
        if (!walletError.Success || walletId is null)
        {
            return walletError;
        }

        var normalizedTrigger = NormalizeGiftTrigger(request.Trigger);

        var updateRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecord,
            Data = new UpdateRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_GIFTS",
                Data = new Dictionary<string, object?>
                {
                    ["Name"] = request.Name.Trim(),
                    ["Wallet"] = walletId.Value,
                    ["CreditAmount"] = request.CreditAmount,
                    ["Trigger"] = normalizedTrigger ?? "",
                    ["IsActive"] = request.IsActive ?? true,
                    ["SortOrder"] = request.SortOrder ?? 0
                },
                Query = new GetRecordsModel
                {
                    Where = new Dictionary<string, object?> { ["Id"] = request.Id.Value },
                    Select = ["Id"],
                    IncludeTotal = false,
                    Paging = false
                }
            }
        };

        var updated = await _componentContext.Actions.RunAction(updateRecord);
        if (!updated.Success)
        {
            return updated;
        }

        // The row is re-read by Id and enriched. If it cannot be found, the update result's data
        // is returned instead.
        var row = await FindGiftRecordByIdAsync(request.Id.Value);
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED.GetAPIResult(
            row is not null ? await EnrichGiftRowAsync(row) : updated.Data);
    }

    /// <summary>
    /// Deletes a gift by Id after confirming it exists, so an unknown Id gives gift-not-found
    /// rather than a provider result.
    /// </summary>
    public async Task<APIResult> DeleteGift(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<Models.DeleteGiftModel>(obj);
        if (request is null || request.Id == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id required");
        }

        // This existence check is what separates not-found from a successful delete that matched
        // nothing.
        var existing = await FindGiftRecordByIdAsync(request.Id);
        if (existing is null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND.GetAPIResult();
        }

        var deleteRecord = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecord,
            Data = new DeleteRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_GIFTS",
                Query = new GetRecordsModel
                {
                    Where = new Dictionary<string, object?> { ["Id"] = request.Id },
                    Select = ["Id"],
                    IncludeTotal = false,
                    Paging = false
                }
            }
        };

        var deleted = await _componentContext.Actions.RunAction(deleteRecord);
        if (!deleted.Success)
        {
            return deleted;
        }

        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_DELETED.GetAPIResult(new
        {
            id = request.Id.ToString()
        });
    }

    /// <summary>
    /// Accepts one or more comma-separated product ids and returns the bridge context of the first
    /// one that resolves for the gateway, which defaults to "Stripe". Blank entries are dropped and
    /// spaces trimmed, so "a, ,b" tries "a" then "b". Null or blank input returns null immediately.
    /// </summary>
    private async Task<BridgePurchaseContext?> ResolveBridgePurchaseAsync(string? productIdRaw, string gatewayName = "Stripe")
    {
        if (string.IsNullOrWhiteSpace(productIdRaw))
        {
            return null;
        }

        // The ids are tried in the given order, and the first match ends the search. Later ids are
        // only queried when the earlier ones found nothing.
        foreach (var productId in productIdRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = await ResolveBridgeForProductIdAsync(productId, gatewayName);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }
}
