/*
 * Looks up digital wallet records through the database provider's generic get and update actions,
 * and builds the gift trigger list from the app's package manifest. Each query runs a provider
 * GetRecords action on page 0. ResolveBridgeForProductIdAsync builds its own query; the others go
 * through GetRecordsRequestAsync, which GetRecordsAsync wraps for lists and the Find methods call
 * for one row, taking the first. ResolveBridgeForProductIdAsync walks an external product id
 * through gateway mapping, wallet item and wallet to build a purchase context. Gift triggers come
 * from the manifest when it declares any, otherwise from a built-in catalog whose actions are
 * matched by name to manifest webhooks.
 */
using System.Reflection;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Returns null at the first broken link in the chain: failed search, no active mapping for
    /// this product and gateway, missing or inactive wallet item, missing or inactive wallet, blank
    /// wallet code, or a unit value of zero or less.
    /// </summary>
    private async Task<DigitalWalletApp.BridgePurchaseContext?> ResolveBridgeForProductIdAsync(string productId, string gatewayName = "Stripe")
    {
        var searchAction = DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).GetRecords;
        // Product id and gateway name are matched case-insensitively and only active mappings
        // count; up to five rows are requested but only the first is used.
        GetRecordsModel searchData = new()
        {
            Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
            Parameters =
            [
                new DatabaseQuerySearchItem
                {
                    Name = "ExternalProductId",
                    Condition = AttributeCondition.Equal,
                    Value = productId,
                    CaseSensitive = false
                },
                new DatabaseQuerySearchItem
                {
                    Name = "GatewayName",
                    Condition = AttributeCondition.Equal,
                    Value = gatewayName,
                    CaseSensitive = false
                },
                new DatabaseQuerySearchItem
                {
                    Name = "IsActive",
                    Condition = AttributeCondition.Equal,
                    Value = true,
                    CaseSensitive = false
                }
            ],
            SelectSettings = new SelectSettings { PageSize = 5, Page = 0 }
        };

        // Runs the search directly instead of through GetRecordsRequestAsync because it needs the
        // fixed page size of 5 and no ordering.
        var mappingResult = await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest { Action = searchAction, Data = searchData },
            null);

        if (!mappingResult.Success)
            return null;

        var record = FirstRecord(mappingResult.Data);
        if (record == null)
            return null;

        // The mapping row's WalletItem column holds the id used for the next lookup, and the
        // item's Wallet column holds the id after that.
        var walletItemId = ReadGuidFromRecord(record, "WalletItem");
        var walletItem = await FindWalletItemByIdAsync(walletItemId);
        if (walletItem == null || !ReadBool(walletItem, "IsActive", true))
            return null;

        var walletId = ReadGuidFromRecord(walletItem, "Wallet");
        var wallet = await FindWalletByIdAsync(walletId);
        if (wallet == null || !ReadBool(wallet, "IsActive", true))
            return null;

        var walletCode = ReadStringFromRecord(wallet, "Code");
        if (string.IsNullOrWhiteSpace(walletCode))
            return null;

        // A unit value such as 0 or -1.5 rejects the product, so a context never carries a
        // non-positive amount.
        var unitValueAmount = ReadDecimal(walletItem, "ValueAmount");
        if (unitValueAmount <= 0)
            return null;

        // The null-forgiving operator is justified by the blank check on the code above.
        return new BridgePurchaseContext
        {
            WalletItemId = walletItemId,
            WalletCode = walletCode!,
            ValueAmount = unitValueAmount,
            ExternalProductId = productId
        };
    }

    /// <summary>
    /// Passing null parameters when activeOnly is false lets the query return every wallet, ordered
    /// by SortOrder.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ListWalletRecordsAsync(bool activeOnly)
    {
        List<DatabaseQuerySearchItem>? parameters = null;
        if (activeOnly)
        {
            parameters =
            [
                new DatabaseQuerySearchItem
                {
                    Name = "IsActive",
                    Condition = AttributeCondition.Equal,
                    Value = true,
                    CaseSensitive = false
                }
            ];
        }

        return await GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", parameters, orderBy: "SortOrder");
    }

    private async Task<Dictionary<string, object?>?> FindWalletByCodeAsync(string code)
    {
        // The code is trimmed and lower-cased before the case-insensitive match, so "  Gold " is
        // sent as "gold".
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Code",
                Condition = AttributeCondition.Equal,
                Value = code.Trim().ToLowerInvariant(),
                CaseSensitive = false
            }
        };

        // Asks for a single row; a failed request and an empty result both yield null.
        var result = await GetRecordsRequestAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", parameters, pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    private async Task<Dictionary<string, object?>?> FindWalletByIdAsync(Guid id)
    {
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Id",
                Condition = AttributeCondition.Equal,
                Value = id,
                CaseSensitive = false
            }
        };

        var result = await GetRecordsRequestAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", parameters, pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    /// <summary>
    /// The wallet filter is always applied; the IsActive filter is appended only when activeOnly is
    /// true, so both conditions must hold.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ListWalletItemRecordsAsync(Guid walletId, bool activeOnly)
    {
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Wallet",
                Condition = AttributeCondition.Equal,
                Value = walletId,
                CaseSensitive = false
            }
        };

        if (activeOnly)
        {
            parameters.Add(new DatabaseQuerySearchItem
            {
                Name = "IsActive",
                Condition = AttributeCondition.Equal,
                Value = true,
                CaseSensitive = false
            });
        }

        return await GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS", parameters, orderBy: "SortOrder");
    }

    private async Task<Dictionary<string, object?>?> FindWalletItemByIdAsync(Guid id)
    {
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Id",
                Condition = AttributeCondition.Equal,
                Value = id,
                CaseSensitive = false
            }
        };

        var result = await GetRecordsRequestAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS", parameters, pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    /// <summary>
    /// Same pattern as the wallet item list, but the results are left in provider order because no
    /// orderBy is passed.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ListGatewayMappingRecordsAsync(Guid walletItemId, bool activeOnly)
    {
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "WalletItem",
                Condition = AttributeCondition.Equal,
                Value = walletItemId,
                CaseSensitive = false
            }
        };

        if (activeOnly)
        {
            parameters.Add(new DatabaseQuerySearchItem
            {
                Name = "IsActive",
                Condition = AttributeCondition.Equal,
                Value = true,
                CaseSensitive = false
            });
        }

        return await GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", parameters, null);
    }

    /// <summary>
    /// Looks up one gateway mapping by its Id and returns null if the request fails or finds
    /// nothing.
    /// </summary>
    private async Task<Dictionary<string, object?>?> FindGatewayMappingByIdAsync(Guid id)
    {
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Id",
                Condition = AttributeCondition.Equal,
                Value = id,
                CaseSensitive = false
            }
        };

        var result = await GetRecordsRequestAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", parameters, pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    /// <summary>
    /// Gift trigger catalog from <c>package.obrovik</c> <c>Backend.Triggers</c>, with legacy webhook fallback.
    /// </summary>
    private List<TalteRexComponentTrigger> GetManifestGiftTriggers()
    {
        // Any exception while loading the manifest degrades to the catalog fallback with no
        // webhook actions.
        try
        {
            var package = TryLoadOwnPackageManifest();
            if (package?.Backend == null)
                return ResolveGiftTriggersFallback(null);

            // Triggers declared in the manifest win outright; the fallback is used only when the
            // list is empty.
            if (package.Backend.Triggers.Count > 0)
                return package.Backend.Triggers;

            // With no declared triggers, the manifest's webhooks still supply actions for the
            // built-in catalog entries.
            return ResolveGiftTriggersFallback(package.Backend);
        }
        catch (Exception)
        {
            return ResolveGiftTriggersFallback(null);
        }
    }

    /// <summary>
    /// Returns null when the element is not an object or lacks the property.
    /// </summary>
    private static string? ReadJsonString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        if (!element.TryGetProperty(propertyName, out var property))
            return null;

        // Non-string values come back as their raw JSON text, so a number 3 yields "3".
        return property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : property.ToString();
    }

    /// <summary>
    /// Returns an empty list when Backend is not an object or Triggers is missing or not an array;
    /// non-object items and items without a usable name are skipped.
    /// </summary>
    private static List<TalteRexComponentTrigger> ParseManifestTriggers(JsonElement backendElement)
    {
        var triggers = new List<TalteRexComponentTrigger>();
        if (backendElement.ValueKind != JsonValueKind.Object
            || !backendElement.TryGetProperty("Triggers", out var triggersElement)
            || triggersElement.ValueKind != JsonValueKind.Array)
        {
            return triggers;
        }

        foreach (var item in triggersElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;

            // A trigger may be named only by its webhook: an item with just Webhook "HOOK_X" gets
            // Name and Webhook both set to "HOOK_X".
            var name = ReadJsonString(item, "Name") ?? ReadJsonString(item, "Webhook");
            if (string.IsNullOrWhiteSpace(name))
                continue;

            // A missing Action becomes an empty string, while Value, Label and I18n stay null when
            // absent.
            triggers.Add(new TalteRexComponentTrigger
            {
                Name = name,
                Webhook = ReadJsonString(item, "Webhook") ?? name,
                Action = ReadJsonString(item, "Action") ?? string.Empty,
                Value = ReadJsonString(item, "Value"),
                Label = ReadJsonString(item, "Label"),
                I18n = ReadJsonString(item, "I18n")
            });
        }

        return triggers;
    }

    /// <summary>
    /// Reads Backend.Webhooks with the same shape checks as the trigger parser, dropping items
    /// whose Name is blank.
    /// </summary>
    private static List<TalteRexComponentWebhook> ParseManifestWebhooks(JsonElement backendElement)
    {
        var webhooks = new List<TalteRexComponentWebhook>();
        if (backendElement.ValueKind != JsonValueKind.Object
            || !backendElement.TryGetProperty("Webhooks", out var webhooksElement)
            || webhooksElement.ValueKind != JsonValueKind.Array)
        {
            return webhooks;
        }

        foreach (var item in webhooksElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;

            var name = ReadJsonString(item, "Name");
            if (string.IsNullOrWhiteSpace(name))
                continue;

            // ExecutionOrder falls back to 0 when missing or when the number is not a whole Int32,
            // so 2.5 gives 0.
            webhooks.Add(new TalteRexComponentWebhook
            {
                Name = name,
                Action = ReadJsonString(item, "Action"),
                ExecutionOrder = item.TryGetProperty("ExecutionOrder", out var order) && order.TryGetInt32(out var executionOrder)
                    ? executionOrder
                    : 0
            });
        }

        return webhooks;
    }

    /// <summary>
    /// Builds one trigger per built-in catalog entry, taking its action from the webhook of the
    /// same name when one exists.
    /// </summary>
    private static List<TalteRexComponentTrigger> ResolveGiftTriggersFallback(TalteRexComponentBackend? backend)
    {
        // The case-insensitive map lets a webhook named "hook_purchase" supply the action for a
        // catalog key "HOOK_PURCHASE".
        var actionByWebhook = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (backend?.Webhooks != null)
        {
            foreach (var webhook in backend.Webhooks)
            {
                // Names are trimmed before keying, and a later webhook with the same name
                // overwrites an earlier one.
                if (!string.IsNullOrWhiteSpace(webhook.Name))
                    actionByWebhook[webhook.Name.Trim()] = webhook.Action?.Trim() ?? "";
            }
        }

        var result = new List<TalteRexComponentTrigger>();
        foreach (var trigger in GiftTriggerCatalog)
        {
            // A catalog entry with no matching webhook gets an empty action instead of null.
            actionByWebhook.TryGetValue(trigger.Key, out var action);
            result.Add(new TalteRexComponentTrigger
            {
                Name = trigger.Key,
                Action = action ?? "",
                Value = trigger.Value.Value,
                Label = trigger.Value.Label,
                I18n = trigger.Value.I18n
            });
        }

        return result;
    }

    /// <summary>
    /// Reads the manifest file one directory above the folder holding the running assembly and
    /// returns null on any missing piece or exception.
    /// </summary>
    private TalteRexComponentPackage? TryLoadOwnPackageManifest()
    {
        try
        {
            var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
                return null;

            // The manifest is expected in the app root, the parent of the assembly directory, not
            // beside the assembly itself.
            var appRootDirectory = Directory.GetParent(assemblyDirectory)?.FullName;
            if (string.IsNullOrWhiteSpace(appRootDirectory))
                return null;

            var packagePath = Path.Combine(appRootDirectory, "package.obrovik");
            if (!File.Exists(packagePath))
                return null;

            // The document is disposed at the end of the method, so every value is copied out as a
            // string before returning.
            using var document = JsonDocument.Parse(File.ReadAllText(packagePath));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var packageCode = ReadJsonString(root, "Code");
            // The manifest is accepted only when its Code matches this app's code, compared
            // case-insensitively, so a manifest for another package yields null.
            if (string.IsNullOrWhiteSpace(packageCode) || !string.Equals(packageCode, GetCode(), StringComparison.OrdinalIgnoreCase))
                return null;

            // Backend is always created, so callers can check only the package for null; Triggers
            // and Webhooks are filled only when the JSON has a Backend property.
            var package = new TalteRexComponentPackage
            {
                Name = ReadJsonString(root, "Name") ?? string.Empty,
                Code = packageCode,
                Version = ReadJsonString(root, "Version") ?? string.Empty,
                AssemblyName = ReadJsonString(root, "AssemblyName") ?? string.Empty,
                MainFile = ReadJsonString(root, "MainFile") ?? string.Empty,
                Backend = new TalteRexComponentBackend()
            };

            if (root.TryGetProperty("Backend", out var backendElement))
            {
                package.Backend.Triggers = ParseManifestTriggers(backendElement);
                package.Backend.Webhooks = ParseManifestWebhooks(backendElement);
            }

            return package;
        }
        catch (Exception)
        {
            // Any file or parse error is swallowed here and reported as a missing manifest.
            return null;
        }
    }

    /// <summary>
    /// Signup gifts are simply the active gifts whose trigger resolves to the signup hook.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> ListActiveSignupGiftRecordsAsync()
    {
        return await ListActiveGiftsForHookAsync("HOOK_USER_SIGNUP");
    }

    /// <summary>
    /// All active gifts are loaded and filtered in memory because stored triggers may be short
    /// names like "Signup" that only match after normalization; a database equality filter on the
    /// hook name would miss them.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> ListActiveGiftsForHookAsync(string hookName)
    {
        var allActive = await ListGiftRecordsAsync(activeOnly: true, trigger: null);
        return [.. allActive.Where(row => GiftTriggerMatchesHook(ReadStringFromRecord(row, "Trigger"), hookName))];
    }

    /// <summary>
    /// Each filter is optional; with neither, null parameters are sent and all gifts come back.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ListGiftRecordsAsync(bool activeOnly, string? trigger)
    {
        var parameters = new List<DatabaseQuerySearchItem>();
        if (activeOnly)
        {
            parameters.Add(new DatabaseQuerySearchItem
            {
                Name = "IsActive",
                Condition = AttributeCondition.Equal,
                Value = true,
                CaseSensitive = false
            });
        }

        // The trigger value is trimmed and matched case-insensitively against the stored column,
        // without the short-name mapping used elsewhere.
        if (!string.IsNullOrWhiteSpace(trigger))
        {
            parameters.Add(new DatabaseQuerySearchItem
            {
                Name = "Trigger",
                Condition = AttributeCondition.Equal,
                Value = trigger.Trim(),
                CaseSensitive = false
            });
        }

        // Rows are sorted again in memory by SortOrder and then Name, so gifts sharing a sort
        // order keep a predictable order by name.
        var rows = await GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_GIFTS", parameters.Count > 0 ? parameters : null, orderBy: "SortOrder");
        return [.. rows
            .OrderBy(row => ReadInt(row, "SortOrder"))
            .ThenBy(row => ReadStringFromRecord(row, "Name"))];
    }

    /// <summary>
    /// Looks up one gift by its Id and returns null if the request fails or finds nothing.
    /// </summary>
    private async Task<Dictionary<string, object?>?> FindGiftByIdAsync(Guid id)
    {
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Id",
                Condition = AttributeCondition.Equal,
                Value = id,
                CaseSensitive = false
            }
        };

        var result = await GetRecordsRequestAsync("OBROVIK_APP_DIGITAL_WALLET_GIFTS", parameters, pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    /// <summary>
    /// Builds an anonymous view of a gift with its wallet's code and name joined in.
    /// </summary>
    private async Task<object> EnrichGiftRowAsync(Dictionary<string, object?> row)
    {
        var walletId = ReadGuidFromRecord(row, "Wallet");
        // An empty wallet id skips the lookup and shows WalletId as null; a wallet id that no
        // longer resolves leaves WalletCode and WalletName null.
        var wallet = walletId != Guid.Empty ? await FindWalletByIdAsync(walletId) : null;
        return new
        {
            Id = ReadGuidFromRecord(row, "Id"),
            Name = ReadStringFromRecord(row, "Name"),
            WalletId = walletId == Guid.Empty ? (Guid?)null : walletId,
            WalletCode = wallet != null ? ReadStringFromRecord(wallet, "Code") : null,
            WalletName = wallet != null ? ReadStringFromRecord(wallet, "Name") : null,
            CreditAmount = ReadDecimal(row, "CreditAmount"),
            Trigger = NormalizeGiftTrigger(ReadStringFromRecord(row, "Trigger")),
            IsActive = ReadBool(row, "IsActive", true),
            SortOrder = ReadInt(row, "SortOrder")
        };
    }

    /// <summary>
    /// The first element carries either an error result or a loaded success result; WalletId is
    /// non-null only when a wallet was found.
    /// </summary>
    private async Task<(APIResult? WalletResolveError, Guid? WalletId)> ResolveGiftWalletIdAsync(Guid? walletId, string? walletCode)
    {
        // A non-empty id takes precedence, and any wallet code sent alongside it is ignored.
        if (walletId.HasValue && walletId.Value != Guid.Empty)
        {
            var wallet = await FindWalletByIdAsync(walletId.Value);
            if (wallet == null)
                return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(), null);

            return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), walletId.Value);
        }

        // The code path is tried only when no usable id was given; an empty Guid counts as no id.
        if (!string.IsNullOrWhiteSpace(walletCode))
        {
            var wallet = await FindWalletByCodeAsync(walletCode!.Trim());
            if (wallet == null)
                return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(), null);

            return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), ReadGuidFromRecord(wallet, "Id"));
        }

        // Neither an id nor a code was supplied, so the request is rejected naming both accepted
        // fields.
        return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Wallet or WalletCode"), null);
    }

    /// <summary>
    /// Null, empty and whitespace-only triggers become null; other values are trimmed and returned
    /// with their case kept unless they are one of the two short names.
    /// </summary>
    private static string? NormalizeGiftTrigger(string? trigger)
    {
        if (trigger == null)
            return null;

        var value = trigger.Trim();
        if (value.Length == 0)
            return null;

        // Map short trigger names to their hook names.
        if (string.Equals(value, "Signup", StringComparison.OrdinalIgnoreCase))
            return "HOOK_USER_SIGNUP";

        if (string.Equals(value, "Purchase", StringComparison.OrdinalIgnoreCase))
            return "HOOK_PURCHASE";

        return value;
    }

    /// <summary>
    /// Matches after normalization and trimming, ignoring case: a stored " purchase " matches
    /// hookName "HOOK_PURCHASE", while a blank stored trigger never matches.
    /// </summary>
    private static bool GiftTriggerMatchesHook(string? storedTrigger, string hookName)
    {
        var normalized = NormalizeGiftTrigger(storedTrigger);
        return !string.IsNullOrWhiteSpace(normalized)
            && string.Equals(normalized, hookName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failure yields an empty list, so callers cannot tell an error from no rows.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetRecordsAsync(string collection, List<DatabaseQuerySearchItem>? parameters, string? orderBy)
    {
        // Only page 0 with up to 200 rows is requested, so list results stop at the first page.
        var result = await GetRecordsRequestAsync(collection, parameters, pageSize: 200, orderBy: orderBy);
        return result.Success ? AllRecords(result.Data) : [];
    }

    /// <summary>
    /// Shared query builder: always page 0, with the given page size, optional ordering, and
    /// parameters passed through as given.
    /// </summary>
    private async Task<APIResult> GetRecordsRequestAsync(
        string collection,
        List<DatabaseQuerySearchItem>? parameters,
        int pageSize,
        string? orderBy = null)
    {
        var findAction = DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).GetRecords;
        GetRecordsModel searchData = new()
        {
            Collection = collection,
            Parameters = parameters,
            SelectSettings = new SelectSettings
            {
                PageSize = pageSize,
                Page = 0,
                OrderBy = orderBy
            }
        };

        return await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest { Action = findAction, Data = searchData },
            null);
    }

    /// <summary>
    /// Applies the given column values to the records whose Id equals the given id, using the
    /// provider's conditional update.
    /// </summary>
    private async Task<APIResult> UpdateRecordByIdAsync(string collection, Guid id, Dictionary<string, object?> data)
    {
        var action = DatabaseProviderActionsExtension.Database(Actions.Get().Provider()).UpdateRecordsByConditions;
        UpdateRecordsByConditionsModel updateData = new()
        {
            Collection = collection,
            Data = data,
            Parameters =
            [
                new DatabaseQuerySearchItem
                {
                    Name = "Id",
                    Condition = AttributeCondition.Equal,
                    Value = id,
                    CaseSensitive = false
                }
            ]
        };

        // The provider's result is returned unchanged, so success and errors come straight from
        // the database action.
        return await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest { Action = action, Data = updateData },
            null);
    }
}
