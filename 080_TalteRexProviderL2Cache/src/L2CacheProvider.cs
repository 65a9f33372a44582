/*
 * Runs L2 cache requests through plugins. Key-based operations deserialize a request model and
 * reject blank keys before anything else, then pass a delegate to CallPlugin. CallPlugin picks the
 * default plugin, or the first L2 plugin, and turns any exception into a cache-unavailable result.
 * Load marks the component loaded only when at least one provider plugin exists. SaveConfiguration
 * stores a default plugin code, falling back to the first plugin's code when none is given. The
 * component context injected in the constructor is the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.L2Cache;
using TalteRex.Provider.L2Cache.Extensions;

namespace TalteRex.Provider.L2Cache
{
    public class L2CacheProvider : TalteRexProviderBase, IL2CacheProvider
    {
        /// <summary>
        /// Source of plugins, the default plugin and the config store; assigned once in the
        /// constructor and non-null afterwards.
        /// </summary>
        private readonly IComponentContext _componentContext;

        public override bool IsRequired => false;

        public override string GetCode() => "OBROVIK_PROVIDER_L2_CACHE";

        public override void Load()
        {
            // Load only checks that plugins exist and contacts none of them: zero plugins gives
            // COMPONENT_NOT_LOADED, one or more gives COMPONENT_LOADED.
            bool anyPlugin = _componentContext.GetProviderPlugins().Any();
            Status = anyPlugin
                ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
                : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object>? configs = null)
        {
            // A null configs is treated as empty, so the lookup below yields null and the fallback
            // path applies.
            configs ??= new Dictionary<string, object>();
            // Because L2Cache() builds a new instance on every call, this is always the field's
            // initial value.
            string defaultPluginKey = OBROVIKConfiguration.Get().Provider().L2Cache().L2CacheProviderDefaultPlugin;
            // A missing key or a null value gives null; any other value is stored as its ToString
            // text.
            string? defaultPluginId = configs.GetValueOrDefault(defaultPluginKey)?.ToString();

            List<ITalteRexPlugin> plugins = _componentContext.GetProviderPlugins();
            // With no id and no plugins there is nothing to store, so success is returned without
            // a write; this also keeps plugins.First() below from throwing on an empty list.
            if (string.IsNullOrWhiteSpace(defaultPluginId) && !plugins.Any())
                return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();

            // Stored under this provider's code. With empty configs and plugins [A, B], A's code
            // is stored; with id "X", "X" is stored even if no plugin has that code. This call
            // blocks on the async write, and its exceptions leave this method.
            _componentContext.Config.SetConfig(
                GetCode(),
                defaultPluginKey,
                string.IsNullOrWhiteSpace(defaultPluginId) ? plugins.First().GetCode() : defaultPluginId
            ).ConfigureAwait(false).GetAwaiter().GetResult();

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
        {
            // Install reports COMPONENT_INSTALLED for every phase and does not read phase, context
            // or user.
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
            // UnInstall reports COMPONENT_UNINSTALLED for every phase without touching the
            // context.
            try
            {
                return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult());
            }
            catch (Exception ex)
            {
                return Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message));
            }
        }

        public L2CacheProvider(IComponentContext componentContext)
        {
            // A null context fails here, so later members can use it without checks.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in L2CacheProvider");
        }

        public async Task<APIResult> CallPlugin(Func<IL2CacheProviderPlugin, Task<APIResult>> func)
        {
            try
            {
                // Only plugins that implement IL2CacheProviderPlugin count; other provider plugins
                // are filtered out.
                List<IL2CacheProviderPlugin> plugins = _componentContext.GetProviderPlugins().OfType<IL2CacheProviderPlugin>().ToList();
                // With none left, func is never called.
                if (!plugins.Any())
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

                // If the default plugin is missing or is not an L2 cache plugin, the first L2
                // plugin is used.
                var defaultPlugin = _componentContext.GetProviderDefaultPlugin() as IL2CacheProviderPlugin ?? plugins.First();
                return await func(defaultPlugin);
            }
            catch (Exception ex)
            {
                // Any exception from plugin lookup or from func, including plugin failures,
                // becomes CACHE_UNAVAILABLE with the message, so exceptions from the delegate
                // never escape CallPlugin.
                return ErrorCodes.Get().L2Cache().CACHE_UNAVAILABLE.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> Get(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<GetL2CacheModel>(obj);
            // A null model or key becomes empty, so missing and whitespace-only keys are rejected
            // before any plugin is involved.
            string key = model?.Key ?? "";
            if (string.IsNullOrWhiteSpace(key))
                return ErrorCodes.Get().L2Cache().PLEASE_PROVIDE_CACHE_KEY.GetAPIResult();

            TimeSpan? slidingRefresh = model?.SlidingRefresh;
            return await CallPlugin(async plugin =>
            {
                var (found, value) = await plugin.Get(key, slidingRefresh);
                // A completed call that finds nothing still returns the CACHE_MISS error result.
                return found
                    ? SuccessCodes.Get().L2Cache().CACHE_HIT.GetAPIResult(value!)
                    : ErrorCodes.Get().L2Cache().CACHE_MISS.GetAPIResult();
            });
        }

        public async Task<APIResult> Set(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<SetL2CacheModel>(obj);
            string key = model?.Key ?? "";
            if (string.IsNullOrWhiteSpace(key))
                return ErrorCodes.Get().L2Cache().PLEASE_PROVIDE_CACHE_KEY.GetAPIResult();

            // A missing value is stored as an empty string rather than rejected.
            string value = model?.Value ?? "";
            // With no expiration given, the entry expires 15 minutes after being set, absolutely.
            var expiration = model?.Expiration ?? L2CacheExpiration.Absolute(TimeSpan.FromMinutes(15));
            return await CallPlugin(async plugin =>
            {
                await plugin.Set(key, value, expiration);
                return SuccessCodes.Get().L2Cache().CACHE_ENTRY_SET.GetAPIResult();
            });
        }

        public async Task<APIResult> Remove(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<RemoveL2CacheModel>(obj);
            string key = model?.Key ?? "";
            bool isPrefix = model?.IsPrefix ?? false;
            if (string.IsNullOrWhiteSpace(key))
                return ErrorCodes.Get().L2Cache().PLEASE_PROVIDE_CACHE_KEY.GetAPIResult();

            return await CallPlugin(async plugin =>
            {
                // Prefix removal reports the count returned by the plugin; single-key removal
                // always reports 1, whether or not the key existed.
                if (isPrefix)
                {
                    long count = await plugin.RemoveByPrefix(key);
                    return SuccessCodes.Get().L2Cache().CACHE_KEY_REMOVED.GetAPIResult(count);
                }

                await plugin.Remove(key);
                return SuccessCodes.Get().L2Cache().CACHE_KEY_REMOVED.GetAPIResult(1L);
            });
        }

        public async Task<APIResult> GetAndDelete(object obj)
        {
            // Reuses the Get model; its SlidingRefresh is ignored here.
            var model = ActionHelper.DeserializeSingleValue<GetL2CacheModel>(obj);
            string key = model?.Key ?? "";
            if (string.IsNullOrWhiteSpace(key))
                return ErrorCodes.Get().L2Cache().PLEASE_PROVIDE_CACHE_KEY.GetAPIResult();

            return await CallPlugin(async plugin =>
            {
                // Read and delete happen in one plugin call rather than as a Get followed by a
                // Remove.
                var (found, value) = await plugin.GetAndDelete(key);
                return found
                    ? SuccessCodes.Get().L2Cache().CACHE_HIT.GetAPIResult(value!)
                    : ErrorCodes.Get().L2Cache().CACHE_MISS.GetAPIResult();
            });
        }

        public async Task<APIResult> Increment(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<IncrementL2CacheModel>(obj);
            string key = model?.Key ?? "";
            if (string.IsNullOrWhiteSpace(key))
                return ErrorCodes.Get().L2Cache().PLEASE_PROVIDE_CACHE_KEY.GetAPIResult();

            // Omitting By increments by 1; the reported number is whatever the plugin returns.
            long by = model?.By ?? 1L;
            return await CallPlugin(async plugin =>
            {
                long result = await plugin.Increment(key, by);
                return SuccessCodes.Get().L2Cache().CACHE_KEY_INCREMENTED.GetAPIResult(result);
            });
        }

        /// <summary>
        /// Purge, ClearAll, GetCacheStats and ListCacheKeys take no input and go straight to
        /// CallPlugin without validation.
        /// </summary>
        public async Task<APIResult> Purge()
        {
            return await CallPlugin(async plugin =>
            {
                await plugin.Purge();
                return SuccessCodes.Get().L2Cache().CACHE_PURGED.GetAPIResult();
            });
        }

        public async Task<APIResult> ClearAll()
        {
            return await CallPlugin(async plugin =>
            {
                await plugin.ClearAll();
                return SuccessCodes.Get().L2Cache().CACHE_CLEARED.GetAPIResult();
            });
        }

        public async Task<APIResult> GetCacheStats()
        {
            return await CallPlugin(async plugin =>
            {
                var stats = await plugin.GetStats();
                return SuccessCodes.Get().L2Cache().CACHE_STATS_LOADED.GetAPIResult(stats);
            });
        }

        public async Task<APIResult> ListCacheKeys()
        {
            return await CallPlugin(async plugin =>
            {
                // Both arguments are fixed, null and 1000, and callers cannot change them.
                var keys = await plugin.ListKeys(null, 1000);
                return SuccessCodes.Get().L2Cache().CACHE_KEYS_LOADED.GetAPIResult(keys);
            });
        }
    }
}
