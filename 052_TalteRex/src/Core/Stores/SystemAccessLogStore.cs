/*
 * Records denied component access as database records and deletes old ones on a daily timer.
 * EnsureOnBootAsync must run first: it stores the service provider that Record falls back to and
 * that Prune depends on, checks the collection and starts the timer. Record writes to the console
 * at once, throttles anonymous denials through a shared in-memory table keyed by component and
 * reason, then hands the insert to a background task. Prune reads the retention setting and
 * deletes entries whose CreatedOn is older than the cutoff.
 */
using System.Collections.Concurrent;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Core.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Stores;

/// <summary>
/// The system access log - who was denied access to which component. Entries go into
/// the <c>OBROVIK_CORE_SYSTEM_ACCESS_LOG</c> collection; how long entries are kept is configured
/// with <c>OBROVIK_CORE_SYSTEM_ACCESS_LOG_RETENTION_DAYS</c> (default 365).
/// </summary>
internal static class SystemAccessLogStore
{
    internal const string Collection = "OBROVIK_CORE_SYSTEM_ACCESS_LOG";
    internal const string RetentionKey = "OBROVIK_CORE_SYSTEM_ACCESS_LOG_RETENTION_DAYS";
    private const int DefaultRetentionDays = 365;

    // Denied requests without a user (bots, leaked links - endless) are kept only once per window per
    // component and reason; repeats are counted and the count appended once the window passes.
    private static readonly TimeSpan RepeatWindow = TimeSpan.FromHours(1);
    /// <summary>
    /// The key is the component and reason joined by a pipe. Seen is when the last entry for that
    /// key was written, and Skipped counts the denials swallowed since then.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Seen, long Skipped)> Repeats = new();

    /// <summary>
    /// Set by EnsureOnBootAsync. Record uses it when the caller passes no provider, and Prune does
    /// nothing while it is null.
    /// </summary>
    private static IServiceProvider? _services;
    private static Timer? _pruneTimer;

    /// <summary>
    /// Makes sure the collection exists and starts the retention pruning.
    /// </summary>
    public static async Task EnsureOnBootAsync(IServiceProvider services)
    {
        try
        {
            // Stored before the collection check, so it is set even when that check returns false
            // or throws.
            _services = services;

            var ready = await ActorsStore.EnsureCollectionExistsAsync(services, Collection).ConfigureAwait(false);
            if (!ready)
            {
                Console.WriteLine($"[SystemAccessLog] {Collection} is not available; entries are not recorded on this boot");
                return;
            }

            // The null-coalescing assignment stops repeated boot calls from starting a second
            // timer. The first prune runs five minutes after boot and then once a day.
            _pruneTimer ??= new Timer(_ => Prune(), null, TimeSpan.FromMinutes(5), TimeSpan.FromDays(1));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SystemAccessLog] EnsureOnBootAsync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Records one denied access. Fire and forget - access control never waits for, or fails because of,
    /// the log. <paramref name="userId"/> is null for requests without a user (e.g. invalid tokens).
    /// </summary>
    public static void Record(IServiceProvider? services, string component, string reason, Guid? userId, Guid? organizationId)
    {
        // Denials of unauthenticated (bot/leak) requests are rate-limited here, so every caller benefits
        // without having to know about it.
        if (userId == null)
        {
            var now = DateTime.UtcNow;
            var record = false;
            long skipped = 0;

            // The window counts from the last written entry. For example, a denial at 10:00 is
            // written, and ones at 10:20 and 10:40 only raise Skipped to 2. One at 11:05 is past
            // the hour, so it is written with "(+2 more in the previous hour)" and the window
            // restarts at 11:05.
            Repeats.AddOrUpdate(
                $"{component}|{reason}",
                _ => { record = true; skipped = 0; return (now, 0); },
                (_, seen) =>
                {
                    if (now - seen.Seen < RepeatWindow)
                    {
                        record = false;
                        return (seen.Seen, seen.Skipped + 1);
                    }

                    record = true;
                    skipped = seen.Skipped;
                    return (now, 0);
                });

            if (!record)
            {
                return;
            }

            if (skipped > 0)
            {
                reason = $"{reason} (+{skipped} more in the previous hour)";
            }
        }

        // Every denial that gets past throttling reaches the console, even when no provider is
        // available for the database write.
        Console.WriteLine($"[SystemAccessLog] {component}: {reason} (user {userId?.ToString() ?? "-"}, organization {organizationId?.ToString() ?? "-"})");

        services ??= _services;
        if (services == null)
        {
            return;
        }

        // Suppressing flow keeps the caller's execution context and its async-local values out of
        // the background task. Disposing it restores flow when the method returns.
        using var noContextFlow = System.Threading.ExecutionContext.SuppressFlow();

        _ = Task.Run(async () =>
        {
            try
            {
                var dispatcher = services.GetRequiredService<ICoreActionDispatcher>();
                var context = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");

                // Anonymous entries are stored with Guid.Empty as the record user and empty
                // strings in the id fields. The reason is cut to 2000 characters.
                var result = await dispatcher.RunAction(context, new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = Collection,
                        UserId = userId ?? Guid.Empty,
                        Data = new Dictionary<string, object>
                        {
                            ["Component"] = component,
                            ["Reason"] = reason.Length <= 2000 ? reason : reason[..2000],
                            ["UserId"] = userId?.ToString() ?? "",
                            ["OrganizationId"] = organizationId?.ToString() ?? ""
                        }
                    }
                });

                // Failures are only logged, so Record never reports an error to its caller.
                if (!result.Success)
                {
                    Console.WriteLine($"[SystemAccessLog] Write failed: {result.ErrorCode} {result.Message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SystemAccessLog] Write failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Runs on a timer thread and blocks on each async call with GetResult.
    /// </summary>
    private static void Prune()
    {
        var services = _services;
        if (services == null)
        {
            return;
        }

        try
        {
            var retentionDays = DefaultRetentionDays;

            var configValue = services.GetService<TalteRex.Core.Stores.ComponentConfigStore>()
                ?.GetConfig("OBROVIK_CORE", RetentionKey).GetAwaiter().GetResult();

            // A missing, non-numeric, zero or negative setting keeps the 365-day default. A value
            // of 30, for example, deletes entries created more than 30 days before now.
            if (int.TryParse(configValue?.ToString(), out var days) && days > 0)
            {
                retentionDays = days;
            }

            var cutoff = DateTime.UtcNow.AddDays(-retentionDays);

            var dispatcher = services.GetRequiredService<ICoreActionDispatcher>();
            var result = dispatcher.RunAction(new ActionCallerContext(CallerType.Component, "OBROVIK_CORE"), new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = Collection,
                    Parameters =
                    [
                        new DatabaseQuerySearchItem
                        {
                            Name = "CreatedOn",
                            Condition = AttributeCondition.LessThan,
                            Value = cutoff
                        }
                    ]
                }
            }).GetAwaiter().GetResult();

            Console.WriteLine($"[SystemAccessLog] Pruned entries older than {retentionDays} days: {(result.Success ? "ok" : result.ErrorCode)}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SystemAccessLog] Prune failed: {ex.Message}");
        }
    }
}
