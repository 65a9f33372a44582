/*
 * The instance bundle the registry answers for a managed instance (GET /api/v1/instance/bundle):
 * the plan's revision and the packages it wants installed, each with the reason it is in the plan
 * and the settings the plan gives it.
 */
using System.Text.Json;

namespace TalteRex.Core.Installation;

internal sealed class InstanceBundle
{
    public string? PlanId { get; set; }
    public string? Channel { get; set; }
    public string? Revision { get; set; }
    public List<InstanceBundleItem> Items { get; set; } = [];
    public List<JsonElement> Problems { get; set; } = [];
}

internal sealed class InstanceBundleItem
{
    public string Code { get; set; } = "";
    public string? Name { get; set; }
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "";
    /// <summary>Provider, Plugin, App or Theme.</summary>
    public string WorkspaceType { get; set; } = "";
    public bool Required { get; set; }
    /// <summary>Why the plan holds the item, e.g. DEPENDENCY; Via names the item that pulled it in.</summary>
    public string? Reason { get; set; }
    public string? Via { get; set; }
    public string? OrganizationSlug { get; set; }
    public string? FileHash { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The folder of the data root's components area the item's type lives in (providers, plugins, apps, themes).</summary>
    public string TypeFolder => WorkspaceType.ToLowerInvariant() switch
    {
        "application" => "apps",
        var type => type + "s",
    };

    public string Describe() =>
        string.IsNullOrWhiteSpace(Reason) ? (Required ? "required" : "optional")
        : string.IsNullOrWhiteSpace(Via) ? Reason : Reason + " via " + Via;
}

/// <summary>The plan's settings for an item, as the values the temporary setup stores take.</summary>
internal sealed class BundleSettingsResolver
{
    private readonly TalteRex.Abstractions.Core.ITalteRexContext _workspaceContext;

    public BundleSettingsResolver(TalteRex.Abstractions.Core.ITalteRexContext workspaceContext)
    {
        _workspaceContext = workspaceContext;
    }

    public Task<Dictionary<string, string>> ResolveAsync(InstanceBundleItem item, CancellationToken cancellationToken = default) =>
        Task.FromResult(new Dictionary<string, string>(item.Settings ?? [], StringComparer.OrdinalIgnoreCase));
}
