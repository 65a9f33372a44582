namespace TalteRex.Core.Helpers;

/// <summary>
/// Matches the instructions-style action permissions map (component code => action names),
/// including the "*" wildcard for either the component code or the action name.
/// </summary>
internal static class ComponentActionPermissionMatcher
{
    /// <summary>
    /// Returns whether a caller-supplied instructions 'actions' map allows calling targetActionName on targetComponentCode.
    /// </summary>
    public static bool IsAllowed(
        IReadOnlyDictionary<string, List<string>>? actionsMap,
        string targetComponentCode,
        string targetActionName)
    {
        // Deny by default: an empty or missing map grants nothing.
        if (actionsMap == null || actionsMap.Count == 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(targetComponentCode) || string.IsNullOrWhiteSpace(targetActionName))
        {
            return false;
        }

        // The "*" component entry is checked first, so an action listed there is allowed for every
        // component.
        if (TryMatchEntry(actionsMap, "*", targetActionName))
        {
            return true;
        }

        return TryMatchEntry(actionsMap, targetComponentCode, targetActionName);
    }

    private static bool TryMatchEntry(
        IReadOnlyDictionary<string, List<string>> actionsMap,
        string componentKey,
        string targetActionName)
    {
        List<string>? actionNames = null;
        foreach (var kvp in actionsMap)
        {
            // Keys are compared case-insensitively and only the first matching key counts, so
            // "Foo" and "foo" entries are never merged.
            if (string.Equals(kvp.Key, componentKey, StringComparison.OrdinalIgnoreCase))
            {
                actionNames = kvp.Value;
                break;
            }
        }

        if (actionNames == null || actionNames.Count == 0)
        {
            return false;
        }

        foreach (var actionName in actionNames)
        {
            // Blank action names are skipped and never match.
            if (string.IsNullOrWhiteSpace(actionName))
            {
                continue;
            }

            // "*" as an action name allows every action of the matched component.
            if (actionName == "*" || string.Equals(actionName, targetActionName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
