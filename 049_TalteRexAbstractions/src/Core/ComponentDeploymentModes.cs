/*
 * Decides whether a component may be installed on a workspace, from its code, its declared
 * deployment modes and whether the workspace is managed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.Abstractions.Core;

/// <summary>
/// Deployment modes a workspace component can declare (plugin.json
/// <c>deploymentModes</c> / the ComponentCatalog's <c>DeploymentModes</c> projection column).
/// An empty list defaults to managed-only.
/// </summary>
public static class ComponentDeploymentModes
{
  public const string Any = "*";
  public const string Managed = "MANAGED";
  public const string SelfHosted = "SELF_HOSTED";

  /// <summary>
  /// Components whose primary purpose is access to the *host's* local disk —
  /// hard-blocked on MANaaS even if <c>deploymentModes</c> is mis-set or absent.
  /// </summary>
  public static readonly HashSet<string> LocalDiskBackedCodes = new(StringComparer.OrdinalIgnoreCase)
  {
    "OBROVIK_PLUGIN_MEDIA_FILE",
    "OBROVIK_PLUGIN_MEDIA_LOCAL",
    "OBROVIK_PLUGIN_LOGGER_FILE"
  };

  public static bool CanInstallOnWorkspace(
    string componentCode,
    IEnumerable<string> deploymentModes,
    bool isManaged)
  {
    // Standalone installs never apply the MANaaS gate — anything goes.
    if (!isManaged)
    {
      return true;
    }

    // Specialized-purpose components override the declared modes — there is no
    // array value the manifest could set that would make these install on MANaaS.
    if (!string.IsNullOrWhiteSpace(componentCode) && LocalDiskBackedCodes.Contains(componentCode))
    {
      return false;
    }

    // Null becomes empty, blank entries are dropped and the rest are trimmed, so [" MANAGED ", ""]
    // leaves ["MANAGED"].
    var modes = (deploymentModes ?? Enumerable.Empty<string>())
      .Where(mode => !string.IsNullOrWhiteSpace(mode))
      .Select(mode => mode.Trim())
      .ToList();

    // On a managed workspace, a component that declares no usable mode is allowed.
    if (modes.Count == 0)
    {
      return true;
    }

    // "*" must match exactly, while MANAGED is matched ignoring case. So ["self_hosted",
    // "managed"] passes and ["SELF_HOSTED"] fails.
    return modes.Any(mode =>
      mode == Any ||
      string.Equals(mode, Managed, StringComparison.OrdinalIgnoreCase));
  }
}
