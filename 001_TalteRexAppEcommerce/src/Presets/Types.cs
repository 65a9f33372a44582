namespace TalteRex.App.Ecommerce.Presets;

using TalteRex.App.Ecommerce.Helpers;

// ── Typed seed primitives ──
//
// A preset has three layers, each with its own type:
//   • the skeleton shared by every product in the category
//   • a reusable catalogue row (Option / Attribute / Shipping) the skeleton picks from
//   • one finished product in the category.

/// <summary>A configurable-product option (colour / swatch / size / pattern / quantity).</summary>
public sealed record PresetOption(string Name, string Code, string DisplayType, List<PresetOptionValue> Values)
{
    public static PresetOption O(string name, string code, string displayType, params string[] values)
        => new(name, code, displayType, values.Select(v => new PresetOptionValue(v, null)).ToList());

    // Swatch values are "Label:hexNoHash" pairs, e.g. "Graphite:2A2E3A".
    public static PresetOption Swatch(string name, string code, params string[] values)
        => new(name, code, "Swatch", values.Select(v => { var p = v.Split(':'); return new PresetOptionValue(p[0], p.Length > 1 ? p[1] : null); }).ToList());
}

public sealed record PresetOptionValue(string Label, string? ColorHex);

/// <summary>A catalogue-attribute definition.</summary>
public sealed record PresetAttribute(string Name, string Code, string InputType, List<string> Choices, string? Unit, string Group, bool IsFilterable, bool IsRequired)
{
    public static PresetAttribute Text(string name, string group = "General", bool filterable = false) => new PresetAttribute(name, CommerceCode(name), "Text", [], null, group, filterable, false);
    public static PresetAttribute Long(string name, string group = "Details") => new PresetAttribute(name, CommerceCode(name), "LongText", [], null, group, false, false);
    public static PresetAttribute Number(string name, string unit, string group = "Specifications", bool filterable = false) => new PresetAttribute(name, CommerceCode(name), "Number", [], unit, group, filterable, false);
    public static PresetAttribute Flag(string name, string group = "General", bool filterable = true) => new PresetAttribute(name, CommerceCode(name), "Boolean", [], null, group, filterable, false);
    public static PresetAttribute Select(string name, string group, params string[] choices) => new PresetAttribute(name, CommerceCode(name), "Select", [.. choices], null, group, true, false);
    public static PresetAttribute Multi(string name, string group, params string[] choices) => new PresetAttribute(name, CommerceCode(name), "MultiSelect", [.. choices], null, group, true, false);

    // Codes come from CommerceRecords.Codify so they match the server's.
    static string CommerceCode(string name) => CommerceRecords.Codify(name);
}

/// <summary>A delivery method (rate / free-above / delivery window).</summary>
public sealed record PresetShipping(string Name, string Description, decimal Rate = 0m, decimal? FreeAbove = null, int MinDays = 0, int MaxDays = 0);

/// <summary>
/// One product in a category.
///
/// Named fields, grouped through the same <see cref="PresetAttribute"/>/<see cref="PresetOption"/>
/// vocabulary the skeleton uses.
/// </summary>
public sealed class PresetProduct
{
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string? Brand { get; init; }
    /// <summary>Storefront lead-in.</summary>
    public string Summary { get; init; } = "";
    public decimal Price { get; init; }
    public decimal? CompareAtPrice { get; init; }
    public string? Unit { get; init; }
    public string? Tags { get; init; }
    /// <summary>Units on hand.</summary>
    public int Stock { get; init; } = 25;
    /// <summary>Option code (from the skeleton's <see cref="PresetOption"/>) => the values this product carries.</summary>
    public Dictionary<string, string[]> Options { get; init; } = new();
    /// <summary>Attribute code (from the skeleton's <see cref="PresetAttribute"/>) => value for this product.</summary>
    public Dictionary<string, object?> Specs { get; init; } = new();
    /// <summary>Extra specifications of this product, keyed by name.</summary>
    public Dictionary<string, object?> Extras { get; init; } = new();
    /// <summary>Slugs of the preset's age groups this product suits.</summary>
    public List<string> AgeGroups { get; init; } = new();
}
