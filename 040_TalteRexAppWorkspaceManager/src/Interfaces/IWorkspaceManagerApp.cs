/*
 * Declares the workspace manager's asynchronous actions, each returning an APIResult. Most take an
 * untyped request object, the zip actions take uploaded form files that may be null, and
 * GetCollection takes no input.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.WorkspaceManager.Interfaces
{
  public interface IWorkspaceManagerApp
  {
    Task<APIResult> GetCollection();
    Task<APIResult> InstallComponent(object obj);
    Task<APIResult> ListRegistryPackages(object obj);
    Task<APIResult> GetRegistryPackage(object obj);
    Task<APIResult> ListRegistryVersions(object obj);
    Task<APIResult> UpdateComponent(object obj);
    Task<APIResult> InstallFromZip(IEnumerable<IFormFile>? files);
    Task<APIResult> InspectZipPackages(IEnumerable<IFormFile>? files);
    Task<APIResult> UninstallComponent(object obj);
    Task<APIResult> GetConfiguration(object obj);
    Task<APIResult> SetComponentConfiguration(object obj);
    Task<APIResult> TestComponentConfiguration(object obj);
    Task<APIResult> GetConfigurationOptions(object obj);
  }
}
