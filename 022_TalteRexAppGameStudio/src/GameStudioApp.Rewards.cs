/*
 * Settles a game's rewards from server-side evidence, reports a game's economy events by day, lets
 * staff grant capped amounts to linked accounts, issues and renames anonymous device identities,
 * and schedules and runs maintenance jobs. Client methods run inside RunGameClient and staff
 * methods inside RunStaff or RunAdmin. Each rejects bad input by throwing the result of Fail, so a
 * failed check ends the request. Every reward or grant carries an idempotency key built from the
 * event, and grants also use the game and player in that key. Registration and rename share
 * NamePolicy checks and per-key Limit budgets, and both write the resulting identity back onto the
 * call so later work in the same request sees it. Background jobs are registered once per process
 * on a retry loop, and the daily roll-up lists every game under the system data scope before
 * working inside each game's organization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
    /// <summary>
    /// The one rule for economy: rewards are granted by the server on real
    /// evidence, and each event is recorded with an idempotency key so a replay
    /// can never grant twice.
    /// </summary>
    private async Task<decimal> SettleLevelRewards(ClientCall call, EconomyRules rules)
    {
        // Pairs are collected first. The key doubles as the recorded reason and feeds Key, so the
        // same level or day always maps to the same key.
        var earned = new List<(string Key, decimal Amount)>();

        // Evidence is loaded only when some level, daily or streak rule can pay. A game with none
        // of them skips that read and settles league prizes alone.
        if (rules.LevelIds.Any() || rules.DailyLevelGems > 0 || rules.StreakGifts.Count > 0)
        {
            var evidence = await LevelEvidenceOf(call, rules);
            // Every configured level at or below the highest proven level earns. With LevelIds 1,
            // 2 and 5 and MaxLevel 3, keys level:1 and level:2 are produced and level 5 waits. A
            // level with no configured amount yields 0.
            foreach (var id in rules.LevelIds.Where(id => id <= evidence.MaxLevel))
                earned.Add(($"level:{id}", rules.LevelGems(id) ?? 0M));

            if (rules.DailyLevelGems > 0)
                earned.AddRange(evidence.DailyDays.Select(day => ($"daily_level:{day}", rules.DailyLevelGems)));

            var gifts = rules.StreakGifts;
            // Each justified gift is keyed by its streak's start day and the gift day. A later
            // streak reaching the same gift day therefore gets a different key from an earlier
            // one.
            foreach (var (start, day) in LevelEconomy.GiftsJustified(
                evidence.LiveDays, gifts.Keys, rules.StreakCycle))
                earned.Add(($"streak_gift:{LevelEconomy.DayText(start)}:{day}", gifts[day]));
        }

        // League prizes settle on the same ledger with the same replay guard.
        earned.AddRange(await LeagueGemsOf(call));

        // The returned total sums every earned amount, league prizes included.
        var total = 0M;
        foreach (var (key, amount) in earned)
        {
            total += amount;
            // The call-scoped key built by Key is passed first, with the plain key as the reason
            // alongside it.
            await RecordEvent(call, Key(call, key), "MIGRATE", key, rules.GemsPool, 0);
        }
        return total;
    }

    /// <summary>
    /// Read-only economy overview for one game: what was earned per day, kind,
    /// reason and pool over a recent window, read from the economy events.
    /// </summary>
    public Task<APIResult> GetEconomy(object obj) =>
        RunStaff("GET_ECONOMY", obj, async call =>
        {
            // The game is resolved through RequireOwnGame before any events are read, and its row
            // id then filters the query.
            var game = await RequireOwnGame(call, call.Text("Game"));
            // The window defaults to LeagueResultsShown days and is clamped to 1..60, so 0 or a
            // negative value becomes 1 and 90 becomes 60.
            var days = System.Math.Clamp(GsJson.ToInt(GsJson.Get(call.Input, "Days"), LeagueResultsShown), 1, 60);
            // The window includes today. With days = 7 on UTC date D, since is D minus 6 days,
            // giving seven calendar days; the tick subtracted below makes GreaterThan include
            // since's midnight.
            var since = DateTime.UtcNow.Date.AddDays(-days + 1);
            // Bounded read with an explicit Truncated signal.
            var rows = await Query("OBROVIK_APP_GAME_STUDIO_ECONOMY_EVENTS",
                new List<DatabaseQuerySearchItem>
                {
                    Eq("Game", RowId(game)),
                    Cmp("OccurredAt", AttributeCondition.GreaterThan, since.AddTicks(-1))
                },
                new SelectSettings { Page = 1, PageSize = 20000, OrderBy = "OccurredAt" });

            // Rows group by UTC calendar day as yyyy-MM-dd text, which sorts ordinally in date
            // order, and a row without a readable OccurredAt lands in the since day. Within a day,
            // rows group by kind, reason family and pool, with a missing Amount counted as 0.
            var byDay = rows.GroupBy(
                    r => (GsJson.ToDate(GsJson.Get(r, "OccurredAt")) ?? since).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new Dictionary<string, object?>
                {
                    ["Day"] = g.Key,
                    ["Rows"] = g.GroupBy(r => (Kind: Text(r, "Kind"), Reason: ReasonGroup(Text(r, "Reason")), Pool: Text(r, "Pool")))
                        .Select(x => new Dictionary<string, object?>
                        {
                            ["Kind"] = x.Key.Kind, ["Reason"] = x.Key.Reason, ["Pool"] = x.Key.Pool,
                            ["Count"] = x.Count(),
                            ["Amount"] = x.Sum(r => GsJson.ToDecimal(GsJson.Get(r, "Amount")) ?? 0)
                        }).ToList()
                }).ToList();
            // Truncated is set when the read filled the whole 20000-row page, because more
            // matching events may then exist and the totals may be short.
            return Ok(Successes.ECONOMY_LOADED, new Dictionary<string, object?>
            {
                ["Since"] = since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["Days"] = byDay,
                ["Truncated"] = rows.Count >= 20000
            });
        });

    /// <summary>
    /// Buckets reasons by family: reasons carry unique keys (level:3,
    /// milestone:20, ad_refill:league-final:2:abc...), so the prefix before the
    /// first variable part groups without changing the stored data.
    /// </summary>
    private static string ReasonGroup(string? reason)
    {
        // A null reason is treated as empty and returned as an empty group.
        var r = reason ?? "";
        // Milestone reasons carry their threshold as the second segment
        // (milestone:20:1724700000), so the family is the event type.
        if (r.StartsWith("milestone:", System.StringComparison.Ordinal)) return "milestone";
        // With two or more segments, the family is the first two. For example, level:3 stays
        // level:3 and ad_refill:league-final:2:abc becomes ad_refill:league-final, while a reason
        // with no colon is returned whole.
        var parts = r.Split(':');
        return parts.Length >= 3 && parts[0] != "ad_refill"
            ? parts[0] + ":" + parts[1]
            : parts.Length >= 2 ? parts[0] + ":" + parts[1] : r;
    }

    /// <summary>
    /// Grants a bounded amount (at most 100000) to a player's linked account,
    /// with a required reason, and records the grant and its economy event.
    /// </summary>
    public Task<APIResult> AdminGrant(object obj) =>
        RunAdmin("ADMIN_GRANT", obj, async call =>
        {
            // RequireOwnPlayer yields both the game row and the player row for the requested
            // player.
            var (gameRow, player) = await RequireOwnPlayer(call);
            var game = ToGameInfo(gameRow);
            var rules = Economy(game);
            // A grant needs a profile carrying a User id, so an unlinked player is refused with
            // ACCOUNT_REQUIRED.
            var profile = await ProfileOf(player) ?? throw Fail(Errors.ACCOUNT_REQUIRED);
            if (Uuid(profile, "User") is not Guid owner) throw Fail(Errors.ACCOUNT_REQUIRED);

            // The pool defaults to gems; any other name is lowercased and mapped through
            // PowerupPool.
            var poolName = (call.Text("Pool") ?? "gems").ToLowerInvariant();
            var pool = poolName == "gems" ? rules.GemsPool : rules.PowerupPool(poolName);
            var amount = GsJson.ToDecimal(GsJson.Get(call.Input, "Amount"))
                ?? throw Fail(Errors.DATA_NOT_VALID, "Amount");
            // Amount must lie in (0, 100000]. Zero, negatives and 100000.01 are rejected, while
            // 100000 is allowed.
            if (amount <= 0 || amount > 100000m) throw Fail(Errors.DATA_NOT_VALID, "Amount");
            // The reason is required and is clipped to 200 characters.
            var reason = Clip(call.Text("Reason"), 200) ?? throw Fail(Errors.DATA_NOT_VALID, "Reason");
            var playerId = Uuid(player, "PlayerId")!.Value;

            // The grant row is written first so its new id can form the idempotency key. As a
            // result, each grant deposits under its own key.
            var grantId = await Insert("OBROVIK_APP_GAME_STUDIO_ECONOMY_GRANTS", new Dictionary<string, object?>
            {
                ["Organization"] = call.Organization, ["Game"] = game.Id,
                ["Player"] = playerId, ["Amount"] = amount, ["Pool"] = pool,
                ["Reason"] = reason, ["GrantedBy"] = call.UserId
            }, call.UserId);

            // The N format prints each Guid as 32 hex digits without hyphens.
            var idem = $"gs:{game.Code}:{playerId:N}:grant:{grantId:N}";
            // Deposit returns the balance after crediting, which is stored on the event and
            // returned to the caller.
            var balance = await Deposit(owner, pool, amount, "GameGrant", idem, reason);
            // The event reuses the deposit key as both idempotency key and ledger reference, tying
            // it to that ledger entry.
            await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_ECONOMY_EVENTS", new Dictionary<string, object?>
            {
                ["IdempotencyKey"] = idem, ["Game"] = game.Id, ["Player"] = playerId,
                ["Kind"] = "GRANT", ["Reason"] = "grant", ["Pool"] = pool,
                ["Amount"] = amount, ["BalanceAfter"] = balance, ["LedgerRef"] = idem,
                ["OccurredAt"] = DateTime.UtcNow
            });

            // The audit entry records pool and amount as the new value, together with the grant
            // reason.
            await Audit(call, game.Id, "ADMIN_GRANT", playerId.ToString(), null, new { Pool = pool, Amount = amount }, reason);
            return Ok(Successes.GRANTED, new Dictionary<string, object?>
            {
                ["Pool"] = pool, ["Amount"] = amount, ["Balance"] = balance
            });
        });

    /// <summary>
    /// Anonymous-first device identity. Issues a name and a device token
    /// (stored hashed) to an unknown device; a known device just gets its
    /// identity back.
    /// </summary>
    public Task<APIResult> ClientRegisterDevice(object obj) =>
        RunGameClient("CLIENT_REGISTER_DEVICE", obj, DeviceNeed.Optional, true, async call =>
        {
            // A missing key becomes empty and so fails the 8 to 128 length check.
            var deviceKey = call.Text("DeviceKey") ?? "";
            if (deviceKey.Length < 8 || deviceKey.Length > 128) throw Fail(Errors.DATA_NOT_VALID, "DeviceKey");

            // A device already resolved for this call with the same key gets its identity back. It
            // receives no new token and spends no registration budget.
            if (call.Device is not null && call.Player is not null &&
                Text(call.Device, "DeviceKey") == deviceKey)
                return Ok(Successes.DEVICE_REGISTERED, IdentityView(call, null, await ProfileOf(call.Player)));

            // Only a new device spends the address budget.
            Limit($"reg:{call.Key.Id:N}:{call.ClientIp}",
                call.Game.SettingInt("RegistrationsPerHourPerAddress", 20), System.TimeSpan.FromHours(1));

            // A chosen name at registration is checked against the name policy
            // but not counted against the rename budget.
            var chosen = call.Text("DisplayName");
            if (chosen is not null)
            {
                // Check returns either a normalized name or null with a reason. The normalized
                // form is what gets stored.
                var (normalized, nameReason) = NamePolicy.Check(chosen, call.Game.SettingList("NameBlocklist"));
                if (normalized is null) throw Fail(Errors.NAME_NOT_VALID, nameReason ?? "");
                chosen = normalized;
            }

            // The player id is fixed before the insert loop, so retries keep the same id and only
            // the name changes.
            var playerId = Guid.NewGuid();
            var player = new Dictionary<string, object?>
            {
                ["Game"] = call.Game.Id, ["PlayerId"] = playerId, ["Status"] = "ACTIVE",
                ["Platform"] = call.Platform, ["LastSeenAt"] = call.Now
            };

            Guid? playerRow = null;
            // Up to five inserts are tried. A unique clash on a generated guest name draws a fresh
            // one in the next round.
            for (var attempt = 0; attempt < 5 && playerRow is null; attempt++)
            {
                var name = chosen ?? NamePolicy.GuestName();
                player["DisplayName"] = name;
                player["NameLower"] = NamePolicy.Lower(name);
                playerRow = await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_PLAYERS", player);
                // A chosen name is not retried, so its first clash fails with NAME_TAKEN.
                if (playerRow == null && chosen != null) throw Fail(Errors.NAME_TAKEN);
            }

            // Five clashing guest names in a row end in SAVE_FAILED.
            if (playerRow == null) throw Fail(Errors.SAVE_FAILED, "Player");

            // The plain token leaves the server only in this response; the device row keeps just
            // its hash.
            var token = Secrets.NewDeviceToken();
            var deviceId = await Insert("OBROVIK_APP_GAME_STUDIO_DEVICES", new Dictionary<string, object?>
            {
                ["Player"] = playerId, ["ClientKey"] = call.Key.Id, ["DeviceKey"] = deviceKey,
                ["TokenHash"] = Secrets.Hash(token), ["Platform"] = call.Platform,
                ["ClientVersion"] = call.ClientVersion, ["Name"] = Clip(call.Text("DeviceName"), 64),
                ["LastSeenAt"] = call.Now
            });

            // Record the new identity on the call so entries from the same
            // request attribute to it.
            call.Player = new Dictionary<string, object?>(player) { ["Id"] = playerRow.Value };
            // The device entry on the call carries only its id.
            call.Device = new Dictionary<string, object?> { ["Id"] = deviceId };

            return Ok(Successes.DEVICE_REGISTERED, IdentityView(call, token));
        }, true);

    /// <summary>
    /// Applies a rename — only when the name actually changed, so a save that
    /// echoes the same name spends nothing from the rename budget. A linked
    /// player is renamed through its profile; score and league rows follow the
    /// new name.
    /// </summary>
    public Task<APIResult> ClientUpdateMe(object obj) =>
        RunGameClient("CLIENT_UPDATE_ME", obj, DeviceNeed.Required, true, async call =>
        {
            // With no DisplayName there is nothing to change, so the current identity is returned.
            var requested = call.Text("DisplayName");
            if (requested is null)
                return Ok(Successes.PLAYER_UPDATED, IdentityView(call, null, await ProfileOf(call.Player)));

            var (name, nameReason) = NamePolicy.Check(requested, call.Game.SettingList("NameBlocklist"));
            if (name is null) throw Fail(Errors.NAME_NOT_VALID, nameReason ?? "");
            // The comparison uses the normalized name, so input that normalizes to the stored name
            // spends nothing.
            if (name == Text(call.Player!, "DisplayName"))
                return Ok(Successes.PLAYER_UPDATED, IdentityView(call, null, await ProfileOf(call.Player)));

            // The rename budget is keyed by player and defaults to five per day. It is taken only
            // after the name has passed validation.
            Limit($"rename:{call.PlayerId:N}",
                call.Game.SettingInt("RenamesPerDay", 5), System.TimeSpan.FromDays(1));

            // A player with a Profile is renamed through RenameLinked; only an unlinked player's
            // own row is updated here.
            if (Uuid(call.Player!, "Profile") is not null)
                await RenameLinked(call, name);
            else
            {
                try
                {
                    await Update("OBROVIK_APP_GAME_STUDIO_PLAYERS", RowId(call.Player!), new Dictionary<string, object?>
                    {
                        ["DisplayName"] = name, ["NameLower"] = NamePolicy.Lower(name)
                    });
                }
                catch (GameStudioResultException e) when (IsUniqueViolation(e.Result))
                {
                    // A unique violation on the player row is reported as NAME_TAKEN rather than
                    // as a save error.
                    throw Fail(Errors.NAME_TAKEN);
                }
            }

            // The in-memory player row is updated so IdentityView below reports the new name.
            call.Player!["DisplayName"] = name;
            // Score and league rows carry their own copy of the display name, so every row for
            // this player is rewritten.
            await UpdateWhere("OBROVIK_APP_GAME_STUDIO_SCORES", new List<DatabaseQuerySearchItem> { Eq("Player", call.PlayerId) },
                new Dictionary<string, object?> { ["DisplayName"] = name });
            await UpdateWhere("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", new List<DatabaseQuerySearchItem> { Eq("Player", call.PlayerId) },
                new Dictionary<string, object?> { ["DisplayName"] = name });

            return Ok(Successes.PLAYER_UPDATED, IdentityView(call, null, await ProfileOf(call.Player)));
        }, true);

    /// <summary>
    /// The device identity as its clients read it, with the profile when one
    /// is given.
    /// </summary>
    private static Dictionary<string, object?> IdentityView(
        ClientCall call, string? token, Dictionary<string, object?>? profile = null)
    {
        // Requires call.Player to be set; registration fills it in before calling.
        var row = call.Player!;
        // Status falls back to ACTIVE when the row has none, Linked is true once the row has a
        // Profile, and DeviceToken is null except at registration.
        return new Dictionary<string, object?>
        {
            ["PlayerId"] = call.PlayerId,
            ["DisplayName"] = Text(row, "DisplayName"),
            ["Status"] = Text(row, "Status") ?? "ACTIVE",
            ["Linked"] = Uuid(row, "Profile") != null,
            ["DeviceToken"] = token,
            ["Game"] = call.Game.Code,
            ["Profile"] = profile == null ? null : ProfileView(profile)
        };
    }

    /// <summary>
    /// Registers the recurring jobs with the background-jobs provider once per
    /// process, retrying while the provider is not yet available.
    /// </summary>
    private void StartJobRegistration()
    {
        // Exchange returns the old flag, so only the first caller sees 0 and continues; later
        // calls return at once.
        if (Interlocked.Exchange(ref _jobRegistrationStarted, 1) == 1) return;
        // The cron times are 03:00 daily for the roll-up, 03:30 daily for pruning, and minute 5 of
        // every hour for period close, all logged as UTC.
        var jobs = new[]
        {
            (Name: "GameStudio.DailyRollup", Action: "OBROVIK_APP_GAME_STUDIO_RUN_DAILY_ROLLUP_JOB", Cron: "0 3 * * *"),
            (Name: "GameStudio.Prune", Action: "OBROVIK_APP_GAME_STUDIO_RUN_PRUNE_JOB", Cron: "30 3 * * *"),
            (Name: "GameStudio.PeriodClose", Action: "OBROVIK_APP_GAME_STUDIO_RUN_PERIOD_CLOSE_JOB", Cron: "5 * * * *")
        };
        // Registration runs detached so the caller is not held, and the returned task is
        // discarded.
        _ = Task.Run(async () =>
        {
            var pending = jobs.ToList();
            for (var attempt = 1; attempt <= 20 && pending.Count > 0; attempt++)
            {
                // The loop waits 10 seconds before the first try and 30 before each later one, so
                // twenty attempts span 10 + 19 × 30 = 580 seconds.
                await Task.Delay(System.TimeSpan.FromSeconds(attempt == 1 ? 10 : 30));
                // A copy is iterated so that removing a registered job does not alter the list
                // being enumerated.
                foreach (var job in pending.ToList())
                    try
                    {
                        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = RegisterRecurringAction,
                            Data = new RunReccuringBackgoundJobModel
                            {
                                JobName = job.Name, Cron = job.Cron,
                                ActionRequest = new TalteRexComponentActionRequest { Action = job.Action, Data = new Dictionary<string, object?>() }
                            }
                        }, null);
                        // A job stays pending until the provider reports success.
                        if (result?.Success == true)
                        {
                            pending.Remove(job);
                            _logger.LogInformation("[GameStudio] Job {Job} registered ({Cron}, UTC)", job.Name, job.Cron);
                        }
                    }
                    catch (Exception e) when (attempt == 20)
                    {
                        // Exceptions are logged only on the last attempt; earlier ones are
                        // swallowed and retried.
                        _logger.LogWarning(e, "[GameStudio] Could not register job {Job}", job.Name);
                    }
                    catch
                    {
                        // Provider not ready yet; the next attempt retries.
                    }
            }
        });
    }

    /// <summary>
    /// Runs work with the system data scope. Falls back to running unscoped
    /// when the context has no data scope or the service account lacks system
    /// data access.
    /// </summary>
    private async Task<T> AsSystem<T>(string reason, System.Func<System.Threading.Tasks.Task<T>> work)
    {
        IComponentDataScopeContext scope;
        try
        {
            // Reading DataScope can throw NotSupportedException; in that case the work runs
            // unscoped at once.
            scope = _componentContext.DataScope;
        }
        catch (System.NotSupportedException)
        {
            return await work();
        }

        try
        {
            // RunAsSystem runs the work under the system scope, tagged with the given reason.
            return await scope.RunAsSystem(reason, work);
        }
        catch (System.UnauthorizedAccessException)
        {
            // Service account without OBROVIK_CORE_SYSTEM_DATA_ACCESS: best effort
            // unscoped.
            _logger.LogWarning(
                "[GameStudio] {Reason}: not on OBROVIK_CORE_SYSTEM_DATA_ACCESS; running unscoped (PLAN P7)",
                reason);
            return await work();
        }
    }

    /// <summary>
    /// Rolls up the previous UTC day for every non-archived game and reports how many games
    /// succeeded.
    /// </summary>
    public Task<APIResult> RunDailyRollupJob(object obj) => Run("RUN_DAILY_ROLLUP_JOB", async () =>
    {
        // The UTC day just completed.
        var day = DateTime.UtcNow.Date.AddDays(-1);

        // The game list is read across organizations under the system scope. Each roll-up then
        // runs inside its game's own organization.
        var games = await AsSystem("rollup", async ()
            => (await Query("OBROVIK_APP_GAME_STUDIO_GAMES", null, null))
                .Select(ToGameInfo).Where(g => g.Status != "ARCHIVED").ToList());

        var done = 0;
        foreach (var game in games)
        {
            // A failing game is logged and skipped so the others still run, and Games counts only
            // successes.
            try
            {
                await InOrganization(game.Organization, () => RollUpDay(game, day));
                done++;
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "[GameStudio] Roll-up of {Game} for {Day:yyyy-MM-dd} failed", game.Code, day);
            }
        }

        return Ok(Successes.JOB_COMPLETED, new Dictionary<string, object?>
        {
            ["Day"] = day.ToString("yyyy-MM-dd"), ["Games"] = done
        });
    });
}
