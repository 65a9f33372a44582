/*
 * Keeps one process-wide map from string keys to string lists behind a single lock. Updates merge
 * into it rather than replace it, and only Clear empties it.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Stores;

public static class AuthorizationSnapshotStore
{
    private static Dictionary<string, List<string>> _snapshot = new();
    private static readonly object _lock = new();

    public static Dictionary<string, List<string>> GetSnapshot()
    {
        lock (_lock)
        {
            // Returns a new dictionary, so key changes by the caller don't reach the store; the
            // value lists in it are the stored instances.
            return new Dictionary<string, List<string>>(_snapshot);
        }
    }

    public static void UpdateSnapshot(Dictionary<string, List<string>> newSnapshot)
    {
        lock (_lock)
        {
            // Merge new snapshot into existing one
            foreach (var kv in newSnapshot)
            {
                if (_snapshot.ContainsKey(kv.Key))
                {
                    // Merge lists, removing duplicates
                    var merged = new List<string>(_snapshot[kv.Key]);
                    merged.AddRange(kv.Value);
                    // Example: existing [a, b] plus incoming [b, c] gives [a, b, c], with
                    // duplicates dropped, including any inside the incoming list.
                    _snapshot[kv.Key] = merged.Distinct().ToList();
                }
                else
                {
                    _snapshot[kv.Key] = new List<string>(kv.Value);
                }
            }
        }
    }

    public static void Clear()
    {
        lock (_lock)
        {
            _snapshot.Clear();
        }
    }

}
