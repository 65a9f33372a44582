/*
 * Defines the request models that the payment gateway operations and webhook handling take. Each
 * carries an optional Plugin. Identifiers such as PaymentId, SessionId and ProductId default to an
 * empty string rather than null, while most other fields are nullable, so a caller sets only what
 * it needs.
 */
using System;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;
public class CreatePaymentRequestModel {
    public string? Plugin { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Currency keeps the value usd when it is not set, and CreateProductRequestModel uses the same
    /// default.
    /// </summary>
    public string Currency { get; set; } = "usd";
    public List<PaymentLineItemModel>? LineItems { get; set; }
    public string? OrderId { get; set; }
    public string? SuccessUrl { get; set; }
    public string? CancelUrl { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}

public class VerifyPaymentRequestModel {
    public string SessionId { get; set; } = "";
    public string? TransactionId { get; set; }
    public string? Plugin { get; set; }
    /// <summary>
    /// Options is a free-form string-to-object map for settings beyond the typed fields, and it may
    /// be null.
    /// </summary>
    public Dictionary<string, object>? Options { get; set; }
}

public class RefundPaymentRequestModel {
    public string PaymentId { get; set; } = "";
    /// <summary>
    /// Amount is nullable, so a refund request can leave it unset, in contrast to PaymentId, which
    /// is never null but may be empty.
    /// </summary>
    public decimal? Amount { get; set; }
    public string? Reason { get; set; }
    public string? Plugin { get; set; }
    public Dictionary<string, object>? Options { get; set; }
}

public class CancelPaymentRequestModel {
    public string PaymentId { get; set; } = "";
    public string? Plugin { get; set; }
    public Dictionary<string, object>? Options { get; set; }
}

public class AbandonCheckoutRequestModel {
    public string SessionId { get; set; } = "";
    public string? Plugin { get; set; }
}

public class GetPaymentRequestModel {
    public string PaymentId { get; set; } = "";
    public string? Plugin { get; set; }
    public Dictionary<string, object>? Options { get; set; }
}

public class CreateProductRequestModel {
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public decimal? Amount { get; set; }
    public string Currency { get; set; } = "usd";
    public List<string>? Images { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public string? StoreId { get; set; }
    public string? Plugin { get; set; }
}

/// <summary>
/// Every field except ProductId is nullable, including Active as bool?, so an update request can
/// leave any of them unset.
/// </summary>
public class UpdateProductRequestModel {
    public string ProductId { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public List<string>? Images { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public string? StoreId { get; set; }
    public bool? Active { get; set; }
    public string? Plugin { get; set; }
}

public class DeleteProductRequestModel {
    public string ProductId { get; set; } = "";
    public bool Permanent { get; set; }
    public string? Plugin { get; set; }
}

public class GetProductsRequestModel {
    /// <summary>
    /// Active is a bool?, which gives three states: true, false, or null for no value.
    /// </summary>
    public bool? Active { get; set; }
    public string? StoreId { get; set; }
    public string? Plugin { get; set; }
}

public class GetProductRequestModel {
    public string ProductId { get; set; } = "";
    public string? Plugin { get; set; }
}

public class GetPricesRequestModel {
    public string? Plugin { get; set; }
}

public class GetHistoryRequestModel {
    /// <summary>
    /// UserId is a non-nullable Guid, so a request that never sets it carries Guid.Empty.
    /// </summary>
    public Guid UserId { get; set; }
    public string? StoreId { get; set; }
    public string? Plugin { get; set; }
}

public class HandleWebhookRequestModel {
    public string Payload { get; set; } = "";
    public string? Signature { get; set; }
    public string? Plugin { get; set; }
    public Dictionary<string, object>? Options { get; set; }
}
