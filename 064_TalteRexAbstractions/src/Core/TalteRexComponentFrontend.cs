/*
 * Frontend part of a component manifest: remote name, entry, optional URL override and version,
 * navbar, toolbar and anonymous-access flags, routes, extensions, actions, translation bundles,
 * free-form settings and triggers.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;
public class TalteRexComponentFrontend
{

    [JsonPropertyName("RemoteName")]
    public string RemoteName { get; set; } = "";

    [JsonPropertyName("RemoteUrlOverride")]
    public string? RemoteUrlOverride { get; set; }


    [JsonPropertyName("Version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("RemoteEntry")]
    public string RemoteEntry { get; set; } = "";

    [JsonPropertyName("ContainsNavbar")]
    public bool ContainsNavbar { get; set; }

    /// <summary>
    /// Nullable unlike ContainsNavbar, so an absent value stays distinguishable from false.
    /// </summary>
    [JsonPropertyName("ContainsToolbar")]
    public bool? ContainsToolbar { get; set; }

    [JsonPropertyName("AllowAnonymous")]
    public bool AllowAnonymous { get; set; }

    [JsonPropertyName("Routes")]
    public List<TalteRexComponentFrontendRoute> Routes { get; set; } = [];

    [JsonPropertyName("Extensions")]
    public List<TalteRexComponentFrontendExtension> Extensions { get; set; } = [];


    [JsonPropertyName("Actions")]
    public List<TalteRexComponentFrontendAction> Actions { get; set; } = [];

    [JsonPropertyName("I18nBundles")]
    public List<TalteRexComponentFrontendI18nBundle> I18nBundles { get; set; } = [];

    /// <summary>
    /// Kept as an untyped object, so any JSON shape is accepted and passed on unchecked.
    /// </summary>
    [JsonPropertyName("Settings")]
    public object? Settings { get; set; }


    /// <summary>
    /// Uses the same trigger type as the backend section.
    /// </summary>
    [JsonPropertyName("Triggers")]
    public List<TalteRexComponentTrigger> Triggers { get; set; } = [];

}
