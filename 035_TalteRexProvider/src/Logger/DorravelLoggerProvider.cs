/*
 * Exposes the workspace logger as an ILoggerProvider. The constructor adds only the first instance
 * to the logger factory, and each created logger pulls its plugins through GetPlugins. The plugin
 * array and the registration flag are static, so all instances share them. Load refreshes the
 * plugins and sets Status, and InstallUpdate walks the known versions in order through
 * RunInstallUpdateScript.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Logger;
using TalteRex.Provider.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace TalteRex.Provider.Logger;

/// <summary>
/// ILoggerProvider that discovers ILoggerProviderPlugin plugins from the component context.
/// </summary>
public class DorravelLoggerProvider :
  TalteRexProviderBase,
  ILoggerProvider, IDisposable, ISupportExternalScope
{
  private IExternalScopeProvider _scopeProvider;

  public override bool IsRequired { get; } = true;
  /// <summary>
  /// Static, so once any instance has been added to a factory, later instances are not added.
  /// </summary>
  private static bool _isRegistered = false;
  private static readonly object _lock = new object();
  public override string GetCode() => "OBROVIK_PROVIDER_LOGGER";

  public static IServiceCollection ConfigureServices(IServiceCollection services, bool isProduction)
  {
    return services;
  }

  public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
  {
    var versions = await _componentContext.GetVersions();
    // Version.Parse orders numerically, so 0.0.10 sorts after 0.0.9; a string it cannot parse
    // throws.
    versions = [.. versions.OrderBy(v => System.Version.Parse(v.Version))];
    // Example: with versions 0.0.1, 0.0.2 and 0.0.3, current 0.0.1 and no target give start 1 and
    // end 2, so scripts run for 0.0.2 and 0.0.3.
    var startIndex = currentVersion == null ? 0 : versions.FindIndex(v => v.Version == currentVersion);
    if (currentVersion != null && startIndex != -1) startIndex++;
    var endVersionIndex = targetVersion == null ? versions.Count - 1 : versions.FindIndex(v => v.Version == targetVersion);

    if (startIndex == -1 || endVersionIndex == -1)
    {
      return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult("");
    }

    // This happens when current equals target: with both at 0.0.3, start is 3 and end is 2.
    if (startIndex > endVersionIndex)
    {
      return SuccessCodes.Get().Core().ALREADY_ON_TARGET_VERSION.GetAPIResult();
    }

    for (int index = startIndex; index <= endVersionIndex; index++)
    {
      // The first failing step's result is returned and later versions are skipped.
      var result = await RunInstallUpdateScript(componentContext, versions[index].Version);
      if (!result.Success)
      {
        return result;
      }
    }
    return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
  }

  public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
  {

    // None of these versions needs any work, and any other version fails, which stops
    // InstallUpdate.
    switch (version)
    {
      case "0.0.1":
      case "0.0.2":
      case "0.0.3":
        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
      default:
        return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult("");
    }
  }
  private static readonly object _pluginsLock = new object();
  /// <summary>
  /// The whole array is replaced rather than edited, so a reader outside the lock sees either the
  /// old list or the new one.
  /// </summary>
  private static ILoggerProviderPlugin[] _plugins = Array.Empty<ILoggerProviderPlugin>();

  public DorravelLoggerProvider(IComponentContext componentContext, ILoggerFactory loggerFactory)
  {


    _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided");

    // Register this provider only once
    if (!_isRegistered)
    {
      // Checked again inside the lock so two instances built at once cannot both add themselves.
      lock (_lock)
      {
        if (!_isRegistered)
        {
          loggerFactory.AddProvider(this);
          _isRegistered = true;
        }
      }
    }
  }
  public override void Load()
  {
    lock (_pluginsLock)
    {
      // This always reloads, unlike GetPlugins, which loads only while the array is empty.
      _plugins = _componentContext.GetProviderPlugins()?.OfType<ILoggerProviderPlugin>().ToArray() ?? Array.Empty<ILoggerProviderPlugin>();
    }
    // Status shows only whether a provider was ever registered, not whether any plugins were
    // found.
    if (_isRegistered == true)
    {
      Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }
    else
    {
      Status = ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult("");
    }
  }

  public override APIResult SaveConfiguration(Dictionary<string, object> configs)
  {
    return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
  }

  public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
  {
    try
    {
      return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
    }
    catch (Exception ex)
    {
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
    }
  }

  public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
  {
    try
    {
      return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
    }
    catch (Exception ex)
    {
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
    }
  }

  public ILogger CreateLogger(string categoryName)
  {
    // The scope provider is read now, so loggers created before SetScopeProvider keep null and use
    // NullScope.
    return new DorravelLogger(categoryName, GetPlugins, _scopeProvider);
  }

  private ILoggerProviderPlugin[] GetPlugins()
  {
    // If the context throws, the array stays empty and the next call tries again.
    if (_plugins.Length == 0)
    {
      lock (_pluginsLock)
      {
        if (_plugins.Length == 0)
        {
          try
          {
            _plugins = _componentContext.GetProviderPlugins()?.OfType<ILoggerProviderPlugin>().ToArray() ?? Array.Empty<ILoggerProviderPlugin>();
          }
          catch
          {
            // Ignore and return empty array
          }
        }
      }
    }
    return _plugins;
  }

  public void SetScopeProvider(IExternalScopeProvider scopeProvider)
  {
    _scopeProvider = scopeProvider;
  }

  private readonly IComponentContext _componentContext;

  #region Dispose
  private bool _disposed = false;
  public void Dispose()
  {
    // This only marks the instance disposed; the shared plugins and the factory registration stay.
    if (_disposed) return;
    _disposed = true;
  }
  #endregion
}
