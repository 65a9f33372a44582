/*
 * Drives the in-process L1 cache and the Redis-backed L2 cache end to end through the host's
 * root-run actions, checking the success and error codes each action returns. Each test writes
 * under a fresh GUID-based key prefix, so tests sharing the host's caches don't see each other's
 * entries, and a prefix removal counts only this test's keys. The expiry checks use real time:
 * entries with one-second lifetimes are read again after a 1.5 second delay. Expiration is sent as
 * a numeric Type paired with a TimeSpan Duration, using the Absolute and Sliding constants.
 */
using System.Text.Json;

namespace TalteRex.Tests.LoggerAndCache;

/// <summary>The L1 (process memory) and L2 (Redis) caches through their providers' actions.</summary>
[Collection(HostCollection.Name)]
public class CacheTests(HostFixture host)
{
    /// <summary>
    /// Numeric expiration types placed in the Expiration object; the provider receives these
    /// numbers, not names.
    /// </summary>
    private const int Absolute = 0;
    private const int Sliding = 1;

    [Fact]
    public async Task L1_cache_sets_gets_expires_removes_by_prefix_and_reports_keys_and_stats()
    {
        // The "N" format gives 32 hex digits without dashes, so keys look like l1test:<32 hex>:a,
        // and the unique prefix keeps the later prefix-removal count exact.
        string prefix = "l1test:" + Guid.NewGuid().ToString("N") + ":";
        // Two entries that live 300 seconds and one that expires after a second; the short one is
        // what the later miss check relies on.
        foreach (var (key, seconds) in new[] { ("a", 300), ("b", 300), ("short", 1) })
        {
            var set = await host.RunAsRoot("OBROVIK_PROVIDER_L1_CACHE_SET", new
            {
                Key = prefix + key,
                Entry = new { Name = key },
                Expiration = new { Type = Absolute, Duration = TimeSpan.FromSeconds(seconds) },
            });
            Assert.Equal("CACHE_ENTRY_SET", set.GetProperty("SuccessCode").GetString());
        }

        // Entry was sent as an object with a Name, so the hit returns it as JSON whose Name is the
        // key suffix.
        var hit = await host.RunAsRoot("OBROVIK_PROVIDER_L1_CACHE_GET", new { Key = prefix + "a" });
        Assert.Equal("CACHE_HIT", hit.GetProperty("SuccessCode").GetString());
        Assert.Equal("a", hit.GetProperty("Data").GetProperty("Name").GetString());

        var keys = await host.RunAsRoot("OBROVIK_PROVIDER_L1_CACHE_LIST_CACHE_KEYS");
        Assert.Contains(prefix + "b", keys.GetProperty("Data").EnumerateArray().Select(k => k.GetString()));
        // Stats are process-wide and shared with other tests, so only lower bounds are asserted:
        // at least the hit just made and the two long-lived entries.
        var stats = (await host.RunAsRoot("OBROVIK_PROVIDER_L1_CACHE_GET_CACHE_STATS")).GetProperty("Data");
        Assert.True(stats.GetProperty("Hits").GetInt64() >= 1);
        Assert.True(stats.GetProperty("KeyCount").GetInt32() >= 2);

        // 1.5 seconds is past the short entry's one-second absolute lifetime but well inside the
        // 300 seconds of the others.
        await Task.Delay(1500);
        var expired = await host.RunAsRoot("OBROVIK_PROVIDER_L1_CACHE_GET", new { Key = prefix + "short" });
        Assert.Equal("CACHE_MISS", expired.GetProperty("ErrorCode").GetString());

        // With IsPrefix the key is matched as a prefix; the expected 2 is entries a and b, the
        // short entry having already expired.
        var removed = await host.RunAsRoot("OBROVIK_PROVIDER_L1_CACHE_REMOVE", new { Key = prefix, IsPrefix = true });
        Assert.Equal(2, removed.GetProperty("Data").GetInt32());
        var gone = await host.RunAsRoot("OBROVIK_PROVIDER_L1_CACHE_GET", new { Key = prefix + "b" });
        Assert.Equal("CACHE_MISS", gone.GetProperty("ErrorCode").GetString());

        // A zero duration is refused with the GENERIC error code instead of being stored.
        var failed = await host.RunAsRoot("OBROVIK_PROVIDER_L1_CACHE_SET", new { Key = prefix + "zero", Entry = "x", Expiration = new { Type = Absolute, Duration = TimeSpan.Zero } });
        Assert.Equal("GENERIC", failed.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task L2_cache_sets_gets_expires_slides_increments_takes_and_removes_by_prefix()
    {
        // Same unique-prefix scheme as the L1 test, under l2test.
        string prefix = "l2test:" + Guid.NewGuid().ToString("N") + ":";
        await L2Set(prefix + "kept", "kept value", Absolute, 300);
        await L2Set(prefix + "short", "short value", Absolute, 1);
        // Sliding with a one-second window: the read below passes a 30-second SlidingRefresh,
        // which is what keeps this entry alive past the 1.5 second wait while the absolute
        // one-second entry is gone.
        await L2Set(prefix + "slide", "slide value", Sliding, 1);

        // L2 stores the string value itself, so Data is read as a string, unlike the JSON object
        // in L1.
        var hit = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_GET", new { Key = prefix + "kept" });
        Assert.Equal("kept value", hit.GetProperty("Data").GetString());
        var renewed = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_GET", new { Key = prefix + "slide", SlidingRefresh = TimeSpan.FromSeconds(30) });
        Assert.Equal("CACHE_HIT", renewed.GetProperty("SuccessCode").GetString());

        await Task.Delay(1500);
        var expired = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_GET", new { Key = prefix + "short" });
        Assert.Equal("CACHE_MISS", expired.GetProperty("ErrorCode").GetString());
        var slid = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_GET", new { Key = prefix + "slide" });
        Assert.Equal("slide value", slid.GetProperty("Data").GetString());

        // The first increment creates the counter at 5; the second sends no By and adds 1, giving
        // 6.
        await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_INCREMENT", new { Key = prefix + "count", By = 5 });
        var incremented = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_INCREMENT", new { Key = prefix + "count" });
        Assert.Equal(6, incremented.GetProperty("Data").GetInt64());
        // Get-and-delete returns the counter as the string "6"; the repeated call then misses,
        // which shows the first call also removed it.
        var taken = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_GET_AND_DELETE", new { Key = prefix + "count" });
        Assert.Equal("6", taken.GetProperty("Data").GetString());
        var takenAgain = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_GET_AND_DELETE", new { Key = prefix + "count" });
        Assert.Equal("CACHE_MISS", takenAgain.GetProperty("ErrorCode").GetString());

        var keys = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_LIST_CACHE_KEYS");
        // The listing stops at 1000 keys, and the full suite caches more than that.
        var listed = keys.GetProperty("Data").EnumerateArray().Select(k => k.GetString()).ToList();
        // This test's key may fall outside a full listing, so a listing of exactly 1000 also
        // passes; the raw listing is the failure message.
        Assert.True(listed.Contains(prefix + "kept") || listed.Count == 1000, keys.ToString());
        var stats = (await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_GET_CACHE_STATS")).GetProperty("Data");
        Assert.True(stats.GetProperty("IsConnected").GetBoolean());
        // At least two misses come from this test alone: the expired short entry and the second
        // get-and-delete.
        Assert.True(stats.GetProperty("Misses").GetInt64() >= 2);

        // Two keys still match the prefix, kept and slide, since short expired and count was
        // taken.
        var removed = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_REMOVE", new { Key = prefix, IsPrefix = true });
        Assert.Equal(2, removed.GetProperty("Data").GetInt64());
        var gone = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_GET", new { Key = prefix + "kept" });
        Assert.Equal("CACHE_MISS", gone.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Cache_actions_without_a_key_are_refused_before_reaching_the_store()
    {
        // A whitespace-only key is refused with PLEASE_PROVIDE_CACHE_KEY by both an L1 and an L2
        // action.
        foreach (string action in new[] { "OBROVIK_PROVIDER_L1_CACHE_SET", "OBROVIK_PROVIDER_L2_CACHE_INCREMENT" })
        {
            JsonElement refused = await host.RunAsRoot(action, new { Key = " " });
            Assert.Equal("PLEASE_PROVIDE_CACHE_KEY", refused.GetProperty("ErrorCode").GetString());
        }
    }

    /// <summary>
    /// Sets an L2 string entry with the given expiration type and lifetime in seconds and asserts
    /// CACHE_ENTRY_SET, so a failed set stops the test at once.
    /// </summary>
    private async Task L2Set(string key, string value, int type, int seconds)
    {
        var set = await host.RunAsRoot("OBROVIK_PROVIDER_L2_CACHE_SET", new
        {
            Key = key,
            Value = value,
            Expiration = new { Type = type, Duration = TimeSpan.FromSeconds(seconds) },
        });
        Assert.Equal("CACHE_ENTRY_SET", set.GetProperty("SuccessCode").GetString());
    }
}
