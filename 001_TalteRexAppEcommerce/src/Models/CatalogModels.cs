/*
 * Request shapes for the anonymous storefront discovery calls: listing and filtering offers and
 * stores, fetching one store, acting on an offer by id, voting whether an offer worked, submitting
 * a new offer and subscribing an email. These are plain settable classes, so any property a caller
 * leaves out keeps its initializer or its type default, which is null for strings and nullable
 * values, false for bool and zero for int.
 */
using System;
using System.Text.Json;

namespace TalteRex.App.Ecommerce.Models;

// ---- storefront (anonymous) discovery endpoints ----

public class GetOffersModel
{
    public string Store { get; set; }
    public string Category { get; set; }
    public string Type { get; set; }
    public string Search { get; set; }
    /// <summary>
    /// Featured, Exclusive and Verified are nullable, so a request can leave them unset, which is
    /// distinct from sending false.
    /// </summary>
    public bool? Featured { get; set; }
    public bool? Exclusive { get; set; }
    public bool? Verified { get; set; }
    public int? ExpiringWithinDays { get; set; }
    public string Sort { get; set; }
    public bool IncludeExpired { get; set; }
    /// <summary>
    /// Page starts at 1 and PageSize at 20 when the request omits them; these types place no lower
    /// or upper bound on either.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class GetStoresModel
{
    public string Category { get; set; }
    public bool? Featured { get; set; }
    public string Search { get; set; }
    public string Letter { get; set; }
    public bool IncludeEmpty { get; set; }
}

public class GetStoreModel
{
    /// Store slug or id.
    public string Store { get; set; }
}

public class OfferIdModel
{
    public Guid Id { get; set; }
}

public class VoteOfferModel
{
    public Guid Id { get; set; }
    public bool Worked { get; set; }
}

public class SubmitOfferModel
{
    public string Store { get; set; }
    public string Title { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    public string Url { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string Email { get; set; }
}

public class SubscribeModel
{
    public string Email { get; set; }
    public string Store { get; set; }
    public string Category { get; set; }
}

/// <summary>
/// The deal database's rows as loaded once per call: every offer, and the stores (brands) and
/// categories keyed by their id.
/// </summary>
public sealed record DealsContext(
    List<Dictionary<string, object?>> Offers,
    Dictionary<Guid, Dictionary<string, object?>> Stores,
    Dictionary<Guid, Dictionary<string, object?>> Categories);
