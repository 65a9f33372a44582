/*
 * Declares management of components addressed by code and type strings: install, update,
 * uninstall, and get, set or test configuration. Every member returns APIResult asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
    public interface IManageWorkspace
    {
        Task<APIResult> Install(string code, string version, string type);
        /// <summary>
        /// Install has three overloads: code, version and type alone; the same plus a read-only map
        /// of provider plugins; or a single RegistryInstallRequest.
        /// </summary>
        Task<APIResult> Install(string code, string version, string type, IReadOnlyDictionary<string, string> providerPlugins);
        Task<APIResult> Install(RegistryInstallRequest request);
        Task<APIResult> SetConfiguration(string code, string type, Dictionary<string, object> configuration);
        Task<APIResult> TestConfiguration(string code, string type, Dictionary<string, object> configuration);
        Task<APIResult> GetConfiguration(string code, string type);
        Task<APIResult> Update(string code, string version, string type);
        Task<APIResult> Uninstall(string code, string type);
    }
}
