/*
 * Manages the wallet catalog and the sellable items inside each wallet through the generic
 * database provider. Wallets are keyed by a trimmed, lower-cased Code. Most operations first
 * resolve that code to a row through FindWalletByCodeAsync, then use the row's Id for writes or to
 * scope item queries. Creates and wallet updates are followed by a fresh read, so the caller gets
 * the stored row with its generated Id. Item updates and deletes work by item Id alone and return
 * the provider's result directly. The built-in billing wallet is refused for deletion.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp
{
    // ------------------------------------------------------------------
    // Wallets (pools) — catalog only, no organization binding.
    // ------------------------------------------------------------------

    public async Task<APIResult> ListWallets(object? obj)
    {
        // Loads every wallet row, inactive ones included, with paging disabled (Page and PageSize
        // -1). No filter or ordering is applied here.
        try
        {
            var list = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
                    SelectSettings = new SelectSettings { Page = -1, PageSize = -1 }
                }
            });

            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(list.Data);
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> CreateWallet(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<UpsertWalletModel>(obj);
        // Code and Name must both be non-blank. IsActive and SortOrder are optional and are stored
        // as true and 0 when omitted.
        if (request == null || string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Code and Name required");
        }

        // Codes are normalised before both the duplicate check and the insert, so " Gold " and
        // "gold" collide as the same wallet.
        var code = request.Code.Trim().ToLowerInvariant();
        var existing = await FindWalletByCodeAsync(code);
        if (existing != null)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Wallet code already exists");
        }

        var insert = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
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
        });

        if (!insert.Success)
        {
            return insert;
        }

        // The reply does not use the insert result; it reads the row back by code so the response
        // carries the stored Id.
        var walletRow = await FindWalletByCodeAsync(code);
        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED.GetAPIResult(walletRow);
    }

    public async Task<APIResult> UpdateWallet(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<UpsertWalletModel>(obj);
        if (request == null || string.IsNullOrWhiteSpace(request.Code))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Code required");
        }

        // An explicit Id wins; only when it is absent is the wallet located by its normalised
        // code. Code is still required either way, because it is rewritten below and used for the
        // read-back.
        Guid? walletId = request.Id ?? (await FindWalletByCodeAsync(request.Code.Trim().ToLowerInvariant()) is { } found
            ? ReadGuidFromRecord(found, "Id")
            : (Guid?)null);

        if (walletId == null || walletId == Guid.Empty)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        var data = new Dictionary<string, object?>();
        // Only supplied fields are written, so an omitted Name, IsActive or SortOrder keeps its
        // stored value. Code has already passed validation, so it is always written, which lets an
        // update by Id change the wallet's code.
        if (!string.IsNullOrWhiteSpace(request.Code))
        {
            data["Code"] = request.Code.Trim().ToLowerInvariant();
        }
        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            data["Name"] = request.Name.Trim();
        }
        if (request.IsActive != null)
        {
            data["IsActive"] = request.IsActive;
        }
        if (request.SortOrder != null)
        {
            data["SortOrder"] = request.SortOrder;
        }

        var update = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
                Id = walletId.Value,
                Data = data
            }
        });

        if (!update.Success)
        {
            return update;
        }

        // The read-back uses the requested code, which after a code change by Id is the new code.
        // If the lookup finds nothing, the success result carries null.
        var walletRow = await FindWalletByCodeAsync(request.Code.Trim().ToLowerInvariant());
        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED.GetAPIResult(walletRow);
    }

    public async Task<APIResult> DeleteWallet(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<DeleteWalletModel>(obj);
        if (request == null || string.IsNullOrWhiteSpace(request.Code))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Code required");
        }

        // The comparison uses the trimmed code, ignores case and runs before any lookup, so every
        // casing of BillingWalletCode is refused.
        if (string.Equals(request.Code.Trim(), BillingWalletCode, StringComparison.OrdinalIgnoreCase))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("The built-in Dorravel credits wallet cannot be deleted");
        }

        var found = await FindWalletByCodeAsync(request.Code.Trim().ToLowerInvariant());
        if (found == null)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        // The provider's delete result is returned unchanged rather than mapped to a wallet
        // success code. Items that reference the wallet are not touched by this method.
        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
                Id = ReadGuidFromRecord(found, "Id")
            }
        });
    }

    // ------------------------------------------------------------------
    // Wallet items — catalog of sellable units within a wallet.
    // ------------------------------------------------------------------

    public async Task<APIResult> ListWalletItems(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<ListWalletItemsModel>(obj);
        if (request == null || string.IsNullOrWhiteSpace(request.WalletCode))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletCode");
        }

        // The code is only trimmed before this lookup, not lower-cased.
        var wallet = await FindWalletByCodeAsync(request.WalletCode.Trim());
        if (wallet == null)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        var walletId = ReadGuidFromRecord(wallet, "Id");
        // ActiveOnly defaults to true; only an explicit false also lists inactive items.
        var items = await ListWalletItemRecordsAsync(walletId, request.ActiveOnly != false);
        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS_LOADED.GetAPIResult(items);
    }

    public async Task<APIResult> CreateWalletItem(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<UpsertWalletItemModel>(obj);
        if (request == null || string.IsNullOrWhiteSpace(request.WalletCode) || string.IsNullOrWhiteSpace(request.Name))
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletCode and Name required");
        }

        // A zero or negative ValueAmount is rejected before the wallet is even looked up.
        if (request.ValueAmount <= 0)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID.GetAPIResult();
        }

        var wallet = await FindWalletByCodeAsync(request.WalletCode.Trim());
        if (wallet == null)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult();
        }

        // Items point to their wallet by the wallet row's Id, not by its code, so changing a
        // wallet's code keeps its items attached.
        var walletId = ReadGuidFromRecord(wallet, "Id");

        var insert = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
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
        });

        if (!insert.Success)
        {
            return insert;
        }

        // Passing false includes inactive items, so an item created with IsActive false can still
        // be found for the reply. The name match ignores case, and when several items share the
        // name the first one returned is used.
        var items = await ListWalletItemRecordsAsync(walletId, false);
        // Best-effort: find inserted item by name (exact match) for caller convenience.
        var created = items.FirstOrDefault(row => string.Equals(ReadStringFromRecord(row, "Name"), request.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_SAVED.GetAPIResult(created);
    }

    public async Task<APIResult> UpdateWalletItem(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<UpsertWalletItemModel>(obj);
        // Items are addressed only by Id. WalletCode is not read here, so this call never moves an
        // item to another wallet.
        if (request == null || request.Id == null || request.Id == Guid.Empty)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id required");
        }

        var data = new Dictionary<string, object?>();
        // Name and Sku are written whenever they are not null, so an empty string clears them.
        // ValueAmount is written only when positive, so 0 leaves the stored amount unchanged.
        if (request.Name != null)
        {
            data["Name"] = request.Name.Trim();
        }
        if (request.Sku != null)
        {
            data["Sku"] = request.Sku.Trim();
        }
        if (request.ValueAmount > 0)
        {
            data["ValueAmount"] = request.ValueAmount;
        }
        if (request.IsActive != null)
        {
            data["IsActive"] = request.IsActive;
        }
        if (request.SortOrder != null)
        {
            data["SortOrder"] = request.SortOrder;
        }

        // The provider's update result is returned directly; there is no read-back of the item.
        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                Id = request.Id.Value,
                Data = data
            }
        });
    }

    public async Task<APIResult> DeleteWalletItem(object? obj)
    {
        var request = ActionHelper.DeserializeSingleValue<DeleteWalletItemModel>(obj);
        // Id is not nullable on this model, so only the empty Guid is rejected. Whether a row
        // exists is left to the provider's delete.
        if (request == null || request.Id == Guid.Empty)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id required");
        }

        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                Id = request.Id
            }
        });
    }
}
