/*
 * The host's own models: a loaded component as the registry keeps it, the component catalogue in
 * the registry's shape, and the request and answer bodies of the core's setup and theme actions.
 */
using System.Reflection;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Enums;

namespace TalteRex.Core.Models;

/// <summary>A component as loaded into this host: its manifest, assembly, live instance and context.</summary>
public class ComponentContextInfo
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public ComponentType Type { get; set; }
    public Assembly? Assembly { get; set; }
    public IServiceProvider? ServiceProvider { get; set; }
    public TalteRexComponentPackage Package { get; set; } = new();
    public object? ComponentInstance { get; set; }
    public IComponentContext? ComponentContext { get; set; }
    public DateTime LoadedAt { get; set; }
    public ComponentStatus Status { get; set; }
    public Dictionary<string, TalteRexComponentAction> Actions { get; set; } = [];
    public List<string> Dependencies { get; set; } = [];
    public Dictionary<string, TalteRexComponentExtension> Extensions { get; set; } = [];
}

/// <summary>One entry of the component catalogue offered for installation.</summary>
public class ComponentInfo
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Version { get; set; } = "";
    public bool IsRequired { get; set; }
    /// <summary>For a plugin: the provider it serves.</summary>
    public string Provider { get; set; } = "";
    public TalteRexComponentDependencies Dependencies { get; set; } = new();
    public List<TalteRexComponentParameter> Parameters { get; set; } = [];
}

public class ComponentsResult
{
    public List<ComponentInfo> Providers { get; set; } = [];
    public List<ComponentInfo> Plugins { get; set; } = [];
    public List<ComponentInfo> Applications { get; set; } = [];
}

/// <summary>A package as the registry lists it: its type (APPLICATION, PLUGIN, PROVIDER) and newest manifest.</summary>
public class RegistryPackageModel
{
    public string? Type { get; set; }
    public TalteRexComponentPackage? LatestManifest { get; set; }
}

/// <summary>Setup values keyed by parameter name, across all components.</summary>
public class ConfigureComponentsModel
{
    public Dictionary<string, object> Configs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public class WorkspaceEnvironmentInfo
{
    public bool IsManaged { get; set; }
    public bool IsStandalone { get; set; }
    public string? Provider { get; set; }
    public string? Status { get; set; }
}

/// <summary>A user's theme: mode (light, dark or system) and palette id; null keeps the default.</summary>
public class UserThemeModel
{
    public string? Mode { get; set; }
    public string? Palette { get; set; }
}

public class LoginModel
{
    public string? Email { get; set; }
    public string? Password { get; set; }
}
