/*
 * Manages packages by code and type. It can install, configure, test, read configuration, update
 * and uninstall them. Install takes either a code, version and type, the same plus provider plugin
 * choices, or a RegistryInstallRequest. Each zip member has a default that returns a failed result
 * with ErrorCode "STANDALONE_ONLY" without reading its arguments. So only an implementation that
 * overrides them can queue, apply or inspect package zips, and callers should check Success
 * instead of expecting an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
  public interface IManageWorkspace
  {
    public Task<APIResult> Install(string code, string version, string type);

    public Task<APIResult> Install(string code, string version, string type, IReadOnlyDictionary<string, string> providerPlugins);

    public Task<APIResult> Install(RegistryInstallRequest request);

    /// <summary>
    /// SetConfiguration and TestConfiguration take the same arguments, so a configuration can be
    /// passed unchanged to either.
    /// </summary>
    public Task<APIResult> SetConfiguration(string code, string type, Dictionary<string, object> configuration);

    public Task<APIResult> TestConfiguration(string code, string type, Dictionary<string, object> configuration);

    public Task<APIResult> GetConfiguration(string code, string type);

    public Task<APIResult> Update(string code, string version, string type);

    public Task<APIResult> Uninstall(string code, string type);

    /// <summary>Stash a package .zip (component/provider/plugin/workspace) to be installed on the next host restart. Standalone workspaces only.</summary>
    public Task<APIResult> QueuePackageZip(Stream zip, string fileName)
        => Task.FromResult(new APIResult { Success = false, ErrorCode = "STANDALONE_ONLY", Message = "Zip install is only available on a standalone workspace." });

    /// <summary>Process packages queued by <see cref="QueuePackageZip"/> (called at startup, before DI). Standalone workspaces only.</summary>
    public Task<APIResult> ApplyQueuedPackages()
        => Task.FromResult(new APIResult { Success = false, ErrorCode = "STANDALONE_ONLY", Message = "Zip install is only available on a standalone workspace." });

    /// <summary>Read-only preview of uploaded package .zips (parsed manifest, what'd conflict) — nothing is queued.</summary>
    public Task<APIResult> InspectPackageZips(IReadOnlyList<PackageZipFile> files)
        => Task.FromResult(new APIResult { Success = false, ErrorCode = "STANDALONE_ONLY", Message = "Zip install is only available on a standalone workspace." });
  }
}
