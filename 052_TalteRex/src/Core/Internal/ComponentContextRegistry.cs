/*
 * Keeps a process-wide set of runtime ids for ComponentContext instances behind one lock, so
 * registrations and checks from concurrent requests see a consistent set. A context passes
 * VerifyContext only after Register and until Unregister removes its id.
 */
namespace TalteRex.Core.Internal;

/// <summary>
/// Tracks which Guid instance IDs are legitimately registered as ComponentContext
/// instances. Because ComponentContext is the constructor of record, any instance
/// that was not registered here was obtained outside the normal bootstrap path and
/// is therefore forged.
/// </summary>
internal static class ComponentContextRegistry
{
    private static readonly object _lock = new object();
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
