/*
 * Creates gift credits and looks up wallets, wallet items, gateway mappings and gifts, mostly by
 * building database search lists and running them through shared record-reading helpers.
 * CreateGift validates the request, resolves the wallet by id or code, inserts the gift row, then
 * reads the row back and enriches it with the wallet's code and name. Gift triggers come from the
 * app's own package manifest, found next to the assembly; a built-in catalog fills the gap when
 * the manifest is missing, unreadable or lists no triggers. Active gifts for a hook are filtered
 * in memory after loading every active gift.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Checks run in order: a missing name, then a non-positive amount, then wallet resolution,
    /// each returning early. So a request with an empty name and amount 0 reports only the name
    /// error.
    /// </summary>
    public async Task<APIResult> CreateGift(object obj)
    {
        var request = ActionHelper.DeserializeSingleValue<UpsertGiftModel>(obj);
        if (request == null || string.IsNullOrWhiteSpace(request.Name))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Name required");
        }

        // Zero is rejected as well as negatives: 0.01 passes, 0 and -5 fail.
        if (request.CreditAmount <= 0m)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID.GetAPIResult();
        }

        // The resolver returns a success result together with the id, or an error result with a
        // null id. Passing its result straight back keeps its error code.
        var (walletResolveResult, walletId) = await ResolveGiftWalletIdAsync(request.Wallet, request.WalletCode);
        if (!walletResolveResult.Success || walletId == null)
        {
            return walletResolveResult;
        }

        // A null trigger is stored as an empty string. Unset IsActive and SortOrder default to
        // true and 0.
        var normalizedTrigger = NormalizeGiftTrigger(request.Trigger);
        var insert = new TalteRexComponentActionRequest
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
        // A failed insert is returned as is, before any read-back is attempted.
        var result = await _componentContext.Actions.RunAction(insert);
        if (!result.Success)
        {
            return result;
        }

        // The new id is read back rather than taken from the insert. The query matches rows in
        // this wallet with exactly the trimmed name, including inactive ones, and takes the latest
        // CreatedOn compared as text. If an older gift shares the name, CreatedOn alone decides
        // which row is returned.
        var newRow = (await ListGiftRecordsAsync(activeOnly: false)).Where(row =>
                ReadGuidFromRecord(row, "Wallet") == walletId.Value &&
                string.Equals(ReadStringFromRecord(row, "Name"), request.Name.Trim(), StringComparison.Ordinal))
            .OrderByDescending(row => ReadStringFromRecord(row, "CreatedOn"))
            .FirstOrDefault();
        // When no row matches, the raw insert result data is returned instead of the enriched
        // gift.
        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_SAVED.GetAPIResult(
            newRow != null ? await EnrichGiftRowAsync(newRow) : result.Data);
    }

    /// <summary>
    /// Accepts several product ids separated by commas and returns the first that resolves for the
    /// gateway. For "a, ,b" the blank entry is dropped, so "a" is tried, then "b". Null means blank
    /// input or no match.
    /// </summary>
    private async Task<BridgePurchaseContext?> ResolveBridgePurchaseAsync(string productIdRaw, string gatewayName = "Stripe")
    {
        if (string.IsNullOrWhiteSpace(productIdRaw))
        {
            return null;
        }

        // Trimming and dropping empty entries here means stray spaces and doubled commas never
        // reach the per-id lookup.
        foreach (var candidate in productIdRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var context = await ResolveBridgePurchaseContextAsync(candidate, gatewayName);
            if (context != null)
            {
                return context;
            }
        }

        return null;
    }

    private async Task<List<Dictionary<string, object?>>> ListWalletRecordsAsync(bool activeOnly)
    {
        // A null search, rather than an empty list, is passed when every wallet is wanted.
        List<DatabaseQuerySearchItem>? search = null;
        if (activeOnly)
        {
            search = new List<DatabaseQuerySearchItem>
            {
                new() { Name = "IsActive", Condition = AttributeCondition.Equal, Value = true, CaseSensitive = false }
            };
        }

        return await GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", search, "SortOrder");
    }

    private async Task<Dictionary<string, object?>?> FindWalletByCodeAsync(string code)
    {
        // The code is trimmed and lower-cased and the match is case-insensitive, so " Main " and
        // "main" find the same wallet. Only the first record is taken.
        var result = await GetRecordsRequestAsync(
            "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
            parameters: new List<DatabaseQuerySearchItem>
            {
                new() { Name = "Code", Condition = AttributeCondition.Equal, Value = code.Trim().ToLowerInvariant(), CaseSensitive = false }
            },
            pageSize: 1);
        // A failed query and a missing wallet both come back as null, so callers cannot tell them
        // apart.
        return result.Success ? FirstRecord(result.Data) : null;
    }

    private async Task<Dictionary<string, object?>?> FindWalletByIdAsync(Guid id)
    {
        var result = await GetRecordsRequestAsync(
            "OBROVIK_APP_DIGITAL_WALLET_WALLETS",
            parameters: new List<DatabaseQuerySearchItem>
            {
                new() { Name = "Id", Condition = AttributeCondition.Equal, Value = id, CaseSensitive = false }
            },
            pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    /// <summary>
    /// The wallet filter is always applied. The IsActive filter is added only when asked, so
    /// inactive items are listed otherwise.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ListWalletItemRecordsAsync(Guid walletId, bool activeOnly)
    {
        var search = new List<DatabaseQuerySearchItem>
        {
            new() { Name = "Wallet", Condition = AttributeCondition.Equal, Value = walletId, CaseSensitive = false }
        };
        if (activeOnly)
        {
            search.Add(new DatabaseQuerySearchItem
            {
                Name = "IsActive",
                Condition = AttributeCondition.Equal,
                Value = true,
                CaseSensitive = false
            });
        }

        return await GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS", search, "SortOrder");
    }

    private async Task<Dictionary<string, object?>?> FindWalletItemByIdAsync(Guid id)
    {
        var result = await GetRecordsRequestAsync(
            "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
            parameters: new List<DatabaseQuerySearchItem>
            {
                new() { Name = "Id", Condition = AttributeCondition.Equal, Value = id, CaseSensitive = false }
            },
            pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    /// <summary>
    /// Mappings are found by wallet item id. Unlike wallets and items, no sort field is passed.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ListGatewayMappingRecordsAsync(Guid walletItemId, bool activeOnly)
    {
        var search = new List<DatabaseQuerySearchItem>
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
            search.Add(new DatabaseQuerySearchItem
            {
                Name = "IsActive",
                Condition = AttributeCondition.Equal,
                Value = true,
                CaseSensitive = false
            });
        }

        return await GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", search);
    }

    private async Task<Dictionary<string, object?>?> FindGatewayMappingByIdAsync(Guid id)
    {
        var result = await GetRecordsRequestAsync(
            "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
            parameters: new List<DatabaseQuerySearchItem>
            {
                new() { Name = "Id", Condition = AttributeCondition.Equal, Value = id, CaseSensitive = false }
            },
            pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    /// <summary>
    /// Manifest triggers win when any are listed. A manifest with an empty trigger list still
    /// passes its webhooks to the fallback so their actions fill in. Without a manifest, or on any
    /// exception, the catalog is returned with empty actions.
    /// </summary>
    private List<TalteRexComponentTrigger> GetManifestGiftTriggers()
    {
        try
        {
            var manifest = TryLoadOwnPackageManifest();
            if (manifest?.Backend == null)
            {
                return ResolveGiftTriggersFallback(null);
            }

            if (manifest.Backend.Triggers.Count > 0)
            {
                return manifest.Backend.Triggers;
            }

            return ResolveGiftTriggersFallback(manifest.Backend);
        }
        catch (Exception)
        {
            return ResolveGiftTriggersFallback(null);
        }
    }

    /// <summary>
    /// Returns null for a non-object or a missing property. Non-string values come back as their
    /// JSON text, so a number 3 becomes "3".
    /// </summary>
    private static string? ReadJsonString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    /// <summary>
    /// Returns an empty list unless the backend element is an object whose Triggers property is an
    /// array. Entries that are not objects or have no usable name are skipped.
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
            {
                continue;
            }

            // Name falls back to Webhook, and Webhook falls back to Name. An entry with only
            // "Webhook": "HOOK_USER_SIGNUP" gets that value for both and an empty Action.
            var name = ReadJsonString(item, "Name") ?? ReadJsonString(item, "Webhook");
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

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
    /// Same shape rules as trigger parsing, but the name must be in Name itself.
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
            {
                continue;
            }

            var name = ReadJsonString(item, "Name");
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            webhooks.Add(new TalteRexComponentWebhook
            {
                Name = name,
                Action = ReadJsonString(item, "Action"),
                ExecutionOrder = item.TryGetProperty("ExecutionOrder", out var order) && order.TryGetInt32(out var parsedOrder)
                    ? parsedOrder
                    : 0
            });
        }

        return webhooks;
    }

    /// <summary>
    /// Builds one trigger per catalog entry, taking its action from the webhook with the same name.
    /// Names are trimmed and compared without case, and a later duplicate webhook replaces an
    /// earlier one. Catalog entries with no matching webhook get an empty action.
    /// </summary>
    private static List<TalteRexComponentTrigger> ResolveGiftTriggersFallback(TalteRexComponentBackend? backend)
    {
        var hookActionByTrigger = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (backend?.Webhooks != null)
        {
            foreach (var webhook in backend.Webhooks)
            {
                if (!string.IsNullOrWhiteSpace(webhook.Name))
                {
                    // A webhook with a null action still marks its name, mapped to an empty
                    // string.
                    hookActionByTrigger[webhook.Name.Trim()] = webhook.Action?.Trim() ?? "";
                }
            }
        }

        var triggers = new List<TalteRexComponentTrigger>();
        foreach (var entry in GiftTriggerCatalog)
        {
            string? action;
            if (!hookActionByTrigger.TryGetValue(entry.Key, out action))
            {
                action = "";
            }

            triggers.Add(new TalteRexComponentTrigger
            {
                Name = entry.Key,
                Action = action ?? "",
                Value = entry.Value.Trigger,
                Label = entry.Value.Label,
                I18n = entry.Value.RateKey
            });
        }

        return triggers;
    }

    /// <summary>
    /// Looks for package.obrovik in the parent of the assembly's directory; an assembly in pkg/bin is
    /// read from pkg/package.obrovik. Any failure returns null: no directory, no file, non-object JSON,
    /// a Code other than this app's, or an exception while reading or parsing.
    /// </summary>
    private TalteRexComponentPackage? TryLoadOwnPackageManifest()
    {
        try
        {
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyDir))
            {
                return null;
            }

            var packageDir = Directory.GetParent(assemblyDir)?.FullName;
            if (string.IsNullOrWhiteSpace(packageDir))
            {
                return null;
            }

            var manifestPath = Path.Combine(packageDir, "package.obrovik");
            if (!System.IO.File.Exists(manifestPath))
            {
                return null;
            }

            using var document = JsonDocument.Parse(System.IO.File.ReadAllText(manifestPath));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var packageCodeProp = ReadJsonString(root, "Code");
            // The manifest is used only when its Code equals this app's code, ignoring case. A
            // package file belonging to another app in the same directory is ignored.
            if (string.IsNullOrWhiteSpace(packageCodeProp) ||
                !string.Equals(packageCodeProp, GetCode(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Backend is always created, so callers get a backend even when the manifest has no
            // Backend property. In that case trigger and webhook lists are left at their defaults.
            var package = new TalteRexComponentPackage
            {
                Name = ReadJsonString(root, "Name") ?? string.Empty,
                Code = packageCodeProp,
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
            return null;
        }
    }

    /// <summary>
    /// Signup gifts are the active gifts whose trigger matches HOOK_USER_SIGNUP.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> ListActiveSignupGiftRecordsAsync()
    {
        return await ListActiveGiftsForHookAsync("HOOK_USER_SIGNUP");
    }

    internal async Task<List<Dictionary<string, object?>>> ListActiveGiftsForHookAsync(string hookName)
    {
        // All active gifts are loaded and filtered in memory by trigger, not by the query's
        // trigger parameter.
        var rows = await ListGiftRecordsAsync(activeOnly: true);
        return rows.Where(row => GiftTriggerMatchesHook(ReadStringFromRecord(row, "Trigger"), hookName)).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> ListGiftRecordsAsync(bool activeOnly, string? trigger = null)
    {
        var search = new List<DatabaseQuerySearchItem>();
        if (activeOnly)
        {
            search.Add(new DatabaseQuerySearchItem
            {
                Name = "IsActive",
                Condition = AttributeCondition.Equal,
                Value = true,
                CaseSensitive = false
            });
        }

        // The trigger filter is trimmed and matched without case. A blank trigger adds no filter.
        if (!string.IsNullOrWhiteSpace(trigger))
        {
            search.Add(new DatabaseQuerySearchItem
            {
                Name = "Trigger",
                Condition = AttributeCondition.Equal,
                Value = trigger.Trim(),
                CaseSensitive = false
            });
        }

        // An empty search list is sent as null, so with neither filter every gift is read.
        var rows = await GetRecordsAsync(
            "OBROVIK_APP_DIGITAL_WALLET_GIFTS",
            search.Count > 0 ? search : null,
            "SortOrder");
        // Rows are sorted again in memory by SortOrder, then by Name, so equal sort orders still
        // come out in a stable name order.
        return rows.OrderBy(row => ReadInt(row, "SortOrder")).ThenBy(row => ReadStringFromRecord(row, "Name"))
            .ToList();
    }

    private async Task<Dictionary<string, object?>?> FindGiftByIdAsync(Guid id)
    {
        var result = await GetRecordsRequestAsync(
            "OBROVIK_APP_DIGITAL_WALLET_GIFTS",
            parameters: new List<DatabaseQuerySearchItem>
            {
                new() { Name = "Id", Condition = AttributeCondition.Equal, Value = id, CaseSensitive = false }
            },
            pageSize: 1);
        return result.Success ? FirstRecord(result.Data) : null;
    }

    /// <summary>
    /// A Guid.Empty wallet is reported as null and no lookup is made. A wallet id that no longer
    /// resolves keeps the id but leaves WalletCode and WalletName null. IsActive reads as true when
    /// the stored value is absent.
    /// </summary>
    private async Task<object> EnrichGiftRowAsync(Dictionary<string, object?> row)
    {
        var walletId = ReadGuidFromRecord(row, "Wallet");
        var wallet = walletId == Guid.Empty ? null : await FindWalletByIdAsync(walletId);
        return new
        {
            Id = ReadGuidFromRecord(row, "Id"),
            Name = ReadStringFromRecord(row, "Name"),
            Wallet = walletId == Guid.Empty ? (Guid?)null : walletId,
            WalletCode = wallet != null ? ReadStringFromRecord(wallet, "Code") : null,
            WalletName = wallet != null ? ReadStringFromRecord(wallet, "Name") : null,
            CreditAmount = ReadDecimal(row, "CreditAmount"),
            Trigger = NormalizeGiftTrigger(ReadStringFromRecord(row, "Trigger")),
            IsActive = ReadBool(row, "IsActive", fallback: true),
            SortOrder = ReadInt(row, "SortOrder")
        };
    }

    /// <summary>
    /// A non-empty wallet id takes precedence over the code, and the code is checked only when no
    /// usable id was given. Guid.Empty counts as no id. With neither present, the result names the
    /// missing fields.
    /// </summary>
    private async Task<(APIResult Error, Guid? WalletId)> ResolveGiftWalletIdAsync(Guid? walletId, string? walletCode)
    {
        if (walletId.HasValue && walletId.Value != Guid.Empty)
        {
            var wallet = await FindWalletByIdAsync(walletId.Value);
            if (wallet == null)
            {
                return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(), null);
            }

            // For the id path the caller's id is returned, since the lookup only confirmed that
            // the wallet exists.
            return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), walletId.Value);
        }

        if (!string.IsNullOrWhiteSpace(walletCode))
        {
            var wallet = await FindWalletByCodeAsync(walletCode.Trim());
            if (wallet == null)
            {
                return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(), null);
            }

            // For the code path the id comes from the found wallet record.
            return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), ReadGuidFromRecord(wallet, "Id"));
        }

        return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Wallet or WalletCode"), null);
    }
}
