/*
 * Input shapes for creating and updating back-office orders and for checking a coupon against a
 * subtotal. A CreateOrderModel carries a list of OrderItemInput lines, each naming a product, an
 * optional variant and any AddonSelection picks. It can name an existing customer by CustomerId or
 * carry the customer's details in a CustomerInput. Addresses and Meta are kept as raw JsonElement
 * values, so their inner structure is not fixed by these types.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalteRex.App.Ecommerce.Models;

public class AddonSelection
{
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
}

public class OrderItemInput
{
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    /// <summary>
    /// Quantity defaults to 1 when omitted, though the int type itself still admits zero and
    /// negative values.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public List<AddonSelection> Addons { get; set; }
}

public class CustomerInput
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
}

public class CreateOrderModel
{
    public Guid? CustomerId { get; set; }
    public CustomerInput Customer { get; set; }
    public List<OrderItemInput> Items { get; set; }
    public Guid? ShippingMethodId { get; set; }
    public string CouponCode { get; set; }
    public decimal? ManualDiscount { get; set; }
    public JsonElement? ShippingAddress { get; set; }
    public JsonElement? BillingAddress { get; set; }
    public string PaymentMethod { get; set; }
    public string PaymentStatus { get; set; }
    public string Status { get; set; }
    public string Notes { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public string DeliverySlot { get; set; }
    public JsonElement? Meta { get; set; }
    /// <summary>
    /// SaveCustomer stays on unless the request explicitly sends false.
    /// </summary>
    public bool SaveCustomer { get; set; } = true;
}

public class UpdateOrderModel
{
    public Guid OrderId { get; set; }
    public string Status { get; set; }
    public string PaymentStatus { get; set; }
    public string FulfillmentStatus { get; set; }
    public string TrackingNumber { get; set; }
    public string Carrier { get; set; }
    public string Note { get; set; }
    public string Notes { get; set; }
    public JsonElement? Meta { get; set; }
}

public class ValidateCouponModel
{
    public string Code { get; set; }
    public decimal Subtotal { get; set; }
}
