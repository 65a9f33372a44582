/*
 * Store configuration and the requests that change it. StoreSettings covers identity, currency,
 * units, tax, orders, payment, delivery, reviews, labels, feature flags and SEO, and most options
 * start from an initializer. An empty StoreSettings therefore already has a full set of values.
 * SetupStoreModel carries first-time setup choices as mostly nullable fields plus switches for
 * seeding and clearing data. UpdateSettingsModel sends settings as a loose map of JSON values
 * keyed by name, and DashboardModel asks for an optional day window.
 */
using System;
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce.Models;

/// <summary>
/// Store configuration persisted in <c>settings_store#store</c>.
/// Mirrors the browser behaviour (everything is editable; <c>storeType</c>
/// defaults to <c>custom</c>).
/// </summary>
public class StoreSettings
{
    public string StoreType { get; set; } = "custom";
    public bool SetupCompleted { get; set; }
    public DateTime? SetupAt { get; set; }

    // ---- identity ----
    public string StoreName { get; set; } = "My Store";
    public string Tagline { get; set; }
    public string Logo { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string Address { get; set; }
    public string City { get; set; }
    public string Country { get; set; }

    // ---- currency ----
    public string Currency { get; set; } = "PKR";
    public string CurrencySymbol { get; set; } = "Rs";
    /// <summary>
    /// CurrencyDecimals has no initializer, so it starts at 0, while the currency code and symbol
    /// have explicit defaults.
    /// </summary>
    public int CurrencyDecimals { get; set; }

    // ---- product ----
    public string WeightUnit { get; set; } = "kg";
    public string DimensionUnit { get; set; } = "cm";
    public List<string> Units { get; set; } = new List<string> { "pcs" };
    public string DefaultUnit { get; set; } = "pcs";

    // ---- tax ----
    public bool PricesIncludeTax { get; set; }
    public decimal DefaultTaxRate { get; set; }

    // ---- order ----
    public string OrderPrefix { get; set; } = "ORD";
    public int LowStockThreshold { get; set; } = 5;

    // ---- payment ----
    public List<string> PaymentMethods { get; set; } = new List<string> { "Cash on Delivery", "Card", "Bank Transfer" };

    // ---- delivery ----
    public List<string> DeliverySlots { get; set; } = new List<string>();

    // ---- reviews ----
    public bool ReviewsRequireApproval { get; set; } = true;

    // ---- labels — what customers see ----
    public string BrandLabel { get; set; } = "Brand";
    public string ProductLabel { get; set; } = "Product";
    public string DefaultProductType { get; set; } = "Physical";

    // ---- feature flags ----
    public Dictionary<string, bool> Features { get; set; } = new Dictionary<string, bool>();
    public List<string> PriceFilterSteps { get; set; } = new List<string>();

    // ---- SEO ----
    public string SeoSiteUrl { get; set; }
    /// <summary>
    /// The title and path templates hold brace placeholders such as {title}, {store} and {slug};
    /// this class stores them as plain text and fills nothing in.
    /// </summary>
    public string SeoTitleTemplate { get; set; } = "{title} | {store}";
    public string SeoDefaultDescription { get; set; }
    public string SeoDefaultImage { get; set; }
    public string SeoTwitterHandle { get; set; }
    public string SeoProductPath { get; set; } = "/products/{slug}";
    public string SeoCategoryPath { get; set; } = "/categories/{slug}";
    public string SeoStorePath { get; set; } = "/stores/{slug}";
    public string SeoLocale { get; set; } = "en_US";
    public bool SeoAllowIndexing { get; set; } = true;

    /// <summary>
    /// Has returns true only when the key is present and its value is true, so a missing key and a
    /// false value both give false; for example, Features of {"reviews": true} makes Has("reviews")
    /// true and Has("coupons") false. With the initial dictionary, keys match case-sensitively.
    /// </summary>
    public bool Has(string feature) => Features.TryGetValue(feature, out var v) && v;
}

public class SetupStoreModel
{
    /// <summary>
    /// StoreType starts as an empty string here, whereas StoreSettings starts it as "custom".
    /// </summary>
    public string StoreType { get; set; } = "";
    public string StoreName { get; set; }
    public string Tagline { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string City { get; set; }
    public string Country { get; set; }
    public string Currency { get; set; }
    public string CurrencySymbol { get; set; }
    public int? CurrencyDecimals { get; set; }
    public string WeightUnit { get; set; }
    public decimal? DefaultTaxRate { get; set; }
    public bool? PricesIncludeTax { get; set; }
    public Dictionary<string, bool> Features { get; set; }
    /// <summary>
    /// SeedCatalog is on by default, while SeedSampleProducts and ClearExistingData stay off unless
    /// a request sends true.
    /// </summary>
    public bool SeedCatalog { get; set; } = true;
    public bool SeedSampleProducts { get; set; }
    public bool ClearExistingData { get; set; }
}

public class UpdateSettingsModel
{
    public Dictionary<string, System.Text.Json.JsonElement> Settings { get; set; }
}

public class DashboardModel
{
    public int? Days { get; set; }
}
