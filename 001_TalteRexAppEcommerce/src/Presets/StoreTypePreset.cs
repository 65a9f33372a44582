/*
 * Describes a store-type preset as plain data: labels, units, feature flags, a category tree and
 * sample lists. Each member has a default, so a preset sets only what differs. FeatureSet turns a
 * list of switched-on names into a flag for every name in CommerceFeatures.All, and NotSelling
 * builds on it.
 */
using TalteRex.App.Ecommerce.Constants;

namespace TalteRex.App.Ecommerce.Presets;

public sealed record PresetCategory(string Name, string Icon, List<PresetCategory> Children)
{
    /// <summary>
    /// C and CI build a two-level branch in which each child string becomes a leaf with an empty
    /// icon and no children. For example, C("Fruit", "Apples", "Pears") gives Fruit with two
    /// childless leaves; deeper trees need the constructor itself.
    /// </summary>
    public static PresetCategory C(string name, params string[] children) =>
        new(name, "", children.Select(c => new PresetCategory(c, "", [])).ToList());

    public static PresetCategory CI(string name, string icon, params string[] children) =>
        new(name, icon, children.Select(c => new PresetCategory(c, "", [])).ToList());
}

public sealed class StoreTypePreset
{
    public string Key          { get; init; } = "";
    public string Name         { get; init; } = "";
    public string Description  { get; init; } = "";
    public string Icon         { get; init; } = "heroicons-outline:shopping-bag";
    public string BrandLabel   { get; init; } = "Brand";
    public string ProductLabel { get; init; } = "Product";
    public string DefaultProductType { get; init; } = "Physical";

    public List<string>                  Units         { get; init; } = ["pcs"];
    public Dictionary<string, bool>      Features      { get; init; } = [];
    public List<PresetCategory>          Categories    { get; init; } = [];
    public List<PresetOption>            Options       { get; init; } = [];
    public List<PresetAttribute>         Attributes    { get; init; } = [];
    public List<string>                  Brands        { get; init; } = [];
    public List<PresetShipping>          Shipping      { get; init; } = [];
    public List<string>                  DeliverySlots { get; init; } = [];
    public List<string>                  PaymentMethods { get; init; } = ["Cash on Delivery", "Card", "Bank Transfer"];
    public List<PresetProduct>           SampleProducts { get; init; } = [];
    public List<PresetAgeGroup>          AgeGroups     { get; init; } = [];
    public List<PresetStore>             Stores        { get; init; } = [];
    public List<PresetOffer>             SampleOffers  { get; init; } = [];

    public static Dictionary<string, bool> FeatureSet(params string[] on)
    {
        var f = CommerceFeatures.All.ToDictionary(f => f, _ => false);
        // Every known feature starts false, and this indexer then sets the listed names true. A
        // name outside CommerceFeatures.All is added rather than rejected, and a repeated name is
        // just set true again. With All = {A, B} and on = {A}, the result is A=true, B=false.
        foreach (var key in on) f[key] = true;
        return f;
    }

    /// <summary>A feature set for a store that sells nothing itself: "Selling" is recorded as off.</summary>
    public static Dictionary<string, bool> NotSelling(params string[] on)
    {
        var f = FeatureSet(on);
        // This runs after FeatureSet, so it overrides "Selling" even when the caller lists it; if
        // "Selling" is not in All, the key is added as false.
        f["Selling"] = false;
        return f;
    }
}
