/*
 * Drives the Digital Wallet app's actions as root through the shared host and checks each answer's
 * code or data. It covers credit deposits and deductions on a fresh wallet, wallet items mapped to
 * payment gateways and offered in the store catalogue per platform, the gift lifecycle, and
 * organization billing refusals. Code folds any result into one code string, so a single assertion
 * covers success and failure alike. Each test builds names with a random eight-character suffix,
 * so runs on the shared host do not collide on wallet codes, SKUs or gift names.
 */
using System.Text.Json;

namespace TalteRex.Tests.Payments;

/// <summary>The Digital Wallet app: credits, wallet items with their gateways, the store catalogue, gifts and organization billing.</summary>
[Collection(HostCollection.Name)]
public class DigitalWalletTests(HostFixture host)
{
    /// <summary>
    /// Prefix for both the action names sent through Run and the codes the app answers with, so an
    /// expected code reads as Wallet plus the bare code.
    /// </summary>
    private const string Wallet = "OBROVIK_APP_DIGITAL_WALLET_";
    /// <summary>
    /// Wallet code that the item and gift tests attach to; it is not created in this file, unlike
    /// the per-test wallet in the credit test.
    /// </summary>
    private const string BillingWallet = "dorravel_credits";

    /// <summary>
    /// Takes SuccessCode when Success is true and ErrorCode otherwise, so a test compares one
    /// string whichever way the action went.
    /// </summary>
    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    private Task<JsonElement> Run(string action, object data) => host.RunAsRoot(Wallet + action, data);

    [Fact]
    public async Task Credits_move_once_per_idempotency_key_and_an_overdraft_is_refused()
    {
        // Eight hex characters from a fresh Guid make the wallet code unique per run, so its
        // balance starts empty.
        string pool = "pool" + Guid.NewGuid().ToString("N")[..8];
        Assert.Equal(Wallet + "WALLET_SAVED", Code(await Run("CREATE_WALLET", new { Code = pool, Name = "Test pool" })));
        // Every movement is for the root user on the new wallet; only the amount and the
        // idempotency key vary.
        object Move(decimal amount, string key) => new { UserId = host.RootUserId, Amount = amount, WalletCode = pool, IdempotencyKey = key };

        var deposited = await Run("DEPOSIT_CREDITS", Move(50, pool + ":in"));
        Assert.Equal(Wallet + "CREDITS_DEPOSITED", Code(deposited));
        Assert.Equal(50m, deposited.GetProperty("Data").GetProperty("CreditBalance").GetDecimal());
        // This reuses the first deposit's key, so the call is answered ALREADY_PROCESSED, and the
        // final balance shows it added nothing.
        Assert.Equal(Wallet + "ALREADY_PROCESSED", Code(await Run("DEPOSIT_CREDITS", Move(50, pool + ":in"))));
        Assert.Equal(Wallet + "CREDITS_DEDUCTED", Code(await Run("DEDUCT_CREDITS", Move(20, pool + ":out"))));
        // The balance here is 50 − 20 = 30, so deducting 31 is refused; the key is fresh, so the
        // refusal comes from the amount and not from a replay.
        Assert.Equal(Wallet + "INSUFFICIENT_BALANCE", Code(await Run("DEDUCT_CREDITS", Move(31, pool + ":over"))));
        // An empty idempotency key is refused with its own code.
        Assert.Equal(Wallet + "IDEMPOTENCY_KEY_REQUIRED", Code(await Run("DEDUCT_CREDITS", Move(1, ""))));

        var balance = await Run("GET_WALLET_BALANCE", new { UserId = host.RootUserId, WalletCode = pool });
        // A balance of 30 confirms that only the first deposit and the one successful deduction
        // took effect.
        Assert.Equal(30m, balance.GetProperty("Data").GetProperty("CreditBalance").GetDecimal());
        var ledger = await Run("GET_CREDIT_LEDGER", new { UserId = host.RootUserId, WalletCode = pool });
        // Only the two effective movements appear, as signed amounts; ordering them ascending
        // gives −20 then 50 whatever order the app returns.
        Assert.Equal([-20m, 50m], ledger.GetProperty("Data").EnumerateArray().Select(row => row.GetProperty("Amount").GetDecimal()).Order());
    }

    [Fact]
    public async Task A_wallet_item_is_sold_in_the_store_catalogue_through_the_gateway_its_mappings_give_each_platform()
    {
        string sku = "pack" + Guid.NewGuid().ToString("N")[..8];
        var item = await Run("CREATE_WALLET_ITEM", new { WalletCode = BillingWallet, Name = sku, Sku = sku, ValueAmount = 100 });
        string itemId = item.GetProperty("Data").GetProperty("Id").GetString();
        // A mapping that gives only the item and the gateway name is refused as invalid request
        // data.
        Assert.Equal(Wallet + "INVALID_REQUEST_DATA", Code(await Run("CREATE_WALLET_ITEM_PAYMENT_GATEWAY", new { WalletItemId = itemId, GatewayName = "Paypal" })));
        // The revenuecat mapping allows iOS and Android and carries an iOS-specific product id,
        // which the iOS catalogue offer later reports.
        Assert.Equal(Wallet + "GATEWAY_MAPPING_SAVED", Code(await Run("CREATE_WALLET_ITEM_PAYMENT_GATEWAY",
            new { WalletItemId = itemId, GatewayName = "revenuecat", ExternalProductId = sku, AllowedPlatforms = new[] { "iOS", "Android" }, IosProductId = "ios." + sku })));
        Assert.Equal(Wallet + "GATEWAY_MAPPING_SAVED", Code(await Run("CREATE_WALLET_ITEM_PAYMENT_GATEWAY", new { WalletItemId = itemId, GatewayName = "Stripe", ExternalProductId = "prod_" + sku })));
        // The update names the mapping by item and gateway and sends only OpenInWebView; the
        // answer echoes the new value.
        var updated = await Run("UPDATE_WALLET_ITEM_PAYMENT_GATEWAY", new { WalletItemId = itemId, GatewayName = "Stripe", OpenInWebView = true });
        Assert.True(updated.GetProperty("Data").GetProperty("OpenInWebView").GetBoolean());

        // Reads one platform's catalogue and picks the offer with this test's SKU; Single fails if
        // the item is missing or listed twice.
        async Task<JsonElement> Offer(string platform)
        {
            var catalogue = await Run("LIST_STORE_CATALOG", new { Platform = platform });
            return catalogue.GetProperty("Data").GetProperty("Items").EnumerateArray().Single(offer => offer.GetProperty("Sku").GetString() == sku);
        }
        var web = await Offer("web");
        // On web, the Stripe mapping is the one offered, and it carries the web-view flag set by
        // the update.
        Assert.Equal("Stripe", web.GetProperty("PaymentGateway").GetString());
        Assert.True(web.GetProperty("OpenInWebView").GetBoolean());
        var ios = await Offer("iOS");
        // On iOS, the offer goes through the revenuecat mapping, which the catalogue reports as
        // the AppStore implementation with the iOS product id.
        Assert.Equal("AppStore", ios.GetProperty("PaymentGatewayImplementation").GetString());
        Assert.Equal("ios." + sku, ios.GetProperty("ProductId").GetString());
        // A platform the catalogue does not know is refused as invalid request data.
        Assert.Equal(Wallet + "INVALID_REQUEST_DATA", Code(await Run("LIST_STORE_CATALOG", new { Platform = "Console" })));
    }

    [Fact]
    public async Task Gifts_are_created_listed_updated_and_deleted()
    {
        string name = "gift" + Guid.NewGuid().ToString("N")[..8];
        // The trigger is sent as Signup and comes back as HOOK_USER_SIGNUP, so the app stores the
        // hook code for the short name.
        var created = await Run("CREATE_GIFT", new { Name = name, WalletCode = BillingWallet, CreditAmount = 25, Trigger = "Signup" });
        Assert.Equal("HOOK_USER_SIGNUP", created.GetProperty("Data").GetProperty("Trigger").GetString());
        string id = created.GetProperty("Data").GetProperty("Id").GetString();

        // One update raises the amount to 40 and deactivates the gift; the answer carries the new
        // amount.
        Assert.Equal(40m, (await Run("UPDATE_GIFT", new { Id = id, CreditAmount = 40, IsActive = false })).GetProperty("Data").GetProperty("CreditAmount").GetDecimal());
        async Task<IEnumerable<string>> Listed(bool activeOnly) => (await Run("LIST_GIFTS", new { ActiveOnly = activeOnly }))
            .GetProperty("Data").EnumerateArray().Select(gift => gift.GetProperty("Name").GetString());
        // Once inactive, the gift drops out of the active-only list but stays in the full one.
        Assert.DoesNotContain(name, await Listed(true));
        Assert.Contains(name, await Listed(false));

        Assert.True((await Run("DELETE_GIFT", new { Id = id })).GetProperty("Success").GetBoolean());
        // A second delete of the same id finds nothing.
        Assert.Equal(Wallet + "GIFT_NOT_FOUND", Code(await Run("DELETE_GIFT", new { Id = id })));
        Assert.DoesNotContain(name, await Listed(false));
    }

    [Fact]
    public async Task Organization_billing_refuses_a_plan_and_managed_credits_a_standalone_instance_does_not_sell()
    {
        // On this host the PRO plan is not found and buying credits by price id is refused as not
        // used, while reading billing still succeeds.
        Assert.Equal(Wallet + "PLAN_NOT_FOUND", Code(await Run("CHANGE_ORGANIZATION_PLAN", new { Plan = "PRO" })));
        Assert.Equal(Wallet + "MANAGED_CREDITS_NOT_USED", Code(await Run("BUY_ORGANIZATION_CREDITS", new { PriceId = "price_1" })));
        Assert.Equal(Wallet + "BILLING_LOADED", Code(await Run("GET_ORGANIZATION_BILLING", new { })));
    }
}
