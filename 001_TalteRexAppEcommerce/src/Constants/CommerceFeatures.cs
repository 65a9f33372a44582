/*
 * Holds the fixed string values for feature flags and for product, order, payment, fulfillment and
 * discount states. Each constant's value is exactly its own name, and each class pairs its
 * constants with an All list that repeats them in declaration order.
 */
namespace TalteRex.App.Ecommerce.Constants;

/// <summary>
/// The feature flags this app understands.
/// </summary>
public static class CommerceFeatures
{
    /// <summary>
    /// Ordinary C# string equality is ordinal and case-sensitive, so "variants" would not match
    /// Variants.
    /// </summary>
    public const string Variants = "Variants";
    public const string Brands = "Brands";
    public const string Inventory = "Inventory";
    public const string Reviews = "Reviews";
    public const string Coupons = "Coupons";
    public const string Shipping = "Shipping";
    public const string Taxes = "Taxes";
    public const string Fitment = "Fitment";
    public const string Nutrition = "Nutrition";
    public const string Allergens = "Allergens";
    public const string Addons = "Addons";
    public const string SizeChart = "SizeChart";
    public const string ExpiryTracking = "ExpiryTracking";
    public const string DeliverySlots = "DeliverySlots";
    public const string Warranty = "Warranty";
    public const string DigitalProducts = "DigitalProducts";

    /// <summary>
    /// All is written out by hand, so a constant added above is missing here until it is listed
    /// too. The list is built once, when the class is first used, and is exposed only through the
    /// read-only interface.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new List<string>
    {
        Variants, Brands, Inventory, Reviews, Coupons, Shipping, Taxes,
        Fitment, Nutrition, Allergens, Addons, SizeChart, ExpiryTracking,
        DeliverySlots, Warranty, DigitalProducts,
    };
}

public static class ProductStatus
{
    public const string Draft = "Draft";
    public const string Active = "Active";
    public const string Archived = "Archived";

    public static readonly IReadOnlyList<string> All = new List<string> { Draft, Active, Archived };
}

public static class OrderStatus
{
    public const string Pending = "Pending";
    public const string Confirmed = "Confirmed";
    public const string Processing = "Processing";
    public const string Shipped = "Shipped";
    public const string Delivered = "Delivered";
    public const string Cancelled = "Cancelled";
    public const string Returned = "Returned";

    /// <summary>
    /// All only lists the states; nothing here says which state may follow which.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new List<string> { Pending, Confirmed, Processing, Shipped, Delivered, Cancelled, Returned };
}

public static class PaymentStatus
{
    public const string Unpaid = "Unpaid";
    public const string Paid = "Paid";
    public const string PartiallyRefunded = "PartiallyRefunded";
    public const string Refunded = "Refunded";

    public static readonly IReadOnlyList<string> All = new List<string> { Unpaid, Paid, PartiallyRefunded, Refunded };
}

public static class FulfillmentStatus
{
    public const string Unfulfilled = "Unfulfilled";
    public const string PartiallyFulfilled = "PartiallyFulfilled";
    public const string Fulfilled = "Fulfilled";

    public static readonly IReadOnlyList<string> All = new List<string> { Unfulfilled, PartiallyFulfilled, Fulfilled };
}

public static class DiscountType
{
    /// <summary>
    /// FreeShipping sits beside the two amount kinds, and these constants carry no amount or rule
    /// of their own.
    /// </summary>
    public const string Percentage = "Percentage";
    public const string Fixed = "Fixed";
    public const string FreeShipping = "FreeShipping";

    public static readonly IReadOnlyList<string> All = new List<string> { Percentage, Fixed, FreeShipping };
}
