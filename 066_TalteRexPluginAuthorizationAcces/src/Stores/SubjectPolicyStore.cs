/*
 * Turns PolicyStore's raw policy records into Policy objects for one subject and caches them by
 * subject key. A policy applies when its Subject is "*" or equals the key exactly. Comma-separated
 * Resource and Action fields become trimmed lists, defaulting to ["*"] when absent. Cached lists
 * stay until ClearCache.
 */
using System.Collections.Concurrent;
using TalteRex.Plugin.Authorization.AccessManager.Models;
using Newtonsoft.Json;

namespace TalteRex.Plugin.Authorization.AccessManager.Stores;

public static class SubjectPolicyStore
{
    private static readonly ConcurrentDictionary<string, List<Policy>> _cache
        = new(StringComparer.Ordinal);

    public static List<Policy> GetPoliciesForSubject(string subjectKey)
    {
        if (_cache.TryGetValue(subjectKey, out var cached))
            return cached;

        var list = PolicyStore.Policies
            .Where(p => p != null)
            .Where(p => p.TryGetValue("Subject", out var s)
                        && (s?.ToString() == "*" || s?.ToString() == subjectKey))
            .Select(p => new Policy
            {
                Name = p.ContainsKey("Name") ? p["Name"]?.ToString() ?? "" : "",
                Subject = p["Subject"]?.ToString() ?? "",
                Effect = p.ContainsKey("Effect") ? p["Effect"]?.ToString() ?? "Allow" : "Allow",
                Resources = !p.ContainsKey("Resource") ? [ "*" ] : (p["Resource"]?.ToString() ?? "")
                                .Split(',')
                                .Select(r => r.Trim())
                                .ToList(),
                Actions = !p.ContainsKey("Action") ? [ "*" ] : (p["Action"]?.ToString() ?? "")
                                .Split(',')
                                .Select(a => a.Trim())
                                .ToList(),
                Conditions =  p.ContainsKey("Conditions") && p["Conditions"] != null ? JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(p["Conditions"]?.ToString()) : null,

            })
            .ToList();

        _cache[subjectKey] = list;
        return list;
    }
    public static void ClearCache()
        => _cache.Clear();
}
