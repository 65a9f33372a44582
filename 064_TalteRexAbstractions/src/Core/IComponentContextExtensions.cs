using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LayeredCache;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Core
{
#if false // repeat: the build takes IComponentEnvironmentContext from 049_TalteRexAbstractions/src/Core/IComponentEnvironmentContext.cs
    public interface IComponentEnvironmentContext
    {
        string InstanceId { get; }
        bool IsProduction { get; }
        bool IsManaged { get; }
        string ChannelOverride { get; }
        string ApiBaseUrl { get; }
        bool IsRoot(Guid userId);

        string GetEnv(string name);
    }
#endif

    public interface IComponentHttpClient
    {
        System.Threading.Tasks.Task<HttpClientResponse> GetAsync(string url,
            bool includeJwt = false,
            System.Collections.Generic.IReadOnlyDictionary<string, string> headers = null,
            CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<HttpClientResponse> PostAsync(string url, HttpContent content,
            bool includeJwt = false,
            System.Collections.Generic.IReadOnlyDictionary<string, string> headers = null,
            CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<HttpClientResponse> PutAsync(string url, HttpContent content,
            bool includeJwt = false,
            System.Collections.Generic.IReadOnlyDictionary<string, string> headers = null,
            CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<HttpClientResponse> DeleteAsync(string url,
            bool includeJwt = false,
            System.Collections.Generic.IReadOnlyDictionary<string, string> headers = null,
            CancellationToken cancellationToken = default);
    }

    public interface IComponentStorageContext
    {
        System.Threading.Tasks.Task<bool> SaveFileInStorage(string subfolder, string filename, byte[] bytes,
            FileWriteMode fileWriteMode = FileWriteMode.Overwrite);
        System.Threading.Tasks.Task<bool> ExtractZipInStorgae(string subfolder, byte[] bytes,
            FileWriteMode fileWriteMode = FileWriteMode.Overwrite);
        System.Threading.Tasks.Task<byte[]> ReadFileFromStorage(string code, string subfolder, string filename);
        System.Threading.Tasks.Task<bool> DeleteFileFromStorage(string subfolder, string filename);
        CollectionDefinition ReadFileFromInstallation(string filename);
        System.Threading.Tasks.Task<StorageInfo> GetStorageInfo();
    }

    public interface IComponentConfigContext
    {
        System.Threading.Tasks.Task<object> GetConfig(string code, string key);
        System.Threading.Tasks.Task SetConfig(string code, string key, object value);
        System.Threading.Tasks.Task<string> GetSecret(string code, string key);
        System.Threading.Tasks.Task<bool> SetSecret(string code, string key, string value);
    }

    public interface IComponentActionsContext
    {
        System.Threading.Tasks.Task<APIResult> RunAction(
            TalteRexComponentActionRequest action,
            APIResult previousActionResult = null);
        System.Threading.Tasks.Task<APIResult> RunFormAction(
            TalteRexComponentFormActionRequest action,
            APIResult previousActionResult = null);
        System.Threading.Tasks.Task<APIResult> RunWebhook(string hookName,
            System.Collections.Generic.IReadOnlyDictionary<string, object> payload);
    }

    public interface IComponentCacheContext
    {
        System.Threading.Tasks.Task<T> GetOrCreateAsync<T>(string key, System.Func<System.Threading.Tasks.Task<T>> factory, CacheProfile profile = CacheProfile.Standard, CacheScope scope = CacheScope.PerCaller) where T : class;
        System.Threading.Tasks.Task<T> GetAsync<T>(string key, CacheScope scope = CacheScope.PerCaller) where T : class;
        System.Threading.Tasks.Task SetAsync<T>(string key, T value, CacheProfile profile = CacheProfile.Standard, CacheScope scope = CacheScope.PerCaller, TimeSpan? l2TtlOverride = null) where T : class;
        System.Threading.Tasks.Task RemoveAsync(string key, CacheScope scope = CacheScope.PerCaller);
        System.Threading.Tasks.Task<T> GetAndRemoveAsync<T>(string key, CacheScope scope = CacheScope.PerCaller) where T : class;
    }

    public interface IComponentRealtimeContext
    {
        System.Threading.Tasks.Task PublishAsync(string topic, object payload, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task PublishToUserAsync(System.Guid userId, string topic, object payload, System.Threading.CancellationToken cancellationToken = default);
    }

    public enum CallerType
    {
        User = 1,
        Component = 2,
        HttpPublic = 3,
        HttpWebhook = 4,
        Sse = 5,
        WebSocket = 6,
        Mqtt = 7,
        BackgroundJob = 8
    }

    /// <summary>
    /// A composable cache isolation key. Flags can be combined via <c>|</c>.
    /// </summary>
    [Flags]
    public enum CacheScope
    {
        Global     = 0,
        PerCaller  = 1 << 0,
        PerRole    = 1 << 1,
        PerBinding = 1 << 2,
        PerLocale  = 1 << 3,
        Organization      = 1 << 4,
        OrganizationLocal = 1 << 5
    }

    public enum FileWriteMode
    {
        Append,
        Overwrite
    }


}
