/*
 * Exposes L1 cache operations (get, set, remove, purge, clear, stats and key listing) as API
 * results by passing each one to a single cache plugin taken from the component context. Every
 * public operation checks its input first and then goes through CallPlugin. CallPlugin picks the
 * default plugin or the first available one, and turns any exception into a generic error result.
 * Load sets the status from whether any plugins are present. SaveConfiguration stores, under the
 * configured key, which plugin code is the default.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.L1Cache;
using TalteRex.Provider.L1Cache.Extensions;

namespace TalteRex.Provider.L1Cache;

public class L1CacheProvider : TalteRexProviderBase, IL1CacheProvider
{
    /// <summary>
    /// Supplies the plugins and the configuration storage for every operation; the constructor
    /// rejects null.
    /// </summary>
    private readonly IComponentContext _componentContext;
    public override string GetCode() => "OBROVIK_PROVIDER_L1_CACHE";
    public override bool IsRequired { get => false; }

    public override void Load()
    {
        // Counts as loaded when the context has at least one provider plugin of any type; this
        // check does not filter for cache plugins.
        bool hasPlugins = _componentContext.GetProviderPlugins().Any();
        Status = hasPlugins ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult() : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }
    public override APIResult SaveConfiguration(Dictionary<string, object?>? configs)
    {
        // A null dictionary is treated as empty, so the lookup below falls back to the available
        // plugins.
        configs ??= [];

        string key = OBROVIKConfiguration.Get().Provider().L1Cache().L1CacheProviderDefaultPlugin;

        string? providedDefault = configs.GetValueOrDefault(key)?.ToString();
        var providerPlugins = _componentContext.GetProviderPlugins();

        // Nothing to set when no default is provided and no plugin is available.
        if (string.IsNullOrWhiteSpace(providedDefault) && !providerPlugins.Any())
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();

        // When the value is blank and plugins exist, the first plugin's code is stored; for
        // example, with no entry for the key and plugins A then B, A's code is saved. The write is
        // awaited synchronously, so this method blocks until it finishes.
        _componentContext.Config.SetConfig(
            GetCode(),
            key,
            string.IsNullOrWhiteSpace(providedDefault) ? providerPlugins.First().GetCode() : providedDefault).ConfigureAwait(false).GetAwaiter().GetResult();

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?>? user)
    {
        try
        {
            return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult());
        }
        catch (Exception ex)
        {
            return Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message));
        }
    }
    public override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult());
        }
        catch (Exception ex)
        {
            return Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message));
        }
    }

    public L1CacheProvider(IComponentContext componentContext)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in L1CacheProvider");
    }

    /// <summary>
    /// Runs func on the selected plugin; exceptions from selection or from func become a GENERIC
    /// error carrying the failure message instead of propagating.
    /// </summary>
    public async Task<APIResult> CallPlugin(Func<IL1CacheProviderPlugin, Task<APIResult>> func)
    {
        try
        {
            // Ensure at least one plugin exists
            var plugins = _componentContext.GetProviderPlugins().OfType<IL1CacheProviderPlugin>().ToList();

            if (!plugins.Any())
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

            // Prefer the default plugin, otherwise use the first plugin.
            IL1CacheProviderPlugin selected = _componentContext.GetProviderDefaultPlugin() as IL1CacheProviderPlugin
                                 ?? plugins.First();

            return await func(selected);
        }
        catch (Exception ex)
        {
            // Plugin missing / failed - surface a consistent API result
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    public async Task<APIResult> Get(object obj)
    {
        var model = ActionHelper.DeserializeSingleValue<GetL1CacheModel>(obj);
        // A null model and a blank key both lead to PLEASE_PROVIDE_CACHE_KEY before any plugin is
        // looked up.
        var key = model?.Key ?? "";

        if (string.IsNullOrWhiteSpace(key))
            return ErrorCodes.Get().L1Cache().PLEASE_PROVIDE_CACHE_KEY.GetAPIResult();

        return await CallPlugin(async plugin =>
        {
            var (hit, value) = await plugin.Get(key);
            // A hit returns the stored value in the result; a miss is reported through the
            // CACHE_MISS error code.
            return hit
                ? SuccessCodes.Get().L1Cache().CACHE_HIT.GetAPIResult(value)
                : ErrorCodes.Get().L1Cache().CACHE_MISS.GetAPIResult();
        });
    }

    public async Task<APIResult> Set(object obj)
    {
        var model = ActionHelper.DeserializeSingleValue<SetL1CacheModel>(obj);
        var key = model?.Key ?? "";
        if (string.IsNullOrWhiteSpace(key))
            return ErrorCodes.Get().L1Cache().PLEASE_PROVIDE_CACHE_KEY.GetAPIResult();
        // A missing entry is passed to the plugin as null; only the key is validated.
        var entry = model?.Entry;
        // Without an expiration in the request, the entry defaults to an absolute expiration of
        // three seconds.
        var expiration = model?.Expiration ?? L1CacheExpiration.Absolute(TimeSpan.FromSeconds(3));

        return await CallPlugin(async plugin =>
        {
            await plugin.Set(key, entry, expiration);
            return SuccessCodes.Get().L1Cache().CACHE_ENTRY_SET.GetAPIResult();
        });
    }

    public async Task<APIResult> Remove(object obj)
    {
        var model = ActionHelper.DeserializeSingleValue<RemoveL1CacheModel>(obj);
        var key = model?.Key ?? "";
        var isPrefix = model?.IsPrefix ?? false;

        if (string.IsNullOrWhiteSpace(key))
            return ErrorCodes.Get().L1Cache().PLEASE_PROVIDE_CACHE_KEY.GetAPIResult();

        return await CallPlugin(async plugin =>
        {
            // Prefix removal reports the plugin's removed count; single-key removal reports a
            // fixed count of 1 without checking whether the key existed.
            if (isPrefix)
            {
                int removedCount = await plugin.RemoveByPrefix(key);
                return SuccessCodes.Get().L1Cache().CACHE_KEY_REMOVED.GetAPIResult(removedCount);
            }
            await plugin.Remove(key);
            return SuccessCodes.Get().L1Cache().CACHE_KEY_REMOVED.GetAPIResult(1);
        });
    }

    /// <summary>
    /// Purge and ClearAll map to separate plugin calls and result codes; the plugin decides what
    /// each one clears.
    /// </summary>
    public async Task<APIResult> Purge()
    {
        return await CallPlugin(async plugin =>
        {
            await plugin.Purge();
            return SuccessCodes.Get().L1Cache().CACHE_PURGED.GetAPIResult();
        });
    }

    public async Task<APIResult> ClearAll()
    {
        return await CallPlugin(async plugin =>
        {
            await plugin.ClearAll();
            return SuccessCodes.Get().L1Cache().CACHE_CLEARED.GetAPIResult();
        });
    }

    public async Task<APIResult> GetCacheStats()
    {
        return await CallPlugin(async plugin =>
        {
            // Stats and key lists are returned as the result payload exactly as the plugin
            // produced them.
            var stats = await plugin.GetStats();
            return SuccessCodes.Get().L1Cache().CACHE_STATS_LOADED.GetAPIResult(stats);
        });
    }

    public async Task<APIResult> ListCacheKeys()
    {
        return await CallPlugin(async plugin =>
        {
            var keys = await plugin.ListKeys();
            return SuccessCodes.Get().L1Cache().CACHE_KEYS_LOADED.GetAPIResult(keys);
        });
    }
}
