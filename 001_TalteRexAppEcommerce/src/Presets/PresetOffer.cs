namespace TalteRex.App.Ecommerce.Presets;

/// <summary>
/// A preset coupon/offer tied to a preset store.
/// </summary>
public sealed record PresetOffer(
    string Store,
    string Title,
    string Type,
    string Code,
    string DiscountLabel,
    decimal? DiscountValue,
    string DiscountType,
    int ExpiresInDays,
    bool Verified = true,
    bool Exclusive = false,
    bool Featured = false,
    string? Terms = null);
