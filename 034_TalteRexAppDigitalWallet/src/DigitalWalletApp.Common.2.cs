/*
 * Shared helpers of the wallet app plus two actions. Stored rows arrive as Dictionary<string,
 * object> whose values may be JsonElement, strings or typed values. ParseStringList,
 * ParseStringDictionary, ReadBool and ReadInt coerce them, falling back to an empty list, null, a
 * default or 0 instead of throwing. UpsertWalletItemPaymentGatewayAsync validates the request,
 * checks the wallet item exists, updates or inserts the mapping matched by external product id,
 * and then reads it back. DeleteGiftAsync checks the gift exists before deleting it through
 * DeleteRecordByIdAsync.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Models;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp
{
    /// <summary>
    /// Sends a single Id-equals condition to the provider's DeleteRecordsByConditions, so every row
    /// in the collection with that Id is removed. The provider action's APIResult is returned
    /// unchanged.
    /// </summary>
    private async Task<APIResult> DeleteRecordByIdAsync(string collection, Guid id)
    {
        TalteRexComponentActionRequest deleteRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get()
                .Provider().Database().DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel
            {
                Collection = collection,
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        Condition = AttributeCondition.Equals,
                        Value = id,
                        CaseSensitive = false
                    }
                }
            }
        };
        return await _componentContext.Actions.RunAction(deleteRequest);
    }

    /// <summary>
    /// Example: [" web ", "Web", "", "iOS"] becomes ["web", "iOS"]: blanks are dropped, entries are
    /// trimmed, and duplicates are removed ignoring case, with the first spelling kept. A null
    /// input, or one left empty after filtering, yields ["Web"].
    /// </summary>
    private static List<string> NormalizePlatforms(IEnumerable<string>? platforms)
    {
        if (platforms == null)
            return new List<string> { "Web" };
        var normalized = platforms
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return normalized.Count > 0 ? normalized : new List<string> { "Web" };
    }

    /// <summary>
    /// A mapping with no AllowedPlatforms value, or one that parses to an empty list, allows every
    /// platform. Otherwise the platform must equal an entry, ignoring case.
    /// </summary>
    private static bool PlatformAllowed(Dictionary<string, object> mapping, string platform)
    {
        List<string> allowed = ParseStringList(mapping.GetValueOrDefault("AllowedPlatforms"));
        if (allowed.Count == 0)
            return true;
        return allowed.Any(p => string.Equals(p, platform, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lets manifest JSON bind to properties whatever the case of its property names.
    /// </summary>
    private static readonly JsonSerializerOptions PackageManifestJsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Gift hook trigger codes and display labels.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string DisplayLabel, string Description, string? DisplayTextFromPackage)> GiftTriggerCatalog =
        new Dictionary<string, (string DisplayLabel, string Description, string? DisplayTextFromPackage)>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys are looked up ignoring case, so "hook_purchase" finds the purchase entry.
            ["HOOK_USER_SIGNUP"] = ("Signup", "On signup", "OBROVIK_APP_DIGITAL_WALLET_TRIGGER_SIGNUP"),
            ["HOOK_PURCHASE"] = ("Purchase", "On purchase", "OBROVIK_APP_DIGITAL_WALLET_TRIGGER_PURCHASE"),
        };

    /// <summary>
    /// Values are fixed once constructed, and the string members start as "" rather than null.
    /// </summary>
    private sealed class BridgePurchaseContext
    {
        public Guid WalletItemId { get; init; }
        public string WalletCode { get; init; } = "";
        public string ExternalProductId { get; init; } = "";
        public decimal ValueAmount { get; init; }
    }

    /// <summary>
    /// A JSON array yields its non-blank items as text, a JSON string is unwrapped and parsed
    /// again, and a string sequence is filtered of blanks. A plain string is parsed as a JSON
    /// array: "[\"a\",\" \"]" gives ["a"], and "Web" is not JSON, so the parse fails and gives
    /// ["Web"]. Text that parses but is not an array, such as "5", falls through to an empty list,
    /// as do other JsonElement kinds.
    /// </summary>
    private static List<string> ParseStringList(object? raw)
    {
        if (raw == null)
            return new List<string>();
        if (raw is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Array)
            {
                return je.EnumerateArray()
                        .Select(item => item.ToString())
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Select(item => item!)
                        .ToList();
            }
            // A JSON string holding an encoded array, such as "[\"Web\"]", is handed to the string
            // branch below.
            if (je.ValueKind == JsonValueKind.String)
                return ParseStringList(je.GetString());
        }
        if (raw is IEnumerable<string> es)
            return es.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (raw is string s && !string.IsNullOrWhiteSpace(s))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(s);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    // A non-string item makes GetString throw inside the try, so the catch turns
                    // the whole input into a one-item list of its trimmed text.
                    return doc.RootElement.EnumerateArray()
                            .Select(item => item.GetString())
                            .Where(item => !string.IsNullOrWhiteSpace(item))
                            .Select(item => item!)
                            .ToList();
                }
            }
            catch
            {
                return new List<string> { s.Trim() };
            }
        }
        return new List<string>();
    }

    /// <summary>
    /// Yields null when the value is absent or unreadable. An existing Dictionary&lt;string,
    /// string&gt; comes back as the same object with its own comparer. Dictionaries built from
    /// objects or JSON objects get case-insensitive keys, with null values turned into "". JSON
    /// text is deserialized with the default case-sensitive comparer, and text that is not a
    /// string-to-string object gives null. A JsonElement of any other kind, including a JSON
    /// string, also gives null.
    /// </summary>
    private static Dictionary<string, string>? ParseStringDictionary(object? raw)
    {
        if (raw == null)
            return null;
        if (raw is Dictionary<string, string> d)
            return d;
        if (raw is Dictionary<string, object> d2)
        {
            return d2.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "", StringComparer.OrdinalIgnoreCase);
        }
        if (raw is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty p in je.EnumerateObject())
                dict[p.Name] = p.Value.ToString();
            return dict;
        }
        if (raw is string j && !string.IsNullOrWhiteSpace(j))
        {
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(j);
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts a real bool or text that bool.TryParse reads, such as "true" or "False"; a
    /// JsonElement true prints as "True" and so parses too. A missing key, null or unreadable text
    /// gives the fallback.
    /// </summary>
    private static bool ReadBool(Dictionary<string, object> row, string key, bool fallback)
    {
        if (!row.TryGetValue(key, out object? v) || v == null)
            return fallback;
        if (v is bool b)
            return b;
        return bool.TryParse(v.ToString(), out bool p) ? p : fallback;
    }

    /// <summary>
    /// Missing, null or non-integer values read as 0, so 0 cannot be told apart from absent. Text
    /// is parsed with the invariant culture: "12" gives 12, but "12.5" gives 0.
    /// </summary>
    private static int ReadInt(Dictionary<string, object> row, string key)
    {
        if (!row.TryGetValue(key, out object? v) || v == null)
            return 0;
        if (v is int i)
            return i;
        return int.TryParse(v.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int p) ? p : 0;
    }

    /// <summary>
    /// Updates the wallet item's mapping whose ExternalProductId matches, by its Id, or else
    /// inserts a new row. The full value set is written either way, so options left out of an
    /// update reset, with IsActive true and an empty price mapping.
    /// </summary>
    public async Task<APIResult> UpsertWalletItemPaymentGatewayAsync(object? obj)
    {
        UpsertWalletItemPaymentGatewayModel? request = ActionHelper.DeserializeSingleValue<UpsertWalletItemPaymentGatewayModel>(obj);
        // WalletItemId must be present and not Guid.Empty, and ExternalProductId must hold
        // non-blank text.
        if (request == null || request.WalletItemId == null || request.WalletItemId == Guid.Empty
            || string.IsNullOrWhiteSpace(request.ExternalProductId))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletItemId and ExternalProductId required");
        }

        Dictionary<string, object>? walletItemRecord = await FindWalletItemByIdAsync(request.WalletItemId.Value);
        if (walletItemRecord == null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND.GetAPIResult("");
        }

        // A blank gateway name falls back to a fixed default, and any given name is trimmed.
        string gatewayName = string.IsNullOrWhiteSpace(request.GatewayName) ? "Stripe" : request.GatewayName.Trim();
        string productId = request.ExternalProductId.Trim();
        List<string> platforms = NormalizePlatforms(request.AllowedPlatforms);

        // Only the first row whose stored ExternalProductId equals the trimmed id, ignoring case,
        // is matched. For example, stored "PROD_1" matches a request for " prod_1 ".
        Dictionary<string, object>? existing = (await ListGatewayMappingRecordsAsync(request.WalletItemId.Value, false)).FirstOrDefault(row =>
            string.Equals(ReadStringFromRecord(row, "ExternalProductId"), productId, StringComparison.OrdinalIgnoreCase));

        // Lists are stored as JSON text: AllowedPlatforms as, for example, ["Web"], which
        // PlatformAllowed reads back through ParseStringList, and ExternalPriceMapping as an
        // object, or {} when none is sent.
        Dictionary<string, object?> values = new Dictionary<string, object?>
        {
            { "WalletItem", request.WalletItemId.Value },
            { "GatewayName", gatewayName },
            { "ExternalProductId", productId },
            { "AllowedPlatforms", JsonSerializer.Serialize(platforms) },
            { "ExternalPriceMapping", JsonSerializer.Serialize(request.ExternalPriceMapping ?? new Dictionary<string, string>()) },
            { "IsActive", request.IsActive ?? true }
        };
        // Built up front, but run only when no matching row with a parsable Id was found.
        TalteRexComponentActionRequest insertRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get()
                .Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                Data = values
            }
        };
        // If the matched row's Id does not parse as a Guid, a new row is inserted instead of the
        // old one being updated.
        APIResult insertResult = existing != null && Guid.TryParse(ReadStringFromRecord(existing, "Id"), out Guid existingId)
            ? await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", existingId, values)
            : await _componentContext.Actions.RunAction(insertRequest);
        if (!insertResult.Success)
            return insertResult;

        // Reads the mappings again after the write to return the stored row. If no row matches by
        // then, created is null and the success result carries that null.
        List<Dictionary<string, object>> rows = await ListGatewayMappingRecordsAsync(request.WalletItemId.Value, false);
        Dictionary<string, object>? created = rows.FirstOrDefault(row =>
            string.Equals(ReadStringFromRecord(row, "ExternalProductId"), productId, StringComparison.OrdinalIgnoreCase));

        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED.GetAPIResult(created);
    }

    /// <summary>
    /// Requires a non-empty Id and an existing gift; otherwise it returns invalid-data or not-found
    /// without deleting anything.
    /// </summary>
    public async Task<APIResult> DeleteGiftAsync(object? obj)
    {
        DeleteByIdModel? deleteRequest = ActionHelper.DeserializeSingleValue<DeleteByIdModel>(obj);
        if (deleteRequest == null || deleteRequest.Id == null || deleteRequest.Id == Guid.Empty)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Id");
        }

        Dictionary<string, object>? giftRecord = await FindGiftByIdAsync(deleteRequest.Id.Value);
        if (giftRecord == null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GIFT_NOT_FOUND.GetAPIResult("");
        }

        // The success or failure returned is exactly what the delete action reports.
        return await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_GIFTS", deleteRequest.Id.Value);
    }
}
