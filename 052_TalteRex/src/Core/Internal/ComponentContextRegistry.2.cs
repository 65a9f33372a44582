/*
 * Process-wide set of live ComponentContext instance ids. Contexts register on construction, and
 * VerifyContext checks IsActive, so removing an id disables that context. One lock serializes
 * every access to the set.
 */
namespace TalteRex.Core.Internal;

internal static class ComponentContextRegistry
{
    private static readonly object _lock = new();
    private static readonly HashSet<Guid> _activeContextIds = new();

    internal static void Register(ComponentContext context)
    {
        lock (_lock)
            _activeContextIds.Add(context.RuntimeInstanceId);
    }

    internal static void Unregister(ComponentContext context)
    {
        lock (_lock)
            _activeContextIds.Remove(context.RuntimeInstanceId);
    }

    internal static bool IsActive(ComponentContext context)
    {
        lock (_lock)
            return _activeContextIds.Contains(context.RuntimeInstanceId);
    }
}
