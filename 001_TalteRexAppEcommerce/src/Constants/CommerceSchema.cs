/*
 * Declares each table of the store module as a static CommerceEntity value that pairs a lookup key
 * and a table name with an ordered list of typed CommerceField columns, each optionally marked
 * Required, Unique or given a ReferencesKey. A reference is recorded by passing another entity's
 * Key string, so links between tables are names that Find can resolve, not object links. All
 * collects the 35 entities. Find walks that list in order, compares each Key ordinally while
 * ignoring case, and returns the first match, or null when none matches. C# assigns static fields
 * top to bottom, so each entity must come after every entity whose Key it reads, and All must
 * follow them all.
 */
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Ecommerce.Constants;

/// <summary>
/// Declarative definition of the Ecommerce entity model — 35 tables grouped by
/// domain. Each entry describes one DB table with its columns.
/// </summary>
public static class CommerceSchema
{
    /// <summary>
    /// Looks up an entity by route key. Returns null if not found.
    /// </summary>
    public static CommerceEntity? Find(string key)
        => All.FirstOrDefault(e =>
            string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

    // =====================================================================
    // Catalog — 7 tables
    // =====================================================================

    public static readonly CommerceEntity Settings = new(
        key: "Settings",
        table: "OBROVIK_APP_ECOMMERCE_SETTINGS",
        fields:
        [
            new CommerceField("Key",     AttributeDataType.ShortText, Unique: true, Required: true),
            new CommerceField("Value",   AttributeDataType.Json, Required: true),
        ]);

    /// <summary>
    /// Slug is both Required and Unique, so every category row carries a slug that no other
    /// category row shares, while Name may repeat. Parent is a BigNumber with no ReferencesKey, so
    /// this schema records no link to another category even though the column holds a row id.
    /// Products and CouponCategories read Categories.Key while their own initializers run. Static
    /// fields are assigned top to bottom, so this declaration has to stay above both, or they would
    /// read the field before it is assigned.
    /// </summary>
    public static readonly CommerceEntity Categories = new(
        key: "Categories",
        table: "OBROVIK_APP_ECOMMERCE_CATEGORIES",
        fields:
        [
            new CommerceField("Name",            AttributeDataType.ShortText,    Required: true),
            new CommerceField("Slug",            AttributeDataType.ShortText,    Required: true, Unique: true),
            new CommerceField("Description",     AttributeDataType.LongText),
            new CommerceField("Parent",          AttributeDataType.UniqueIdentifier),
            new CommerceField("Image",           AttributeDataType.LongText),
            new CommerceField("Banner",          AttributeDataType.LongText),
            new CommerceField("Icon",            AttributeDataType.ShortText),
            new CommerceField("SortOrder",       AttributeDataType.Integer),
            new CommerceField("IsActive",        AttributeDataType.Boolean),
            new CommerceField("IsFeatured",      AttributeDataType.Boolean),
            new CommerceField("SeoTitle",        AttributeDataType.ShortText),
            new CommerceField("SeoDescription",  AttributeDataType.LongText),
            new CommerceField("Meta",            AttributeDataType.Json),
        ]);

    /// <summary>
    /// Products reach these rows only through the ProductAgeGroups join table, with one row per
    /// product and age group, so a product can belong to several groups. The free-text
    /// RecommendedAgeText column on Products is declared separately and has no link to this table.
    /// MinAge and MaxAge are plain Number columns with no declared relation between them.
    /// ProductAgeGroups reads AgeGroups.Key during initialization, which is why this declaration
    /// sits above it.
    /// </summary>
    public static readonly CommerceEntity AgeGroups = new(
        key: "AgeGroups",
        table: "OBROVIK_APP_ECOMMERCE_AGE_GROUPS",
        fields:
        [
            new CommerceField("Name",        AttributeDataType.ShortText, Required: true),
            new CommerceField("Slug",        AttributeDataType.ShortText, Required: true, Unique: true),
            new CommerceField("MinAge",      AttributeDataType.Integer),
            new CommerceField("MaxAge",      AttributeDataType.Integer),
            new CommerceField("Description", AttributeDataType.LongText),
            new CommerceField("Image",       AttributeDataType.LongText),
            new CommerceField("Banner",      AttributeDataType.LongText),
            new CommerceField("SortOrder",   AttributeDataType.Integer),
            new CommerceField("IsActive",    AttributeDataType.Boolean),
            new CommerceField("Meta",        AttributeDataType.Json),
        ]);

    /// <summary>
    /// Brands.Key is read twice below. Products.Brand links a product to a row here, and
    /// Offers.Merchant, which is Required, makes every offer belong to one of these rows, so this
    /// one table serves as both product brand and offer merchant. Slug is Required and Unique.
    /// Category holds a row id but, unlike Products.Category, declares no ReferencesKey, so no link
    /// to Categories is recorded for it. The declaration must stay above both Products and Offers
    /// so that their initializers read an assigned field.
    /// </summary>
    public static readonly CommerceEntity Brands = new(
        key: "Brands",
        table: "OBROVIK_APP_ECOMMERCE_BRANDS",
        fields:
        [
            new CommerceField("Name",        AttributeDataType.ShortText, Required: true),
            new CommerceField("Slug",        AttributeDataType.ShortText, Required: true, Unique: true),
            new CommerceField("Description", AttributeDataType.LongText),
            new CommerceField("Logo",        AttributeDataType.LongText),
            new CommerceField("Website",     AttributeDataType.ShortText),
            new CommerceField("Country",     AttributeDataType.ShortText),
            new CommerceField("SortOrder",   AttributeDataType.Integer),
            new CommerceField("IsActive",    AttributeDataType.Boolean),
            new CommerceField("IsFeatured",  AttributeDataType.Boolean),
            new CommerceField("AffiliateUrl",AttributeDataType.LongText),
            new CommerceField("Category",    AttributeDataType.UniqueIdentifier),
            new CommerceField("Meta",        AttributeDataType.Json),
        ]);

    /// <summary>Shared option definitions (Size, Color, Flavour, Package) —
    /// reused across products via OptionValues.</summary>
    public static readonly CommerceEntity Options = new(
        key: "Options",
        table: "OBROVIK_APP_ECOMMERCE_OPTIONS",
        fields:
        [
            new CommerceField("Name",        AttributeDataType.ShortText,     Required: true),
            new CommerceField("Code",        AttributeDataType.ShortText,     Required: true, Unique: true),
            new CommerceField("DisplayType", AttributeDataType.ShortText),
            new CommerceField("Description", AttributeDataType.LongText),
            new CommerceField("SortOrder",   AttributeDataType.Integer),
            new CommerceField("Meta",        AttributeDataType.Json),
        ]);

    /// <summary>
    /// Option is Required and references the Options table, so each value row belongs to exactly
    /// one option; Label is the only other Required column. ReferencesKey receives Options.Key, a
    /// string, not the entity, and Find turns such a string back into an entity regardless of case.
    /// Given the key "Options" passed above, Find("OPTIONS") walks All, skips the first four
    /// entries and returns Options as the fifth. Options is declared directly above, so its field
    /// is already assigned when this initializer runs.
    /// </summary>
    public static readonly CommerceEntity OptionValues = new(
        key: "OptionValues",
        table: "OBROVIK_APP_ECOMMERCE_OPTION_VALUES",
        fields:
        [
            new CommerceField("Option",    AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Options.Key),
            new CommerceField("Label",     AttributeDataType.ShortText,   Required: true),
            new CommerceField("Value",     AttributeDataType.ShortText),
            new CommerceField("ColorHex",  AttributeDataType.ShortText),
            new CommerceField("Image",     AttributeDataType.LongText),
            new CommerceField("SortOrder", AttributeDataType.Integer),
            new CommerceField("Meta",      AttributeDataType.Json),
        ]);

    /// <summary>Schema-level attribute definitions: Weight (number - g), Material (text),
    /// Recommended Age (text), Compatible With (multiselect), Country of Origin, Flavor, etc.
    /// Separate from Options (which are variant axes).</summary>
    public static readonly CommerceEntity Attributes = new(
        key: "Attributes",
        table: "OBROVIK_APP_ECOMMERCE_ATTRIBUTES",
        fields:
        [
            new CommerceField("Name",         AttributeDataType.ShortText, Required: true),   // "Weight"
            new CommerceField("Code",         AttributeDataType.ShortText, Required: true, Unique: true), // "weight"
            new CommerceField("InputType",    AttributeDataType.ShortText, Required: true),   // text | textarea | number | boolean | date | select | multiselect
            new CommerceField("Choices",      AttributeDataType.Json),                    // list for select/multiselect
            new CommerceField("Unit",         AttributeDataType.ShortText),                    // "g", "cm", "kg"
            new CommerceField("GroupName",    AttributeDataType.ShortText),                    // "Basic", "Physical", "Compatibility"
            new CommerceField("Categories",   AttributeDataType.Json),                    // [3, 7, 12] — category IDs this attribute applies to
            new CommerceField("IsRequired",   AttributeDataType.Boolean),
            new CommerceField("IsFilterable", AttributeDataType.Boolean),                 // show in storefront filter
            new CommerceField("IsVisible",    AttributeDataType.Boolean),                 // show on product detail page
            new CommerceField("SortOrder",    AttributeDataType.Integer),
            new CommerceField("Meta",         AttributeDataType.Json),
        ]);

    // =====================================================================
    // Product — 5 tables
    // =====================================================================

    public static readonly CommerceEntity Products = new(
        key: "Products",
        table: "OBROVIK_APP_ECOMMERCE_PRODUCTS",
        fields:
        [
            // Identity
            new CommerceField("Name",              AttributeDataType.ShortText,     Required: true),
            new CommerceField("Slug",              AttributeDataType.ShortText,     Required: true, Unique: true),
            new CommerceField("Sku",               AttributeDataType.ShortText),
            new CommerceField("Barcode",           AttributeDataType.ShortText),
            new CommerceField("ProductType",       AttributeDataType.ShortText),     // physical | digital | consumable | bundle | custom
            new CommerceField("HasVariants",       AttributeDataType.Boolean),
            new CommerceField("Status",            AttributeDataType.ShortText,     Required: true), // draft | active | archived

            // Relations
            new CommerceField("Category",          AttributeDataType.UniqueIdentifier, ReferencesKey: Categories.Key),
            new CommerceField("Brand",             AttributeDataType.UniqueIdentifier, ReferencesKey: Brands.Key),

            // Content
            new CommerceField("ShortDescription",  AttributeDataType.LongText),
            new CommerceField("Description",       AttributeDataType.LongText),
            new CommerceField("Images",            AttributeDataType.Json),

            // Pricing
            new CommerceField("Price",             AttributeDataType.Decimal),
            new CommerceField("SalePrice",         AttributeDataType.Decimal),
            new CommerceField("CompareAtPrice",    AttributeDataType.Decimal),
            new CommerceField("CostPrice",         AttributeDataType.Decimal),
            new CommerceField("Currency",          AttributeDataType.ShortText),
            new CommerceField("IsTaxable",         AttributeDataType.Boolean),
            new CommerceField("TaxClass",          AttributeDataType.ShortText),

            // Inventory
            new CommerceField("TrackInventory",    AttributeDataType.Boolean),
            new CommerceField("Stock",             AttributeDataType.Integer),
            new CommerceField("LowStockThreshold", AttributeDataType.Integer),
            new CommerceField("AllowBackorder",    AttributeDataType.Boolean),

            // Shipping + sale constraints
            new CommerceField("Unit",              AttributeDataType.ShortText),
            new CommerceField("MinOrderQty",       AttributeDataType.Integer),
            new CommerceField("MaxOrderQty",       AttributeDataType.Integer),
            new CommerceField("Weight",            AttributeDataType.Decimal),
            new CommerceField("Length",            AttributeDataType.Decimal),
            new CommerceField("Width",             AttributeDataType.Decimal),
            new CommerceField("Height",            AttributeDataType.Decimal),
            new CommerceField("Dimensions",        AttributeDataType.Json),     // { length, width, height, unit }
            new CommerceField("Material",          AttributeDataType.ShortText),
            new CommerceField("RecommendedAgeText",AttributeDataType.ShortText),

            // Variant configuration — axis definitions and physical values
            new CommerceField("Options",           AttributeDataType.Json),     // [{name, code, values: [...labels]}]
            new CommerceField("Specifications",    AttributeDataType.Json),     // attribute key/value [{name, value}]
            new CommerceField("Fitment",           AttributeDataType.Json),     // compatibility {vehicles, models, engine}
            new CommerceField("Nutrition",         AttributeDataType.Json),     // nutrition info {ingredients, servingSize, portions}
            new CommerceField("Allergens",         AttributeDataType.Json),     // allergens [{name, level}]
            new CommerceField("Addons",            AttributeDataType.Json),     // [{name, price, required}]
            new CommerceField("SizeChart",         AttributeDataType.Json),     // size chart [{size, chest, waist, hip,...}]

            // Lifecycle
            new CommerceField("ExpiryDate",        AttributeDataType.DateTime),
            new CommerceField("WarrantyMonths",    AttributeDataType.Integer),
            new CommerceField("DigitalFileUrl",    AttributeDataType.LongText),

            // Display + social
            new CommerceField("Tags",              AttributeDataType.LongText),
            new CommerceField("IsFeatured",        AttributeDataType.Boolean),
            new CommerceField("IsBestseller",      AttributeDataType.Boolean),
            new CommerceField("IsNew",             AttributeDataType.Boolean),
            new CommerceField("IsActive",          AttributeDataType.Boolean),

            // SEO
            new CommerceField("SeoTitle",          AttributeDataType.ShortText),
            new CommerceField("SeoDescription",    AttributeDataType.LongText),
            new CommerceField("Seo",               AttributeDataType.Json),

            // Rating + counts (denormalized)
            new CommerceField("Rating",            AttributeDataType.Decimal),
            new CommerceField("ReviewCount",       AttributeDataType.Integer),
            new CommerceField("SoldCount",         AttributeDataType.Integer),

            new CommerceField("Meta",              AttributeDataType.Json),
        ]);

    /// <summary>
    /// Product is Required and references Products, so every variant row belongs to one product;
    /// Title is the only other Required column. OptionValues is a Json column, not a ReferencesKey
    /// to the OptionValues table, so the chosen values are stored inside the row and no relation to
    /// that table is declared. The price, stock and weight columns repeat, per variant, the ones
    /// declared on Products. Variants.Key is read by ProductImages, CartItems and WishlistItems,
    /// all declared further down, so this declaration must stay above them.
    /// </summary>
    public static readonly CommerceEntity Variants = new(
        key: "Variants",
        table: "OBROVIK_APP_ECOMMERCE_PRODUCT_VARIANTS",
        fields:
        [
            new CommerceField("Product",           AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Products.Key),
            new CommerceField("Title",             AttributeDataType.ShortText,     Required: true),
            new CommerceField("Sku",               AttributeDataType.ShortText),
            new CommerceField("Barcode",           AttributeDataType.ShortText),
            new CommerceField("OptionValues",      AttributeDataType.Json),
            new CommerceField("Price",             AttributeDataType.Decimal),
            new CommerceField("SalePrice",         AttributeDataType.Decimal),
            new CommerceField("CompareAtPrice",    AttributeDataType.Decimal),
            new CommerceField("CostPrice",         AttributeDataType.Decimal),
            new CommerceField("Stock",             AttributeDataType.Integer),
            new CommerceField("Weight",            AttributeDataType.Decimal),
            new CommerceField("Image",             AttributeDataType.LongText),
            new CommerceField("IsDefault",         AttributeDataType.Boolean),
            new CommerceField("IsActive",          AttributeDataType.Boolean),
            new CommerceField("SortOrder",         AttributeDataType.Integer),
            new CommerceField("Meta",              AttributeDataType.Json),
        ]);

    /// <summary>
    /// Join table between Products and AgeGroups in which both columns are Required, so every row
    /// names one product and one age group. Unique is a per-column flag and neither column sets it,
    /// because a product appears in one row per age group and an age group in one row per product.
    /// Both referenced entities are declared above, so Products.Key and AgeGroups.Key are already
    /// assigned when this initializer reads them.
    /// </summary>
    public static readonly CommerceEntity ProductAgeGroups = new(
        key: "ProductAgeGroups",
        table: "OBROVIK_APP_ECOMMERCE_PRODUCT_AGE_GROUPS",
        fields:
        [
            new CommerceField("Product",  AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Products.Key),
            new CommerceField("AgeGroup", AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: AgeGroups.Key),
            new CommerceField("Meta",     AttributeDataType.Json),
        ]);

    /// <summary>
    /// Product and Image are Required while Variant is optional, so an image row always belongs to
    /// a product and can also be tied to one of its variants or left at product level. Variant
    /// references the Variants table declared above. Products also declares an Images Json column
    /// and Variants an Image column, so image data can sit in three places in this schema.
    /// IsPrimary and SortOrder are plain columns, and no flag limits how many rows of one product
    /// set IsPrimary.
    /// </summary>
    public static readonly CommerceEntity ProductImages = new(
        key: "ProductImages",
        table: "OBROVIK_APP_ECOMMERCE_PRODUCT_IMAGES",
        fields:
        [
            new CommerceField("Product",   AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Products.Key),
            new CommerceField("Variant",   AttributeDataType.UniqueIdentifier, ReferencesKey: Variants.Key),
            new CommerceField("Image",     AttributeDataType.LongText, Required: true),
            new CommerceField("AltText",   AttributeDataType.ShortText),
            new CommerceField("SortOrder", AttributeDataType.Integer),
            new CommerceField("IsPrimary", AttributeDataType.Boolean),
            new CommerceField("Meta",      AttributeDataType.Json),
        ]);

    /// <summary>Per-product attribute values — e.g. Product 401 has Attribute "Weight" = "450" (grams).
    /// The attribute definition lives in Attributes; this table stores the actual value per product.</summary>
    public static readonly CommerceEntity ProductAttributes = new(
        key: "ProductAttributes",
        table: "OBROVIK_APP_ECOMMERCE_PRODUCT_ATTRIBUTES",
        fields:
        [
            new CommerceField("Product",       AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Products.Key),
            new CommerceField("AttributeName", AttributeDataType.ShortText,   Required: true), // denormalized: "Weight", "Material", etc.
            new CommerceField("AttributeValue", AttributeDataType.LongText),               // "450", "Gold Plated", "Natural Cotton"
            new CommerceField("SortOrder",     AttributeDataType.Integer),
            new CommerceField("IsVisible",     AttributeDataType.Boolean),
            new CommerceField("Meta",          AttributeDataType.Json),
        ]);

    // =====================================================================
    // Customer — 1 table
    // =====================================================================

    public static readonly CommerceEntity Customers = new(
        key: "Customers",
        table: "OBROVIK_APP_ECOMMERCE_CUSTOMERS",
        fields:
        [
            new CommerceField("FirstName",         AttributeDataType.ShortText, Required: true),
            new CommerceField("LastName",          AttributeDataType.ShortText),
            new CommerceField("Email",             AttributeDataType.ShortText),
            new CommerceField("Phone",             AttributeDataType.ShortText),
            new CommerceField("Addresses",         AttributeDataType.Json),
            new CommerceField("Notes",             AttributeDataType.LongText),
            new CommerceField("Tags",              AttributeDataType.LongText),
            new CommerceField("UserId",            AttributeDataType.UniqueIdentifier),
            new CommerceField("AcceptsMarketing",  AttributeDataType.Boolean),
            new CommerceField("OrdersCount",       AttributeDataType.Integer),
            new CommerceField("TotalSpent",        AttributeDataType.Decimal),
            new CommerceField("LastOrderDate",     AttributeDataType.DateTime),
            new CommerceField("Meta",              AttributeDataType.Json),
        ]);

    // =====================================================================
    // Coupon, cart + wishlist — 5 tables
    // =====================================================================

    public static readonly CommerceEntity Coupons = new(
        key: "Coupons",
        table: "OBROVIK_APP_ECOMMERCE_COUPONS",
        fields:
        [
            new CommerceField("Code",              AttributeDataType.ShortText,     Required: true, Unique: true),
            new CommerceField("Name",              AttributeDataType.ShortText),
            new CommerceField("Description",       AttributeDataType.LongText),
            new CommerceField("DiscountType",      AttributeDataType.ShortText,     Required: true), // percent | fixed | free_shipping
            new CommerceField("Value",             AttributeDataType.Decimal),
            new CommerceField("MinOrderAmount",    AttributeDataType.Decimal),
            new CommerceField("MaxDiscount",       AttributeDataType.Decimal),
            new CommerceField("UsageLimit",        AttributeDataType.Integer),
            new CommerceField("UsageLimitPerUser", AttributeDataType.Integer),
            new CommerceField("UsedCount",         AttributeDataType.Integer),
            new CommerceField("StartsAt",          AttributeDataType.DateTime),
            new CommerceField("EndsAt",            AttributeDataType.DateTime),
            new CommerceField("IsActive",          AttributeDataType.Boolean),
            new CommerceField("Meta",              AttributeDataType.Json),
        ]);

    /// <summary>
    /// No column here is Required, so the declared flags accept a cart with neither UserId nor
    /// SessionId set; UserId holds a row id with no ReferencesKey. Coupon references Coupons as a
    /// single column, so a cart row names at most one coupon. CartItems reads Carts.Key for its
    /// Required Cart column, and Coupons is declared above this table, so this declaration has to
    /// sit between the two.
    /// </summary>
    public static readonly CommerceEntity Carts = new(
        key: "Carts",
        table: "OBROVIK_APP_ECOMMERCE_CARTS",
        fields:
        [
            new CommerceField("UserId",    AttributeDataType.UniqueIdentifier),
            new CommerceField("SessionId", AttributeDataType.ShortText),
            new CommerceField("Coupon",    AttributeDataType.UniqueIdentifier, ReferencesKey: Coupons.Key),
            new CommerceField("Currency",  AttributeDataType.ShortText),
            new CommerceField("ExpiresAt", AttributeDataType.DateTime),
            new CommerceField("Meta",      AttributeDataType.Json),
        ]);

    /// <summary>
    /// Cart, Product and Quantity are Required, so each line belongs to one cart and one product
    /// and always states a quantity; Variant is optional and stays empty on lines that name no
    /// variant. UnitPrice is an optional Decimal held on the line itself. No column is Unique, so
    /// the flags allow the same product and variant on several lines of one cart. The three
    /// referenced entities, Carts, Products and Variants, are all declared above.
    /// </summary>
    public static readonly CommerceEntity CartItems = new(
        key: "CartItems",
        table: "OBROVIK_APP_ECOMMERCE_CART_ITEMS",
        fields:
        [
            new CommerceField("Cart",      AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Carts.Key),
            new CommerceField("Product",   AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Products.Key),
            new CommerceField("Variant",   AttributeDataType.UniqueIdentifier, ReferencesKey: Variants.Key),
            new CommerceField("Quantity",  AttributeDataType.Integer, Required: true),
            new CommerceField("UnitPrice", AttributeDataType.Decimal),
            new CommerceField("Meta",      AttributeDataType.Json),
        ]);

    /// <summary>
    /// Unlike Carts, UserId is Required here, so every wishlist names a user, and Name is Required
    /// too; UserId still declares no ReferencesKey. IsDefault is a plain Boolean without Unique, so
    /// the flags do not restrict how many of one user's lists set it. WishlistItems reads
    /// Wishlists.Key, which is why this declaration comes first.
    /// </summary>
    public static readonly CommerceEntity Wishlists = new(
        key: "Wishlists",
        table: "OBROVIK_APP_ECOMMERCE_WISHLISTS",
        fields:
        [
            new CommerceField("UserId",    AttributeDataType.UniqueIdentifier, Required: true),
            new CommerceField("Name",      AttributeDataType.ShortText,   Required: true),
            new CommerceField("IsDefault", AttributeDataType.Boolean),
            new CommerceField("Meta",      AttributeDataType.Json),
        ]);

    /// <summary>
    /// Shaped like CartItems, with Wishlist in place of Cart and without Quantity or UnitPrice.
    /// Wishlist and Product are Required, Variant is optional, and each of the three references an
    /// entity declared above. No column is Unique, so these flags do not make a product unique
    /// within one list.
    /// </summary>
    public static readonly CommerceEntity WishlistItems = new(
        key: "WishlistItems",
        table: "OBROVIK_APP_ECOMMERCE_WISHLIST_ITEMS",
        fields:
        [
            new CommerceField("Wishlist",  AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Wishlists.Key),
            new CommerceField("Product",   AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Products.Key),
            new CommerceField("Variant",   AttributeDataType.UniqueIdentifier, ReferencesKey: Variants.Key),
            new CommerceField("Meta",      AttributeDataType.Json),
        ]);

    // =====================================================================
    // Shipping — 1 table
    // =====================================================================

    public static readonly CommerceEntity ShippingMethods = new(
        key: "ShippingMethods",
        table: "OBROVIK_APP_ECOMMERCE_SHIPPING_METHODS",
        fields:
        [
            new CommerceField("Name",         AttributeDataType.ShortText,     Required: true),
            new CommerceField("Code",         AttributeDataType.ShortText,     Unique: true),
            new CommerceField("Description",  AttributeDataType.LongText),
            new CommerceField("Rate",         AttributeDataType.Decimal),
            new CommerceField("FreeAbove",    AttributeDataType.Decimal),
            new CommerceField("MinDays",      AttributeDataType.Integer),
            new CommerceField("MaxDays",      AttributeDataType.Integer),
            new CommerceField("Regions",      AttributeDataType.LongText),
            new CommerceField("IsActive",     AttributeDataType.Boolean),
            new CommerceField("SortOrder",    AttributeDataType.Integer),
            new CommerceField("Meta",         AttributeDataType.Json),
        ]);

    // =====================================================================
    // Order — 7 tables
    // =====================================================================

    public static readonly CommerceEntity Orders = new(
        key: "Orders",
        table: "OBROVIK_APP_ECOMMERCE_ORDERS",
        fields:
        [
            new CommerceField("OrderNumber",       AttributeDataType.ShortText,     Required: true, Unique: true),
            new CommerceField("UserId",            AttributeDataType.UniqueIdentifier),
            new CommerceField("Customer",          AttributeDataType.UniqueIdentifier),
            new CommerceField("Coupon",            AttributeDataType.UniqueIdentifier, ReferencesKey: Coupons.Key),
            new CommerceField("CustomerName",      AttributeDataType.ShortText),
            new CommerceField("CustomerEmail",     AttributeDataType.ShortText),
            new CommerceField("CustomerPhone",     AttributeDataType.ShortText),
            new CommerceField("Status",            AttributeDataType.ShortText,     Required: true),
            new CommerceField("PaymentStatus",     AttributeDataType.ShortText),
            new CommerceField("FulfillmentStatus", AttributeDataType.ShortText),
            new CommerceField("PaymentMethod",     AttributeDataType.ShortText),
            new CommerceField("ShippingMethod",    AttributeDataType.ShortText),
            new CommerceField("ShippingAddress",   AttributeDataType.Json),
            new CommerceField("BillingAddress",    AttributeDataType.Json),
            new CommerceField("Subtotal",          AttributeDataType.Decimal),
            new CommerceField("DiscountTotal",     AttributeDataType.Decimal),
            new CommerceField("ShippingTotal",     AttributeDataType.Decimal),
            new CommerceField("TaxTotal",          AttributeDataType.Decimal),
            new CommerceField("GrandTotal",        AttributeDataType.Decimal),
            new CommerceField("Currency",          AttributeDataType.ShortText),
            new CommerceField("CouponCode",        AttributeDataType.ShortText),
            new CommerceField("ItemsCount",        AttributeDataType.Integer),
            new CommerceField("Notes",             AttributeDataType.LongText),
            new CommerceField("CustomerNotes",     AttributeDataType.LongText),
            new CommerceField("AdminNotes",        AttributeDataType.LongText),
            new CommerceField("DeliveryDate",      AttributeDataType.DateTime),
            new CommerceField("DeliverySlot",      AttributeDataType.ShortText),
            new CommerceField("TrackingNumber",    AttributeDataType.ShortText),
            new CommerceField("Carrier",           AttributeDataType.ShortText),
            new CommerceField("PlacedAt",          AttributeDataType.DateTime),
            new CommerceField("CancelledAt",       AttributeDataType.DateTime),
            new CommerceField("Timeline",          AttributeDataType.Json),
            new CommerceField("Meta",              AttributeDataType.Json),
        ]);

    /// <summary>
    /// Order, Name and Quantity are Required, and only Order declares a ReferencesKey. Product and
    /// Variant hold row ids with no declared link to Products or Variants, unlike the matching
    /// columns on CartItems. Name, Sku, VariantTitle, Image, UnitPrice, Discount, Tax and Total are
    /// columns of this row. Reviews reads OrderItems.Key for its OrderItem column, so this
    /// declaration must stay above Reviews, and Orders must stay above this one.
    /// </summary>
    public static readonly CommerceEntity OrderItems = new(
        key: "OrderItems",
        table: "OBROVIK_APP_ECOMMERCE_ORDER_ITEMS",
        fields:
        [
            new CommerceField("Order",        AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Orders.Key),
            new CommerceField("Product",      AttributeDataType.UniqueIdentifier),
            new CommerceField("Variant",      AttributeDataType.UniqueIdentifier),
            new CommerceField("Name",         AttributeDataType.ShortText,     Required: true),
            new CommerceField("Sku",          AttributeDataType.ShortText),
            new CommerceField("VariantTitle", AttributeDataType.ShortText),
            new CommerceField("Image",        AttributeDataType.LongText),
            new CommerceField("Quantity",     AttributeDataType.Integer, Required: true),
            new CommerceField("UnitPrice",    AttributeDataType.Decimal),
            new CommerceField("Discount",     AttributeDataType.Decimal),
            new CommerceField("Tax",          AttributeDataType.Decimal),
            new CommerceField("Total",        AttributeDataType.Decimal),
            new CommerceField("Addons",       AttributeDataType.Json),
            new CommerceField("Meta",         AttributeDataType.Json),
        ]);

    /// <summary>
    /// Order and Type are Required, and Type is free Text. The two values in the trailing comment
    /// are not enforced by any flag, and no column is Unique, so the schema itself sets no limit on
    /// rows per order and Type. Orders also declares ShippingAddress and BillingAddress as Json
    /// columns, so the same kinds of address can be stored there as one value and here as separate
    /// typed columns. Order references Orders, declared above.
    /// </summary>
    public static readonly CommerceEntity OrderAddresses = new(
        key: "OrderAddresses",
        table: "OBROVIK_APP_ECOMMERCE_ORDER_ADDRESSES",
        fields:
        [
            new CommerceField("Order",         AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Orders.Key),
            new CommerceField("Type",          AttributeDataType.ShortText,     Required: true), // shipping | billing
            new CommerceField("RecipientName", AttributeDataType.ShortText),
            new CommerceField("Email",         AttributeDataType.ShortText),
            new CommerceField("Phone",         AttributeDataType.ShortText),
            new CommerceField("AddressLine1",  AttributeDataType.ShortText),
            new CommerceField("AddressLine2",  AttributeDataType.ShortText),
            new CommerceField("Area",          AttributeDataType.ShortText),
            new CommerceField("City",          AttributeDataType.ShortText),
            new CommerceField("State",         AttributeDataType.ShortText),
            new CommerceField("PostalCode",    AttributeDataType.ShortText),
            new CommerceField("Country",       AttributeDataType.ShortText),
            new CommerceField("Meta",          AttributeDataType.Json),
        ]);

    /// <summary>Status-change timeline. One row per transition (placed → confirmed →
    /// shipped → delivered).</summary>
    public static readonly CommerceEntity OrderStatusHistory = new(
        key: "OrderStatusHistory",
        table: "OBROVIK_APP_ECOMMERCE_ORDER_STATUS_HISTORY",
        fields:
        [
            new CommerceField("Order",     AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Orders.Key),
            new CommerceField("Status",    AttributeDataType.ShortText,     Required: true),
            new CommerceField("Comment",   AttributeDataType.LongText),
            new CommerceField("ChangedBy", AttributeDataType.UniqueIdentifier),
            new CommerceField("Meta",      AttributeDataType.Json),
        ]);

    /// <summary>
    /// Order, Amount, Currency and Status are Required. Order is not Unique, so one order can have
    /// several payment rows, for example a failed attempt with FailedAt set and then a paid one
    /// with PaidAt set. ProviderResponse is a Json column, so the provider's reply is kept as a
    /// single value and not spread over columns. Refunds reads Payments.Key, so this declaration
    /// must stay above Refunds, and Orders must stay above it.
    /// </summary>
    public static readonly CommerceEntity Payments = new(
        key: "Payments",
        table: "OBROVIK_APP_ECOMMERCE_PAYMENTS",
        fields:
        [
            new CommerceField("Order",            AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Orders.Key),
            new CommerceField("Provider",         AttributeDataType.ShortText),
            new CommerceField("PaymentMethod",    AttributeDataType.ShortText),
            new CommerceField("TransactionId",    AttributeDataType.ShortText),
            new CommerceField("Amount",           AttributeDataType.Decimal, Required: true),
            new CommerceField("Currency",         AttributeDataType.ShortText,     Required: true),
            new CommerceField("Status",           AttributeDataType.ShortText,     Required: true),
            new CommerceField("ProviderResponse", AttributeDataType.Json),
            new CommerceField("PaidAt",           AttributeDataType.DateTime),
            new CommerceField("FailedAt",         AttributeDataType.DateTime),
            new CommerceField("Meta",             AttributeDataType.Json),
        ]);

    /// <summary>
    /// Payment and Order are both Required references, so a refund row names its payment and its
    /// order as two separate columns. Amount and Status are Required, while ProcessedBy and
    /// ProcessedAt are optional, so a refund row can exist before those are filled. Neither
    /// reference is Unique, so several refunds can point at one payment. Payments and Orders are
    /// both declared above.
    /// </summary>
    public static readonly CommerceEntity Refunds = new(
        key: "Refunds",
        table: "OBROVIK_APP_ECOMMERCE_REFUNDS",
        fields:
        [
            new CommerceField("Payment",          AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Payments.Key),
            new CommerceField("Order",            AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Orders.Key),
            new CommerceField("Amount",           AttributeDataType.Decimal, Required: true),
            new CommerceField("Reason",           AttributeDataType.LongText),
            new CommerceField("ProviderRefundId", AttributeDataType.ShortText),
            new CommerceField("Status",           AttributeDataType.ShortText,     Required: true),
            new CommerceField("ProcessedBy",      AttributeDataType.UniqueIdentifier),
            new CommerceField("ProcessedAt",      AttributeDataType.DateTime),
            new CommerceField("Meta",             AttributeDataType.Json),
        ]);

    /// <summary>
    /// ShippingMethod here is a BigNumber that references the ShippingMethods table, whereas
    /// Orders.ShippingMethod is a Text column, so the two hold different kinds of value despite the
    /// shared name. Order is the only Required column and is not Unique, so one order can have
    /// several shipments, each with its own TrackingNumber, Status and timestamps. Orders and
    /// ShippingMethods are both declared above.
    /// </summary>
    public static readonly CommerceEntity Shipments = new(
        key: "Shipments",
        table: "OBROVIK_APP_ECOMMERCE_SHIPMENTS",
        fields:
        [
            new CommerceField("Order",             AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Orders.Key),
            new CommerceField("ShippingMethod",    AttributeDataType.UniqueIdentifier, ReferencesKey: ShippingMethods.Key),
            new CommerceField("CourierName",       AttributeDataType.ShortText),
            new CommerceField("TrackingNumber",    AttributeDataType.ShortText),
            new CommerceField("TrackingUrl",       AttributeDataType.LongText),
            new CommerceField("Status",            AttributeDataType.ShortText),
            new CommerceField("ShippedAt",         AttributeDataType.DateTime),
            new CommerceField("EstimatedDeliveryAt", AttributeDataType.DateTime),
            new CommerceField("DeliveredAt",       AttributeDataType.DateTime),
            new CommerceField("Meta",              AttributeDataType.Json),
        ]);

    // =====================================================================
    // Coupon scope + usage — 3 tables
    // =====================================================================

    public static readonly CommerceEntity CouponProducts = new(
        key: "CouponProducts",
        table: "OBROVIK_APP_ECOMMERCE_COUPON_PRODUCTS",
        fields:
        [
            new CommerceField("Coupon",  AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Coupons.Key),
            new CommerceField("Product", AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Products.Key),
            new CommerceField("Meta",    AttributeDataType.Json),
        ]);

    /// <summary>
    /// Join table shaped like CouponProducts above. Coupon and Category are Required references,
    /// and the only other column is Meta. Neither column is Unique, since one coupon can list
    /// several categories and one category can belong to several coupons. Coupons and Categories
    /// are both declared earlier, so their Key fields are assigned by the time this initializer
    /// reads them.
    /// </summary>
    public static readonly CommerceEntity CouponCategories = new(
        key: "CouponCategories",
        table: "OBROVIK_APP_ECOMMERCE_COUPON_CATEGORIES",
        fields:
        [
            new CommerceField("Coupon",   AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Coupons.Key),
            new CommerceField("Category", AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Categories.Key),
            new CommerceField("Meta",     AttributeDataType.Json),
        ]);

    /// <summary>
    /// Coupon, Order and UsedAt are Required, so each row ties one coupon to one order and always
    /// carries a timestamp. UserId is optional and holds a row id with no ReferencesKey. Coupons
    /// also declares UsedCount, UsageLimit and UsageLimitPerUser columns, and no declared link
    /// connects those columns to these rows. Coupons and Orders are both declared above.
    /// </summary>
    public static readonly CommerceEntity CouponUsages = new(
        key: "CouponUsages",
        table: "OBROVIK_APP_ECOMMERCE_COUPON_USAGES",
        fields:
        [
            new CommerceField("Coupon",         AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Coupons.Key),
            new CommerceField("UserId",         AttributeDataType.UniqueIdentifier),
            new CommerceField("Order",          AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Orders.Key),
            new CommerceField("DiscountAmount", AttributeDataType.Decimal),
            new CommerceField("UsedAt",         AttributeDataType.DateTime, Required: true),
            new CommerceField("Meta",           AttributeDataType.Json),
        ]);

    // =====================================================================
    // Reviews — 2 tables
    // =====================================================================

    public static readonly CommerceEntity Reviews = new(
        key: "Reviews",
        table: "OBROVIK_APP_ECOMMERCE_REVIEWS",
        fields:
        [
            new CommerceField("Product",         AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Products.Key),
            new CommerceField("UserId",          AttributeDataType.UniqueIdentifier),
            new CommerceField("OrderItem",       AttributeDataType.UniqueIdentifier, ReferencesKey: OrderItems.Key),
            new CommerceField("CustomerName",    AttributeDataType.ShortText),
            new CommerceField("CustomerEmail",   AttributeDataType.ShortText),
            new CommerceField("Rating",          AttributeDataType.Integer, Required: true),
            new CommerceField("Title",           AttributeDataType.ShortText),
            new CommerceField("Comment",         AttributeDataType.LongText),
            new CommerceField("Status",          AttributeDataType.ShortText),
            new CommerceField("IsVerified",      AttributeDataType.Boolean),
            new CommerceField("Reply",           AttributeDataType.LongText),
            new CommerceField("AdminRepliedAt",  AttributeDataType.DateTime),
            new CommerceField("Meta",            AttributeDataType.Json),
        ]);

    /// <summary>
    /// Review and Image are Required, so every row names one review and one image; SortOrder is an
    /// optional Number. This initializer reads Reviews.Key, and Reviews itself reads Products.Key
    /// and OrderItems.Key. The order Products, OrderItems, Reviews, ReviewImages therefore has to
    /// be kept so that every field is assigned before it is read.
    /// </summary>
    public static readonly CommerceEntity ReviewImages = new(
        key: "ReviewImages",
        table: "OBROVIK_APP_ECOMMERCE_REVIEW_IMAGES",
        fields:
        [
            new CommerceField("Review",    AttributeDataType.UniqueIdentifier, Required: true, ReferencesKey: Reviews.Key),
            new CommerceField("Image",     AttributeDataType.LongText, Required: true),
            new CommerceField("SortOrder", AttributeDataType.Integer),
            new CommerceField("Meta",      AttributeDataType.Json),
        ]);

    /// <summary>
    /// Name and Rate are Required; Country and Region are optional Text, so a row with neither set
    /// carries no location. Products refers to tax only through its IsTaxable and TaxClass columns,
    /// which declare no ReferencesKey to this table. IsDefault and IsActive are plain Booleans
    /// without Unique, so the schema does not limit how many rows set them. TaxRates reads no other
    /// entity's Key, so its place in the file does not affect initialization.
    /// </summary>
    public static readonly CommerceEntity TaxRates = new(
        key: "TaxRates",
        table: "OBROVIK_APP_ECOMMERCE_TAX_RATES",
        fields:
        [
            new CommerceField("Name",    AttributeDataType.ShortText,    Required: true),
            new CommerceField("Rate",    AttributeDataType.Decimal, Required: true), // percentage, e.g. 15 for 15%
            new CommerceField("Country", AttributeDataType.ShortText),
            new CommerceField("Region",  AttributeDataType.ShortText),
            new CommerceField("AppliesToShipping", AttributeDataType.Boolean),
            new CommerceField("IsDefault",         AttributeDataType.Boolean),
            new CommerceField("IsActive",          AttributeDataType.Boolean),
            new CommerceField("Meta",              AttributeDataType.Json),
        ]);

    /// <summary>
    /// Merchant is a Required reference to the Brands table, so every offer belongs to a brand row.
    /// Slug is Required and Unique. Code is neither, unlike Coupons.Code, which is both, so several
    /// offers may share a code or have none. Title, OfferType and Status are Required as well.
    /// Reveals, Clicks, VotesUp and VotesDown are plain Number columns, and Category holds a row id
    /// without a ReferencesKey. Brands is declared near the top, so Brands.Key is assigned when
    /// this initializer reads it.
    /// </summary>
    public static readonly CommerceEntity Offers = new(
        key: "Offers",
        table: "OBROVIK_APP_ECOMMERCE_OFFERS",
        fields:
        [
            new CommerceField("Merchant",   AttributeDataType.UniqueIdentifier,  Required: true, ReferencesKey: Brands.Key),
            new CommerceField("Title",      AttributeDataType.ShortText,       Required: true),
            new CommerceField("Slug",       AttributeDataType.ShortText,       Required: true, Unique: true),
            new CommerceField("OfferType",  AttributeDataType.ShortText,       Required: true),
            new CommerceField("Code",       AttributeDataType.ShortText),
            new CommerceField("DiscountLabel", AttributeDataType.ShortText),
            new CommerceField("DiscountValue", AttributeDataType.Decimal),
            new CommerceField("DiscountType",  AttributeDataType.ShortText),
            new CommerceField("Category",   AttributeDataType.UniqueIdentifier),
            new CommerceField("Description", AttributeDataType.LongText),
            new CommerceField("Terms",       AttributeDataType.LongText),
            new CommerceField("Url",         AttributeDataType.LongText),
            new CommerceField("Image",       AttributeDataType.LongText),
            new CommerceField("StartsAt",    AttributeDataType.DateTime),
            new CommerceField("ExpiresAt",   AttributeDataType.DateTime),
            new CommerceField("IsVerified",  AttributeDataType.Boolean),
            new CommerceField("IsExclusive", AttributeDataType.Boolean),
            new CommerceField("IsFeatured",  AttributeDataType.Boolean),
            new CommerceField("IsActive",    AttributeDataType.Boolean),
            new CommerceField("Status",      AttributeDataType.ShortText,       Required: true),
            new CommerceField("SubmittedBy", AttributeDataType.ShortText),
            new CommerceField("Reveals",     AttributeDataType.Integer),
            new CommerceField("Clicks",      AttributeDataType.Integer),
            new CommerceField("VotesUp",     AttributeDataType.Integer),
            new CommerceField("VotesDown",   AttributeDataType.Integer),
            new CommerceField("LastUsedAt",  AttributeDataType.DateTime),
            new CommerceField("SortOrder",   AttributeDataType.Integer),
            new CommerceField("Tags",        AttributeDataType.LongText),
            new CommerceField("Meta",        AttributeDataType.Json),
        ]);

    /// <summary>
    /// Email is the only Required column and is not Unique, so the flags allow one address in
    /// several rows, for example one per Merchant or Category value. Merchant and Category hold row
    /// ids without a ReferencesKey, so no link to Brands or Categories is recorded for them, unlike
    /// Offers.Merchant. No other entity reads Subscribers.Key, so moving this declaration within
    /// the file does not affect initialization.
    /// </summary>
    public static readonly CommerceEntity Subscribers = new(
        key: "Subscribers",
        table: "OBROVIK_APP_ECOMMERCE_SUBSCRIBERS",
        fields:
        [
            new CommerceField("Email",      AttributeDataType.ShortText,    Required: true),
            new CommerceField("Merchant",   AttributeDataType.UniqueIdentifier),
            new CommerceField("Category",   AttributeDataType.UniqueIdentifier),
            new CommerceField("IsActive",   AttributeDataType.Boolean),
            new CommerceField("Source",     AttributeDataType.ShortText),
            new CommerceField("Meta",       AttributeDataType.Json),
        ]);

    /// <summary>
    /// Name, Schema, JsonSchema and Source are Required, and Name is Unique, so each stored row has
    /// a name no other row shares. Schema is a Textarea column and JsonSchema a Json column;
    /// Version is an optional Number, and Category holds a row id without a ReferencesKey. Like
    /// Settings, this table declares no Meta column. This is the last entity before All, which
    /// reads every field above it. A new table must be declared above All and also listed in it,
    /// because Find searches only All and returns null for any key missing from that list.
    /// </summary>
    public static readonly CommerceEntity Schemas = new(
        key: "Schemas",
        table: "OBROVIK_APP_ECOMMERCE_SCHEMAS",
        fields:
        [
            new CommerceField("Name",       AttributeDataType.ShortText,     Required: true, Unique: true),
            new CommerceField("Entity",     AttributeDataType.ShortText),
            new CommerceField("Column",     AttributeDataType.ShortText),
            new CommerceField("Category",   AttributeDataType.UniqueIdentifier),
            new CommerceField("Schema",     AttributeDataType.LongText, Required: true),
            new CommerceField("JsonSchema", AttributeDataType.Json,     Required: true),
            new CommerceField("Version",    AttributeDataType.Integer),
            new CommerceField("Source",     AttributeDataType.ShortText,     Required: true),
            new CommerceField("Description",AttributeDataType.LongText),
        ]);

    // =====================================================================
    // Registry
    // =====================================================================

    public static readonly IReadOnlyList<CommerceEntity> All =
    [
        // catalog (7)
        Settings, Categories, AgeGroups, Brands,
        Options, OptionValues, Attributes,
        // product (5)
        Products, Variants, ProductAgeGroups, ProductImages, ProductAttributes,
        // customer (1)
        Customers,
        // coupon, cart + wishlist (5)
        Coupons, Carts, CartItems, Wishlists, WishlistItems,
        // shipping (1)
        ShippingMethods,
        // order (7) + coupon scope/usage (3)
        Orders, OrderItems, OrderAddresses, OrderStatusHistory, Payments, Refunds, Shipments,
        CouponProducts, CouponCategories, CouponUsages,
        // reviews (2)
        Reviews, ReviewImages,
        // tax (1)
        TaxRates,
        // offers/subscribers (2)
        Offers, Subscribers,
        // schemas (1)
        Schemas,
    ];
}
