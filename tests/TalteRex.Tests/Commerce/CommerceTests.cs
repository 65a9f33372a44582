/*
 * Runs the e-commerce app's actions end to end through the shared host and checks their JSON
 * replies. Each helper adds the action prefix and sends the request either as root or as an
 * anonymous visitor. Ok and Refused unwrap the Success/Data/ErrorCode envelope that every action
 * returns. Product names and coupon codes get random suffixes, because all tests in the collection
 * share one host and its data. Most tests therefore check their own records by id or name, not
 * whole counts.
 */
using System.Text.Json;

namespace TalteRex.Tests.Commerce;

/// <summary>
/// The e-commerce app through the host: setup from a preset, the admin jobs as root and the
/// storefront and deals jobs as an anonymous visitor. Every test sets the store up itself, so the
/// order the tests run in does not matter.
/// </summary>
[Collection(HostCollection.Name)]
public class CommerceTests(HostFixture host)
{
    /// <summary>
    /// Added to every action name sent by Root and Visitor. The branding call in the storefront
    /// test uses a different app prefix, so it calls the host directly.
    /// </summary>
    private const string Prefix = "OBROVIK_APP_ECOMMERCE_";

    /// <summary>
    /// Sends the action as root. A null payload is replaced by an empty anonymous object, so the
    /// action always receives a JSON object.
    /// </summary>
    private Task<JsonElement> Root(string action, object data = null) => host.RunAsRoot(Prefix + action, data ?? new { });

    /// <summary>
    /// Sends the action through RunAction with no root rights. A null payload becomes an empty
    /// object here as well.
    /// </summary>
    private Task<JsonElement> Visitor(string action, object data = null) => host.RunAction(Prefix + action, data ?? new { });

    /// <summary>
    /// Passes the whole result as the assertion message, so a failure shows the server's error code
    /// and text. Returns only the Data part, which later helpers read properties from.
    /// </summary>
    private static JsonElement Ok(JsonElement result)
    {
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result.GetProperty("Data");
    }

    /// <summary>
    /// Checks that the action failed and that it failed with exactly this ErrorCode, not just any
    /// error.
    /// </summary>
    private static void Refused(string code, JsonElement result)
    {
        Assert.False(result.GetProperty("Success").GetBoolean(), result.ToString());
        Assert.Equal(code, result.GetProperty("ErrorCode").GetString());
    }

    /// <summary>
    /// The "N" format has no hyphens, so eight hex characters are appended after a space. For
    /// example "Lamp" becomes "Lamp 3f2a9c1b", which keeps names from colliding across tests and
    /// runs on the shared host.
    /// </summary>
    private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Every setup uses the same name and the USD currency with the "$" symbol and two decimals;
    /// the storefront test relies on these to expect "$ 30.00". The seed flag turns on both catalog
    /// and sample products. Features is passed through unchanged and may be null.
    /// </summary>
    private async Task<JsonElement> Setup(string storeType = "custom", object features = null, bool seed = false) =>
        Ok(await Root("SETUP_STORE", new { StoreType = storeType, StoreName = "Test Shop", Currency = "USD", CurrencySymbol = "$", CurrencyDecimals = 2, SeedCatalog = seed, SeedSampleProducts = seed, Features = features }));

    /// <summary>
    /// Builds the product as a dictionary so that the public properties of the extra object can add
    /// fields such as Addons or Images, or overwrite the four defaults. The product is saved as
    /// Active with stock 10 unless told otherwise. Returns the saved product's Data.
    /// </summary>
    private async Task<JsonElement> Product(string name, decimal price, int stock = 10, string status = "Active", object extra = null)
    {
        var data = new Dictionary<string, object> { ["Name"] = name, ["Price"] = price, ["Stock"] = stock, ["Status"] = status };
        // A null extra gives an empty collection, so only the default fields are sent.
        foreach (var property in extra?.GetType().GetProperties() ?? [])
        {
            data[property.Name] = property.GetValue(extra);
        }
        return Ok(await Root("SAVE_PRODUCT", new { Data = data }));
    }

    /// <summary>
    /// Record ids come back as JSON strings and are passed back as strings in later requests.
    /// </summary>
    private static string Id(JsonElement record) => record.GetProperty("Id").GetString();

    [Fact]
    public async Task A_store_is_set_up_from_a_preset_and_its_settings_updated_in_part()
    {
        var types = Ok(await Root("GET_STORE_TYPES"));
        // The test expects exactly 16 store type presets.
        Assert.Equal(16, types.GetArrayLength());

        // Grocery preset with the add-ons feature forced on. The key is given in lowercase as
        // "addons" but read back as "Addons", so feature names are matched regardless of case.
        // Nutrition and Selling must come from the preset itself.
        var setup = await Setup("grocery", new Dictionary<string, bool> { ["addons"] = true }, seed: true);
        var features = setup.GetProperty("Settings").GetProperty("Features");
        Assert.True(features.GetProperty("Nutrition").GetBoolean());
        Assert.True(features.GetProperty("Addons").GetBoolean());
        Assert.True(features.GetProperty("Selling").GetBoolean());
        // The seeded catalog has a parent category with the slug "dairy-eggs" and a child named
        // Milk.
        var dairy = Ok(await Visitor("GET_STOREFRONT_CATEGORIES", new { Parent = "dairy-eggs" }));
        Assert.Contains(dairy.EnumerateArray(), c => c.GetProperty("Name").GetString() == "Milk");
        // The seeded product with this slug must carry three variants.
        var rice = Ok(await Visitor("GET_STOREFRONT_PRODUCT", new { Slug = "premium-basmati-rice" }));
        Assert.Equal(3, rice.GetProperty("Variants").GetArrayLength());

        // Partial update with mixed-case keys. Only OrderPrefix and Nutrition change, and Addons
        // keeps the value given at setup.
        var updated = Ok(await Root("UPDATE_SETTINGS", new { Settings = new { orderPrefix = "INV", Features = new { nutrition = false } } }));
        Assert.Equal("INV", updated.GetProperty("OrderPrefix").GetString());
        Assert.False(updated.GetProperty("Features").GetProperty("Nutrition").GetBoolean());
        Assert.True(updated.GetProperty("Features").GetProperty("Addons").GetBoolean());

        // An unknown setting name and a value of the wrong type ("many" for a number) are both
        // refused as invalid data rather than ignored.
        Refused("DATA_NOT_VALID", await Root("UPDATE_SETTINGS", new { Settings = new { NoSuchSetting = 1 } }));
        Refused("DATA_NOT_VALID", await Root("UPDATE_SETTINGS", new { Settings = new { LowStockThreshold = "many" } }));
        // An unknown preset name fails with its own error code.
        Refused("STORE_TYPE_NOT_FOUND", await Root("SETUP_STORE", new { StoreType = "spaceships" }));
    }

    [Fact]
    public async Task Products_are_saved_listed_read_duplicated_deleted_and_their_stock_adjusted()
    {
        // Default setup is the "custom" store type without seeding.
        await Setup();
        string word = Unique("Lamp");
        // The first lamp starts with stock 5, which the stock adjustments below count from.
        var first = await Product(word + " One", 10m, stock: 5);
        var second = await Product(word + " Two", 20m);
        var third = await Product(word + " Three", 30m);

        // Status "All" includes drafts. Only names with this test's unique prefix are counted,
        // since other tests' products share the store.
        var listed = Ok(await Root("GET_PRODUCTS", new { Status = "All" }));
        Assert.Equal(3, listed.EnumerateArray().Count(p => p.GetProperty("Name").GetString().StartsWith(word)));
        Assert.Equal(word + " Two", Ok(await Root("GET_PRODUCT", new { Id = Id(second) })).GetProperty("Name").GetString());

        // The duplicate gets " (Copy)" added to its name, becomes a Draft and needs its own slug.
        var copy = Ok(await Root("DUPLICATE_PRODUCT", new { Id = Id(first) }));
        Assert.Equal(word + " One (Copy)", copy.GetProperty("Name").GetString());
        Assert.Equal("Draft", copy.GetProperty("Status").GetString());
        Assert.NotEqual(first.GetProperty("Slug").GetString(), copy.GetProperty("Slug").GetString());

        // Deletion takes an array of ids. The deleted product must then fail lookup with
        // PRODUCT_NOT_FOUND.
        Ok(await Root("DELETE_PRODUCTS", new { Ids = new[] { Id(third) } }));
        Refused("PRODUCT_NOT_FOUND", await Root("GET_PRODUCT", new { Id = Id(third) }));

        // Delta is relative: 5 − 2 = 3. SetTo is absolute and gives 9. A delta of −10 from 9 would
        // reach −1, so it is refused. An unknown variant id on a product is refused with its own
        // code.
        Assert.Equal(3, Ok(await Root("ADJUST_STOCK", new { ProductId = Id(first), Delta = -2 })).GetProperty("Stock").GetInt32());
        Assert.Equal(9, Ok(await Root("ADJUST_STOCK", new { ProductId = Id(first), SetTo = 9 })).GetProperty("Stock").GetInt32());
        Refused("DATA_NOT_VALID", await Root("ADJUST_STOCK", new { ProductId = Id(first), Delta = -10 }));
        Refused("VARIANT_NOT_FOUND", await Root("ADJUST_STOCK", new { ProductId = Id(first), VariantId = Guid.NewGuid(), Delta = 1 }));
    }

    [Fact]
    public async Task Saving_a_product_checks_prices_status_and_slug_and_keeps_its_variants()
    {
        await Setup();
        string name = Unique("Mug");
        // Refused in order: a negative price, a price that is not a number, a stock of
        // 3,000,000,000 (above the Int32 maximum of 2,147,483,647), an unknown status, and an Id
        // that names no product.
        Refused("DATA_NOT_VALID", await Root("SAVE_PRODUCT", new { Data = new { Name = name, Price = -1 } }));
        Refused("DATA_NOT_VALID", await Root("SAVE_PRODUCT", new { Data = new { Name = name, Price = "cheap" } }));
        Refused("DATA_NOT_VALID", await Root("SAVE_PRODUCT", new { Data = new { Name = name, Stock = 3000000000 } }));
        Refused("DATA_NOT_VALID", await Root("SAVE_PRODUCT", new { Data = new { Name = name, Status = "Sold" } }));
        Refused("PRODUCT_NOT_FOUND", await Root("SAVE_PRODUCT", new { Id = Guid.NewGuid(), Data = new { Name = name } }));

        // Saved through the helper, so this one is Active.
        var one = await Product(name, 5m);
        // Same name again without a status. The reply must get the first slug plus "-2" and
        // default to Draft.
        var two = Ok(await Root("SAVE_PRODUCT", new
        {
            Data = new { Name = name, Price = 5 },
            Variants = new[] { new { Title = "Small", Price = 5 }, new { Title = "Large", Price = 7 } },
        }));
        Assert.Equal(one.GetProperty("Slug").GetString() + "-2", two.GetProperty("Slug").GetString());
        Assert.Equal("Draft", two.GetProperty("Status").GetString());
        Assert.True(two.GetProperty("HasVariants").GetBoolean());
        var variants = two.GetProperty("Variants");
        // Variants come back in the order they were sent.
        Assert.Equal(["Small", "Large"], variants.EnumerateArray().Select(v => v.GetProperty("Title").GetString()));

        // Saving with one variant by its id keeps that row and drops the other.
        var kept = Ok(await Root("SAVE_PRODUCT", new { Id = Id(two), Data = new { }, Variants = new[] { new { Id = Id(variants[1]), Title = "Large", Price = 8 } } }));
        // Data is empty, so only the variant list is replaced. The kept row must keep its id even
        // though its price changed to 8.
        Assert.Equal(Id(variants[1]), Id(kept.GetProperty("Variants")[0]));
        Assert.Equal(1, kept.GetProperty("Variants").GetArrayLength());
    }

    [Fact]
    public async Task An_order_is_previewed_and_created_with_a_coupon_then_read_and_updated()
    {
        await Setup();
        var product = await Product(Unique("Kettle"), 20m, stock: 5);
        // Coupon codes must be unique, so six uppercase hex characters are added per run. The
        // expired code extends the same code with "OLD".
        string code = "SAVE" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        string expired = code + "OLD";
        // Coupons are saved through the generic record action, not a coupon-specific one.
        Ok(await Root("SAVE_RECORD", new { Entity = "Coupons", Data = new { Code = code, DiscountType = "Percentage", Value = 10, IsActive = true } }));
        // EndsAt lies in the past, so this coupon must be refused as expired, not as unknown.
        Ok(await Root("SAVE_RECORD", new { Entity = "Coupons", Data = new { Code = expired, DiscountType = "Fixed", Value = 5, IsActive = true, EndsAt = "2020-01-01T00:00:00Z" } }));
        var items = new[] { new { ProductId = Id(product), Quantity = 2 } };

        // The code is sent in lowercase and still matches. Worked: 2 × 20 = 40, 10% of 40 = 4, and
        // 40 − 4 = 36.
        var preview = Ok(await Root("PREVIEW_ORDER", new { Items = items, CouponCode = code.ToLowerInvariant() }));
        Assert.Equal(40m, preview.GetProperty("Subtotal").GetDecimal());
        Assert.Equal(4m, preview.GetProperty("DiscountTotal").GetDecimal());
        Assert.Equal(36m, preview.GetProperty("GrandTotal").GetDecimal());
        Refused("COUPON_EXPIRED", await Root("PREVIEW_ORDER", new { Items = items, CouponCode = expired }));
        // CREATE_ORDER checks the coupon the same way the preview does.
        Refused("COUPON_INVALID", await Root("CREATE_ORDER", new { Items = items, CouponCode = "NO-SUCH-CODE" }));

        var order = Ok(await Root("CREATE_ORDER", new { Items = items, CouponCode = code, Customer = new { FirstName = "Ann", Email = "Ann@Example.com" }, PaymentMethod = "Card" }));
        Assert.Equal(36m, order.GetProperty("GrandTotal").GetDecimal());
        Assert.Equal("ann@example.com", order.GetProperty("CustomerEmail").GetString());
        // Creating the order takes stock: 5 − 2 = 3, and SoldCount becomes 2.
        var stocked = Ok(await Root("GET_PRODUCT", new { Id = Id(product) }));
        Assert.Equal(3, stocked.GetProperty("Stock").GetInt32());
        Assert.Equal(2, stocked.GetProperty("SoldCount").GetInt32());

        var read = Ok(await Root("GET_ORDER", new { Id = Id(order) }));
        Assert.Equal(2, read.GetProperty("Items")[0].GetProperty("Quantity").GetInt32());
        // The status is sent as "shipped" and stored as "Shipped". The history must then list the
        // initial Pending entry followed by Shipped.
        var updated = Ok(await Root("UPDATE_ORDER", new { OrderId = Id(order), Status = "shipped", TrackingNumber = "TRK-1", Note = "On its way" }));
        Assert.Equal("Shipped", updated.GetProperty("Status").GetString());
        Assert.Equal("TRK-1", updated.GetProperty("TrackingNumber").GetString());
        Assert.Equal(["Pending", "Shipped"], updated.GetProperty("History").EnumerateArray().Select(h => h.GetProperty("Status").GetString()));
        // A status outside the known set is refused.
        Refused("DATA_NOT_VALID", await Root("UPDATE_ORDER", new { OrderId = Id(order), Status = "Lost" }));

        Ok(await Root("DELETE_ORDERS", new { Ids = new[] { Id(order) } }));
        Refused("ORDER_NOT_FOUND", await Root("GET_ORDER", new { Id = Id(order) }));
    }

    [Fact]
    public async Task Coupons_refuse_orders_below_their_minimum_and_past_their_usage_limit()
    {
        await Setup();
        var product = await Product(Unique("Pan"), 10m);
        string code = "MIN" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        // A fixed 50 off that needs a subtotal of at least 20 and may be used once.
        Ok(await Root("SAVE_RECORD", new { Entity = "Coupons", Data = new { Code = code, DiscountType = "Fixed", Value = 50, MinOrderAmount = 20, UsageLimit = 1, IsActive = true } }));

        // 19.99 is just under the minimum of 20.
        Refused("COUPON_MIN_ORDER_NOT_MET", await Root("VALIDATE_COUPON", new { Code = code, Subtotal = 19.99 }));
        // The discount is capped at the subtotal: 50 off a 30 subtotal gives 30, not 50.
        var valid = Ok(await Root("VALIDATE_COUPON", new { Code = code, Subtotal = 30 }));
        Assert.Equal(30m, valid.GetProperty("Discount").GetDecimal());

        // 3 × 10 = 30 meets the minimum, and this order uses up the single allowed use.
        Ok(await Root("CREATE_ORDER", new { Items = new[] { new { ProductId = Id(product), Quantity = 3 } }, CouponCode = code }));
        // The same coupon is now refused by its usage limit, even for a valid subtotal.
        Refused("COUPON_USAGE_LIMIT_REACHED", await Root("VALIDATE_COUPON", new { Code = code, Subtotal = 30 }));
        Refused("ORDER_EMPTY", await Root("PREVIEW_ORDER", new { Items = Array.Empty<object>() }));
        // The helper gave stock 10 and 3 were sold, leaving 7, so asking for 8 is out of stock.
        Refused("OUT_OF_STOCK", await Root("PREVIEW_ORDER", new { Items = new[] { new { ProductId = Id(product), Quantity = 8 } } }));
    }

    [Fact]
    public async Task A_quote_prices_add_ons_shipping_free_above_its_threshold_and_tax()
    {
        await Setup(features: new { Addons = true });
        // With prices excluding tax, tax is added on top of the subtotal instead of being
        // contained in it.
        Ok(await Root("UPDATE_SETTINGS", new { Settings = new { PricesIncludeTax = false } }));
        // One required group, Crust, that allows a single choice: Thin adds 2, Thick adds 3.
        var addons = new[] { new { Name = "Crust", Required = true, Multiple = false, Choices = new[] { new { Name = "Thin", Price = 2 }, new { Name = "Thick", Price = 3 } } } };
        // Inventory is not tracked, so quantities are not limited by stock.
        var pizza = await Product(Unique("Pizza"), 10m, extra: new { Addons = addons, TrackInventory = false });
        // Shipping costs 5 and is free when the subtotal is above 50.
        string shipping = Id(Ok(await Root("SAVE_RECORD", new { Entity = "ShippingMethods", Data = new { Name = Unique("Van"), Rate = 5, FreeAbove = 50, IsActive = true } })));
        // A 10% default rate, so it applies without being chosen in the request.
        string tax = Id(Ok(await Root("SAVE_RECORD", new { Entity = "TaxRates", Data = new { Name = Unique("VAT"), Rate = 10, IsDefault = true, IsActive = true } })));
        // The default tax rate is deleted in finally, even when an assertion fails, so it does not
        // stay behind as the default for other tests sharing the host.
        try
        {
            // Refused for leaving out the required group, then for choosing two options in the
            // single-choice group.
            Refused("DATA_NOT_VALID", await Root("PREVIEW_ORDER", new { Items = new[] { new { ProductId = Id(pizza), Quantity = 1 } } }));
            Refused("DATA_NOT_VALID", await Root("PREVIEW_ORDER", new { Items = new[] { new { ProductId = Id(pizza), Quantity = 1, Addons = new[] { new { Group = "Crust", Name = "Thin" }, new { Group = "Crust", Name = "Thick" } } } } }));

            // Worked: (10 + 3) × 2 = 26. Shipping is 5 because 26 is not above 50. Tax is 10% of
            // the 26 subtotal = 2.6, not taken on shipping. Total 26 + 5 + 2.6 = 33.6.
            var small = Ok(await Root("PREVIEW_ORDER", new { Items = new[] { new { ProductId = Id(pizza), Quantity = 2, Addons = new[] { new { Group = "Crust", Name = "Thick" } } } }, ShippingMethodId = shipping }));
            Assert.Equal(26m, small.GetProperty("Subtotal").GetDecimal());
            Assert.Equal(5m, small.GetProperty("ShippingTotal").GetDecimal());
            Assert.Equal(2.6m, small.GetProperty("TaxTotal").GetDecimal());
            Assert.Equal(33.6m, small.GetProperty("GrandTotal").GetDecimal());

            // Worked: (10 + 2) × 5 = 60. That is above 50, so shipping is 0. Tax is 6, and 60 + 0
            // + 6 = 66.
            var large = Ok(await Root("PREVIEW_ORDER", new { Items = new[] { new { ProductId = Id(pizza), Quantity = 5, Addons = new[] { new { Group = "Crust", Name = "Thin" } } } }, ShippingMethodId = shipping }));
            Assert.Equal(60m, large.GetProperty("Subtotal").GetDecimal());
            Assert.Equal(0m, large.GetProperty("ShippingTotal").GetDecimal());
            Assert.Equal(66m, large.GetProperty("GrandTotal").GetDecimal());
        }
        finally
        {
            Ok(await Root("DELETE_RECORDS", new { Entity = "TaxRates", Ids = new[] { tax } }));
        }
    }

    [Fact]
    public async Task A_visitor_browses_the_catalogue_prices_a_cart_checks_out_as_a_guest_and_looks_the_order_up()
    {
        await Setup();
        // Spaces are removed so the name is one word that search can match.
        string word = Unique("Lantern").Replace(" ", "");
        // Compare-at price 40 against price 30 gives (40 − 30) / 40 = 25% off.
        var lantern = await Product(word, 30m, extra: new { CompareAtPrice = 40, IsFeatured = true });
        var draft = await Product(word + "Draft", 30m, status: "Draft");

        // The search term is lowercased and still matches. Exactly one card must come back,
        // because the draft is hidden from visitors.
        var catalogue = Ok(await Visitor("GET_CATALOG", new { Search = word.ToLowerInvariant() }));
        var card = Assert.Single(catalogue.EnumerateArray());
        // Price text is the currency symbol, a space and the amount with the two decimals chosen
        // at setup.
        Assert.Equal("$ 30.00", card.GetProperty("PriceText").GetString());
        Assert.Equal(25, card.GetProperty("DiscountPercent").GetInt32());
        Assert.Contains(Ok(await Visitor("GET_STOREFRONT")).GetProperty("FeaturedProducts").EnumerateArray(), p => Id(p) == Id(lantern));
        // The website studio's branding must report the store name given at setup.
        Assert.Equal("Test Shop", Ok(await host.RunAsRoot("OBROVIK_APP_WEBSITE_STUDIO_GET_BRANDING", new { })).GetProperty("Name").GetString());

        var page = Ok(await Visitor("GET_STOREFRONT_PRODUCT", new { Slug = lantern.GetProperty("Slug").GetString() }));
        Assert.Equal(word, page.GetProperty("Name").GetString());
        // A draft's slug is not found by visitors, though the product exists.
        Refused("PRODUCT_NOT_FOUND", await Visitor("GET_STOREFRONT_PRODUCT", new { Slug = draft.GetProperty("Slug").GetString() }));

        // Only the active line is priced, 2 × 30 = 60. The draft is reported under Problems
        // instead of failing the whole cart.
        var cart = Ok(await Visitor("PRICE_CART", new { Items = new[] { new { ProductId = Id(lantern), Quantity = 2 }, new { ProductId = Id(draft), Quantity = 1 } } }));
        Assert.Equal(60m, cart.GetProperty("GrandTotal").GetDecimal());
        Assert.Equal(Id(draft), Assert.Single(cart.GetProperty("Problems").EnumerateArray()).GetProperty("ProductId").GetString());

        var customer = new { FirstName = "Guest", Email = "Guest@Example.com" };
        // Placing an order is stricter than pricing a cart: a draft item is refused, and so is an
        // email without an "@".
        Refused("PRODUCT_NOT_AVAILABLE", await Visitor("PLACE_ORDER", new { Items = new[] { new { ProductId = Id(draft), Quantity = 1 } }, Customer = customer }));
        Refused("DATA_NOT_VALID", await Visitor("PLACE_ORDER", new { Items = new[] { new { ProductId = Id(lantern), Quantity = 1 } }, Customer = new { FirstName = "Guest", Email = "no-at-sign" } }));
        var placed = Ok(await Visitor("PLACE_ORDER", new { Items = new[] { new { ProductId = Id(lantern), Quantity = 1 } }, Customer = customer }));
        // No payment method was given, so the order must use Cash on Delivery.
        Assert.Equal("Cash on Delivery", placed.GetProperty("PaymentMethod").GetString());
        string number = placed.GetProperty("OrderNumber").GetString();

        // The email is matched regardless of case. A wrong email gives RECORD_NOT_FOUND, the same
        // code as an unknown order.
        var status = Ok(await Visitor("GET_ORDER_STATUS", new { OrderNumber = number, Email = "GUEST@example.com" }));
        Assert.Equal("Pending", status.GetProperty("Status").GetString());
        Assert.Equal(word, status.GetProperty("Items")[0].GetProperty("Name").GetString());
        Refused("RECORD_NOT_FOUND", await Visitor("GET_ORDER_STATUS", new { OrderNumber = number, Email = "someone@example.com" }));
        // Visitors cannot read orders through the admin action at all.
        Refused("UNAUTHORIZED_ACCESS", await Visitor("GET_ORDER", new { Id = Guid.NewGuid() }));
    }

    [Fact]
    public async Task The_wishlist_needs_a_signed_in_shopper_and_toggles_a_product()
    {
        await Setup();
        var product = await Product(Unique("Vase"), 12m);
        // An anonymous visitor is refused. Root counts as a signed-in shopper in the calls below.
        Refused("SIGN_IN_REQUIRED", await Visitor("SAVE_TO_WISHLIST", new { Product = Id(product) }));

        // The product may be named by slug or by id. The first call saves it and reports true; the
        // second removes it and reports false.
        Assert.True(Ok(await Root("SAVE_TO_WISHLIST", new { Product = product.GetProperty("Slug").GetString() })).GetProperty("Saved").GetBoolean());
        Assert.Contains(Ok(await Root("GET_WISHLIST")).EnumerateArray(), p => Id(p) == Id(product));
        Assert.False(Ok(await Root("SAVE_TO_WISHLIST", new { Product = Id(product) })).GetProperty("Saved").GetBoolean());
        Assert.DoesNotContain(Ok(await Root("GET_WISHLIST")).EnumerateArray(), p => Id(p) == Id(product));
    }

    [Fact]
    public async Task A_deals_site_takes_submitted_offers_only_once_approved_then_counts_votes_and_reveals()
    {
        await Setup("custom");
        // A custom store does not have the deals site turned on.
        Refused("DEALS_DISABLED", await Visitor("GET_OFFERS"));

        // Setting up again with the seeded deals preset turns Selling off, so the storefront
        // catalogue is refused.
        var deals = await Setup("deals", seed: true);
        Assert.False(deals.GetProperty("Settings").GetProperty("Features").GetProperty("Selling").GetBoolean());
        Refused("STOREFRONT_DISABLED", await Visitor("GET_CATALOG"));
        // The seeded store GadgetHub is later referenced by the slug "gadgethub".
        Assert.Contains(Ok(await Visitor("GET_STORES")).EnumerateArray(), s => s.GetProperty("Name").GetString() == "GadgetHub");

        string title = Unique("Half price cables");
        // An unknown store slug is reported as a missing required field.
        Refused("REQUIRED_FIELD_MISSING", await Visitor("SUBMIT_OFFER", new { Store = "no-such-store", Title = title }));
        // New submissions wait as Pending and stay out of the public list.
        var submitted = Ok(await Visitor("SUBMIT_OFFER", new { Store = "gadgethub", Title = title, Code = "cable 50", Url = "https://example.com/cables" }));
        Assert.Equal("Pending", submitted.GetProperty("Status").GetString());
        Assert.Equal(0, Ok(await Visitor("GET_OFFERS", new { Search = title })).GetArrayLength());

        // Updating by Id with only Status changes just that field and approves the offer.
        Ok(await Root("SAVE_RECORD", new { Entity = "Offers", Id = Id(submitted), Data = new { Status = "Approved" } }));
        var offer = Assert.Single(Ok(await Visitor("GET_OFFERS", new { Search = title })).EnumerateArray());
        Assert.True(offer.GetProperty("HasCode").GetBoolean());
        // The code "cable 50" is stored uppercased without the space as "CABLE50". The hint shows
        // the first two and last two characters with three dots between them.
        Assert.Equal("CA•••50", offer.GetProperty("CodeHint").GetString());

        // One "worked" vote gives 1 up and 1 of 1 = 100%.
        var vote = Ok(await Visitor("VOTE_OFFER", new { Id = Id(submitted), Worked = true }));
        Assert.Equal(1, vote.GetProperty("VotesUp").GetInt32());
        Assert.Equal(100, vote.GetProperty("SuccessRate").GetInt32());
        // The reveal returns the code and URL and counts as the first reveal. The ten concurrent
        // ones bring the total to 11.
        var revealed = Ok(await Visitor("REVEAL_OFFER", new { Id = Id(submitted) }));
        Assert.Equal("CABLE50", revealed.GetProperty("Code").GetString());
        Assert.Equal("https://example.com/cables", revealed.GetProperty("Url").GetString());
        // Reveals made at the same time are all counted.
        await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => Visitor("REVEAL_OFFER", new { Id = Id(submitted) })));
        Assert.Equal(11, Ok(await Root("GET_RECORD", new { Entity = "Offers", Id = Id(submitted) })).GetProperty("Reveals").GetInt32());
        // Unknown offer ids and unknown subscription categories both give RECORD_NOT_FOUND.
        Refused("RECORD_NOT_FOUND", await Visitor("REVEAL_OFFER", new { Id = Guid.NewGuid() }));
        Refused("RECORD_NOT_FOUND", await Visitor("SUBSCRIBE", new { Email = "deals@example.com", Category = "no-such-category" }));
    }

    [Fact]
    public async Task The_store_is_exported_reset_and_imported_back()
    {
        await Setup();
        var product = await Product(Unique("Clock"), 15m);
        // An order is placed first so that the backup holds an order to look up after import.
        string number = Ok(await Visitor("PLACE_ORDER", new { Items = new[] { new { ProductId = Id(product), Quantity = 1 } }, Customer = new { FirstName = "Bo", Email = "bo@example.com" } }))
            .GetProperty("OrderNumber").GetString();

        var backup = Ok(await Root("EXPORT_STORE"));
        // The number of products in the backup is compared with the import count later.
        int products = backup.GetProperty("Entities").GetProperty("Products").GetArrayLength();
        // Resetting without Confirm = true is refused.
        Refused("DATA_NOT_VALID", await Root("RESET_STORE"));
        Ok(await Root("RESET_STORE", new { Confirm = true }));
        Assert.Equal(0, Ok(await Root("GET_PRODUCTS", new { Status = "All" })).GetArrayLength());
        // After reset the storefront is disabled, so even the order lookup is refused.
        Refused("STOREFRONT_DISABLED", await Visitor("GET_ORDER_STATUS", new { OrderNumber = number, Email = "bo@example.com" }));

        // A backup is refused for a wrong Format value, and again for naming an unknown entity.
        Refused("BACKUP_INVALID", await Root("IMPORT_STORE", new { Backup = new { Format = "Other", Version = 1, Entities = new { } } }));
        Refused("BACKUP_INVALID", await Root("IMPORT_STORE", new { Backup = new { Format = "OBROVIK.Ecommerce", Version = 1, Entities = new { Spaceships = Array.Empty<object>() } } }));
        var imported = Ok(await Root("IMPORT_STORE", new { Backup = backup }));
        // Every exported product must be imported back.
        Assert.Equal(products, imported.GetProperty("Imported").GetProperty("Products").GetInt32());

        // The guest's order is found again after import by its number and email.
        var status = Ok(await Visitor("GET_ORDER_STATUS", new { OrderNumber = number, Email = "bo@example.com" }));
        Assert.Equal(product.GetProperty("Name").GetString(), status.GetProperty("Items")[0].GetProperty("Name").GetString());
        var restored = Ok(await Visitor("GET_STOREFRONT_PRODUCT", new { Slug = product.GetProperty("Slug").GetString() }));
        // Restored records get new ids, but the slug still finds the product.
        Assert.NotEqual(Id(product), Id(restored));
    }

    [Fact]
    public async Task The_sitemap_lists_active_products_and_robots_close_the_store_when_indexing_is_off()
    {
        await Setup();
        var active = await Product(Unique("Rug"), 50m);
        var draft = await Product(Unique("Rug"), 50m, status: "Draft");

        var sitemap = Ok(await Visitor("SERVE_SITEMAP"));
        Assert.StartsWith("application/xml", sitemap.GetProperty("ContentType").GetString());
        string xml = sitemap.GetProperty("Content").GetString();
        // Only the active product's URL appears in the sitemap; the draft is left out.
        Assert.Contains("/products/" + active.GetProperty("Slug").GetString() + "</loc>", xml);
        Assert.DoesNotContain("/products/" + draft.GetProperty("Slug").GetString() + "</loc>", xml);
        // When indexing is allowed, robots.txt points to the sitemap.
        Assert.Contains("Sitemap: ", Ok(await Visitor("SERVE_ROBOTS")).GetProperty("Content").GetString());

        Ok(await Root("UPDATE_SETTINGS", new { Settings = new { SeoAllowIndexing = false } }));
        // With indexing off, robots.txt blocks every path and the sitemap lists no URLs.
        Assert.Equal("User-agent: *\nDisallow: /\n", Ok(await Visitor("SERVE_ROBOTS")).GetProperty("Content").GetString());
        Assert.DoesNotContain("<loc>", Ok(await Visitor("SERVE_SITEMAP")).GetProperty("Content").GetString());
        // Indexing is turned back on at the end of the test.
        Ok(await Root("UPDATE_SETTINGS", new { Settings = new { SeoAllowIndexing = true } }));
    }

    [Fact]
    public async Task A_renamed_product_answers_its_old_slug_with_a_redirect_to_the_new_one()
    {
        await Setup();
        var product = await Product(Unique("Chair"), 80m);
        string old = product.GetProperty("Slug").GetString();
        // Only the slug is changed, by adding "-oak".
        Ok(await Root("SAVE_PRODUCT", new { Id = Id(product), Data = new { Slug = old + "-oak" } }));

        // The old slug still answers, and points to the new slug instead of failing.
        var seo = Ok(await Visitor("GET_STOREFRONT_SEO", new { Slug = old }));
        Assert.Equal(old + "-oak", seo.GetProperty("RedirectTo").GetProperty("Slug").GetString());
        // The new slug gets a page whose HTML includes a canonical link.
        var page = Ok(await Visitor("GET_STOREFRONT_SEO", new { Slug = old + "-oak" }));
        Assert.Contains("<link rel=\"canonical\"", page.GetProperty("Html").GetString());
        // A slug that never existed is refused.
        Refused("PRODUCT_NOT_FOUND", await Visitor("GET_STOREFRONT_SEO", new { Slug = Unique("gone").Replace(" ", "-") }));

        // The focus keyword is looked for in the alt texts, and images without one are counted.
        string image = "https://example.com/stool.jpg";
        // Two images, only the first with an alt text. That text contains the focus keyword "oak",
        // so the missing-alt check counts 1.
        var stool = await Product(Unique("Stool"), 40m, extra: new { Images = new[] { image, "https://example.com/side.jpg" }, Seo = new { FocusKeyword = "oak", ImageAlts = new Dictionary<string, string> { [image] = "An oak stool" } } });
        var checks = Ok(await Root("GET_PRODUCT_SEO", new { Id = Id(stool) })).GetProperty("Checks").EnumerateArray().ToList();
        Assert.Contains(checks, c => c.GetProperty("Key").GetString() == "KEYWORD_IN_ALT");
        Assert.Equal(1, checks.Single(c => c.GetProperty("Key").GetString() == "IMAGE_ALT_MISSING").GetProperty("Params").GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Records_of_any_entity_are_checked_for_required_and_unique_columns()
    {
        await Setup();
        string name = Unique("Brand");
        // Unknown entity names are refused.
        Refused("ENTITY_NOT_SUPPORTED", await Root("GET_RECORDS", new { Entity = "Spaceships" }));
        // A coupon without DiscountType is refused as missing a required field.
        Refused("REQUIRED_FIELD_MISSING", await Root("SAVE_RECORD", new { Entity = "Coupons", Data = new { Code = "NOTYPE" + Guid.NewGuid().ToString("N")[..6] } }));
        var brand = Ok(await Root("SAVE_RECORD", new { Entity = "Brands", Data = new { Name = name } }));
        // The slug is derived from the name in lowercase with spaces as hyphens: "Brand 1a2b3c4d"
        // gives "brand-1a2b3c4d".
        Assert.Equal(name.ToLowerInvariant().Replace(" ", "-"), brand.GetProperty("Slug").GetString());
        string code = "DUP" + Guid.NewGuid().ToString("N")[..6];
        Ok(await Root("SAVE_RECORD", new { Entity = "Coupons", Data = new { Code = code, DiscountType = "Fixed" } }));
        // Saving a second coupon with the same code breaks the unique-column check.
        Refused("ALREADY_EXISTS", await Root("SAVE_RECORD", new { Entity = "Coupons", Data = new { Code = code, DiscountType = "Fixed" } }));

        // Filters match a column by name and value. The unique name leaves exactly one brand.
        var found = Ok(await Root("GET_RECORDS", new { Entity = "Brands", Filters = new[] { new { Name = "Name", Value = name } } }));
        Assert.Equal(Id(brand), Id(Assert.Single(found.EnumerateArray())));
        Ok(await Root("DELETE_RECORDS", new { Entity = "Brands", Ids = new[] { Id(brand) } }));
        Refused("RECORD_NOT_FOUND", await Root("GET_RECORD", new { Entity = "Brands", Id = Id(brand) }));
    }

    [Fact]
    public async Task Custom_schemas_are_saved_read_and_deleted_and_generated_ones_follow_the_features()
    {
        // Turning on the SizeChart feature generates the ProductSizeChart schema, and turning it
        // off removes it from the list again.
        await Setup(features: new { SizeChart = true });
        Assert.Contains(Ok(await Root("LIST_SCHEMAS")).EnumerateArray(), s => s.GetProperty("Name").GetString() == "ProductSizeChart");
        Ok(await Root("UPDATE_SETTINGS", new { Settings = new { Features = new { SizeChart = false } } }));
        Assert.DoesNotContain(Ok(await Root("LIST_SCHEMAS")).EnumerateArray(), s => s.GetProperty("Name").GetString() == "ProductSizeChart");

        string name = "GiftNote" + Guid.NewGuid().ToString("N")[..6];
        // A schema name starting with a digit is refused.
        Refused("SCHEMA_NOT_VALID", await Root("SAVE_SCHEMA", new { Name = "1" + name, JsonSchema = new { type = "object" } }));
        // A custom schema tied to the Meta column of Orders. It comes back as Source "Custom",
        // with its type text listing Message as an optional string.
        var saved = Ok(await Root("SAVE_SCHEMA", new { Name = name, Entity = "Orders", Column = "Meta", JsonSchema = new { type = "object", properties = new { Message = new { type = "string" } } } }));
        Assert.Equal("Custom", saved.GetProperty("Source").GetString());
        Assert.Contains("Message?: string;", saved.GetProperty("Schema").GetString());
        Ok(await Root("REGENERATE_SCHEMAS"));
        // Regenerating the generated schemas leaves the custom one at version 1.
        Assert.Equal(1, Ok(await Root("GET_SCHEMA", new { Name = name })).GetProperty("Version").GetInt32());

        Ok(await Root("DELETE_SCHEMAS", new { Names = new[] { name } }));
        Refused("SCHEMA_NOT_FOUND", await Root("GET_SCHEMA", new { Name = name }));
    }

    [Fact]
    public async Task The_dashboard_counts_recent_orders_and_low_stock()
    {
        await Setup();
        // Stock 3, and the order below takes one, leaving 2.
        var product = await Product(Unique("Candle"), 7m, stock: 3);
        Ok(await Root("CREATE_ORDER", new { Items = new[] { new { ProductId = Id(product), Quantity = 1 } } }));

        // Days = 1 limits the count to recent orders. It is checked as at least 1, because other
        // tests' orders on the shared host may be counted too.
        var dashboard = Ok(await Root("GET_DASHBOARD", new { Days = 1 }));
        Assert.True(dashboard.GetProperty("Orders").GetInt32() >= 1);
        Assert.Contains(dashboard.GetProperty("LowStock").EnumerateArray(), p => Id(p) == Id(product));
    }
}
