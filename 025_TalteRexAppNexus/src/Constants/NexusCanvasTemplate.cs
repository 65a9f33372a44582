using TalteRex.App.Nexus.Models;

namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// A reusable canvas shape. Templates only seed an empty canvas — once one is applied
/// it is just a document to edit, and nothing links back to the template afterwards.
/// </summary>
public sealed class NexusCanvasTemplate
{
    public string Id { get; init; } = "";
    // Resource keys, resolved in the chosen language by the template catalog endpoint.
    public string NameKey { get; init; } = "";
    public string DescriptionKey { get; init; } = "";
    public string Icon { get; init; } = "";
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public (string Type, string Text)[] Blocks { get; init; } = [];

    public List<CanvasBlockDto> NewBlocks() => Blocks
        .Select(b => new CanvasBlockDto
        {
            Id = Guid.NewGuid().ToString("N"),
            Type = b.Type,
            Text = b.Text,
            Checked = b.Type == "check" ? false : null,
        })
        .ToList();
}
