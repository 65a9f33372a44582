/*
 * Immutable value-equal record describing a preset age group; either age bound may be null.
 */
namespace TalteRex.App.Ecommerce.Presets;

public sealed record PresetAgeGroup(
    string Name,
    string Slug,
    int? MinAge,
    int? MaxAge,
    string Description);
