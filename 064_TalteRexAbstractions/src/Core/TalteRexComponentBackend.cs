/*
 * Backend part of a component manifest: routes, installation settings, actions, extensions,
 * webhooks and triggers.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

public class TalteRexComponentBackend
{
    /// <summary>
    /// Routes stay untyped objects, so their JSON shape is not checked on read.
    /// </summary>
    [JsonPropertyName("Routes")]
    public List<object> Routes { get; set; } = [];

    /// <summary>
    /// Created by default so Installation is non-null after construction.
    /// </summary>
    [JsonPropertyName("Installation")]
    public TalteRexComponentInstallation Installation { get; set; } = new();

    [JsonPropertyName("Actions")]
    public List<TalteRexComponentAction> Actions { get; set; } = [];

    [JsonPropertyName("Extensions")]
    public List<TalteRexComponentExtension> Extensions { get; set; } = [];


    [JsonPropertyName("Webhooks")]
    public List<TalteRexComponentWebhook> Webhooks { get; set; } = [];


    [JsonPropertyName("Triggers")]
    public List<TalteRexComponentTrigger> Triggers { get; set; } = [];

}
