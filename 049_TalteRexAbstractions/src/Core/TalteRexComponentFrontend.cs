/*
 * Models a component's frontend manifest for System.Text.Json. It holds the remote bundle to load,
 * its routes, extension slots, callable actions, translation bundles and triggers, plus display
 * flags and free-form settings. JsonPropertyName fixes each JSON name whatever naming policy the
 * serializer uses, including the lower-case names on extensions, meta and routes. Collections
 * start empty, so a manifest that omits them gives empty lists, not null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

public class TalteRexComponentFrontend
{
  [JsonPropertyName("RemoteName")]
  public string RemoteName { get; set; } = "";

  [JsonPropertyName("Version")]
  public string Version { get; set; } = "";

  [JsonPropertyName("RemoteEntry")]
  public string RemoteEntry { get; set; } = "";

  /// <summary>
  /// Has no initializer, so it stays null unless set, unlike the empty-string defaults around it.
  /// </summary>
  [JsonPropertyName("RemoteUrlOverride")]
  public string RemoteUrlOverride { get; set; }

  [JsonPropertyName("Routes")]
  public List<TalteRexComponentFrontendRoute> Routes { get; set; } = [];

  [JsonPropertyName("Extensions")]
  public List<TalteRexComponentFrontendExtension> Extensions { get; set; } = [];

  [JsonPropertyName("Actions")]
  public List<TalteRexComponentFrontendAction> Actions { get; set; } = [];

  [JsonPropertyName("I18nBundles")]
  public List<TalteRexComponentFrontendI18nBundle> I18nBundles { get; set; } = [];

  /// <summary>TriggerKernel triggers this component's trigger-bound frontends respond to — exposed to the shell
  /// (list endpoint) so it can register these components' bundles on demand, before they manifest.</summary>
  [JsonPropertyName("Triggers")]
  public List<TalteRexComponentTrigger> Triggers { get; set; } = [];

  [JsonPropertyName("ContainsNavbar")]
  public bool ContainsNavbar { get; set; } = false;

  /// <summary>
  /// Nullable, so an absent value can be told apart from an explicit false, which ContainsNavbar
  /// can't do.
  /// </summary>
  [JsonPropertyName("ContainsToolbar")]
  public bool? ContainsToolbar { get; set; } = null;

  [JsonPropertyName("AllowAnonymous")]
  public bool AllowAnonymous { get; set; } = false;

  [JsonPropertyName("Settings")]
  public object Settings { get; set; } = null;
}

public class TalteRexComponentFrontendAction
{
  [JsonPropertyName("Name")]
  public string Name { get; set; } = "";

  [JsonPropertyName("Action")]
  public string Action { get; set; } = "";

  [JsonPropertyName("Description")]
  public string Description { get; set; } = "";

  [JsonPropertyName("InputInterface")]
  public string InputInterface { get; set; } = "";

  /// <summary>
  /// Example starts as a bare object, which serialises as {}, while OutputExample starts null.
  /// </summary>
  [JsonPropertyName("Example")]
  public object Example { get; set; } = new();

  /// <summary>
  /// Protocol, Route, ResponseType and OutputInterface start null rather than empty, so an unset
  /// value differs from an empty one.
  /// </summary>
  [JsonPropertyName("Protocol")]
  public string Protocol { get; set; } = null;

  [JsonPropertyName("Route")]
  public string Route { get; set; } = null;

  [JsonPropertyName("ResponseType")]
  public string ResponseType { get; set; } = null;

  [JsonPropertyName("OutputInterface")]
  public string OutputInterface { get; set; } = null;

  [JsonPropertyName("OutputExample")]
  public object OutputExample { get; set; } = null;
}

/// <summary>
/// Property names here are lower-case and match their JSON names. index is a string, as in the meta
/// object.
/// </summary>
public class TalteRexComponentFrontendExtension
{
  [JsonPropertyName("id")]
  public string id { get; set; } = "";

  [JsonPropertyName("target")]
  public string target { get; set; } = "";

  [JsonPropertyName("position")]
  public string position { get; set; } = "";

  [JsonPropertyName("index")]
  public string index { get; set; } = "";

  [JsonPropertyName("component")]
  public string component { get; set; } = "";

  [JsonPropertyName("size")]
  public string size { get; set; } = "";

  [JsonPropertyName("data")]
  public object data { get; set; } = null;

  /// <summary>
  /// meta and criteria start null, so a missing section stays null rather than becoming an empty
  /// object or list.
  /// </summary>
  [JsonPropertyName("meta")]
  public TalteRexComponentFrontendExtensionMeta meta { get; set; } = null;

  [JsonPropertyName("criteria")]
  public List<TalteRexComponentFrontendExtensionCriterion> criteria { get; set; } = null;
}

/// <summary>
/// Each criterion is a plain string key with a string value.
/// </summary>
public class TalteRexComponentFrontendExtensionCriterion
{
  [JsonPropertyName("Key")]
  public string Key { get; set; } = "";

  [JsonPropertyName("Value")]
  public string Value { get; set; } = "";
}

public class TalteRexComponentFrontendExtensionMeta
{
  [JsonPropertyName("label")]
  public string label { get; set; } = "";

  [JsonPropertyName("i18n")]
  public string i18n { get; set; } = "";

  [JsonPropertyName("icon")]
  public string icon { get; set; } = "";

  [JsonPropertyName("index")]
  public string index { get; set; } = "";
}

/// <summary>
/// Name has no JsonPropertyName, so its JSON name follows the serializer's naming policy, while
/// Resources is fixed. Resources nests two string-keyed levels that end in string values.
/// </summary>
public class TalteRexComponentFrontendI18nBundle
{
  public string Name { get; set; } = "";

  [JsonPropertyName("Resources")]
  public Dictionary<string, Dictionary<string, string>> Resources { get; set; } = [];
}

/// <summary>
/// Routes nest through children, which starts null, so a leaf route has no list at all rather than
/// an empty one.
/// </summary>
public class TalteRexComponentFrontendRoute
{
  [JsonPropertyName("path")]
  public string path { get; set; } = "";

  [JsonPropertyName("element")]
  public string element { get; set; } = "";

  [JsonPropertyName("children")]
  public List<TalteRexComponentFrontendRoute> children { get; set; } = null;
}
