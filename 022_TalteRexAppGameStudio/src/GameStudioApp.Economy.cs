/*
 * Runs the earn, spend and wallet-migration endpoints of the game economy, each inside
 * RunGameClient with a device required, resolving the wallet owner and the game's economy rules
 * and then branching on a trimmed, lowercased Reason. Every payment or charge is tied to an Event
 * whose id comes from Key(call, …), and finding that Event by key is what turns a repeated request
 * into a no-op. Rewards all pass through Earn, which adds a per-day gems cap. Migration records
 * zero-amount Events under the same keys that rewards and skin purchases later look up, so
 * whatever a migration covers reads as already claimed or owned.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
    // ---------------- Earn ----------------

    public Task<APIResult> ClientClaimReward(object obj)
        => RunGameClient("CLIENT_CLAIM_REWARD", obj, DeviceNeed.Required, true, async call =>
        {
            var owner = await WalletOwner(call);
            var rules = Economy(call.Game);
            // Lowercasing here makes both the branch choice and every dedupe key case-insensitive,
            // which is also why the league period is uppercased again before its lookup.
            var reason = (call.Text("Reason") ?? "").Trim().ToLowerInvariant();

            // A per-player ceiling of 120 reward claims an hour, applied before any reason is
            // parsed, so invalid claims count against it too.
            Limit($"reward:{call.PlayerId:N}", 120, TimeSpan.FromHours(1));

            // A milestone is the highest tile of any run; a run that was lost still reached it.
            if (reason.StartsWith("milestone:", StringComparison.Ordinal))
            {
                // An unparseable milestone name gives null and is rejected as invalid data rather
                // than as unearned.
                var power = TilePower.ParseMilestone(reason["milestone:".Length..])
                    ?? throw Fail(Errors.DATA_NOT_VALID, "Reason");

                // TileEvidence maps each key, used below as a size, to the highest power reached
                // there; only the sizes that reached the claimed power are kept.
                var deepest = (await TileEvidence(call))
                    .Where(p => p.Value >= power).Select(p => p.Key).ToArray();
                if (deepest.Length == 0) throw Fail(Errors.REWARD_NOT_EARNED, "NO_EVIDENCE");

                // The claim pays the best reward among the qualifying sizes, once; if two sizes
                // qualify, the larger of their MilestoneRewardForPower values is paid.
                var gems = deepest.Max(size => rules.MilestoneRewardForPower(power, size));
                var milestone = "milestone:" + TilePower.MilestoneName(power);
                // Earn runs before the lower rungs are marked, so a claim refused by the daily cap
                // marks nothing, and a repeated claim that Earn reports as already claimed still
                // runs the loop.
                var earned = await Earn(call, owner, rules, milestone, rules.GemsPool, gems);

                // The lower rungs are recorded as claimed without paying them, so a skipped
                // rung cannot be claimed on its own later.
                for (var lower = EconomyLadder.FirstPower(rules.Settings); lower < power; lower++)
                {
                    var claim = "milestone:" + TilePower.MilestoneName(lower);
                    // A zero-amount Event under the same key Earn would build for that rung, so a
                    // later claim of that rung finds it and returns AlreadyClaimed with nothing
                    // paid.
                    await RecordEvent(call, Key(call, claim), "EARN", claim, rules.GemsPool, 0m);
                }
                return earned;
            }

            // A daily reward is one gift per calendar day, so the day is its dedupe key.
            if (reason == "daily")
            {
                // The date is formatted with the invariant culture so the key does not change with
                // server culture; the day boundary is whatever call.Now carries.
                var today = call.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The Event is recorded as "daily" but keyed "daily:<date>", so a second claim on
                // the same date finds the first one's key.
                return await Earn(call, owner, rules, reason, rules.GemsPool, rules.DailyGems, keyReason: "daily:" + today);
            }

            if (reason == "welcome")
            {
                // Stays a bare success when no welcome kind qualifies; otherwise the last Earn's
                // result is returned and earlier kinds' results are dropped.
                var result = Ok(Successes.REWARD_CLAIMED);
                foreach (var (kind, win) in rules.Welcome)
                    if (rules.PowerupKinds.Contains(kind, StringComparer.OrdinalIgnoreCase) && win > 0)
                        result = await Earn(call, owner, rules, reason, rules.PowerupPool(kind), win,
                            $"welcome:{kind}", countsAsGems: false);
                return result;
            }

            // Watching an ad is the one reward not tied to a finished game, so it is the one a
            // replayed request could repeat at will. The number of ads per day is held on the
            // rules as AdRefillsPerDay.
            if (reason.StartsWith("ad_refill:", StringComparison.Ordinal))
            {
                // The remainder is passed to PowerupPool unchecked here, so whatever that method
                // accepts names the pool.
                var powerup = reason["ad_refill:".Length..];

                // One ad buys one refill, so the dedupe key is the client's claim id: a device
                // that missed the response retries the same Event rather than buying a second
                // refill.
                var claim = GsJson.ToGuid(GsJson.Get(call.Input, "ClaimId"))
                    ?? Guid.NewGuid();
                var claimKey = "ad_refill:" + powerup + ":" + claim.ToString("N");

                // A day's cap, and a minimum gap between two ads, for a claim not yet paid.
                if (await EventByKey(Key(call, claimKey)) is null)
                {
                    Limit($"ad:{call.PlayerId:N}", rules.AdRefillsPerDay, TimeSpan.FromDays(1));
                    Limit($"ad-gap:{call.PlayerId:N}", 1, TimeSpan.FromSeconds(30));
                }

                return await Earn(call, owner, rules, reason, rules.PowerupPool(powerup),
                    rules.AdRefill, claimKey, countsAsGems: false);
            }

            // Null means the reason matched none of the progress-bound shapes, so it falls through
            // to invalid data.
            var levelReward = await ClaimLevelReward(call, owner, rules, reason);
            if (levelReward != null) return levelReward;

            throw Fail(Errors.DATA_NOT_VALID, "Reason");
        }, true);

    /// <summary>A reward bound to the player's progress — a level, a daily level, a streak
    /// gift, an unlock or a league rank — paid once the recorded evidence supports it.
    /// Null when the reason is none of these.</summary>
    private async Task<APIResult?> ClaimLevelReward(GameStudioApp.ClientCall call, Guid owner, EconomyRules rules, string reason)
    {
        // The list patterns below match on both the number of parts and the first part, so
        // "level:3:x" matches no case and returns null.
        var bits = reason.Split(':');
        switch (bits)
        {
            case [var quest, var id] when quest == "level":
            {
                // Non-numeric ids become -1, and a null from LevelGems rejects any number with no
                // configured reward.
                var number = GsJson.ToLong(id, -1);
                var gems = rules.LevelGems(number)
                    ?? throw Fail(Errors.DATA_NOT_VALID, "Reason");

                // Any level up to the furthest one the account ever reported is owed, and the
                // dedupe key is the level itself, so each one pays exactly once.
                var evidence = await LevelEvidenceOf(call, rules);
                if (evidence.MaxLevel < number) throw Fail(Errors.REWARD_NOT_EARNED, "NO_EVIDENCE");

                return await Earn(call, owner, rules, reason, rules.GemsPool, gems);
            }
            case [var quest, var id] when quest == "daily_level":
            {
                // A DailyLevelGems of zero or less turns daily-level rewards off entirely.
                if (rules.DailyLevelGems <= 0 || LevelEconomy.ParseDay(id) is not { } day)
                    throw Fail(Errors.DATA_NOT_VALID, "Reason");

                var evidence = await LevelEvidenceOf(call, rules);
                // The parsed day is turned back into text with DayText so it compares against
                // DailyDays in one canonical form.
                if (!evidence.DailyDays.Contains(LevelEconomy.DayText(day)))
                    throw Fail(Errors.REWARD_NOT_EARNED, "NO_EVIDENCE");

                return await Earn(call, owner, rules, reason, rules.GemsPool, rules.DailyLevelGems);
            }
            // A streak gift needs every day of the run to have been played.
            case [var quest, var id, var milestone] when quest == "streak_gift":
            {
                // A non-numeric length becomes -1; lengths longer than StreakCycle, or without a
                // configured gift, are rejected before any evidence is read.
                var days = GsJson.ToInt(milestone, -1);
                if (LevelEconomy.ParseDay(id) is not { } day
                    || days > rules.StreakCycle || !rules.StreakGifts.TryGetValue(days, out var gems))
                    throw Fail(Errors.DATA_NOT_VALID, "Reason");

                var evidence = await LevelEvidenceOf(call, rules);
                // Covers checks LiveDays against the run of the given number of days tied to the
                // parsed day.
                if (!LevelEconomy.Covers(evidence.LiveDays, day, days))
                    throw Fail(Errors.REWARD_NOT_EARNED, "NO_EVIDENCE");

                return await Earn(call, owner, rules, reason, rules.GemsPool, gems);
            }
            case [var quest, var kind] when quest == "unlock":
                {
                    // An unlock pays its powerup once the level that opens it is reached.
                    if (rules.Unlock(kind) is not { } unlock)
                        throw Fail(Errors.DATA_NOT_VALID, "Reason");
                    var (levelUnlock, levelGems) = unlock;

                    var evidence = await LevelEvidenceOf(call, rules);
                    if (evidence.MaxLevel < levelUnlock) throw Fail(Errors.REWARD_NOT_EARNED, "NO_EVIDENCE");

                    // Unlock rewards are powerups, so they stay out of the gems cap.
                    return await Earn(call, owner, rules, reason, rules.PowerupPool(kind), levelGems, countsAsGems: false);
                }
            // A league rank pays once, when the league closes and the standing is final.
            case [var quest, var league, var period] when quest == "league":
            {
                // League and period come lowercased from the reason; the period is uppercased for
                // the stored PeriodKey, while the league is matched as sent.
                var entry = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES",
                    Eq("Game", call.Game.Id), Eq("League", league),
                    Eq("PeriodKey", period.ToUpperInvariant()), Eq("Player", call.PlayerId));

                // Only a settled entry pays its Gems; for example, an entry with no SettledAt
                // yields 0 and the NOT_SETTLED refusal, as does a settled entry holding 0 gems,
                // while no entry at all gives NO_EVIDENCE.
                var gems = entry != null && GsJson.Get(entry, "SettledAt") != null
                    ? GsJson.ToInt(GsJson.Get(entry, "Gems"), 0) : 0;
                if (gems <= 0) throw Fail(Errors.REWARD_NOT_EARNED, entry == null ? "NO_EVIDENCE" : "NOT_SETTLED");

                return await Earn(call, owner, rules, reason, rules.GemsPool, gems);
            }
            default:
                return null;
        }
    }

    /// <summary>Pays a reward. The Event id is the dedupe key: a retried request, or one
    /// resent after a lost response, finds its own Event and pays nothing twice.</summary>
    /// <param name="keyReason">The dedupe key's reason, when it differs from the recorded
    /// <paramref name="reason"/> — a daily gift is recorded as "daily" but keyed by its
    /// date.</param>
    private async Task<APIResult> Earn(GameStudioApp.ClientCall call, Guid owner, EconomyRules rules,
        string reason, string pool, decimal amount, string? keyReason = null, bool countsAsGems = true)
    {
        // The key is built from keyReason when given, so the recorded reason and the dedupe key
        // can differ.
        var key = Key(call, keyReason ?? reason);
        // A found Event short-circuits with Amount 0 and the pool's current balance, before the
        // daily cap is checked.
        if (await EventByKey(key) is not null)
            return Ok(Successes.REWARD_CLAIMED, new()
            {
                ["Reason"] = reason, ["Pool"] = pool, ["Amount"] = 0, ["AlreadyClaimed"] = true,
                ["Balance"] = await Balance(owner, pool)
            });

        // A total per day, not per claim: the farm is many cheap claims rather than one big
        // one. Powerup pools are not counted — the cap is about Gems.
        if (countsAsGems && rules.MaxGemsPerDayFromRewards > 0)
        {
            // Only EARN Events in the gems pool dated today count; an unreadable OccurredAt falls
            // back to MinValue and is left out, and MIGRATE Events never count.
            var today = call.Now.Date;
            var earnedToday = (await EventsOf(call))
                .Where(e => Text(e, "Kind") == "EARN" && Text(e, "Pool") == rules.GemsPool
                    && (GsJson.ToDate(GsJson.Get(e, "OccurredAt")) ?? DateTime.MinValue) >= today)
                .Sum(e => GsJson.ToDecimal(GsJson.Get(e, "Amount")) ?? 0m);
            // The cap includes this claim: with a cap of 100 and 80 earned today, a 20-gem claim
            // passes (exactly 100) and a 30-gem claim is refused.
            if (earnedToday + amount > rules.MaxGemsPerDayFromRewards)
                throw Fail(Errors.REWARD_NOT_EARNED, "DAILY_CAP");
        }

        // The deposit carries the same key as the Event; the Event is recorded after it, with the
        // returned balance, and is what later requests find.
        var balance = await Deposit(owner, pool, amount, "GameReward", key, reason);
        await RecordEvent(call, key, "EARN", reason, pool, amount, balance);
        return Ok(Successes.REWARD_CLAIMED, new()
        {
            ["Reason"] = reason, ["Pool"] = pool, ["Amount"] = amount, ["AlreadyClaimed"] = false,
            ["Balance"] = balance
        });
    }

    // ---------------- Spend ----------------

    public Task<APIResult> ClientSpend(object obj)
        => RunGameClient("CLIENT_SPEND", obj, DeviceNeed.Required, true, async call =>
        {
            var owner = await WalletOwner(call);
            var rules = Economy(call.Game);
            var reason = (call.Text("Reason") ?? "").Trim().ToLowerInvariant();
            // Unlike the ad claim id, a SpendId is required, because without it a retried spend
            // could not be recognised.
            var spendId = GsJson.ToGuid(GsJson.Get(call.Input, "SpendId"))
                ?? throw Fail(Errors.DATA_NOT_VALID, "SpendId");
            var key = Key(call, $"spend:{spendId:N}");

            // A hard ceiling: spends are a handful per game, so this only ever bounds a forgery.
            Limit($"spend:{call.PlayerId:N}", 240, TimeSpan.FromHours(1));

            // A spend already booked is reported as done rather than run twice — the second
            // one would charge again, or fail to afford.
            if (await EventByKey(key) is { } prior)
                return Ok(Successes.SPENT, new()
                {
                    ["Reason"] = Text(prior, "Reason"),
                    ["AlreadyDone"] = true
                });

            // A skin or item is bought once: an earlier Event with the same reason means it
            // is already owned.
            async Task<bool> Owned() => (await EventsOf(call)).Any(e => Text(e, "Reason") == reason);

            APIResult AlreadyOwned() => Ok(Successes.SPENT, new()
            {
                ["Reason"] = reason,
                ["AlreadyOwned"] = true
            });

            // Deducts from the gems pool, then records the SPEND with the balance Deduct returned.
            async Task<APIResult> PayGems(decimal price)
            {
                var gems = await Deduct(owner, rules.GemsPool, price, "GamePurchase", key, reason);
                await RecordEvent(call, key, "SPEND", reason, rules.GemsPool, price, gems);
                return Ok(Successes.SPENT, new() { ["Reason"] = reason, ["Gems"] = gems });
            }

            switch (reason.Split(':'))
            {
                case ["buy", "skin", var skin]:
                {
                    if (await Owned()) return AlreadyOwned();
                    var price = rules.Price("skin", skin) ?? throw Fail(Errors.DATA_NOT_VALID, "Reason");
                    return await PayGems(price);
                }
                // Powerups are consumable, so there is no ownership check; each purchase with a
                // new SpendId buys one more.
                case ["buy", "powerup", var kind]:
                {
                    var price = rules.Price("powerup", kind) ?? throw Fail(Errors.DATA_NOT_VALID, "Reason");
                    var pool = rules.PowerupPool(kind);
                    var gems = await Deduct(owner, rules.GemsPool, price, "GamePurchase", key, reason);
                    await RecordEvent(call, key, "SPEND", reason, rules.GemsPool, price, gems);
                    // The item deposit takes key + ":item" so its ledger key differs from the gems
                    // deduction's key.
                    var count = await Deposit(owner, pool, 1m, "GamePurchase", key + ":item", reason);
                    return Ok(Successes.SPENT, new() { ["Reason"] = reason, ["Gems"] = gems, ["Count"] = count });
                }
                case ["buy", "item", var item]:
                {
                    if (await Owned()) return AlreadyOwned();
                    var price = rules.Price("item", item) ?? throw Fail(Errors.DATA_NOT_VALID, "Reason");
                    return await PayGems(price);
                }
                case ["use", "powerup", var kind]:
                {
                    var pool = rules.PowerupPool(kind);
                    // Using a powerup takes one from its own pool and touches no gems.
                    var count = await Deduct(owner, pool, 1m, "GameUse", key, reason);
                    await RecordEvent(call, key, "SPEND", reason, pool, 1m, count);
                    return Ok(Successes.SPENT, new() { ["Reason"] = reason, ["Count"] = count });
                }
                // Matches only the two-part "buy:life"; PriceNumber gives null when no life price
                // is set.
                case ["buy", "life"]:
                {
                    var price = rules.PriceNumber("life") ?? throw Fail(Errors.DATA_NOT_VALID, "Reason");
                    return await PayGems(price);
                }
                // A continue's price rises with each one taken; past the list's end the last
                // price holds.
                case ["continue", var step]:
                {
                    // The continue prices are read straight from Settings; a missing or non-list
                    // entry becomes an empty list and is rejected below.
                    var prices = GsJson.Get(GsJson.Map(GsJson.Get(rules.Settings, "Prices")), "continue") as List<object>
                        ?? new List<object>();
                    var index = GsJson.ToInt(step, -1);
                    if (index < 0 || prices.Count == 0) throw Fail(Errors.DATA_NOT_VALID, "Reason");
                    // With prices [10, 20, 40], step 0 costs 10 and step 5 costs prices[min(5, 2)]
                    // = 40.
                    var price = GsJson.ToDecimal(prices[Math.Min(index, prices.Count - 1)])
                        ?? throw Fail(Errors.DATA_NOT_VALID, "Reason");
                    return await PayGems(price);
                }
                default:
                    throw Fail(Errors.DATA_NOT_VALID, "Reason");
            }
        }, true);

    public Task<APIResult> ClientMigrateLocalWallet(object obj)
        => RunGameClient("CLIENT_MIGRATE_LOCAL_WALLET", obj, DeviceNeed.Required, true, async call =>
        {
            var owner = await WalletOwner(call);
            var rules = Economy(call.Game);
            // This marker's Event is the once-only flag, and its text prefixes every key the
            // migration writes.
            var marker = Key(call, "migrate");

            // One migration per player per game.
            if (await EventByKey(marker) is not null)
                return Ok(Successes.WALLET_MIGRATED, new() { ["AlreadyMigrated"] = true });

            // What the local wallet claims is capped by what the account's own history
            // justifies: its milestones at their reward value, its level rewards, and one
            // daily gift for every day the account has existed.
            var created = GsJson.ToDate(GsJson.Get(call.Player, "CreatedOn")) ?? call.Now;
            // Whole days rounded up, at least one: an account 36 hours old counts 2 days, and one
            // without CreatedOn counts 1.
            var days = Math.Max(1, (int)Math.Ceiling((call.Now - created).TotalDays));

            var evidence = await TileEvidence(call);
            var milestoneGems = 0m;
            var topPower = evidence.Count == 0 ? 0 : evidence.Values.Max();
            for (var power = EconomyLadder.FirstPower(rules.Settings); power <= topPower; power++)
            {
                var reached = power;
                // Each rung from the first power to the top one adds its best reward over the
                // sizes that reached it, so reaching power 7 from a first power of 3 justifies the
                // rewards of rungs 3 through 7.
                milestoneGems += evidence.Where(p => p.Value >= reached)
                    .Select(p => rules.MilestoneRewardForPower(reached, p.Key))
                    .DefaultIfEmpty(0).Max();

                // The milestones it covers are marked as claimed, so they are not paid again.
                var claim = "milestone:" + TilePower.MilestoneName(power);
                // These carry the same keys a milestone claim would build, so claiming any of
                // these rungs later returns AlreadyClaimed.
                await RecordEvent(call, Key(call, claim), "MIGRATE", claim, rules.GemsPool, 0m);
            }
            // The level-reward total from SettleLevelRewards is added into the justified gems
            // below.
            var levelGems = await SettleLevelRewards(call, rules);

            // ---- Gems ----
            var claimedGems = Math.Max(0m, GsJson.ToDecimal(GsJson.Get(call.Input, "Gems")) ?? 0m);
            // For example, 50 milestone gems, 30 level gems, 5 daily gems and 2 days justify 90; a
            // claim of 120 moves 90 and records 30 as rejected.
            var justified = milestoneGems + levelGems + rules.DailyGems * days;
            var gems = Math.Min(claimedGems, justified);
            var result = new Dictionary<string, object?>
            {
                ["Gems"] = gems,
                ["GemsRejected"] = claimedGems - gems
            };
            if (gems > 0)
            {
                var balance = await Deposit(owner, rules.GemsPool, gems, "GameMigration", marker + ":gems", "migrate");
                await RecordEvent(call, marker + ":gems", "MIGRATE", "migrate", rules.GemsPool, gems, balance);
            }
            if (claimedGems > gems)
                await RecordEvent(call, marker + ":gems:rejected", "MIGRATE_REJECTED", "migrate", rules.GemsPool, claimedGems - gems);

            // ---- Powerups (fixed kinds) ----
            // Each kind is capped by the welcome gift, the ads the account could have watched,
            // and what the justified gems could have bought.
            var powerups = GsJson.Map(GsJson.Get(call.Input, "Powerups"));
            var welcome = rules.Welcome;
            var moved = new Dictionary<string, object?>();
            var spare = justified - gems;
            foreach (var kind in rules.PowerupKinds)
            {
                var claimed = Math.Max(0m, GsJson.ToDecimal(GsJson.Get(powerups, kind)) ?? 0m);
                // Each kind is credited with as many as the justified gems left after the gems
                // moved and the kinds before it could buy: 90 justified, 40 moved, price 25 gives 2.
                var bought = rules.Price("powerup", kind) is { } price && price > 0
                    ? Math.Floor(spare / price)
                    : 0m;
                // The cap is the welcome gift, plus every ad refill the account's days allowed,
                // plus the bought count.
                var cap = welcome.GetValueOrDefault(kind) + rules.AdRefill * rules.AdRefillsPerDay * days + bought;
                var amount = Math.Min(claimed, cap);
                moved[kind] = amount;
                var fromGems = Math.Max(0m, amount - (cap - bought));
                if (fromGems > 0) spare -= fromGems * rules.Price("powerup", kind)!.Value;

                var pool = rules.PowerupPool(kind);
                if (amount > 0)
                {
                    var count = await Deposit(owner, pool, amount, "GameMigration", marker + ":" + kind, "migrate");
                    await RecordEvent(call, marker + ":" + kind, "MIGRATE", "migrate", pool, amount, count);
                }
                if (claimed > amount)
                    await RecordEvent(call, marker + ":" + kind + ":rejected", "MIGRATE_REJECTED", "migrate", pool, claimed - amount);

                // The welcome gift is part of what moved, so it is not paid again.
                await RecordEvent(call, Key(call, "welcome:" + kind), "MIGRATE", "welcome", pool, 0m);
            }
            result["Powerups"] = moved;

            // ---- Unlocks (skin kinds the games hold) ----
            // Like the powerups, skins are capped by what the justified gems left could have
            // bought, in the order they are listed.
            var unlocks = (GsJson.Get(call.Input, "Unlocks") as IEnumerable<object> ?? Array.Empty<object>())
                .Select(u => GsJson.ToText(u))
                .Where(s => s != null && rules.Price("skin", s).HasValue)
                .Select(s => s!.ToLowerInvariant())
                .Distinct()
                .Where(s => rules.Price("skin", s)!.Value <= spare && (spare -= rules.Price("skin", s)!.Value) >= 0)
                .ToList();
            foreach (var unlock in unlocks)
                await RecordEvent(call, marker + ":skin:" + unlock, "MIGRATE", "buy:skin:" + unlock, rules.GemsPool, 0m);
            result["Unlocks"] = unlocks;

            // The marker is written last, so the AlreadyMigrated check at the top trips only once
            // every step above has run.
            await RecordEvent(call, marker, "MIGRATE", "migrate", rules.GemsPool, 0m);
            return Ok(Successes.WALLET_MIGRATED, result);
        }, true);
}
