/*
 * Finds the resource components of the policy index whose attribute conditions hold for a
 * requested resource type and name, and caches the list per pair. Cached lists are kept until
 * ClearCache runs, so after the policy index changes it must be called or old matches are
 * returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TalteRex.Plugin.Authorization.AccessManager.Helpers;
using TalteRex.Plugin.Authorization.AccessManager.Models;
using TalteRex.Plugin.Authorization.AccessManager.Stores;

namespace TalteRex.Plugin.Authorization.AccessManager.Builders;

public static class ResourceBuilder
{
    private static readonly ConcurrentDictionary<string, List<ResourceMatch>> _cache = new(StringComparer.OrdinalIgnoreCase);

    // Resource components whose every attribute condition holds for the requested resource.
    public static List<ResourceMatch> Build(string resourceType, string resourceName)
    {
        // The key ignores case, so "Doc"/"a" and "doc"/"A" share one entry; GetOrAdd may run the
        // factory more than once under concurrent calls but stores one list.
        return _cache.GetOrAdd($"{resourceType}={resourceName}", _ =>
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ResourceType"] = resourceType,
                ["ResourceName"] = resourceName
            };

            return PolicyIndexStore.GetComponentsByType("Resource")
                .Where(component => PolicyHelper.Matches(component.AllAttributes, values))
                .Select(component => new ResourceMatch
                {
                    Id = component.ComponentData["Id"]?.ToString() ?? "",
                    Resource = $"ResourceType={resourceType},ResourceName={resourceName}"
                })
                .ToList();
        });
    }

    public static void ClearCache() => _cache.Clear();
}
