/*
 * Holds process-wide static state that every DatabaseProvider instance shares: a cached set of
 * component actor ids with its load time, semaphores that serialize access to shared state,
 * per-collection flags, and concurrent maps that collect unscoped-query and ownership findings by
 * string key. AsyncLocal flags carry per-call permissions through async flows, and a disposable
 * scope restores the earlier flag value when a using block ends.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using TalteRex.Provider.Database.Helpers;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    private static HashSet<Guid> _componentActors = new();
    /// <summary>
    /// Starts at DateTime.MinValue, which marks the actor set as not yet loaded.
    /// </summary>
    private static DateTime _componentActorsLoadedAt = DateTime.MinValue;
    /// <summary>
    /// A semaphore with one permit works as a lock that can be awaited, and each one guards its own
    /// state separately.
    /// </summary>
    private static readonly SemaphoreSlim ComponentActorsGate = new(1, 1);
    private static readonly SemaphoreSlim AuditKeysGate = new(1, 1);
    /// <summary>
    /// Keys ignore case, so "Orders" and "orders" share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> CollectionHasOrganization = new(StringComparer.OrdinalIgnoreCase);

    public sealed class UnscopedQuery
    {
        public string Caller { get; init; } = "";
        public string Collection { get; init; } = "";
        public string Action { get; init; } = "";
        /// <summary>
        /// This is a plain field, not a property, so it can be passed by reference, for example to
        /// Interlocked.Increment.
        /// </summary>
        public long Count;
        public DateTime FirstSeen { get; init; }
        public DateTime LastSeen { get; set; }
    }
    private static readonly ConcurrentDictionary<string, UnscopedQuery> UnscopedQueries = new(StringComparer.Ordinal);

    /// <summary>
    /// AsyncLocal values follow the logical call context, so a flag set in one flow is not seen by
    /// concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<bool> _userAccessWriteAllowed = new();

    private sealed class IsolationRequest
    {
        public string? Collection { get; set; }
    }

    private sealed class SetIsolationRequest
    {
        public string? Collection { get; set; }
        public string? Isolation { get; set; }
        public string? IsolationReason { get; set; }
    }

    private static readonly TimeSpan OwnershipModeRefresh = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Ordinal comparison makes the match case-sensitive.
    /// </summary>
    private static readonly HashSet<string> OwnershipExemptCallers = new(StringComparer.Ordinal)
    {
        "OBROVIK_CORE",
        "OBROVIK_PROVIDER_DATABASE",
    };

    private static readonly AsyncLocal<bool> OwnInternalAccess = new();

    /// <summary>
    /// Keeps the flag value from before the scope opened and restores it on Dispose, so nested
    /// scopes unwind in order.
    /// </summary>
    private sealed class OwnInternalAccessScope(bool previous) : IDisposable
    {
        public void Dispose() => OwnInternalAccess.Value = previous;
    }

    private sealed record OwnershipFinding(
        string Caller,
        string Collection,
        string Owner,
        bool HasSystemBinding,
        bool Refused,
        long Count,
        DateTime FirstSeen,
        DateTime LastSeen);

    private static readonly ConcurrentDictionary<string, OwnershipFinding> OwnershipFindings = new(StringComparer.Ordinal);

    private static readonly (string Prefix, string Owner)[] KnownCollectionOwners =
    {
        ("OBROVIK_PROVIDER_AUTHENTICATION_",
         "OBROVIK_PROVIDER_AUTHENTICATION"),
    };
}
