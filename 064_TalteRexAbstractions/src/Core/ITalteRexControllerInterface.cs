/*
 * Declares the operations a controller exposes: initialization checks and setup, listing actions,
 * apps, providers and plugins, home, info and favicon data, component download, server reboot, and
 * running actions or form actions.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
    public interface ITalteRexControllerInterface
    {
        Task<APIResult> IsInitialized();
        APIResult PerformPreInitializeCheck();
        Task<APIResult> Initialize(object obj);
        APIResult GetAllActions();
        Task<APIResult> GetHome();
        APIResult GetInfo();
        /// <summary>
        /// Returns void, so callers get no APIResult back from a reboot.
        /// </summary>
        void RebootServer();
        APIResult GetInstalledApps();
        APIResult GetInstalledProviders();
        Task<APIResult> DownloadComponent(object obj);
        Task<APIResult> GetComponentsInfo();
        APIResult GetInstalledPlugins();
        Task<object> GetFavicon();
        Task<APIResult> RunFormAction(TalteRexComponentFormActionRequest request);

        Task<APIResult> RunAction(TalteRexComponentActionRequest request);
    }

}
