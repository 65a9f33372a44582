/*
 * Shapes for sharing a portal item into a Nexus channel or direct conversation. The share body
 * describes the item as a card with optional label/value rows and extra string data. A separate
 * probe body and a target type describe the places a user can share to.
 */
namespace TalteRex.App.Portal.Models;

// ─── Share app items into Nexus ─────────────────────────────────────────────

/// <summary>
/// Body of the share-to-Nexus action. <see cref="ShareToNexusModel.ChannelId"/> is a Nexus
/// channel id or DM conversation id; <see cref="ShareToNexusModel.Comment"/> is optional.
/// </summary>
public class ShareToNexusModel
{
    public Guid                              ChannelId { get; set; }
    /// <summary>
    /// ItemId, ItemType and Title default to an empty string, so a body that omits them leaves ""
    /// rather than null.
    /// </summary>
    public string                            ItemId    { get; set; } = "";
    public string                            ItemType  { get; set; } = "";
    public string                            Title     { get; set; } = "";
    public string?                           Comment   { get; set; }

    /// <summary>
    /// Subtitle, Icon, Fields and Data have no default and stay null when a body leaves them out.
    /// </summary>
    public string?                           Subtitle  { get; set; }
    public string?                           Icon      { get; set; }
    public List<NexusCardField>?             Fields    { get; set; }
    public Dictionary<string, string>?       Data      { get; set; }
}

/// <summary>One label/value pair shown on a shared-link card.</summary>
public class NexusCardField
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>Body of the capability probe.</summary>
public class GetNexusShareTargetsModel
{
    /// <summary>
    /// When a body omits CheckOnly, it is false.
    /// </summary>
    public bool CheckOnly { get; set; }
}

/// <summary>One place the user can share to — a channel or a DM conversation.</summary>
public class NexusShareTarget
{
    public Guid Id {
        get;
        set;
    }
    /// <summary>
    /// Name starts as an empty string rather than null.
    /// </summary>
    public string Name {
        get;
        set;
    }= "";

    /// <summary>
    /// Kind starts as "channel", so a target is treated as a channel unless Kind is set to
    /// something else.
    /// </summary>
    public string Kind
    {
        get;
        set;
    } = "channel";

}
