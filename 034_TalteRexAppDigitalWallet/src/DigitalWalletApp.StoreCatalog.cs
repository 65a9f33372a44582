/*
 * Builds the purchasable credit catalog for one device platform from the billing wallet's active
 * items and their payment gateway rows. ListStoreCatalog gates the caller when an organization is
 * given, resolves the platform, and loads the items and all gateway rows once. For each item,
 * SelectCatalogMapping chooses one gateway row, with PreferredGatewayForPlatform as the
 * tie-breaker. Items without a usable gateway for the platform are left out of the response.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp
{
    public async Task<APIResult> ListStoreCatalog(object? obj)
    {
        // Organization is optional. Without one, this method skips the customer gate; a malformed
        // value returns readError instead.
        var organizationId = TryReadCatalogOrganizationId(obj, out var hasOrganization, out var readError);
        if (readError != null)
        {
            return readError;
        }

        if (hasOrganization)
        {
            var (customerGateError, _) = await CustomerCallerAsync(DigitalWalletActionAccessPolicyExtension.DigitalWallet(ActionAccessPolicies.Get()).OBROVIK_APP_DIGITAL_WALLET_LIST_STORE_CATALOG, organizationId);
            if (customerGateError != null)
            {
                return customerGateError;
            }
        }

        var platformResult = ResolvePlatformFromCatalogRequest(obj);
        if (!platformResult.Success || platformResult.Platform == null)
        {
            return platformResult.Result!;
        }

        var platform = platformResult.Platform;

        var (walletResolveResult, poolId) = await ResolveWalletPoolIdAsync(null, BillingWalletCode);
        if (!walletResolveResult.Success || poolId == null)
        {
            return walletResolveResult;
        }

        var itemsResult = await ListWalletItemRecordsAsync(poolId.Value);
        if (!itemsResult.Success)
        {
            return itemsResult;
        }

        var gatewaysResult = await ListWalletItemPaymentGatewayRecordsAsync();
        if (!gatewaysResult.Success)
        {
            return gatewaysResult;
        }

        // All gateway rows come from a single call and are grouped by WalletItem. Indexing the
        // lookup with an item that has no rows yields an empty sequence, not an error.
        var gatewaysByItemId = gatewaysResult.Records.ToLookup(row => ReadGuidFromRecord(row, "WalletItem"));
        var items = new List<object>();

        foreach (var itemRow in itemsResult.Records)
        {
            if (!ReadBoolFromRecord(itemRow, "IsActive", true))
            {
                continue;
            }

            var itemId = ReadGuidFromRecord(itemRow, "Id");
            var gatewayRows = gatewaysByItemId[itemId].ToList();
            var mappings = gatewayRows.Select(BuildCatalogMapping).ToList();
            // An item with no gateway row allowed on this platform is omitted from the catalog.
            var selectedMapping = SelectCatalogMapping(mappings, platform);
            if (selectedMapping == null)
            {
                continue;
            }

            var gateway = ReadStringFromCatalogRecord(selectedMapping, "GatewayName");
            var implementation = ResolvePaymentGatewayForCatalogPlatform(gateway, platform);
            // A platform store gateway with no implementation for this platform drops the item.
            // Other gateways are kept even when the implementation is blank.
            if (string.IsNullOrWhiteSpace(implementation) && DigitalWalletExtension.IsPlatformStoreGateway(gateway))
            {
                continue;
            }

            // iOS store ids are the default and are replaced only when the platform is Android, so
            // every other platform reports the iOS ids.
            var offeringId = ReadStringFromCatalogRecord(selectedMapping, "IosOfferingId");
            var productId = ReadStringFromCatalogRecord(selectedMapping, "IosProductId");
            if (string.Equals(platform, "Android", StringComparison.OrdinalIgnoreCase))
            {
                offeringId = ReadStringFromCatalogRecord(selectedMapping, "AndroidOfferingId");
                productId = ReadStringFromCatalogRecord(selectedMapping, "AndroidProductId");
            }

            items.Add(new
            {
                Sku = ReadStringFromCatalogRecord(itemRow, "Sku"),
                Name = ReadStringFromCatalogRecord(itemRow, "Name"),
                ValueAmount = ReadDecimalFromRecord(itemRow, "ValueAmount"),
                PaymentGateway = gateway,
                PaymentGatewayImplementation = implementation,
                OfferingId = offeringId,
                ProductId = productId,
                OpenInWebView = ReadBoolFromRecord(selectedMapping, "OpenInWebView")
            });
        }

        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_STORE_CATALOG_LOADED.GetAPIResult(new { Platform = platform, Items = items });
    }

    private static Dictionary<string, object?>? SelectCatalogMapping(List<Dictionary<string, object?>> mappings, string platform)
    {
        // Only rows that PlatformAllowed accepts are considered. Among them the preferred gateway
        // wins; otherwise the first allowed row in stored order is used. For example, on Android
        // with allowed rows Stripe then RevenueCat, RevenueCat is picked; on any other platform
        // with only RevenueCat allowed, that row is still returned.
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
    /// Android and iOS, matched without regard to case, prefer RevenueCat; every other platform
    /// prefers Stripe.
    /// </summary>
    private static string PreferredGatewayForPlatform(string platform)
    {
        if (string.Equals(platform, "Android", StringComparison.OrdinalIgnoreCase) || string.Equals(platform, "iOS", StringComparison.OrdinalIgnoreCase))
        {
            return "RevenueCat";
        }

        return "Stripe";
    }
}
