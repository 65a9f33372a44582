using System.Text.Json;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce.Models;

/// <summary>One chosen add-on value, e.g. { Group: "Size", Name: "Large" }.</summary>
public class AddonSelection
{
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
}

// ----------------------------- Orders -------------------------------

public class OrderItemInput
{
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public int Quantity { get; set; } = 1;
    public List<AddonSelection>? Addons { get; set; }
}

public class CustomerInput
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
}

/// <summary>
/// Create an order. Pass <see cref="CustomerId"/> for a known customer, or a
/// <see cref="Customer"/> object to add a new (or reuse an existing) customer on the
/// fly. Items carry only productId / variantId / quantity / addons – the server
/// resolves names, SKUs, pricing, tax and add-ons from the catalog.
/// </summary>
public class CreateOrderModel
{
    public Guid? CustomerId { get; set; }
    public CustomerInput? Customer { get; set; }
    public List<OrderItemInput>? Items { get; set; }
    public Guid? ShippingMethodId { get; set; }
    public JsonElement? ShippingAddress { get; set; }
    public JsonElement? BillingAddress { get; set; }
    public string? CouponCode { get; set; }
    public decimal? ManualDiscount { get; set; }
    public string? PaymentMethod { get; set; }
    public string? PaymentStatus { get; set; }
    public string? Status { get; set; }
    public string? Notes { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public string? DeliverySlot { get; set; }
    public JsonElement? Meta { get; set; }
    public bool SaveCustomer { get; set; } = true;
}

public class UpdateOrderModel
{
    public Guid OrderId { get; set; }
    public string? Status { get; set; }
    public string? PaymentStatus { get; set; }
    public string? FulfillmentStatus { get; set; }
    public string? TrackingNumber { get; set; }
    public string? Carrier { get; set; }
    public string? Note { get; set; }
    public string? Notes { get; set; }
    public JsonElement? Meta { get; set; }
}

public class ValidateCouponModel
{
    public string? Code { get; set; }
    public decimal Subtotal { get; set; }
}

// ----------------------------- Catalog ------------------------------

/// <summary>
/// Create or update a product (with optional variants). Regular columns go in
/// <see cref="Data"/> as a flat dictionary, each variant in <see cref="Variants"/>.
/// Omit <see cref="Id"/> to create.
/// </summary>
public class SaveProductModel
{
    public Guid? Id { get; set; }
    public Dictionary<string, JsonElement>? Data { get; set; }
    public List<Dictionary<string, JsonElement>>? Variants { get; set; }
}

public class AdjustStockModel
{
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public int? Delta { get; set; }
    public int? SetTo { get; set; }
}

// ------------------------- Generic records --------------------------

public class RecordFilter
{
    public string Name { get; set; } = "";
    public string? Condition { get; set; }
    public JsonElement? Value { get; set; }
}

/// <summary>
/// Query an entity's records with <see cref="Filters"/> and/or
/// <see cref="SelectSettings"/> for paging, sorting and search.
/// </summary>
public class ListRecordsModel
{
    public string Entity { get; set; } = "";
    public List<RecordFilter>? Filters { get; set; }
    public SelectSettings? SelectSettings { get; set; }
}

public class GetRecordModel
{
    public string Entity { get; set; } = "";
    public Guid Id { get; set; }
}

public class SaveRecordModel
{
    public string Entity { get; set; } = "";
    public Guid? Id { get; set; }
    public Dictionary<string, JsonElement>? Data { get; set; }
}

public class DeleteRecordsModel
{
    public string Entity { get; set; } = "";
    public List<Guid>? Ids { get; set; }
}

// ----------------------------- Schemas ------------------------------

public class IdModel
{
    public Guid Id { get; set; }
}

public class IdsModel
{
    public List<Guid>? Ids { get; set; }
}

/// <summary>
/// Read schemas. Give <see cref="Name"/> for one, <see cref="Category"/> (a UUID) to
/// list a category's schemas, or neither to list every schema the caller can read.
/// </summary>
public class GetSchemaModel
{
    public string? Name { get; set; }
    public string? Category { get; set; }
}

public class ListSchemasModel
{
    public string? Entity { get; set; }
    public string? Column { get; set; }
    public bool IncludeSchema { get; set; }
}

/// <summary>Create or update a schema for an entity's column.</summary>
public class SaveSchemaModel
{
    public string? Name { get; set; }
    public JsonElement? JsonSchema { get; set; }
    public string? Schema { get; set; }
    public string? Entity { get; set; }
    public string? Column { get; set; }
    public Guid? Category { get; set; }
    public string? Description { get; set; }
}

public class DeleteSchemasModel
{
    public List<string>? Names { get; set; }
}

// --------------------------- Storefront -----------------------------

public class GetProductsModel
{
    public Guid? Category { get; set; }
    public Guid? Brand { get; set; }
    public string? Status { get; set; }
    public bool? IsFeatured { get; set; }
    public bool IncludeSubcategories { get; set; } = true;
    public bool IncludeVariants { get; set; }
    public Dictionary<string, JsonElement>? Specifications { get; set; }
    public SelectSettings? SelectSettings { get; set; }
}

// ----------------------------- Settings -----------------------------

/// <summary>
/// Persisted store settings. <see cref="StoreType"/> names the kind of store, while
/// <see cref="Features"/> toggles capability flags.
/// </summary>
public class StoreSettings
{
    public bool SetupCompleted { get; set; }
    public DateTime? SetupAt { get; set; }
    public string StoreType { get; set; } = "custom";

    public string StoreName { get; set; } = "My Store";
    public string? Tagline { get; set; }
    public string? Logo { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }

    public string Currency { get; set; } = "PKR";
    public string CurrencySymbol { get; set; } = "Rs";
    public int CurrencyDecimals { get; set; }
    public bool PricesIncludeTax { get; set; }
    public string WeightUnit { get; set; } = "kg";
    public string DimensionUnit { get; set; } = "cm";

    public List<string> Units { get; set; } = new() { "pcs" };
    public string DefaultUnit { get; set; } = "pcs";

    public string OrderPrefix { get; set; } = "ORD";
    public decimal DefaultTaxRate { get; set; }
    public int LowStockThreshold { get; set; } = 5;
    public bool ReviewsRequireApproval { get; set; } = true;

    /// <summary>Capability flags; read with <see cref="Has"/>.</summary>
    public Dictionary<string, bool> Features { get; set; } = new();

    /// <summary>A flag that is missing reads as switched off.</summary>
    public bool Has(string feature) => Features.TryGetValue(feature, out var v) && v;

    // ---- Labels and presets ----
    public string BrandLabel { get; set; } = "Brand";           // "Marketplace", "Publisher", ...
    public string ProductLabel { get; set; } = "Product";       // "Listing", "Book", ...
    public string DefaultProductType { get; set; } = "Physical"; // "Digital", "Service", ...
    public List<string> DeliverySlots { get; set; } = new();     // ["Morning","Evening"]
    public List<string> PaymentMethods { get; set; } = new() { "Cash on Delivery", "Card", "Bank Transfer" };
}

public class SetupStoreModel
{
    /// <summary>catalog | service | saas | full_commerce | custom, ''/null keeps the current type.</summary>
    public string StoreType { get; set; } = "";
    /// <summary>Build the type's category tree + schemas (default true).</summary>
    public bool SeedCatalog { get; set; } = true;

    public string? StoreName { get; set; }
    public string? Tagline { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? Currency { get; set; }
    public string? CurrencySymbol { get; set; }
    public int? CurrencyDecimals { get; set; }
    public string? WeightUnit { get; set; }
    public decimal? DefaultTaxRate { get; set; }
    public bool? PricesIncludeTax { get; set; }
    /// <summary>Flags to switch on, e.g. {"inventory":true,"coupons":true}.</summary>
    public Dictionary<string, bool>? Features { get; set; }
    public bool SeedSampleProducts { get; set; }
}

public class UpdateSettingsModel
{
    /// <summary>Partial settings object, e.g. { currency: "USD", orderPrefix: "INV" }.</summary>
    public Dictionary<string, JsonElement>? Settings { get; set; }
}

public class DashboardModel
{
    public int? Days { get; set; }
}
