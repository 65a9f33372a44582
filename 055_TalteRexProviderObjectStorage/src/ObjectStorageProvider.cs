/*
 * Exposes object storage operations by turning each untyped request into a typed model and passing
 * it, through CallPlugin, to one storage plugin taken from the shared component context. Every
 * operation goes through CallPlugin. It picks a plugin by the requested code, then the context's
 * default, then the first storage plugin found, and turns any failure into an API result. Load
 * sets Status from whether any provider plugin exists. SaveConfiguration stores the default plugin
 * code under this provider's code, falling back to the first plugin when none is given.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Object.Storage;
using TalteRex.Provider.Object.Storage.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Object.Storage;

public class ObjectStorageProvider : TalteRexProviderBase, IObjectStorageProvider
{
    public IHttpContextAccessor _httpContextAccessor;
    public ILogger<ObjectStorageProvider> _logger;
    private readonly IComponentContext _componentContext;

    public override bool IsRequired => true;

    public override string GetCode() => "OBROVIK_PROVIDER_OBJECT_STORAGE";

    public override void Load()
    {
        // Status reflects only whether the context lists any provider plugin at all, not whether
        // one of them implements the storage interface.
        var success = _componentContext.GetProviderPlugins().Any();
        Status = success
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        // A null dictionary is treated as empty, so the lookup below simply misses and the
        // fallback applies.
        configs ??= [];

        var key = OBROVIKConfiguration.Get().Provider().ObjectStorage().DefaultPlugin;
        var value = configs.GetValueOrDefault(key)?.ToString();
        // A missing key, or a blank or whitespace value, stores the first plugin's code instead,
        // and with no plugins PLUGIN_NOT_FOUND is returned. The async save is waited on
        // synchronously because this override returns a plain result.
        if (string.IsNullOrWhiteSpace(value) && !_componentContext.GetProviderPlugins().Any())
        {
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
        }
        _componentContext.Config.SetConfig(GetCode(), key, string.IsNullOrWhiteSpace(value) ? _componentContext.GetProviderPlugins().First().GetCode() : value).ConfigureAwait(false).GetAwaiter().GetResult();

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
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

    public ObjectStorageProvider(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor, ILogger<ObjectStorageProvider> logger)
    {
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        // A null context is rejected here at construction, so every later member can use
        // _componentContext without checking it.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in ObjectStorageProvider");
    }

    /// <summary>
    /// Runs func against exactly one storage plugin and returns its result; every request method
    /// below relies on this selection.
    /// </summary>
    public async Task<APIResult> CallPlugin(Func<IObjectStorageProviderPlugin, Task<APIResult>> func, string? pluginName = null)
    {
        try
        {
            // Only plugins that implement the storage interface are candidates; other plugins in
            // the context are ignored.
            var storagePlugins = _componentContext.GetProviderPlugins().OfType<IObjectStorageProviderPlugin>().ToList();
            if (!storagePlugins.Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            IObjectStorageProviderPlugin? plugin = null;

            if (!string.IsNullOrEmpty(pluginName))
            {
                // A name that matches no plugin code leaves plugin null, so the call quietly falls
                // through to the default. For example, Plugin "X" with plugins "A" and "B" uses
                // the default, or "A" if there is none.
                plugin = storagePlugins.FirstOrDefault(p => (p as ITalteRexPlugin)?.GetCode() == pluginName);
            }

            // The default is used only if it implements the storage interface; otherwise the
            // as-cast gives null and the first storage plugin is taken.
            plugin ??= _componentContext.GetProviderDefaultPlugin() as IObjectStorageProviderPlugin;
            plugin ??= storagePlugins.FirstOrDefault();

            if (plugin == null)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            return await func(plugin);
        }
        catch (Exception ex)
        {
            // Any exception lands here and is reported as a generic error carrying its message,
            // whether it came from selection or was thrown inside func by the plugin.
            Console.WriteLine($"[Error] {ex}");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }


    public async Task<APIResult> CreateBucket(object obj)
    {
        CreateBucketRequestModel requestData = ActionHelper.DeserializeSingleValue<CreateBucketRequestModel>(obj);
        // An unreadable request leaves requestData null, which becomes an empty bucket name and no
        // plugin preference, so the default plugin receives the call.
        return await CallPlugin(async plugin => await plugin.CreateBucket(requestData?.Bucket ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> BucketExists(object obj)
    {
        BucketExistsRequestModel requestData = ActionHelper.DeserializeSingleValue<BucketExistsRequestModel>(obj);
        return await CallPlugin(async plugin => await plugin.BucketExists(requestData?.Bucket ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> DeleteBucket(object obj)
    {
        DeleteBucketRequestModel requestData = ActionHelper.DeserializeSingleValue<DeleteBucketRequestModel>(obj);
        return await CallPlugin(async plugin => await plugin.DeleteBucket(requestData?.Bucket ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> ListObjects(object obj)
    {
        ListObjectsRequestModel requestData = ActionHelper.DeserializeSingleValue<ListObjectsRequestModel>(obj);
        return await CallPlugin(async plugin => await plugin.ListObjects(requestData?.Bucket ?? "", requestData?.Prefix), requestData?.Plugin);
    }

    public async Task<APIResult> ListBuckets(object obj)
    {
        ListBucketsRequestModel requestData = ActionHelper.DeserializeSingleValue<ListBucketsRequestModel>(obj);
        // The request carries nothing but the optional plugin choice, since listing buckets takes
        // no arguments.
        async Task<APIResult> Callback(IObjectStorageProviderPlugin plugin) => await plugin.ListBuckets();
        return await CallPlugin(Callback, requestData?.Plugin);
    }

    public async Task<APIResult> UploadObject(object obj)
    {
        UploadObjectRequestModel requestData = ActionHelper.DeserializeSingleValue<UploadObjectRequestModel>(obj);
        // Stream, Path and ContentType pass through and may be null; the plugin decides which
        // source it reads.
        return await CallPlugin(async plugin => await plugin.UploadObject(requestData?.Bucket ?? "", requestData?.ObjectKey ?? "", requestData?.Stream, requestData?.Path, requestData?.ContentType), requestData?.Plugin);
    }

    public async Task<APIResult> UploadObjects(object obj)
    {
        UploadObjectsRequestModel requestData = ActionHelper.DeserializeSingleValue<UploadObjectsRequestModel>(obj);
        return await CallPlugin(async plugin => await plugin.UploadObjects(requestData?.Bucket ?? "", requestData?.ObjectKey ?? "", requestData?.Path ?? "", requestData?.ContentType), requestData?.Plugin);
    }

    public async Task<APIResult> DeleteObject(object obj)
    {
        DeleteObjectRequestModel requestData = ActionHelper.DeserializeSingleValue<DeleteObjectRequestModel>(obj);
        return await CallPlugin(async plugin => await plugin.DeleteObject(requestData?.Bucket ?? "", requestData?.ObjectKey ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> DeleteObjects(object obj)
    {
        DeleteObjectsRequestModel requestData = ActionHelper.DeserializeSingleValue<DeleteObjectsRequestModel>(obj);
        // Deletion is by prefix, which becomes empty when it is absent.
        return await CallPlugin(async plugin => await plugin.DeleteObjects(requestData?.Bucket ?? "", requestData?.Prefix ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> DownloadObject(object obj)
    {
        DownloadObjectRequestModel requestData = ActionHelper.DeserializeSingleValue<DownloadObjectRequestModel>(obj);
        return await CallPlugin(async plugin => await plugin.DownloadObject(requestData?.Bucket ?? "", requestData?.ObjectKey ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> GetPresignedUrl(object obj)
    {
        GetPresignedUrlRequestModel requestData = ActionHelper.DeserializeSingleValue<GetPresignedUrlRequestModel>(obj);
        // A missing Expiry gives 900 seconds, a 15-minute link; an Expiry of 60 gives one minute.
        var expiryTime = TimeSpan.FromSeconds(requestData?.Expiry ?? 900);
        return await CallPlugin(async plugin => await plugin.GetPresignedUrl(requestData?.Bucket ?? "", requestData?.ObjectKey ?? "", expiryTime), requestData?.Plugin);
    }
}
