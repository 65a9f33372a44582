/*
 * Requests from the public storefront cover category and price-range listings, catalog browsing
 * with filters and paging, a single product page, placing an order, page SEO lookups, order status
 * checks and wishlist changes. The order shape reuses OrderItemInput and CustomerInput. Unlike the
 * back-office CreateOrderModel, it has no customer id, status, payment status or manual discount
 * field.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalteRex.App.Ecommerce.Models;

public class StorefrontCategoriesModel
{
    public bool TopLevelOnly { get; set; }
    public bool? Featured { get; set; }
    /// Parent category slug — lists the categories under it.
    public string Parent { get; set; }
    /// A single category, with its breadcrumb path.
    public string Slug { get; set; }
    public int Limit { get; set; }
}

public class StorefrontPriceRangesModel
{
    public string Category { get; set; }
    public string Selected { get; set; }
    public int Count { get; set; } // price-filter buckets to generate when none are configured; 0 = settings value
}

public class GetCatalogModel
{
    public string Category { get; set; }
    public string Brand { get; set; }
    public string Search { get; set; }
    public string Sort { get; set; }
    public bool? Featured { get; set; }
    public bool? OnSale { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    /// <summary>
    /// Price gives the price window as one string, while MinPrice and MaxPrice give it as two
    /// separate nullable bounds.
    /// </summary>
    public string Price { get; set; } // "lo-hi" — a price_filter range; both bounds inclusive
    public Guid? Exclude { get; set; }
    /// <summary>
    /// Page and PageSize are nullable here, unlike the offer listing's fixed defaults, so a handler
    /// can tell when they were omitted.
    /// </summary>
    public int? Page { get; set; }
    public int? PageSize { get; set; }
}

public class StorefrontProductModel
{
    /// Slug or id — the route in the template decides which.
    public string Slug { get; set; }
    public string Id { get; set; }
    /// How many related products to include; 0 = setting value.
    public int? RelatedCount { get; set; }
}

public class StorefrontOrderModel
{
    public List<OrderItemInput> Items { get; set; }
    public string CouponCode { get; set; }
    public Guid? ShippingMethodId { get; set; }
    public CustomerInput Customer { get; set; }
    public JsonElement? ShippingAddress { get; set; }
    public JsonElement? BillingAddress { get; set; }
    public string PaymentMethod { get; set; }
    public string Notes { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public string DeliverySlot { get; set; }
}

public class StorefrontSeoModel
{
    public string Kind { get; set; } // product | category | brand | store
    public string Slug { get; set; }
}

public class OrderStatusModel
{
    public string OrderNumber { get; set; }
    public string Email { get; set; } // required when not signed in, to prove ownership
}

public class WishlistRequestModel
{
    /// <summary>
    /// Product is typed object, and System.Text.Json fills such a property with a JsonElement, so
    /// any JSON value is accepted here, from a plain id string to a whole object.
    /// </summary>
    public object Product { get; set; }
    /// <summary>
    /// Saved is nullable, so a request can leave it unset rather than sending true or false.
    /// </summary>
    public bool? Saved { get; set; }
}

/// <summary>A request that carries no values.</summary>
public class EmptyModel
{
}
