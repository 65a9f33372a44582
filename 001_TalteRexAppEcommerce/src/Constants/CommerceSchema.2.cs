/*
 * Describes the Ecommerce app's tables as static data. Each entity pairs a lookup key with a table
 * name and an ordered list of typed fields, and each field can be marked required or unique or can
 * point to another entity. The entities are built once as static readonly fields, gathered into
 * All in a fixed order and looked up by key through Find. A relation is stored as a plain string
 * in RelatedEntity that matches another entity's Key, so resolving it means passing that string to
 * Find. The code only builds and exposes values and makes no database calls.
 */
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Ecommerce.Constants;

// Database contract for the Ecommerce app.
public record CommerceField(
    string Name,
    AttributeDataType Type,
    bool Required = false,
    bool Unique = false,
    string? RelatedEntity = null);

/// <summary>
/// Key is the name that Find matches and that RelatedEntity strings refer to, while TableName is a
/// separate physical name; the two are not derived from each other (Variants maps to a
/// PRODUCT_VARIANTS table), so a rename must touch each one on purpose. Field order is the list
/// order given at construction. Record equality compares Fields by reference, so two entities built
/// from separately created but identical lists are not equal.
/// </summary>
public record CommerceEntity(
    string Key,
    string TableName,
    IReadOnlyList<CommerceField> Fields);

/// <summary>
/// Static field initializers run top to bottom, so every entity below is already built when All is
/// filled; moving All above any entity would put a null into it.
/// </summary>
public static class CommerceSchema
{
    /// <summary>
    /// Key is unique, so each setting name can have one row, and Value is JSON, so a setting of any
    /// shape fits in a single column.
    /// </summary>
    public static readonly CommerceEntity Settings = new("Settings", "OBROVIK_APP_ECOMMERCE_SETTINGS",
        new List<CommerceField>
        {
            new("Key", AttributeDataType.STRING, Required: true, Unique: true),
            new("Value", AttributeDataType.JSON, Required: true)
        });

    /// <summary>
    /// Slug is unique but Name is not, so two categories may share a display name but never a slug.
    /// Parent is a UUID with no RelatedEntity, so no relation is declared for it here.
    /// </summary>
    public static readonly CommerceEntity Categories = new("Categories", "OBROVIK_APP_ECOMMERCE_CATEGORIES",
        new List<CommerceField>
        {
            new("Name", AttributeDataType.STRING, Required: true),
            new("Slug", AttributeDataType.STRING, Required: true, Unique: true),
            new("Description", AttributeDataType.TEXT),
            new("Parent", AttributeDataType.UUID),
            new("Image", AttributeDataType.TEXT),
            new("Icon", AttributeDataType.STRING),
            new("SortOrder", AttributeDataType.NUMBER),
            new("IsActive", AttributeDataType.BOOLEAN),
            new("IsFeatured", AttributeDataType.BOOLEAN),
            new("SeoTitle", AttributeDataType.STRING),
            new("SeoDescription", AttributeDataType.TEXT),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Follows the same rule as Categories: Slug is required and unique, and Name is required but
    /// may repeat.
    /// </summary>
    public static readonly CommerceEntity Brands = new("Brands", "OBROVIK_APP_ECOMMERCE_BRANDS",
        new List<CommerceField>
        {
            new("Name", AttributeDataType.STRING, Required: true),
            new("Slug", AttributeDataType.STRING, Required: true, Unique: true),
            new("Description", AttributeDataType.TEXT),
            new("Logo", AttributeDataType.TEXT),
            new("Website", AttributeDataType.STRING),
            new("Country", AttributeDataType.STRING),
            new("SortOrder", AttributeDataType.NUMBER),
            new("IsActive", AttributeDataType.BOOLEAN),
            new("IsFeatured", AttributeDataType.BOOLEAN),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Code is this entity's unique handle. The individual choices are rows in OptionValues whose
    /// Option field points back here by the "Options" key.
    /// </summary>
    public static readonly CommerceEntity Options = new("Options", "OBROVIK_APP_ECOMMERCE_OPTIONS",
        new List<CommerceField>
        {
            new("Name", AttributeDataType.STRING, Required: true),
            new("Code", AttributeDataType.STRING, Required: true, Unique: true),
            new("DisplayType", AttributeDataType.STRING),
            new("Description", AttributeDataType.TEXT),
            new("SortOrder", AttributeDataType.NUMBER),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Option is required and its RelatedEntity "Options" matches the Key of the Options entity, so
    /// every value row must name exactly one option. It is the only relation declared on this
    /// entity.
    /// </summary>
    public static readonly CommerceEntity OptionValues = new("OptionValues", "OBROVIK_APP_ECOMMERCE_OPTION_VALUES",
        new List<CommerceField>
        {
            new("Option", AttributeDataType.UUID, Required: true, RelatedEntity: "Options"),
            new("Label", AttributeDataType.STRING, Required: true),
            new("Value", AttributeDataType.STRING),
            new("ColorHex", AttributeDataType.STRING),
            new("Image", AttributeDataType.TEXT),
            new("SortOrder", AttributeDataType.NUMBER),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// InputType is required alongside Name and Code. Categories is stored as JSON rather than as a
    /// UUID with RelatedEntity, so no relation to the Categories entity is declared for it.
    /// </summary>
    public static readonly CommerceEntity Attributes = new("Attributes", "OBROVIK_APP_ECOMMERCE_ATTRIBUTES",
        new List<CommerceField>
        {
            new("Name", AttributeDataType.STRING, Required: true),
            new("Code", AttributeDataType.STRING, Required: true, Unique: true),
            new("InputType", AttributeDataType.STRING, Required: true),
            new("Choices", AttributeDataType.JSON),
            new("Unit", AttributeDataType.STRING),
            new("GroupName", AttributeDataType.STRING),
            new("Categories", AttributeDataType.JSON),
            new("IsRequired", AttributeDataType.BOOLEAN),
            new("IsFilterable", AttributeDataType.BOOLEAN),
            new("IsVisible", AttributeDataType.BOOLEAN),
            new("SortOrder", AttributeDataType.NUMBER),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// This is the widest entity. Only Name, Slug and Status are required, and Slug is the only
    /// unique field. Category and Brand are its declared relations, pointing to the "Categories"
    /// and "Brands" keys. Money and weight use DECIMAL, while counts such as Stock and ReviewCount
    /// use NUMBER. Rating is DECIMAL here but NUMBER on Reviews.
    /// </summary>
    public static readonly CommerceEntity Products = new("Products", "OBROVIK_APP_ECOMMERCE_PRODUCTS",
        new List<CommerceField>
        {
            new("Name", AttributeDataType.STRING, Required: true),
            new("Slug", AttributeDataType.STRING, Required: true, Unique: true),
            new("Sku", AttributeDataType.STRING),
            new("Barcode", AttributeDataType.STRING),
            new("ProductType", AttributeDataType.STRING),
            new("HasVariants", AttributeDataType.BOOLEAN),
            new("Status", AttributeDataType.STRING, Required: true),
            new("Category", AttributeDataType.UUID, RelatedEntity: "Categories"),
            new("Brand", AttributeDataType.UUID, RelatedEntity: "Brands"),
            new("ShortDescription", AttributeDataType.TEXT),
            new("Description", AttributeDataType.TEXT),
            new("Images", AttributeDataType.JSON),
            new("Price", AttributeDataType.DECIMAL),
            new("CompareAtPrice", AttributeDataType.DECIMAL),
            new("CostPrice", AttributeDataType.DECIMAL),
            new("IsTaxable", AttributeDataType.BOOLEAN),
            new("TaxClass", AttributeDataType.STRING),
            new("TrackInventory", AttributeDataType.BOOLEAN),
            new("Stock", AttributeDataType.NUMBER),
            new("LowStockThreshold", AttributeDataType.NUMBER),
            new("AllowBackorder", AttributeDataType.BOOLEAN),
            new("Unit", AttributeDataType.STRING),
            new("MinOrderQty", AttributeDataType.NUMBER),
            new("MaxOrderQty", AttributeDataType.NUMBER),
            new("Weight", AttributeDataType.DECIMAL),
            new("Dimensions", AttributeDataType.JSON),
            new("Options", AttributeDataType.JSON),
            new("Specifications", AttributeDataType.JSON),
            new("Fitment", AttributeDataType.JSON),
            new("Nutrition", AttributeDataType.JSON),
            new("Allergens", AttributeDataType.JSON),
            new("Addons", AttributeDataType.JSON),
            new("SizeChart", AttributeDataType.JSON),
            new("ExpiryDate", AttributeDataType.DATETIMEOFFSET),
            new("WarrantyMonths", AttributeDataType.NUMBER),
            new("DigitalFileUrl", AttributeDataType.TEXT),
            new("Tags", AttributeDataType.TEXT),
            new("IsFeatured", AttributeDataType.BOOLEAN),
            new("SeoTitle", AttributeDataType.STRING),
            new("SeoDescription", AttributeDataType.TEXT),
            new("Rating", AttributeDataType.DECIMAL),
            new("ReviewCount", AttributeDataType.NUMBER),
            new("SoldCount", AttributeDataType.NUMBER),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Product is required and relates to "Products", so a variant cannot exist without its
    /// product. OptionValues is JSON rather than a relation, so links to OptionValues rows are not
    /// declared. Sku is not unique, so the schema does not stop two variants from sharing one.
    /// </summary>
    public static readonly CommerceEntity Variants = new("Variants", "OBROVIK_APP_ECOMMERCE_PRODUCT_VARIANTS",
        new List<CommerceField>
        {
            new("Product", AttributeDataType.UUID, Required: true, RelatedEntity: "Products"),
            new("Title", AttributeDataType.STRING, Required: true),
            new("Sku", AttributeDataType.STRING),
            new("Barcode", AttributeDataType.STRING),
            new("OptionValues", AttributeDataType.JSON),
            new("Price", AttributeDataType.DECIMAL),
            new("CompareAtPrice", AttributeDataType.DECIMAL),
            new("CostPrice", AttributeDataType.DECIMAL),
            new("Stock", AttributeDataType.NUMBER),
            new("Weight", AttributeDataType.DECIMAL),
            new("Image", AttributeDataType.TEXT),
            new("IsActive", AttributeDataType.BOOLEAN),
            new("SortOrder", AttributeDataType.NUMBER),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Only FirstName is required. Email is neither required nor unique, so the schema allows
    /// several customers with the same address. OrdersCount, TotalSpent and LastOrderDate are plain
    /// columns on the customer row, and nothing here computes them from Orders.
    /// </summary>
    public static readonly CommerceEntity Customers = new("Customers", "OBROVIK_APP_ECOMMERCE_CUSTOMERS",
        new List<CommerceField>
        {
            new("FirstName", AttributeDataType.STRING, Required: true),
            new("LastName", AttributeDataType.STRING),
            new("Email", AttributeDataType.STRING),
            new("Phone", AttributeDataType.STRING),
            new("Addresses", AttributeDataType.JSON),
            new("Notes", AttributeDataType.TEXT),
            new("Tags", AttributeDataType.TEXT),
            new("UserId", AttributeDataType.UUID),
            new("AcceptsMarketing", AttributeDataType.BOOLEAN),
            new("OrdersCount", AttributeDataType.NUMBER),
            new("TotalSpent", AttributeDataType.DECIMAL),
            new("LastOrderDate", AttributeDataType.DATETIMEOFFSET),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// OrderNumber is required and unique, and Status is the only other required field. Customer is
    /// a UUID with no RelatedEntity, and the row also holds its own CustomerName, CustomerEmail and
    /// CustomerPhone. The totals are separate DECIMAL columns, and nothing here ties GrandTotal to
    /// Subtotal, DiscountTotal, ShippingTotal and TaxTotal.
    /// </summary>
    public static readonly CommerceEntity Orders = new("Orders", "OBROVIK_APP_ECOMMERCE_ORDERS",
        new List<CommerceField>
        {
            new("OrderNumber", AttributeDataType.STRING, Required: true, Unique: true),
            new("Customer", AttributeDataType.UUID),
            new("CustomerName", AttributeDataType.STRING),
            new("CustomerEmail", AttributeDataType.STRING),
            new("CustomerPhone", AttributeDataType.STRING),
            new("Status", AttributeDataType.STRING, Required: true),
            new("PaymentStatus", AttributeDataType.STRING),
            new("FulfillmentStatus", AttributeDataType.STRING),
            new("PaymentMethod", AttributeDataType.STRING),
            new("ShippingMethod", AttributeDataType.STRING),
            new("ShippingAddress", AttributeDataType.JSON),
            new("BillingAddress", AttributeDataType.JSON),
            new("Subtotal", AttributeDataType.DECIMAL),
            new("DiscountTotal", AttributeDataType.DECIMAL),
            new("ShippingTotal", AttributeDataType.DECIMAL),
            new("TaxTotal", AttributeDataType.DECIMAL),
            new("GrandTotal", AttributeDataType.DECIMAL),
            new("Currency", AttributeDataType.STRING),
            new("CouponCode", AttributeDataType.STRING),
            new("ItemsCount", AttributeDataType.NUMBER),
            new("Notes", AttributeDataType.TEXT),
            new("DeliveryDate", AttributeDataType.DATETIMEOFFSET),
            new("DeliverySlot", AttributeDataType.STRING),
            new("TrackingNumber", AttributeDataType.STRING),
            new("Carrier", AttributeDataType.STRING),
            new("PlacedAt", AttributeDataType.DATETIMEOFFSET),
            new("Timeline", AttributeDataType.JSON),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Order is required and relates to "Orders". Product and Variant are UUIDs with no
    /// RelatedEntity. The item also carries its own Name, Sku, VariantTitle, Image and UnitPrice
    /// columns, so those values live on the item row itself. Quantity is required, and Name is the
    /// other required field besides Order.
    /// </summary>
    public static readonly CommerceEntity OrderItems = new("OrderItems", "OBROVIK_APP_ECOMMERCE_ORDER_ITEMS",
        new List<CommerceField>
        {
            new("Order", AttributeDataType.UUID, Required: true, RelatedEntity: "Orders"),
            new("Product", AttributeDataType.UUID),
            new("Variant", AttributeDataType.UUID),
            new("Name", AttributeDataType.STRING, Required: true),
            new("Sku", AttributeDataType.STRING),
            new("VariantTitle", AttributeDataType.STRING),
            new("Image", AttributeDataType.TEXT),
            new("Quantity", AttributeDataType.NUMBER, Required: true),
            new("UnitPrice", AttributeDataType.DECIMAL),
            new("Discount", AttributeDataType.DECIMAL),
            new("Tax", AttributeDataType.DECIMAL),
            new("Total", AttributeDataType.DECIMAL),
            new("Addons", AttributeDataType.JSON),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Code is required and unique, and DiscountType is a required free string. UsageLimit and
    /// UsedCount are independent NUMBER fields, and StartsAt and EndsAt are independent timestamps.
    /// The schema does not enforce UsedCount staying at or below UsageLimit, or StartsAt coming
    /// before EndsAt.
    /// </summary>
    public static readonly CommerceEntity Coupons = new("Coupons", "OBROVIK_APP_ECOMMERCE_COUPONS",
        new List<CommerceField>
        {
            new("Code", AttributeDataType.STRING, Required: true, Unique: true),
            new("Description", AttributeDataType.TEXT),
            new("DiscountType", AttributeDataType.STRING, Required: true),
            new("Value", AttributeDataType.DECIMAL),
            new("MinOrderAmount", AttributeDataType.DECIMAL),
            new("MaxDiscount", AttributeDataType.DECIMAL),
            new("UsageLimit", AttributeDataType.NUMBER),
            new("UsedCount", AttributeDataType.NUMBER),
            new("StartsAt", AttributeDataType.DATETIMEOFFSET),
            new("EndsAt", AttributeDataType.DATETIMEOFFSET),
            new("IsActive", AttributeDataType.BOOLEAN),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Product is required and relates to "Products". Rating is required but is NUMBER here, unlike
    /// the DECIMAL Rating on Products.
    /// </summary>
    public static readonly CommerceEntity Reviews = new("Reviews", "OBROVIK_APP_ECOMMERCE_REVIEWS",
        new List<CommerceField>
        {
            new("Product", AttributeDataType.UUID, Required: true, RelatedEntity: "Products"),
            new("CustomerName", AttributeDataType.STRING),
            new("CustomerEmail", AttributeDataType.STRING),
            new("Rating", AttributeDataType.NUMBER, Required: true),
            new("Title", AttributeDataType.STRING),
            new("Comment", AttributeDataType.TEXT),
            new("Status", AttributeDataType.STRING),
            new("IsVerified", AttributeDataType.BOOLEAN),
            new("Reply", AttributeDataType.TEXT),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Only Name is required. MinDays and MaxDays are separate numbers with no ordering enforced
    /// between them. Regions is free TEXT rather than a relation.
    /// </summary>
    public static readonly CommerceEntity ShippingMethods = new("ShippingMethods", "OBROVIK_APP_ECOMMERCE_SHIPPING_METHODS",
        new List<CommerceField>
        {
            new("Name", AttributeDataType.STRING, Required: true),
            new("Description", AttributeDataType.TEXT),
            new("Rate", AttributeDataType.DECIMAL),
            new("FreeAbove", AttributeDataType.DECIMAL),
            new("MinDays", AttributeDataType.NUMBER),
            new("MaxDays", AttributeDataType.NUMBER),
            new("Regions", AttributeDataType.TEXT),
            new("IsActive", AttributeDataType.BOOLEAN),
            new("SortOrder", AttributeDataType.NUMBER),
            new("Meta", AttributeDataType.JSON)
        });

    /// <summary>
    /// Name and Rate are the required fields. IsDefault is a plain boolean with no unique flag, so
    /// the schema itself allows more than one row marked as default.
    /// </summary>
    public static readonly CommerceEntity TaxRates = new("TaxRates", "OBROVIK_APP_ECOMMERCE_TAX_RATES",
        new List<CommerceField>
        {
            new("Name", AttributeDataType.STRING, Required: true),
            new("Rate", AttributeDataType.DECIMAL, Required: true),
            new("Country", AttributeDataType.STRING),
            new("Region", AttributeDataType.STRING),
            new("AppliesToShipping", AttributeDataType.BOOLEAN),
            new("IsDefault", AttributeDataType.BOOLEAN),
            new("IsActive", AttributeDataType.BOOLEAN),
            new("Meta", AttributeDataType.JSON)
        });

    // App-owned schema gallery: named, versioned JSON schemas, either tied to
    // one entity/column or generic (Entity/Column empty).
    public static readonly CommerceEntity Schemas = new("Schemas", "OBROVIK_APP_ECOMMERCE_SCHEMAS",
        new List<CommerceField>
        {
            new("Name", AttributeDataType.STRING, Required: true, Unique: true),
            new("Entity", AttributeDataType.STRING),
            new("Column", AttributeDataType.STRING),
            new("Category", AttributeDataType.UUID),
            new("Schema", AttributeDataType.TEXT, Required: true),
            new("JsonSchema", AttributeDataType.JSON, Required: true),
            new("Version", AttributeDataType.NUMBER),
            new("Source", AttributeDataType.STRING, Required: true),
            new("Description", AttributeDataType.TEXT)
        });

    /// <summary>
    /// Holds all 16 entities in declaration order, from Settings first to Schemas last. An entity
    /// left out of this list is invisible to Find. In this order each entity named by a
    /// RelatedEntity string comes before the entities that refer to it: Options before
    /// OptionValues, Categories and Brands before Products, Products before Variants and Reviews,
    /// and Orders before OrderItems.
    /// </summary>
    public static readonly IReadOnlyList<CommerceEntity> All = new List<CommerceEntity>
    {
        Settings, Categories, Brands, Options, OptionValues, Attributes, Products,
        Variants, Customers, Orders, OrderItems, Coupons, Reviews,
        ShippingMethods, TaxRates, Schemas
    };

    /// <summary>
    /// Scans All with a case-insensitive ordinal comparison on Key and returns the first match, or
    /// null if nothing matches. Because the keys are distinct, the first match is the only one. For
    /// example, "orderitems" returns OrderItems. "Order Items" and any TableName return null,
    /// because table names are never compared. A null key also returns null, because string.Equals
    /// with one null side is false.
    /// </summary>
    public static CommerceEntity? Find(string key) =>
        All.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
}
