/*
 * Immutable preset store record; Featured defaults to false when a caller omits it.
 */
namespace TalteRex.App.Ecommerce.Presets;

public sealed record PresetStore(
    string Name,
    string Website,
    string Category,
    string Description,
    bool Featured = false);
