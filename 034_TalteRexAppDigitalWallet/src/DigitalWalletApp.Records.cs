/*
 * Lookups and record readers that the wallet-item gateway mappings, the store catalog and the
 * bundled-terms reader share: rows of a collection read as a result that still carries the query's
 * success, the write shape of a gateway mapping, catalog platform and gateway resolution, and the
 * customer gate for organization catalogs.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Constants;
using TalteRex.App.Digital.Wallet.Extensions;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp
{
    /// <summary>A record query's result together with its rows; a failed query has no rows.</summary>
    private sealed class RecordListResult : APIResult
    {
        public List<Dictionary<string, object?>> Records { get; init; } = new();
    }

    private async Task<RecordListResult> GetRecordListAsync(string collection, List<DatabaseQuerySearchItem>? parameters)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = collection,
                Parameters = parameters,
                SelectSettings = new SelectSettings { Page = -1, PageSize = -1 }
            }
        });
        return new RecordListResult
        {
            Success = result.Success,
            ErrorCode = result.ErrorCode,
            SuccessCode = result.SuccessCode,
            Message = result.Message,
            AdditionalErrorInformation = result.AdditionalErrorInformation,
            Data = result.Data,
            Records = result.Success ? AllRecords(result.Data).ConvertAll(row => (Dictionary<string, object?>)row!) : new()
        };
    }

    /// <summary>Every item of a wallet, active or not.</summary>
    private Task<RecordListResult> ListWalletItemRecordsAsync(Guid walletId) =>
        GetRecordListAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS", new List<DatabaseQuerySearchItem>
        {
            new() { Name = "Wallet", Condition = AttributeCondition.Equal, Value = walletId }
        });

    /// <summary>Every gateway mapping of every wallet item.</summary>
    private Task<RecordListResult> ListWalletItemPaymentGatewayRecordsAsync() =>
        GetRecordListAsync(DigitalWalletExtension.WalletItemPaymentGatewaysCollection, null);

    private async Task<Dictionary<string, object?>?> FindWalletItemPaymentGatewayRowAsync(Guid walletItemId, string gatewayName)
    {
        RecordListResult rows = await GetRecordListAsync(DigitalWalletExtension.WalletItemPaymentGatewaysCollection, new List<DatabaseQuerySearchItem>
        {
            new() { Name = "WalletItem", Condition = AttributeCondition.Equal, Value = walletItemId },
            new() { Name = "GatewayName", Condition = AttributeCondition.Equal, Value = gatewayName, CaseSensitive = false }
        });
        return rows.Records.FirstOrDefault();
    }

    /// <summary>The mapping of one wallet item and gateway among listed rows.</summary>
    private static Dictionary<string, object?>? FindWalletItemPaymentGatewayById(object? data, Guid walletItemId, string gatewayName) =>
        AllRecords(data).FirstOrDefault(row => ReadGuidFromRecord(row, "WalletItem") == walletItemId
            && string.Equals(ReadStringFromRecord(row, "GatewayName"), gatewayName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The stored spelling of a known gateway name, matched without regard to case or spaces.</summary>
    private static string NormalizePaymentGatewayValue(string? gatewayName)
    {
        string value = (gatewayName ?? "").Replace(" ", "").Trim();
        return DigitalWalletExtension.KnownPaymentGateways.FirstOrDefault(known => string.Equals(known, value, StringComparison.OrdinalIgnoreCase)) ?? value;
    }

    /// <summary>
    /// The mapping columns carried by a request (a model or its fields as a dictionary). Fields the
    /// request leaves null or blank are left out, so an update keeps their stored values.
    /// </summary>
    private static Dictionary<string, object?> BuildWalletItemPaymentGatewayWriteData(object request, string gatewayName)
    {
        JsonElement element = JsonSerializer.SerializeToElement(request);
        Dictionary<string, JsonElement> fields = element.ValueKind == JsonValueKind.Object
            ? element.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase)
            : new(StringComparer.OrdinalIgnoreCase);

        Dictionary<string, object?> data = new() { ["GatewayName"] = gatewayName };
        if (fields.TryGetValue("WalletItemId", out JsonElement item) && item.ValueKind == JsonValueKind.String
            && Guid.TryParse(item.GetString(), out Guid walletItem) && walletItem != Guid.Empty)
        {
            data["WalletItem"] = walletItem;
        }
        foreach (string key in new[] { "ExternalProductId", "IosOfferingId", "IosProductId", "AndroidOfferingId", "AndroidProductId" })
        {
            if (fields.TryGetValue(key, out JsonElement text) && text.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(text.GetString()))
            {
                data[key] = text.GetString()!.Trim();
            }
        }
        if (fields.TryGetValue("AllowedPlatforms", out JsonElement platforms) && platforms.ValueKind == JsonValueKind.Array)
        {
            data["AllowedPlatforms"] = JsonSerializer.Serialize(NormalizePlatforms(ParseStringList(platforms)));
        }
        if (fields.TryGetValue("ExternalPriceMapping", out JsonElement prices) && prices.ValueKind == JsonValueKind.Object)
        {
            data["ExternalPriceMapping"] = JsonSerializer.Serialize(ParseStringDictionary(prices));
        }
        foreach (string key in new[] { "IsActive", "OpenInWebView" })
        {
            if (fields.TryGetValue(key, out JsonElement flag) && flag.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                data[key] = flag.GetBoolean();
            }
        }
        return data;
    }

    /// <summary>A mapping row as the catalog compares it: its gateway in the stored spelling.</summary>
    private static Dictionary<string, object?> BuildCatalogMapping(Dictionary<string, object?> row) =>
        new(row, StringComparer.OrdinalIgnoreCase) { ["GatewayName"] = NormalizePaymentGatewayValue(ReadStringFromRecord(row!, "GatewayName")) };

    /// <summary>
    /// The store a gateway sells through on a platform: RevenueCat sells through the App Store on
    /// iOS and Google Play on Android, Google Play Billing only on Android; a web gateway is itself.
    /// Blank when a platform store gateway has no store on the platform.
    /// </summary>
    private static string ResolvePaymentGatewayForCatalogPlatform(string gateway, string platform)
    {
        bool android = string.Equals(platform, DigitalWalletPlatforms.Android, StringComparison.OrdinalIgnoreCase);
        bool ios = string.Equals(platform, DigitalWalletPlatforms.iOS, StringComparison.OrdinalIgnoreCase);
        return gateway switch
        {
            DigitalWalletGatewayNames.RevenueCat => android ? "GooglePlay" : ios ? "AppStore" : "",
            "GooglePlayBilling" => android ? "GooglePlay" : "",
            _ => gateway
        };
    }

    /// <summary>The catalog platform asked for (Web when none is given), in its stored spelling.</summary>
    private static (bool Success, string? Platform, APIResult? Result) ResolvePlatformFromCatalogRequest(object? obj)
    {
        string requested = ReadString(CoerceDictionary(obj) ?? new(), "Platform")?.Trim() ?? "";
        if (requested.Length == 0)
        {
            return (true, DigitalWalletPlatforms.Web, null);
        }
        string? platform = new[] { DigitalWalletPlatforms.Web, DigitalWalletPlatforms.Android, DigitalWalletPlatforms.iOS }
            .FirstOrDefault(known => string.Equals(known, requested, StringComparison.OrdinalIgnoreCase));
        return platform == null
            ? (false, null, ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Platform"))
            : (true, platform, null);
    }

    /// <summary>The Organization a catalog request names, if any; text that is no id is a request error.</summary>
    private static Guid TryReadCatalogOrganizationId(object? obj, out bool hasOrganization, out APIResult? readError)
    {
        string value = ReadString(CoerceDictionary(obj) ?? new(), "Organization")?.Trim() ?? "";
        hasOrganization = value.Length > 0;
        readError = null;
        if (!hasOrganization)
        {
            return Guid.Empty;
        }
        if (!Guid.TryParse(value, out Guid organization) || organization == Guid.Empty)
        {
            readError = ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("Organization");
        }
        return organization;
    }

    /// <summary>
    /// The caller buying for an organization: signed in, and root, working in that organization or
    /// holding the action's permission on this app.
    /// </summary>
    private async Task<(APIResult? Error, Guid CallerId)> CustomerCallerAsync(string action, Guid organization)
    {
        Guid callerId = await ResolveAuthenticatedUserIdAsync();
        if (callerId != Guid.Empty
            && (_componentContext.Environment.IsRoot(callerId)
                || (await ActiveOrganizationAsync())?.Id == organization
                || await InstanceAccess.HasAsync(_componentContext, callerId, action, "OBROVIK_APP_DIGITAL_WALLET")))
        {
            return (null, callerId);
        }
        return (ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult(), callerId);
    }

    private static string ReadStringFromCatalogRecord(Dictionary<string, object?> record, string key) =>
        ReadStringFromRecord(record!, key) ?? "";

    private static decimal ReadDecimalFromRecord(Dictionary<string, object?> record, string key) => ReadDecimal(record!, key);

    private static bool ReadBoolFromRecord(Dictionary<string, object?> record, string key, bool defaultValue = false) =>
        ReadBool(record!, key, defaultValue);

    /// <summary>The value of an instance entitlement, empty when the instance holds none of that code.</summary>
    private static string ReadEntitlementValue(List<OBROVIKEntitlementItem> items, string code) =>
        items?.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
}
