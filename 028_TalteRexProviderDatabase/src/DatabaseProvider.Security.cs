/*
 * Works out the caller's database access flags, turns an empty user id into a registered
 * component's actor id, and warns when an organization-scoped query runs without an organization.
 * Access flags start from the caller's own flags and are widened to system-binding access only for
 * a component on a table it owns or may adopt. Actor lookup reads the cached `_componentActors`
 * set and reloads it at most once a minute. Unscoped-query warnings share the `UnscopedQueries`
 * dictionary, which counts hits per caller, table and action.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Database.Helpers;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider
{
    /// <summary>
    /// The current caller's access flags. A component also gets system-binding access on a
    /// table it owns, or on an unregistered shared table it may adopt.
    /// </summary>
    private async Task<BindingAccessFlags> GetCurrentCallerFlagsAsync(IGenericContextAccessor? contextAccessor = null, string? collection = null, string? declaredOwner = null)
    {
        // Internal platform calls skip every caller check and get the internal flag set.
        if (OwnInternalAccess.Value)
        {
            return BindingAccessFlags.ForInternalPlatformCall();
        }

        BindingAccessFlags flags = CurrentCallerFlags();

        ActionCallerContext? identity = ActionCallerContextAccessor.CurrentContext;
        // Only a component caller without system-binding access, on a table that is not its own,
        // can be widened; every other caller keeps its flags.
        if (flags.CanAccessSystemBinding || flags.IsDirectUserCaller
            || identity?.Type != CallerType.Component
            || IsOwnTable(collection))
        {
            return flags;
        }

        // Resolve the table's owner only now - this path is already the component one,
        // so the lookup never adds cost to normal requests.
        string? owner = string.IsNullOrWhiteSpace(declaredOwner)
            ? (string.IsNullOrWhiteSpace(collection)
                ? null
                : await _collectionCache.GetComponentAsync(collection, LoadCollectionInformationRowsAsync))
            : declaredOwner;
        // A declared owner is used before the cache lookup, and with neither the owner stays null.
        // The `with` copy changes only `CanAccessSystemBinding`.
        return OwnerMatchesCaller(owner, identity!.ComponentCode) || ClaimsUnregistered(owner, collection, identity!.ComponentCode)
            ? flags with { CanAccessSystemBinding = true }
            : flags;
    }

    private async Task<Guid> ResolveActorIdAsync(Guid userId)
    {
        // A real user id is returned as is; only `Guid.Empty` goes on to the component lookup.
        if (userId != Guid.Empty)
        {
            return userId;
        }

        ActionCallerContext? context = ActionCallerContextAccessor.CurrentContext;
        if (context?.Type != CallerType.Component || string.IsNullOrWhiteSpace(context.ComponentCode))
        {
            return Guid.Empty;
        }

        Guid actorId = ActorIds.ForComponent(context.ComponentCode);
        if (_componentActors.Contains(actorId))
        {
            return actorId;
        }

        // Reload the known component actors at most once a minute.
        if (DateTime.UtcNow - _componentActorsLoadedAt < TimeSpan.FromMinutes(1))
        {
            // If the set was loaded less than a minute ago, an unknown actor resolves to
            // `Guid.Empty` without a reload. For example, a request 30 seconds after the last load
            // gets `Guid.Empty`.
            return Guid.Empty;
        }

        await ReloadComponentActorsAsync();

        // An actor id is returned only if the reloaded set now contains it.
        return _componentActors.Contains(actorId) ? actorId : Guid.Empty;
    }

    private async Task WarnIfUnscopedQueryAsync(string collection, string action)
    {
        try {
            if (string.IsNullOrWhiteSpace(collection)
                || OwnInternalAccess.Value
                || DataAccessScope.Current?.IsSystem is true
                || DatabaseCollectionCache.ResolveOrganization(_httpContextAccessor.HttpContext)
                    is not null
                // Non-org-scoped collections are global by design - no org argument can
                // apply - so counting them only adds cost and noise.
                || !await HasOrganizationAttributeAsync(collection))
            {
                return;
            }
            ActionCallerContext? context = ActionCallerContextAccessor.CurrentContext;
            string callerName = context?.Type == CallerType.Component
                ? context.ComponentCode ?? "?" : "user";
            // For example, a user reading "orders" gets the key "user|orders|read".
            string key = $"{callerName}|{collection}|{action}";
            DateTime now = DateTime.UtcNow;
            UnscopedQuery entry = UnscopedQueries.GetOrAdd(key,
                _ => new UnscopedQuery { Caller = callerName, Collection = collection, Action = action, FirstSeen = now });
            entry.LastSeen = now;
            // Only the first increment for a key logs a warning. Later hits, including concurrent
            // ones, only raise `Count` and update `LastSeen`.
            if (Interlocked.Increment(ref entry.Count) == 1) {
                _logger.LogWarning("[Context] Unscoped query: {Caller} {Action} {Collection} ran with no organization",
                    callerName, action, collection);
            }
        } catch (Exception ex) {
            // Diagnostics must never disturb a query.
            _logger.LogDebug(ex, "[Context] Unscoped check for {Collection} failed", collection);
        }
    }
}
