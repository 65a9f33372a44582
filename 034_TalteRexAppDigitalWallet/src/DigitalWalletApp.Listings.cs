/*
 * Serves wallet back-office actions: listing wallets, building a per-platform storefront catalogue
 * from wallet items and their gateway mappings, listing one item's mappings, and reading the
 * organization plan catalogue. Each public action deserializes its request with ActionHelper,
 * checks the required fields, loads dictionary-shaped records through record helpers, and wraps
 * the result in a success or error code's APIResult. The catalogue action chains three lookups in
 * order: wallet by code, then its active items, then each item's active mappings, keeping only the
 * mapping chosen for the platform. Plan reading instead runs the organization plans action and
 * picks values out of its JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp {
    // -------------------------------------------------------------------
    // Wallet management actions
    // -------------------------------------------------------------------

    /// <summary>
    /// List Wallets. Optionally filter down to currently-active rows.
    /// </summary>
    public async Task<APIResult> ListWalletsAsync(object? obj) {
        ListWalletsModel? request = ActionHelper.DeserializeSingleValue<ListWalletsModel>(obj);
        // The active filter is on unless ActiveOnly is explicitly false, so a missing request or a
        // null ActiveOnly both list only active wallets.
        bool activeOnly = (request is null || request.ActiveOnly != false);
        List<Dictionary<string, object?>> rows = await ListWalletRecordsAsync(activeOnly);
        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(rows);
    }

    /// <summary>
    /// List the active WalletItems of a Wallet that have an active gateway
    /// mapping for the requested platform, with the external price id
    /// attached so the caller can resolve the gateway-side SKU without a
    /// second call.
    /// </summary>
    public async Task<APIResult> ListStoreCatalogAsync(object? obj) {
        ListStoreCatalogModel? request = ActionHelper.DeserializeSingleValue<ListStoreCatalogModel>(obj);

        if (request is null || string.IsNullOrWhiteSpace(request.WalletCode)) {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletCode");
        }

        // A blank or missing platform defaults to "Web", so SelectCatalogMapping always gets a
        // non-empty platform value.
        string platform = string.IsNullOrWhiteSpace(request.Platform) ? "Web" : request.Platform.Trim();

        // Resolve the Wallet by Code so the caller doesn't need to know
        // its Guid.
        Dictionary<string, object?>? wallet = await FindWalletByCodeAsync(request.WalletCode.Trim());
        if (wallet is null) {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult("");
        }

        // A wallet record without an IsActive value counts as active, because the default passed
        // here is true.
        if (!ReadBool(wallet, "IsActive", true)) {
            // Deactivated Wallets present a clean empty catalog rather
            // than an error.
            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED.GetAPIResult(Array.Empty<object>());
        }

        Guid walletId = ReadGuidFromRecord(wallet, "Id");
        // Prefers the stored code and falls back to the trimmed request code when the record has
        // none.
        string walletCode = ReadStringFromRecord(wallet, "Code") ?? request.WalletCode.Trim();

        List<Dictionary<string, object?>> walletItems = await ListWalletItemRecordsAsync(walletId, activeOnly: true);
        List<object> storeRows = new List<object>();

        foreach (Dictionary<string, object?> walletItem in walletItems) {
            Guid walletItemId = ReadGuidFromRecord(walletItem, "Id");
            // Mappings are loaded one item at a time, so a wallet with N active items makes N
            // mapping lookups.
            List<Dictionary<string, object?>> mappings = await ListGatewayMappingRecordsAsync(walletItemId, activeOnly: true);
            Dictionary<string, object?>? mapping = SelectCatalogMapping(mappings, platform);
            // Items with no mapping selected for the platform are left out of the catalogue rather
            // than returned without gateway data.
            if (mapping is null) {
                continue;
            }

            // Pick the "default" price when present, otherwise the first
            // value, otherwise null.
            Dictionary<string, string>? priceMapping = ParseStringDictionary(mapping.GetValueOrDefault("ExternalPriceMapping"));
            string? externalPriceId = null;
            if (priceMapping is not null) {
                // With {"default":"p1","eur":"p2"} this yields "p1". With only {"eur":"p2"} it
                // yields "p2". An empty dictionary yields null, as does an unparseable or missing
                // ExternalPriceMapping.
                externalPriceId = priceMapping.TryGetValue("default", out string? defaultPrice) ? defaultPrice : priceMapping.Values.FirstOrDefault();
            }

            storeRows.Add(new {
                WalletCode = walletCode,
                WalletItemId = walletItemId,
                Name = ReadStringFromRecord(walletItem, "Name"),
                Sku = ReadStringFromRecord(walletItem, "Sku"),
                ValueAmount = ReadDecimal(walletItem, "ValueAmount"),
                SortOrder = ReadInt(walletItem, "SortOrder"),

                // Per-platform gateway mapping block.
                GatewayName = ReadStringFromRecord(mapping, "GatewayName"),
                ExternalProductId = ReadStringFromRecord(mapping, "ExternalProductId"),
                ExternalPriceId = externalPriceId,
                AllowedPlatforms = ParseStringList(mapping.GetValueOrDefault("AllowedPlatforms"))
            });
        }

        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED.GetAPIResult(storeRows);
    }

    /// <summary>
    /// List a single WalletItem's Gateway mapping rows. Used by the admin UI
    /// to render / edit the per-product gateway mappings.
    /// </summary>
    public async Task<APIResult> ListGatewayMappingsAsync(object? obj) {
        ListWalletItemPaymentGatewaysModel? request = ActionHelper.DeserializeSingleValue<ListWalletItemPaymentGatewaysModel>(obj);
        // Rejects a missing request, a null id and Guid.Empty alike, because none of them can
        // match a wallet item.
        if (request is null || !Guid.TryParse(request.WalletItemId, out Guid walletItemId) || walletItemId == Guid.Empty) {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("WalletItemId");
        }

        // As with wallets, only an explicit false turns off the active filter.
        bool activeOnly = request.ActiveOnly != false;
        List<Dictionary<string, object?>> rows = await ListGatewayMappingRecordsAsync(walletItemId, activeOnly);
        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_GATEWAY_MAPPINGS_LOADED.GetAPIResult(rows);
    }

    #region Plan Catalogue Reading

    /// <summary>
    /// Reads the organization plans and their settings. Each plan's prices
    /// are filtered on (Currency = EUR, BillingCycle = MONTHLY); the matching
    /// UnitPrice becomes the plan's monthly price (0 when none matches) and
    /// the upper-cased plan code becomes its key. The grace period and the
    /// handed-out credits roll-over flag come from the Settings object.
    ///
    /// Returns an empty catalogue (rather than throwing) when the plans
    /// action fails or returns no object, so the sign-up flow can degrade
    /// gracefully.
    /// </summary>
    private async Task<PlanCatalogue> ReadPlanCatalogueAsync() {
        PlanCatalogue catalogue = new();

        APIResult action = await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest {
                Action = CoreOrganizationPlansAction
            }
        );

        // A failed action or an empty payload leaves the catalogue with no plans and whatever
        // defaults PlanCatalogue starts with.
        if (!action.Success || action.Data is null) {
            return catalogue;
        }

        // Data may arrive as a JsonElement or as any other object. Other objects are serialized to
        // an element so the same property reads work on both.
        JsonElement root = action.Data is JsonElement rootElement
            ? rootElement
            : JsonSerializer.SerializeToElement(action.Data);

        if (root.ValueKind != JsonValueKind.Object) {
            return catalogue;
        }

        if (root.TryGetProperty("Plans", out JsonElement plans) && plans.ValueKind == JsonValueKind.Array) {

            foreach (JsonElement plan in plans.EnumerateArray()) {
                // A missing or null Code becomes "", and such plans are skipped because they would
                // have no key.
                string code = plan.TryGetProperty("Code", out JsonElement propCode) ? propCode.GetString() ?? "" : "";

                if (code.Length == 0) {
                    continue;
                }

                decimal monthly = 0m;
                if (plan.TryGetProperty("Prices", out JsonElement prices) && prices.ValueKind == JsonValueKind.Array) {
                    foreach (JsonElement price in prices.EnumerateArray()) {
                        bool currencyMatches = price.TryGetProperty("Currency", out JsonElement currency)
                            && string.Equals(currency.GetString(), PlanCurrency, StringComparison.OrdinalIgnoreCase);
                        bool cycleMatches = price.TryGetProperty("BillingCycle", out JsonElement cycle)
                            && string.Equals(cycle.GetString(), MonthlyCycle, StringComparison.OrdinalIgnoreCase);

                        // Each matching EUR monthly price overwrites the previous one, so the last
                        // match in the array wins. A UnitPrice that is not a JSON number leaves
                        // the earlier value, or 0.
                        if (currencyMatches && cycleMatches && price.TryGetProperty("UnitPrice", out JsonElement unit) && unit.TryGetDecimal(out decimal amount)) {
                            monthly = amount;
                        }
                    }
                }

                // A missing or null Name falls back to the original-case code, while the key below
                // is the upper-cased code, so "pro" is stored under "PRO" with the name "pro".
                string name = plan.TryGetProperty("Name", out JsonElement propName) ? propName.GetString() ?? code : code;

                // Only a JSON true marks the sign-up default. The string "true" or a 1 does not.
                bool isDefault = plan.TryGetProperty("IsSignupDefault", out JsonElement flag) && flag.ValueKind == JsonValueKind.True;
                catalogue.Add(code.ToUpperInvariant(), name, monthly, isDefault);
            }
        }

        if (root.TryGetProperty("Settings", out JsonElement settings)
            && settings.ValueKind == JsonValueKind.Object
            && settings.TryGetProperty(GraceSetting, out JsonElement grace)) {

            // Accepts the grace value as a JSON number (14) or a numeric string ("14").
            // Non-integers such as 14.5, negatives and other text leave GraceDays unchanged.
            if (int.TryParse(grace.ValueKind == JsonValueKind.String ? grace.GetString() : grace.GetRawText(), out int days) && days >= 0) {
                catalogue.GraceDays = days;
            }
        }

        if (root.TryGetProperty("Settings", out JsonElement rollOverSettings)
            && rollOverSettings.ValueKind == JsonValueKind.Object
            && rollOverSettings.TryGetProperty("OBROVIK_CLOUD_CONSOLE_HANDED_OUT_CREDITS_ROLL_OVER", out JsonElement rollOver)) {

            // When the key is present, only a JSON true or a case-insensitive "true" string gives
            // true. Any other value, such as 1 or "yes", sets false.
            catalogue.HandedOutCreditsRollOver = rollOver.ValueKind == JsonValueKind.True
                || (rollOver.ValueKind == JsonValueKind.String
                    && string.Equals(rollOver.GetString(), "true", StringComparison.OrdinalIgnoreCase));
        }

        return catalogue;
    }
    #endregion
}
