/*
 * Calls the platform's managed-credits endpoints and records which external product and prices
 * belong to a wallet item. The HTTP helper turns each reply into a success flag, an optional data
 * element and an error text, so callers never see exceptions. The upsert action first checks the
 * request and that the wallet item exists. It then inserts a gateway-mapping record through the
 * database action. Finally it reads the mappings back, so the reply carries the stored row.
 */
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Carries the wallet item, its code, product, accepted prices and value together for one
    /// purchase.
    /// </summary>
    private sealed class BridgePurchaseContext
    {
        public Guid WalletItemId { get; init; }
        public string WalletCode { get; init; } = "";
        public string ExternalProductId { get; init; } = "";
        /// <summary>
        /// The ordinal comparer makes price-id lookups case-sensitive.
        /// </summary>
        public HashSet<string> AllowedPriceIds { get; init; } = new(StringComparer.Ordinal);
        public decimal ValueAmount { get; init; }
    }

    /// <summary>
    /// Terms that came in bundled with a purchased package: the number of included users,
    /// the monthly credits and the price of each additional seat beyond the included users.
    /// </summary>
    private sealed record BundledTerms(int IncludedUsers, decimal MonthlyCredits, decimal SeatPrice)
    {
        /// <summary>
        /// True when either included users or monthly credits is positive; for example (0, 50, 10)
        /// applies, while (0, 0, 10) does not, because seat price alone never counts.
        /// </summary>
        public bool Applies => IncludedUsers > 0 || MonthlyCredits > 0m;
    }

    /// <summary>
    /// Builds the URL from the environment base URL with trailing slashes removed, then the
    /// managed-credits prefix and the given path. Any method other than "GET" is sent as a POST.
    /// </summary>
    private async Task<(bool Success, JsonElement? Data, string? Error)> CallManagedCreditsAsync(string path, string method, string? json)
    {
        var url = _componentContext.Environment.ApiBaseUrl.TrimEnd('/') + ManagedCreditsPath + path;
        try
        {
            // Caps each call at 15 seconds; a timeout surfaces through the catch below as a failed
            // result.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            HttpClientResponse response;
            if (method == "GET")
            {
                response = await _componentContext.Http.GetAsync(url, false, null, cts.Token);
            }
            else
            {
                // A null body is sent as an empty JSON object.
                response = await _componentContext.Http.PostAsync(
                    url,
                    new StringContent(json ?? "{}", Encoding.UTF8, "application/json"),
                    false,
                    null,
                    cts.Token);
            }

            // An unparsable body leaves root null instead of throwing, so the status check below
            // still yields an error result.
            JsonElement? root = null;
            try
            {
                // Clone detaches the element from the parsed document so it can be returned
                // safely.
                root = JsonDocument.Parse(response.Content).RootElement.Clone();
            }
            catch (JsonException)
            {
            }

            // Success needs a success status, a JSON body and a "Success" property that is
            // literally true; a 200 reply whose Success is false is still a failure.
            var succeeded = response.IsSuccessStatusCode
                && root.HasValue
                && root.Value.TryGetProperty("Success", out var successElement)
                && successElement.ValueKind == JsonValueKind.True;

            if (!succeeded)
            {
                var errorCode = root.HasValue && root.Value.TryGetProperty("ErrorCode", out var errorElement)
                    ? errorElement.GetString() ?? ""
                    : "";
                // Trim drops the trailing space when no ErrorCode was sent, leaving just "HTTP"
                // and the status.
                return (false, null, $"HTTP {response.StatusCode} {errorCode}".Trim());
            }

            // A successful reply without a "Data" property returns success with null data.
            JsonElement? data = root.Value.TryGetProperty("Data", out var dataElement) ? dataElement.Clone() : null;
            return (true, data, null);
        }
        catch (Exception ex)
        {
            // Network errors, cancellations and other exceptions become the error text instead of
            // escaping.
            return (false, null, ex.Message);
        }
    }

#if false // repeat: CreateWalletItemPaymentGateway (DigitalWalletApp.WalletItemPaymentGateways.cs) inserts a mapping; the build takes UpsertWalletItemPaymentGateway from DigitalWalletApp.ItemUpserts.cs
    public async Task<APIResult> UpsertWalletItemPaymentGateway(object obj)
    {
        var model = ActionHelper.DeserializeSingleValue<UpsertWalletItemPaymentGatewayModel>(obj);
        // The null-conditional check also rejects a null model; whitespace-only product ids are
        // rejected too.
        if (model?.WalletItemId == null
            || model.WalletItemId == Guid.Empty
            || string.IsNullOrWhiteSpace(model.ExternalProductId))
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA
                .GetAPIResult("WalletItemId and ExternalProductId required");
        }

        var walletItem = await FindWalletItemByIdAsync(model.WalletItemId.Value);
        if (walletItem == null)
        {
            return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_NOT_FOUND.GetAPIResult("");
        }

        // A blank gateway name falls back to the fixed default; given values are trimmed, as is
        // the product id.
        var gatewayName = string.IsNullOrWhiteSpace(model.GatewayName) ? "Stripe" : model.GatewayName.Trim();
        var productId = model.ExternalProductId.Trim();
        var platforms = NormalizePlatforms(model.AllowedPlatforms);
        // A mapping already stored for the same product id is updated in place.
        var existing = (await ListGatewayMappingRecordsAsync(model.WalletItemId.Value, false)).FirstOrDefault(row =>
            string.Equals(ReadStringFromRecord(row, "ExternalProductId"), productId, StringComparison.OrdinalIgnoreCase));

        // Platforms and the price mapping are stored as JSON strings; a missing mapping becomes an
        // empty object, and IsActive defaults to true.
        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                Data = new Dictionary<string, object>
                {
                    ["WalletItem"] = model.WalletItemId.Value,
                    ["GatewayName"] = gatewayName,
                    ["ExternalProductId"] = productId,
                    ["AllowedPlatforms"] = JsonSerializer.Serialize(platforms),
                    ["ExternalPriceMapping"] = JsonSerializer.Serialize(model.ExternalPriceMapping ?? new Dictionary<string, string>()),
                    ["IsActive"] = model.IsActive ?? true
                }
            }
        };

        var insertResult = existing != null && Guid.TryParse(ReadStringFromRecord(existing, "Id"), out var existingId)
            ? await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS", existingId, ((InsertRecordModel)request.Data).Data)
            : await _componentContext.Actions.RunAction(request, null);
        if (!insertResult.Success)
        {
            return insertResult;
        }

        var mappings = await ListGatewayMappingRecordsAsync(model.WalletItemId.Value, false);
        // Matches the trimmed product id case-insensitively and takes the first hit. If none
        // matches, the success result carries null.
        var saved = mappings.FirstOrDefault(row =>
            string.Equals(ReadStringFromRecord(row, "ExternalProductId"), productId, StringComparison.OrdinalIgnoreCase));

        return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPING_SAVED
            .GetAPIResult(saved, null, "");
    }
#endif
}
