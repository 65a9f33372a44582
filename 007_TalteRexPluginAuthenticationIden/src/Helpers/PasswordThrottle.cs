/*
 * Slows down and then refuses repeated failed password attempts, per account and per client
 * address, within a sliding window. The counters live in this process only.
 */
using System.Collections.Concurrent;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

public static class PasswordThrottle
{
    public readonly record struct Decision(bool Blocked, TimeSpan Delay);

    private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    /// <summary>Failures on one account before each further attempt is delayed.</summary>
    private const int AccountDelayAfter = 3;
    /// <summary>Failures on one account that block it for the rest of the window.</summary>
    private const int AccountBlockAfter = 10;
    /// <summary>Failures from one address, across accounts, that block it for the rest of the window.</summary>
    private const int AddressBlockAfter = 50;

    private static readonly ConcurrentDictionary<string, List<DateTime>> Failures = new(StringComparer.OrdinalIgnoreCase);

    public static Decision Evaluate(string accountKey, string? clientIp)
    {
        int accountFailures = Count("account:" + accountKey);
        int addressFailures = string.IsNullOrWhiteSpace(clientIp) ? 0 : Count("ip:" + clientIp);
        if (accountFailures >= AccountBlockAfter || addressFailures >= AddressBlockAfter)
        {
            return new Decision(true, TimeSpan.Zero);
        }
        var delay = accountFailures >= AccountDelayAfter
            ? TimeSpan.FromSeconds(Math.Min(accountFailures - AccountDelayAfter + 1, 5))
            : TimeSpan.Zero;
        return new Decision(false, delay);
    }

    public static void RecordFailure(string accountKey, string? clientIp)
    {
        Add("account:" + accountKey);
        if (!string.IsNullOrWhiteSpace(clientIp))
        {
            Add("ip:" + clientIp);
        }
    }

    /// <summary>A successful sign-in clears the account's failures; the address keeps its count.</summary>
    public static void RecordSuccess(string accountKey, string? clientIp)
        => Failures.TryRemove("account:" + accountKey, out _);

    private static int Count(string key)
    {
        if (!Failures.TryGetValue(key, out var times))
        {
            return 0;
        }
        lock (times)
        {
            times.RemoveAll(t => t < DateTime.UtcNow - Window);
            return times.Count;
        }
    }

    private static void Add(string key)
    {
        var times = Failures.GetOrAdd(key, _ => new List<DateTime>());
        lock (times)
        {
            times.Add(DateTime.UtcNow);
        }
    }
}
