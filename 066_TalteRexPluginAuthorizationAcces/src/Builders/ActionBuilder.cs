/*
 * Turns each policy component of type "Action" from PolicyIndexStore into an ActionMatch. Its
 * Actions string lists the component's non-null attributes as "Attribute=Value" pairs, sorted by
 * attribute name and joined with commas. AuthorizationBuilder later splits that string back into
 * action keys.
 */
using System.Collections.Generic;
using System.Linq;
using TalteRex.Plugin.Authorization.AccessManager.Models;
using TalteRex.Plugin.Authorization.AccessManager.Stores;

namespace TalteRex.Plugin.Authorization.AccessManager.Builders;

public static class ActionBuilder
{
    private static readonly List<ActionMatch> _cache = new();

    public static List<ActionMatch> Build()
    {
        if (_cache.Count > 0)
            return _cache;

        var result = new List<ActionMatch>();

        var actionComponents = PolicyIndexStore.GetComponentsByType("Action");

        foreach (var component in actionComponents)
        {
            // A null Id value becomes an empty string instead of skipping the component.
            var actionId = component.ComponentData["Id"]?.ToString() ?? "";

            var actionsString = string.Join(",", component.AllAttributes
                .Where(v => v.Value != null)
                .OrderBy(v => v.Attribute)
                .Select(v => $"{v.Attribute}={v.Value}"));

            result.Add(new ActionMatch
            {
                Id = actionId,
                Actions = actionsString
            });
        }

        return result;
    }

    public static void ClearCache() => _cache.Clear();
}
