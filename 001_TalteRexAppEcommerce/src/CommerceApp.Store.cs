/*
 * Store setup and overview: applying a store-type preset (settings, then optionally its catalog
 * skeleton and sample products), partial settings updates, the admin dashboard and the storefront
 * home. Seeding finds rows by their natural key before inserting, so running setup again adds only
 * what is missing. Feature names coming from a request are matched to the known names ignoring
 * case; a preset that does not say otherwise switches "Selling" on.
 */
using System.Reflection;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using TalteRex.App.Ecommerce.Presets;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    private static readonly string[] KnownFeatures = [.. CommerceFeatures.All, "Selling", "Deals"];

    /// <summary>
    /// SetupStore resolves the preset before touching anything, so an unknown key fails with
    /// STORE_TYPE_NOT_FOUND while existing data is still intact. It then optionally clears data,
    /// rebuilds the settings from the preset with request overrides, saves them, seeds the catalog
    /// when asked and finally syncs schemas.
    /// </summary>
    public Task<APIResult> SetupStore(object obj) => Run(nameof(SetupStore), async () =>
    {
        // A body that does not parse to a model becomes an empty request, so every field below
        // falls back to the preset or to the saved settings.
        SetupStoreModel request = CommerceJson.Read<SetupStoreModel>(obj) ?? new SetupStoreModel();
        StoreSettings settings = await ReadSettings();
        // With no store type in the request, the saved StoreType is used, so calling setup again
        // with an empty body reapplies the current preset.
        string key = CommerceJson.ToText(request.StoreType) ?? settings.StoreType;
        StoreTypePreset preset = StoreTypePresets.Find(key) ?? throw Fail(ErrorCodes.Get().CommerceApp().STORE_TYPE_NOT_FOUND, key);

        // Clearing happens only after the preset lookup has succeeded.
        if (request.ClearExistingData)
        {
            await ClearAllCommerceData();
            // The settings are replaced with fresh defaults, so request fields that are left out
            // fall back to StoreSettings defaults rather than to the values that were just
            // cleared.
            settings = new StoreSettings();
        }

        settings.StoreType = preset.Key;
        // The feature map is copied, so the request overrides below change only these settings and
        // never the preset's own dictionary. Flags that an earlier preset set but this one lacks
        // are dropped, not kept.
        settings.Features = new Dictionary<string, bool>(preset.Features);
        // Request flags win over preset flags. FeatureName maps each key onto its known spelling,
        // so "inventory" overwrites an existing "Inventory" entry instead of adding a second key.
        foreach ((string feature, bool on) in request.Features ?? [])
        {
            settings.Features[FeatureName(feature)] = on;
        }
        // TryAdd leaves an existing entry alone, so a "Selling": false from the request survives
        // too, because this runs after the request flags.
        settings.Features.TryAdd("Selling", true);
        settings.BrandLabel = preset.BrandLabel;
        settings.ProductLabel = preset.ProductLabel;
        settings.DefaultProductType = preset.DefaultProductType;
        // Spreading copies the preset's lists, so later edits to the settings cannot alter the
        // preset.
        settings.Units = [.. preset.Units];
        // The preset's first unit becomes the default. A preset with no units keeps the current
        // DefaultUnit, which is the StoreSettings default if the data was just cleared.
        settings.DefaultUnit = preset.Units.FirstOrDefault() ?? settings.DefaultUnit;
        settings.DeliverySlots = [.. preset.DeliverySlots];
        settings.PaymentMethods = [.. preset.PaymentMethods];
        // Each identity field is overwritten only when the request supplies it. Otherwise the
        // saved value, or the post-clear default, stays.
        settings.StoreName = CommerceJson.ToText(request.StoreName) ?? settings.StoreName;
        settings.Tagline = CommerceJson.ToText(request.Tagline) ?? settings.Tagline;
        settings.Email = CommerceJson.ToText(request.Email) ?? settings.Email;
        settings.Phone = CommerceJson.ToText(request.Phone) ?? settings.Phone;
        settings.City = CommerceJson.ToText(request.City) ?? settings.City;
        settings.Country = CommerceJson.ToText(request.Country) ?? settings.Country;
        settings.Currency = CommerceJson.ToText(request.Currency) ?? settings.Currency;
        settings.CurrencySymbol = CommerceJson.ToText(request.CurrencySymbol) ?? settings.CurrencySymbol;
        // The numeric and flag overrides are nullable in the request, so only an explicit value
        // replaces the current one.
        settings.CurrencyDecimals = request.CurrencyDecimals ?? settings.CurrencyDecimals;
        settings.WeightUnit = CommerceJson.ToText(request.WeightUnit) ?? settings.WeightUnit;
        settings.DefaultTaxRate = request.DefaultTaxRate ?? settings.DefaultTaxRate;
        settings.PricesIncludeTax = request.PricesIncludeTax ?? settings.PricesIncludeTax;
        settings.SetupCompleted = true;
        settings.SetupAt = DateTime.UtcNow;
        await SaveSettings(settings);

        // Counts of inserted rows per entity key. It stays empty when SeedCatalog is false, and
        // the caller gets it back as "Seeded".
        Dictionary<string, int> seeded = new();
        if (request.SeedCatalog)
        {
            // SeedSampleProducts is consulted only inside SeedCatalog, so it has no effect unless
            // SeedCatalog is also true.
            await SeedCatalog(preset, settings, request.SeedSampleProducts, seeded);
        }
        // Schemas are synced on every setup, seeded or not, because the preset may have replaced
        // the whole feature set.
        await SyncSchemas();

        return App.STORE_SETUP_COMPLETED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Settings"] = settings,
            ["StoreType"] = DescribePreset(preset),
            ["Seeded"] = seeded,
        });
    });

    /// <summary>
    /// Applies a partial settings object; each key must name a setting. Features are merged flag by
    /// flag rather than replaced.
    /// </summary>
    public Task<APIResult> UpdateSettings(object obj) => Run(nameof(UpdateSettings), async () =>
    {
        UpdateSettingsModel request = CommerceJson.Read<UpdateSettingsModel>(obj) ?? new UpdateSettingsModel();
        // A missing or empty map is rejected up front, naming "Settings", so an empty update never
        // saves or syncs anything.
        if (request.Settings is null || request.Settings.Count == 0)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, nameof(request.Settings));
        }

        StoreSettings settings = await ReadSettings();
        // A JSON snapshot of the flags taken before any change. It is compared after saving, so
        // setting a flag to the value it already has does not trigger a schema sync.
        string features = CommerceJson.Serialize(settings.Features);
        foreach ((string name, JsonElement value) in request.Settings)
        {
            // Names match properties ignoring case. An unknown name throws before SaveSettings
            // runs, so edits already applied in memory by earlier keys are not saved.
            PropertyInfo property = typeof(StoreSettings).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, name);
            object? converted;
            try
            {
                // Each value is converted to the property's own type with the shared options. Only
                // a JsonException is turned into DATA_NOT_VALID, naming the property's real
                // spelling.
                converted = value.Deserialize(property.PropertyType, CommerceJson.Options);
            }
            catch (JsonException)
            {
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, property.Name);
            }
            // For example, stored {Inventory: true, Reviews: false} plus a request {"features":
            // {"reviews": true}} gives {Inventory: true, Reviews: true}; flags the request does
            // not name keep their values.
            if (converted is Dictionary<string, bool> flags && property.Name == nameof(StoreSettings.Features))
            {
                foreach ((string feature, bool on) in flags)
                {
                    settings.Features[FeatureName(feature)] = on;
                }
                continue;
            }
            // Every other setting is replaced wholesale by the converted value.
            property.SetValue(settings, converted);
        }

        await SaveSettings(settings);
        // The serialized flags differ only if a flag was added or changed its value, and only then
        // are schemas re-synced.
        if (CommerceJson.Serialize(settings.Features) != features)
        {
            await SyncSchemas();
        }
        return App.SETTINGS_UPDATED.GetAPIResult(settings);
    });

    /// <summary>Sales, order and catalog figures for the last <c>Days</c> days (default 30, at most 365).</summary>
    public Task<APIResult> GetDashboard(object obj) => Run(nameof(GetDashboard), async () =>
    {
        DashboardModel request = CommerceJson.Read<DashboardModel>(obj) ?? new DashboardModel();
        // Examples: no Days gives 30, 0 becomes 1 and 500 becomes 365.
        int days = Math.Clamp(request.Days ?? 30, 1, 365);
        DateTime since = DateTime.UtcNow.AddDays(-days);
        StoreSettings settings = await ReadSettings();

        // All orders and products are loaded and then filtered in memory. Only the windowed
        // figures below use since.
        List<Dictionary<string, object?>> orders = await Query(CommerceSchema.Orders);
        List<Dictionary<string, object?>> products = await Query(CommerceSchema.Products);
        // PlacedAt is preferred and CreatedOn is used only when PlacedAt is null. An order whose
        // chosen value is not a DateTime is left out of the window.
        List<Dictionary<string, object?>> recent = orders.Where(o => (CommerceRecords.Get(o, "PlacedAt") ?? CommerceRecords.Get(o, "CreatedOn")) is DateTime at && at >= since).ToList();
        // Cancelled orders still count in "Orders" (recent.Count) but are excluded from revenue
        // and the average.
        List<Dictionary<string, object?>> sold = recent.Where(o => CommerceJson.ToText(CommerceRecords.Get(o, "Status")) != OrderStatus.Cancelled).ToList();
        decimal revenue = sold.Sum(o => CommerceJson.ToDecimal(CommerceRecords.Get(o, "GrandTotal")));

        // PendingOrders, product counts, RecentOrders and TopProducts cover every order and
        // product, not just the Days window. The zero check on sold.Count keeps AverageOrderValue
        // from dividing by zero, e.g. 3 sold orders totalling 100 give Money(33.33…).
        return App.DASHBOARD_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Days"] = days,
            ["Orders"] = recent.Count,
            ["Revenue"] = revenue,
            ["RevenueText"] = FormatMoney(settings, revenue),
            ["AverageOrderValue"] = sold.Count == 0 ? 0m : Money(revenue / sold.Count),
            ["PendingOrders"] = orders.Count(o => CommerceJson.ToText(CommerceRecords.Get(o, "Status")) == OrderStatus.Pending),
            ["Products"] = products.Count,
            ["ActiveProducts"] = products.Count(p => CommerceJson.ToText(CommerceRecords.Get(p, "Status")) == ProductStatus.Active),
            ["LowStock"] = settings.Has("Inventory")
                ? products.Where(p => CommerceJson.ToBool(CommerceRecords.Get(p, "TrackInventory"))
                        && CommerceJson.ToInt(CommerceRecords.Get(p, "Stock")) <= CommerceJson.ToInt(CommerceRecords.Get(p, "LowStockThreshold"), settings.LowStockThreshold))
                    .Select(p => new Dictionary<string, object?> { ["Id"] = CommerceRecords.Id(p), ["Name"] = CommerceRecords.Get(p, "Name"), ["Stock"] = CommerceRecords.Get(p, "Stock") })
                    .ToList()
                : [],
            ["Customers"] = (await Query(CommerceSchema.Customers)).Count,
            ["PendingReviews"] = settings.Has("Reviews")
                ? (await Query(CommerceSchema.Reviews)).Count(r => CommerceJson.ToText(CommerceRecords.Get(r, "Status")) == ReviewStatus.Pending)
                : 0,
            ["RecentOrders"] = orders
                .OrderByDescending(o => CommerceRecords.Get(o, "PlacedAt"), SortComparer.Instance).Take(5)
                .Select(o => new Dictionary<string, object?>
                {
                    ["Id"] = CommerceRecords.Id(o),
                    ["OrderNumber"] = CommerceRecords.Get(o, "OrderNumber"),
                    ["CustomerName"] = CommerceRecords.Get(o, "CustomerName"),
                    ["Status"] = CommerceRecords.Get(o, "Status"),
                    ["GrandTotal"] = CommerceRecords.Get(o, "GrandTotal"),
                    ["PlacedAt"] = CommerceRecords.Get(o, "PlacedAt"),
                }).ToList(),
            ["TopProducts"] = products
                .OrderByDescending(p => CommerceJson.ToInt(CommerceRecords.Get(p, "SoldCount"))).Take(5)
                .Select(p => new Dictionary<string, object?> { ["Id"] = CommerceRecords.Id(p), ["Name"] = CommerceRecords.Get(p, "Name"), ["SoldCount"] = CommerceRecords.Get(p, "SoldCount") })
                .ToList(),
        });
    });

    /// <summary>The storefront home: the store's public identity (at the top level, where Website Studio reads it), top-level categories, featured products and brands.</summary>
    public Task<APIResult> GetStorefront(object obj) => Run(nameof(GetStorefront), async () =>
    {
        // The storefront reads its settings through RequireSelling rather than ReadSettings,
        // unlike the admin methods above.
        StoreSettings settings = await RequireSelling();
        // These categories carry a "ParentId" key. The stored rows use "Parent", which is why the
        // top-level filter below tests ParentId.
        List<Dictionary<string, object?>> categories = await StorefrontCategories(settings);
        // true is passed as ToBool's second argument for brands with no IsActive value. The
        // filtered list is also handed to DescribeStorefrontProduct when the Brands feature is
        // off.
        List<Dictionary<string, object?>> brands = (await AllBrands()).Where(b => CommerceJson.ToBool(CommerceRecords.Get(b, "IsActive"), true)).ToList();
        // At most 12 products are shown: active ones flagged IsFeatured, best sellers first by
        // SoldCount.
        List<Dictionary<string, object?>> featured = (await ActiveProducts())
            .Where(p => CommerceJson.ToBool(CommerceRecords.Get(p, "IsFeatured")))
            .OrderByDescending(p => CommerceJson.ToInt(CommerceRecords.Get(p, "SoldCount")))
            .Take(12)
            .Select(p => DescribeStorefrontProduct(p, settings, categories, brands))
            .ToList();

        // Features lists only the enabled names, and DeliverySlots is emptied when that feature is
        // off even though the settings keep the slots.
        return App.RECORD_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
            ["StoreName"] = settings.StoreName,
            ["Tagline"] = settings.Tagline,
            ["Logo"] = MediaAbsolute(settings.Logo),
            ["Email"] = settings.Email,
            ["Phone"] = settings.Phone,
            ["Address"] = settings.Address,
            ["City"] = settings.City,
            ["Country"] = settings.Country,
            ["Currency"] = settings.Currency,
            ["CurrencySymbol"] = settings.CurrencySymbol,
            ["BrandLabel"] = settings.BrandLabel,
            ["ProductLabel"] = settings.ProductLabel,
            ["PaymentMethods"] = settings.PaymentMethods,
            ["DeliverySlots"] = settings.Has("DeliverySlots") ? settings.DeliverySlots : [],
            ["Features"] = settings.Features.Where(f => f.Value).Select(f => f.Key).ToList(),
            ["Categories"] = categories.Where(c => c["ParentId"] is null).ToList(),
            ["FeaturedProducts"] = featured,
            ["Brands"] = settings.Has("Brands")
                ? brands.Select(b => new Dictionary<string, object?>
                {
                    ["Id"] = CommerceRecords.Id(b),
                    ["Name"] = CommerceRecords.Get(b, "Name"),
                    ["Slug"] = CommerceRecords.Get(b, "Slug"),
                    ["Logo"] = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(b, "Logo"))),
                }).ToList()
                : [],
        });
    });

    /// <summary>
    /// Example: "selling" becomes "Selling". A name not in KnownFeatures, such as "Foo", is
    /// returned unchanged and stored as given.
    /// </summary>
    private static string FeatureName(string name) =>
        KnownFeatures.FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>
    /// A client-facing summary of a preset. Nested definitions are cut down to names or labels,
    /// categories show one level of child names, and sample products, stores and offers appear only
    /// as counts.
    /// </summary>
    private static Dictionary<string, object?> DescribePreset(StoreTypePreset preset) => new()
    {
        ["Key"] = preset.Key,
        ["Name"] = preset.Name,
        ["Description"] = preset.Description,
        ["Icon"] = preset.Icon,
        ["BrandLabel"] = preset.BrandLabel,
        ["ProductLabel"] = preset.ProductLabel,
        ["DefaultProductType"] = preset.DefaultProductType,
        ["Units"] = preset.Units,
        ["Features"] = preset.Features,
        ["Categories"] = preset.Categories.Select(c => new Dictionary<string, object?> { ["Name"] = c.Name, ["Icon"] = c.Icon, ["Children"] = c.Children.Select(x => x.Name).ToList() }).ToList(),
        ["Options"] = preset.Options.Select(o => new Dictionary<string, object?> { ["Name"] = o.Name, ["Code"] = o.Code, ["DisplayType"] = o.DisplayType, ["Values"] = o.Values.Select(v => v.Label).ToList() }).ToList(),
        ["Attributes"] = preset.Attributes.Select(a => new Dictionary<string, object?> { ["Name"] = a.Name, ["Code"] = a.Code, ["InputType"] = a.InputType, ["Group"] = a.Group }).ToList(),
        ["Brands"] = preset.Brands,
        ["Shipping"] = preset.Shipping.Select(s => s.Name).ToList(),
        ["DeliverySlots"] = preset.DeliverySlots,
        ["PaymentMethods"] = preset.PaymentMethods,
        ["SampleProducts"] = preset.SampleProducts.Count,
        ["Stores"] = preset.Stores.Count,
        ["SampleOffers"] = preset.SampleOffers.Count,
    };

    /// <summary>The value lists an admin screen offers in its pickers.</summary>
    private static Dictionary<string, object?> Lookups() => new()
    {
        ["ProductStatuses"] = ProductStatus.All,
        ["OrderStatuses"] = OrderStatus.All,
        ["PaymentStatuses"] = PaymentStatus.All,
        ["FulfillmentStatuses"] = FulfillmentStatus.All,
        ["DiscountTypes"] = DiscountType.All,
        ["ReviewStatuses"] = new[] { ReviewStatus.Pending, ReviewStatus.Approved, ReviewStatus.Rejected },
        ["Features"] = KnownFeatures,
        ["Entities"] = CommerceSchema.All.Select(e => e.Key).ToList(),
        ["StoreTypes"] = StoreTypePresets.All.Select(p => new Dictionary<string, object?> { ["Key"] = p.Key, ["Name"] = p.Name }).ToList(),
    };

    // ------------------------------------------------------------------ seeding

    /// <summary>Writes the preset's catalog skeleton, and its sample products when asked.</summary>
    private async Task SeedCatalog(StoreTypePreset preset, StoreSettings settings, bool sampleProducts, Dictionary<string, int> seeded)
    {
        // Categories are loaded once, and Ensure appends each new row to this list. Later child
        // matches and CategoryByPath lookups therefore see categories seeded earlier in the same
        // run.
        List<Dictionary<string, object?>> categories = await Query(CommerceSchema.Categories);
        // The values dictionary is built before Ensure runs, so order advances for every top
        // category, found or inserted, and SortOrder follows the preset's position.
        int order = 0;
        foreach (PresetCategory top in preset.Categories)
        {
            // A top-level match must have no Parent, so a child with the same name elsewhere is
            // not mistaken for this category.
            Guid topId = await Ensure(CommerceSchema.Categories, categories, seeded,
                c => SameValue(CommerceRecords.Get(c, "Name"), top.Name) && CommerceJson.ToGuid(CommerceRecords.Get(c, "Parent")) is null,
                new() { ["Name"] = top.Name, ["Slug"] = CommerceRecords.Slugify(top.Name), ["Icon"] = top.Icon, ["SortOrder"] = order++, ["IsActive"] = true });
            int childOrder = 0;
            foreach (PresetCategory child in top.Children)
            {
                // Children are matched by name under this parent's id, so the same child name
                // under two parents gives two rows.
                await Ensure(CommerceSchema.Categories, categories, seeded,
                    c => SameValue(CommerceRecords.Get(c, "Name"), child.Name) && CommerceJson.ToGuid(CommerceRecords.Get(c, "Parent")) == topId,
                    new() { ["Name"] = child.Name, ["Slug"] = CommerceRecords.Slugify(child.Name), ["Icon"] = child.Icon, ["Parent"] = topId, ["SortOrder"] = childOrder++, ["IsActive"] = true });
            }
        }

        // Preset stores are written as Brands rows too and share this list. A store whose name
        // matches a brand reuses that row, and its Website, Category and IsFeatured are not
        // written.
        List<Dictionary<string, object?>> brands = await Query(CommerceSchema.Brands);
        foreach (string brand in preset.Brands)
        {
            await Ensure(CommerceSchema.Brands, brands, seeded, b => SameValue(CommerceRecords.Get(b, "Name"), brand),
                new() { ["Name"] = brand, ["Slug"] = CommerceRecords.Slugify(brand), ["IsActive"] = true });
        }
        foreach (PresetStore store in preset.Stores)
        {
            await Ensure(CommerceSchema.Brands, brands, seeded, b => SameValue(CommerceRecords.Get(b, "Name"), store.Name), new()
            {
                ["Name"] = store.Name, ["Slug"] = CommerceRecords.Slugify(store.Name), ["Website"] = store.Website, ["Description"] = store.Description,
                ["Category"] = CategoryByPath(categories, store.Category), ["IsFeatured"] = store.Featured, ["IsActive"] = true,
            });
        }

        List<Dictionary<string, object?>> options = await Query(CommerceSchema.Options);
        List<Dictionary<string, object?>> optionValues = await Query(CommerceSchema.OptionValues);
        // Options are matched by Code and get their preset index as SortOrder. An option that
        // already exists keeps its stored fields and only supplies its id to the value loop.
        for (int i = 0; i < preset.Options.Count; i++)
        {
            PresetOption option = preset.Options[i];
            Guid optionId = await Ensure(CommerceSchema.Options, options, seeded, o => SameValue(CommerceRecords.Get(o, "Code"), option.Code),
                new() { ["Name"] = option.Name, ["Code"] = option.Code, ["DisplayType"] = option.DisplayType, ["SortOrder"] = i });
            for (int v = 0; v < option.Values.Count; v++)
            {
                PresetOptionValue value = option.Values[v];
                // Values are matched by option id and label, and the label doubles as the stored
                // Value.
                await Ensure(CommerceSchema.OptionValues, optionValues, seeded,
                    o => CommerceJson.ToGuid(CommerceRecords.Get(o, "Option")) == optionId && SameValue(CommerceRecords.Get(o, "Label"), value.Label),
                    new() { ["Option"] = optionId, ["Label"] = value.Label, ["Value"] = value.Label, ["ColorHex"] = value.ColorHex, ["SortOrder"] = v });
            }
        }

        List<Dictionary<string, object?>> attributes = await Query(CommerceSchema.Attributes);
        for (int i = 0; i < preset.Attributes.Count; i++)
        {
            PresetAttribute attribute = preset.Attributes[i];
            await Ensure(CommerceSchema.Attributes, attributes, seeded, a => SameValue(CommerceRecords.Get(a, "Code"), attribute.Code), new()
            {
                ["Name"] = attribute.Name, ["Code"] = attribute.Code, ["InputType"] = attribute.InputType, ["Choices"] = attribute.Choices,
                ["Unit"] = attribute.Unit, ["GroupName"] = attribute.Group, ["IsRequired"] = attribute.IsRequired,
                ["IsFilterable"] = attribute.IsFilterable, ["IsVisible"] = true, ["SortOrder"] = i,
            });
        }

        List<Dictionary<string, object?>> shipping = await Query(CommerceSchema.ShippingMethods);
        for (int i = 0; i < preset.Shipping.Count; i++)
        {
            PresetShipping method = preset.Shipping[i];
            // Shipping methods are keyed by a code derived from the name, so renaming a method in
            // the preset inserts a new row.
            await Ensure(CommerceSchema.ShippingMethods, shipping, seeded, s => SameValue(CommerceRecords.Get(s, "Code"), CommerceRecords.Codify(method.Name)), new()
            {
                ["Name"] = method.Name, ["Code"] = CommerceRecords.Codify(method.Name), ["Description"] = method.Description, ["Rate"] = method.Rate,
                ["FreeAbove"] = method.FreeAbove, ["MinDays"] = method.MinDays, ["MaxDays"] = method.MaxDays, ["IsActive"] = true, ["SortOrder"] = i,
            });
        }

        List<Dictionary<string, object?>> ageGroups = await Query(CommerceSchema.AgeGroups);
        for (int i = 0; i < preset.AgeGroups.Count; i++)
        {
            PresetAgeGroup group = preset.AgeGroups[i];
            await Ensure(CommerceSchema.AgeGroups, ageGroups, seeded, a => SameValue(CommerceRecords.Get(a, "Slug"), group.Slug), new()
            {
                ["Name"] = group.Name, ["Slug"] = group.Slug, ["MinAge"] = group.MinAge, ["MaxAge"] = group.MaxAge,
                ["Description"] = group.Description, ["SortOrder"] = i, ["IsActive"] = true,
            });
        }

        // An offer's merchant is looked up by name among the brand rows, which include the stores
        // seeded above. Offers whose store is not there are skipped.
        List<Dictionary<string, object?>> offers = await Query(CommerceSchema.Offers);
        foreach (PresetOffer offer in preset.SampleOffers)
        {
            if (brands.FirstOrDefault(b => SameValue(CommerceRecords.Get(b, "Name"), offer.Store)) is not { } store)
            {
                continue;
            }
            // Offers are matched by title and merchant together. ExpiresAt is counted from the
            // moment of seeding.
            await Ensure(CommerceSchema.Offers, offers, seeded, o => SameValue(CommerceRecords.Get(o, "Title"), offer.Title)
                && CommerceJson.ToGuid(CommerceRecords.Get(o, "Merchant")) == CommerceRecords.Id(store), new()
            {
                ["Merchant"] = CommerceRecords.Id(store), ["Title"] = offer.Title, ["Slug"] = CommerceRecords.Slugify(offer.Store + " " + offer.Title),
                ["OfferType"] = offer.Type, ["Code"] = offer.Code, ["DiscountLabel"] = offer.DiscountLabel, ["DiscountValue"] = offer.DiscountValue,
                ["DiscountType"] = offer.DiscountType, ["Terms"] = offer.Terms, ["ExpiresAt"] = DateTime.UtcNow.AddDays(offer.ExpiresInDays),
                ["IsVerified"] = offer.Verified, ["IsExclusive"] = offer.Exclusive, ["IsFeatured"] = offer.Featured, ["IsActive"] = true,
                ["Status"] = ReviewStatus.Approved, ["SubmittedBy"] = "preset", ["Reveals"] = 0, ["Clicks"] = 0, ["VotesUp"] = 0, ["VotesDown"] = 0,
            });
        }

        // The catalog skeleton is written either way. Only the sample products depend on this
        // flag.
        if (!sampleProducts)
        {
            return;
        }

        List<Dictionary<string, object?>> products = await Query(CommerceSchema.Products);
        foreach (PresetProduct sample in preset.SampleProducts)
        {
            // Sample products are matched by name alone and bypass Ensure, so their count is kept
            // by hand below.
            if (products.Any(p => SameValue(CommerceRecords.Get(p, "Name"), sample.Name)))
            {
                continue;
            }

            // Specs is copied, so adding extras does not change the preset's dictionary.
            Dictionary<string, object?> specifications = new(sample.Specs);
            Dictionary<string, object?> values = new()
            {
                ["Name"] = sample.Name, ["Slug"] = await UniqueSlug(CommerceSchema.Products, CommerceRecords.Slugify(sample.Name)),
                ["Status"] = ProductStatus.Active, ["ProductType"] = preset.DefaultProductType, ["ShortDescription"] = sample.Summary,
                ["Price"] = sample.Price, ["CompareAtPrice"] = sample.CompareAtPrice, ["Currency"] = settings.Currency,
                ["Unit"] = sample.Unit ?? settings.DefaultUnit, ["Tags"] = sample.Tags, ["Stock"] = sample.Stock,
                ["TrackInventory"] = settings.Has("Inventory"), ["IsTaxable"] = true, ["IsActive"] = true, ["MinOrderQty"] = 1,
                ["Category"] = CategoryByPath(categories, sample.Category),
                ["Brand"] = sample.Brand is null ? null : CommerceRecords.Id(brands.FirstOrDefault(b => SameValue(CommerceRecords.Get(b, "Name"), sample.Brand)) ?? []),
                ["Rating"] = 0m, ["ReviewCount"] = 0, ["SoldCount"] = 0,
            };
            // An extra that names a Products field goes onto the row and overrides the default set
            // above (such as Status). Any other extra is stored under Specifications.
            foreach ((string name, object? extra) in sample.Extras)
            {
                if (CommerceSchema.Products.Field(name) is not null)
                {
                    values[name] = extra;
                }
                else
                {
                    specifications[name] = extra;
                }
            }
            values["Specifications"] = specifications;

            // One variant per combination of the option values the product carries.
            List<Dictionary<string, object?>> variants = [];
            // Variants are built only when the Variants feature is on and the sample declares
            // options. Otherwise the list stays empty.
            if (settings.Has("Variants") && sample.Options.Count > 0)
            {
                // A cartesian product that starts from one empty combination. For example, Size
                // [S, M] then Color [Red, Blue] gives S/Red, S/Blue, M/Red and M/Blue. An option
                // with no choices leaves zero combinations and so no variants.
                IEnumerable<List<(string Option, string Value)>> combinations = [[]];
                foreach ((string code, string[] choices) in sample.Options)
                {
                    // The option's display name comes from the preset option with that code and
                    // falls back to the code itself.
                    string optionName = preset.Options.FirstOrDefault(o => o.Code == code)?.Name ?? code;
                    combinations = combinations.SelectMany(c => choices.Select(choice => new List<(string, string)>(c) { (optionName, choice) })).ToList();
                }
                // Every variant copies the sample's price, compare-at price and stock. The first
                // combination is marked as the default.
                variants = combinations.Select((c, i) => new Dictionary<string, object?>
                {
                    ["Title"] = string.Join(" / ", c.Select(x => x.Value)),
                    ["OptionValues"] = c.ToDictionary(x => x.Option, x => x.Value),
                    ["Price"] = sample.Price, ["CompareAtPrice"] = sample.CompareAtPrice, ["Stock"] = sample.Stock,
                    ["IsActive"] = true, ["IsDefault"] = i == 0, ["SortOrder"] = i,
                }).ToList();
            }

            Guid productId = await WriteProduct(null, values, variants, true);
            // The new product joins the list, so a later sample with the same name in this preset
            // is skipped.
            products.Add(values);
            seeded["Products"] = seeded.GetValueOrDefault("Products") + 1;
            // Age-group links are inserted only for slugs present in the ageGroups list. Unknown
            // slugs are ignored, and the links are not counted in seeded.
            foreach (string slug in sample.AgeGroups)
            {
                if (ageGroups.FirstOrDefault(a => SameValue(CommerceRecords.Get(a, "Slug"), slug)) is { } group)
                {
                    await Insert(CommerceSchema.ProductAgeGroups, new() { ["Product"] = productId, ["AgeGroup"] = CommerceRecords.Id(group) });
                }
            }
        }
    }

    /// <summary>The id of the row <paramref name="match"/> finds in <paramref name="rows"/>, inserting <paramref name="values"/> when none does.</summary>
    private async Task<Guid> Ensure(CommerceEntity entity, List<Dictionary<string, object?>> rows, Dictionary<string, int> seeded,
        Func<Dictionary<string, object?>, bool> match, Dictionary<string, object?> values)
    {
        // A match whose Id is not a Guid is treated as no match, and a new row is inserted.
        if (rows.FirstOrDefault(match) is { } row && CommerceRecords.Id(row) is Guid existing)
        {
            return existing;
        }
        // The slug is made unique only when a row is actually inserted, and the caller's values
        // dictionary is modified in place.
        if (values.TryGetValue("Slug", out object? slug))
        {
            values["Slug"] = await UniqueSlug(entity, slug?.ToString() ?? "");
        }
        Guid id = await Insert(entity, values);
        // The inserted values, now carrying their Id, join rows so later matches in the same run
        // find them and do not insert again.
        values["Id"] = id;
        rows.Add(values);
        // Counts are keyed by entity.Key, which is why categories, brands and stores can share one
        // counter per entity.
        seeded[entity.Key] = seeded.GetValueOrDefault(entity.Key) + 1;
        return id;
    }

    /// <summary>A category id from a preset path, "Parent/Child" or a top-level name.</summary>
    private static Guid? CategoryByPath(List<Dictionary<string, object?>> categories, string? path)
    {
        Guid? parent = null;
        // An empty or null path yields no segments and so returns null.
        foreach (string name in (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each segment must sit directly under the previous match: the first under no parent,
            // the next under that id.
            Guid? found = CommerceRecords.Id(categories.FirstOrDefault(c => SameValue(CommerceRecords.Get(c, "Name"), name)
                && CommerceJson.ToGuid(CommerceRecords.Get(c, "Parent")) == parent) ?? []);
            if (found is null)
            {
                // An unmatched segment returns the deepest category found so far. For example,
                // "Fashion/Hats" with no Hats gives Fashion's id, while "Nope/Shoes" gives null.
                return parent;
            }
            parent = found;
        }
        return parent;
    }
}
