/*
 * Loads the six policy and role collections into the PolicyStore lists, then builds the
 * PolicyIndexStore indexes from them; ActionBuilder later reads its components from those indexes.
 * InitializeAsync and ClearCache share one semaphore, so a reset cannot run in the middle of a
 * load. After ClearCache, the next InitializeAsync loads everything again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authorization.AccessManager.Constants;
using TalteRex.Plugin.Authorization.AccessManager.Extensions;
using TalteRex.Plugin.Authorization.AccessManager.Models;
using TalteRex.Plugin.Authorization.AccessManager.Stores;

namespace TalteRex.Plugin.Authorization.AccessManager.Helpers
{
    public static class AccessManagerInitializer
    {
        private static bool _initialized;
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public static async Task InitializeAsync(IComponentContext componentContext)
        {
            if (_initialized) return;

            await _lock.WaitAsync();
            try
            {
                // The flag is checked again after taking the lock, so callers that waited while
                // another call was loading return without a second fetch.
                if (_initialized) return;

                var tasks = new[]
                {
                    FetchAndCache("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES", componentContext, PolicyStore.PolicyAttributeTypes),
                    FetchAndCache("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES", componentContext, PolicyStore.PolicyAttributes),
                    FetchAndCache("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENT_TYPES", componentContext, PolicyStore.PolicyComponentTypes),
                    FetchAndCache("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENTS", componentContext, PolicyStore.PolicyComponents),
                    FetchAndCache("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES", componentContext, PolicyStore.Policies),
                    FetchAndCache("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", componentContext, PolicyStore.Roles)
                };

                // All six fetches run concurrently. If any throws, the exception surfaces here,
                // the indexes are not built, _initialized stays false and the next call retries
                // the whole load.
                await Task.WhenAll(tasks);
                PolicyIndexStore.BuildIndexes();
                _initialized = true;
            }
            finally
            {
                _lock.Release();
            }
        }

        private static async Task FetchAndCache(
            string collectionName,
            IComponentContext componentContext,
            List<Dictionary<string, object>> cache)
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = collectionName }
            };

            var result = await componentContext.Actions.RunAction(request);

            if (result?.Success == true && result.Data is List<Dictionary<string, object>> data)
            {
                // A successful list result replaces the cache contents in place, keeping the same
                // list object that PolicyStore exposes.
                cache.Clear();
                cache.AddRange(data);
            }
            else if (result?.ErrorCode != ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
            {
                // Reached when the result is not a successful list and its ErrorCode differs from
                // NO_DATA_FOUND. A NO_DATA_FOUND result leaves the cache contents as they were,
                // not cleared.
                throw new InvalidOperationException($"Unable to load records for collection '{collectionName}'.");
            }
        }

        public static void ClearCache()
        {
            // The synchronous Wait blocks the calling thread until any running load finishes.
            _lock.Wait();
            try
            {
                PolicyStore.PolicyAttributeTypes.Clear();
                PolicyStore.PolicyAttributes.Clear();
                PolicyStore.PolicyComponentTypes.Clear();
                PolicyStore.PolicyComponents.Clear();
                PolicyStore.Policies.Clear();
                PolicyStore.Roles.Clear();
                PolicyIndexStore.ClearIndexes();
                _initialized = false;
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
