/*
 * Records a player's league entry for a period, shows the player their league status, and settles
 * closed league periods. EnterLeague first makes sure a standing row exists through EnsureStanding
 * and takes the tier from it. It then creates or updates one entry row per player, league and
 * period, and the group number is fixed when that row is created. ClientGetLeague reads the
 * standing, the player's own entry and recent settled entries, and builds the group ranking
 * through GroupView, RankedGroupRows and BestFirst, mixing stored settlement values with live
 * projections. CloseLeagues walks each league's recently closed periods, settles those that have
 * no row in the periods table, and stops a league at its first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;

namespace TalteRex.App.GameStudio
{
    public partial class GameStudioApp : TalteRexAppBase
    {
        /// <summary>
        /// Tier and GroupNo are written only when the entry is created, because the update
        /// dictionary never carries them. Later posts in the same period keep the player in the
        /// same group, even if their standing tier has changed since.
        /// </summary>
        private async Task EnterLeague(ClientCall call, LeagueConfig league, BoardInfo board,
            string periodKey, decimal score, Dictionary<string, object> meta)
        {
            // The standing is created on the player's first ever post, so a newcomer enters with
            // the fresh row's tier 0.
            var standing = await EnsureStanding(call.Game.Id, league, call.PlayerId);
            var tier = GsJson.ToInt(GsJson.Get(standing, "Tier"));
            // Only the league's Look fields that meta actually carries with a non-null value are
            // kept. A field that is absent or null is left out rather than stored as null.
            var look = league.Look.Where(f => GsJson.Get(meta, f) != null)
                .ToDictionary(f => f, f => GsJson.Get(meta, f), StringComparer.OrdinalIgnoreCase);
            var data = new Dictionary<string, object>
            {
                ["Score"] = score,
                ["SubmittedAt"] = call.Now,
                ["DisplayName"] = Text(call.Player, "DisplayName") ?? "Player",
                ["Hidden"] = Text(call.Player, "Status") != "ACTIVE",
                ["Look"] = GsJson.Serialize(look)
            };
            var mine = new List<DatabaseQuerySearchItem>
            {
                Eq("Game", call.Game.Id), Eq("League", league.Code),
                Eq("PeriodKey", periodKey), Eq("Player", call.PlayerId)
            };
            var entry = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", mine.ToArray());

            if (entry == null)
            {
                // The count does not filter on Hidden, so hidden entries still take up places when
                // GroupFor turns the tier's count and GroupSize into the new entry's group index.
                var inTier = await Count("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", new List<DatabaseQuerySearchItem>
                {
                    Eq("Game", call.Game.Id), Eq("League", league.Code),
                    Eq("PeriodKey", periodKey), Eq("Tier", tier)
                });
                var created = new Dictionary<string, object>(data)
                {
                    ["Game"] = call.Game.Id,
                    ["League"] = league.Code,
                    ["PeriodKey"] = periodKey,
                    ["Player"] = call.PlayerId,
                    ["Tier"] = tier,
                    ["GroupNo"] = LeagueMath.GroupFor(inTier, league.GroupSize)
                };
                var inserted = await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", created);
                if (inserted != null)
                {
                    // A newly inserted entry already holds the full data, so no update follows.
                    return;
                }
                // Another client may have entered between the two statements;
                // the unique (player, league, period) index keeps one entry
                // per player, so settle with it rather than fail the call.
                entry = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", mine.ToArray())
                    ?? throw Fail(Errors.SAVE_FAILED, "LeagueEntry");
            }

            // An entry that has been settled is frozen, and further posts for its period are
            // ignored without error.
            if (GsJson.Get(entry, "SettledAt") != null)
            {
                return;
            }
            var conditions = new List<DatabaseQuerySearchItem> { Eq("Id", RowId(entry)) };
            // With LATEST every post overwrites the row. Otherwise the update carries an extra
            // Score condition that the stored score is worse than the new one (Less when
            // HigherIsBetter, else Greater). A row that fails this condition is left wholly
            // unchanged, including its SubmittedAt, DisplayName, Hidden and Look.
            if (board.SubmitPolicy != "LATEST")
            {
                conditions.Add(Cmp("Score",
                    board.HigherIsBetter ? AttributeCondition.LessThan : AttributeCondition.GreaterThan, score));
            }
            await UpdateWhere("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", conditions, data);
        }

        /// <summary>
        /// Looks up or creates the player's per-league standing, and tolerates another call
        /// creating it at the same moment.
        /// </summary>
        private async Task<Dictionary<string, object>> EnsureStanding(Guid gameId, LeagueConfig league, Guid playerId)
        {
            var mine = new[] { Eq("Game", gameId), Eq("League", league.Code), Eq("Player", playerId) };
            var found = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEAGUE_STANDINGS", mine);
            if (found != null)
            {
                return found;
            }
            // A new standing starts with zero points, tier 0 and best tier 0.
            var fresh = new Dictionary<string, object>
            {
                ["Game"] = gameId, ["League"] = league.Code, ["Player"] = playerId,
                ["Points"] = 0, ["Tier"] = 0, ["BestTier"] = 0, ["LastSettled"] = ""
            };
            var id = await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_LEAGUE_STANDINGS", fresh);
            if (id != null)
            {
                // The inserted id is copied into the returned map, so callers get an Id just as
                // they would from a row read back.
                fresh["Id"] = id.Value;
                return fresh;
            }
            // When the insert yields no id, the row is read back, and the call fails only if it is
            // still absent.
            return await QueryOne("OBROVIK_APP_GAME_STUDIO_LEAGUE_STANDINGS", mine)
                ?? throw Fail(Errors.SAVE_FAILED, "LeagueStanding");
        }

        public Task<APIResult> ClientGetLeague(object? obj)
        {
            return RunGameClient("CLIENT_GET_LEAGUE", obj, DeviceNeed.Required, false, async call =>
            {
                // The code is trimmed and lower-cased before matching, so " Gold " matches only a
                // league whose Code is stored as "gold".
                var code = (call.Text("leagueCode") ?? "").Trim().ToLowerInvariant();
                var league = LeaguesOf(call.Game).FirstOrDefault(l => l.Code == code)
                             ?? throw Fail(Errors.LEAGUE_NOT_FOUND, code);
                // Only a periodic board counts, so a league bound to an ALL_TIME board is reported
                // as not found.
                var board = (await LoadBoards(call.Game.Id))
                    .FirstOrDefault(b => b.Code == league.Board && b.Period != "ALL_TIME")
                    ?? throw Fail(Errors.LEAGUE_NOT_FOUND, "BOARD");
                var periodKey = Periods.Resolve(board.Period, call.Text("period"), call.Now)
                                ?? throw Fail(Errors.DATA_NOT_VALID, "period");
                // The flag records whether the requested period is the one running now. Only then
                // is EndsAt filled; a past period gets null.
                var current = periodKey == Periods.KeyFor(board.Period, call.Now);

                var standing = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEAGUE_STANDINGS",
                    Eq("Game", call.Game.Id), Eq("League", league.Code), Eq("Player", call.PlayerId));
                // A missing standing reads as zero points and best tier 0, and unlike EnterLeague
                // this path never creates one.
                var points = standing == null ? 0 : GsJson.ToInt(GsJson.Get(standing, "Points"));
                var own = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES",
                    Eq("Game", call.Game.Id), Eq("League", league.Code),
                    Eq("PeriodKey", periodKey), Eq("Player", call.PlayerId));
                // Group is null when the player has no entry for that period or their entry is
                // hidden.
                var group = own == null || GsJson.ToBool(GsJson.Get(own, "Hidden")) ? null
                    : await GroupView(call, league, board, periodKey, own);

                // Twice the shown count is read by PeriodKey descending, and unsettled entries are
                // dropped afterwards. This way an open period does not push a settled result off
                // the list. For example, with 5 shown, 10 rows are read and the first 5 settled
                // ones are kept.
                var results = (await Query("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES",
                        new List<DatabaseQuerySearchItem> { Eq("Player", call.PlayerId), Eq("League", league.Code) },
                        new SelectSettings { Page = 1, PageSize = LeagueResultsShown * 2, OrderDescendingBy = "PeriodKey" }))
                    .Where(e => GsJson.Get(e, "SettledAt") != null)
                    .Take(LeagueResultsShown)
                    .Select(e => new Dictionary<string, object>
                    {
                        ["PeriodKey"] = Text(e, "PeriodKey"),
                        ["Tier"] = GsJson.ToInt(GsJson.Get(e, "Tier")),
                        ["Rank"] = GsJson.ToInt(GsJson.Get(e, "Rank")),
                        ["GroupTotal"] = GsJson.ToInt(GsJson.Get(e, "GroupTotal")),
                        ["Points"] = GsJson.ToInt(GsJson.Get(e, "Points")),
                        ["Gems"] = GsJson.ToInt(GsJson.Get(e, "Gems"))
                    })
                    .ToList();

                var view = league.View();
                view["League"] = league.Code;
                view["Period"] = board.Period;
                view["PeriodKey"] = periodKey;
                view["EndsAt"] = current ? Periods.EndsAt(board.Period, call.Now) : null;
                // Tier is recomputed from points through TierFor rather than read from the
                // standing's Tier field.
                view["Me"] = new Dictionary<string, object>
                {
                    ["Points"] = points,
                    ["Tier"] = league.TierFor(points),
                    ["BestTier"] = standing == null ? 0 : GsJson.ToInt(GsJson.Get(standing, "BestTier"))
                };
                view["Group"] = group;
                view["Results"] = results;
                return Ok(Successes.LEAGUE_LOADED, view);
            }, true);
        }

        private async Task<Dictionary<string, object>> GroupView(ClientCall call, LeagueConfig league,
            BoardInfo board, string periodKey, Dictionary<string, object> mine)
        {
            // Tier and group come from the entry as created, not from the current standing.
            var tier = GsJson.ToInt(GsJson.Get(mine, "Tier"));
            var group = GsJson.ToInt(GsJson.Get(mine, "GroupNo"));

            var rows = await RankedGroupRows(call.Game.Id, league, board, periodKey, tier, group);
            // Ranks are computed over the scores in BestFirst order, so ranks[i] belongs to
            // rows[i].
            var ranks = LeagueMath.Ranks(rows.Select(r => GsJson.ToDecimal(GsJson.Get(r, "Score")) ?? 0).ToList());
            var total = rows.Count;

            var friends = new List<Dictionary<string, object>>();
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var settled = GsJson.Get(row, "SettledAt") != null;
                // Settled rows show their stored rank, points and gems. Unsettled rows show the
                // live rank, with points and gems projected by PointsFor and GemsFor over the
                // merged row count.
                var rank = settled ? GsJson.ToInt(GsJson.Get(row, "Rank")) : ranks[i];
                friends.Add(new Dictionary<string, object>
                {
                    ["Rank"] = rank,
                    ["PlayerId"] = Uuid(row, "Player"),
                    ["DisplayName"] = Text(row, "DisplayName") ?? "Player",
                    ["Score"] = GsJson.ScoreText(GsJson.ToDecimal(GsJson.Get(row, "Score")) ?? 0),
                    ["IsMe"] = Uuid(row, "Player") == call.PlayerId,
                    ["Meta"] = GsJson.Map(GsJson.Get(row, "Look")),
                    ["Points"] = settled ? GsJson.ToInt(GsJson.Get(row, "Points")) : league.PointsFor(rank, total),
                    ["Gems"] = settled ? GsJson.ToInt(GsJson.Get(row, "Gems")) : league.GemsFor(rank, total)
                });
            }
            return new Dictionary<string, object>
            {
                ["Tier"] = tier,
                ["TierName"] = league.Tiers[Math.Clamp(tier, 0, league.Tiers.Count - 1)].Name,
                ["Number"] = group + 1,
                ["Total"] = total,
                ["Entries"] = friends,
                ["Me"] = friends.FirstOrDefault(e => (bool)e["IsMe"])
            };
        }

        /// <summary>
        /// The visible rows of the groups the league ranks together with the
        /// player's group in a tier, best first.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> RankedGroupRows(Guid gameId, LeagueConfig league,
            BoardInfo board, string periodKey, int tier, int group)
        {
            List<DatabaseQuerySearchItem> InTier() => new List<DatabaseQuerySearchItem>
            {
                Eq("Game", gameId), Eq("League", league.Code),
                Eq("PeriodKey", periodKey), Eq("Tier", tier)
            };

            // The largest numbered group in the tier.
            var last = await Query("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", InTier(),
                new SelectSettings { Page = 1, PageSize = 1, OrderDescendingBy = "GroupNo" });
            // When the tier has no entries at all, the player's own group stands in as the last
            // group.
            var lastGroup = last.FirstOrDefault() == null ? group
                : GsJson.ToInt(GsJson.Get(last.First(), "GroupNo"));

            var conditions = InTier();
            conditions.Add(Eq("GroupNo", lastGroup));
            conditions.Add(Eq("Hidden", false));
            // Only visible entries of the last group are counted. RankedWith weighs this count
            // against MinEntries to pick the groups ranked together with the player's.
            var total = (int)await Count("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", conditions);

            var rows = new List<Dictionary<string, object>>();
            foreach (var g in LeagueMath.RankedWith(group, lastGroup, total, league.MinEntries))
            {
                var part = InTier();
                part.Add(Eq("GroupNo", g));
                part.Add(Eq("Hidden", false));
                // Each group read is capped at MaxFriends rows with no ordering requested; the
                // ordering is done afterwards in memory.
                rows.AddRange(await Query("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", part,
                    new SelectSettings { Page = 1, PageSize = MaxFriends }));
            }

            return BestFirst(rows, board);
        }

        /// <summary>
        /// Score order, best first, with the time the score was posted as the
        /// tie-break: a friend who posted earlier stands higher.
        /// </summary>
        private static List<Dictionary<string, object>> BestFirst(
            IEnumerable<Dictionary<string, object>> rows, BoardInfo board)
        {
            // A missing or unreadable score sorts as 0.
            IOrderedEnumerable<Dictionary<string, object>> ordered = board.HigherIsBetter
                ? rows.OrderByDescending(r => GsJson.ToDecimal(GsJson.Get(r, "Score")) ?? 0)
                : rows.OrderBy(r => GsJson.ToDecimal(GsJson.Get(r, "Score")) ?? 0);
            // Two scores of 100 posted at 10:00 and 10:05 put the 10:00 row first. A row without
            // SubmittedAt goes after all rows it ties with.
            return ordered.ThenBy(r => GsJson.ToDate(GsJson.Get(r, "SubmittedAt")) ?? DateTime.MaxValue)
                .ToList();
        }

        private async Task<int> CloseLeagues(GameInfo game, DateTime now)
        {
            // Counts the periods settled in this sweep only; skipped and failed periods are not
            // counted.
            var settled = 0;
            var boards = await LoadBoards(game.Id);
            foreach (var league in LeaguesOf(game))
            {
                var board = boards.FirstOrDefault(b => b.Code == league.Board && b.Period != "ALL_TIME");
                if (board == null)
                {
                    continue;
                }
                foreach (var periodKey in Periods.RecentClosedKeys(board.Period, now, LeagueLookBack))
                {
                    // A row for this key in the periods table makes the sweep skip the period.
                    var marked = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEAGUE_PERIODS",
                        Eq("Game", game.Id), Eq("League", league.Code), Eq("PeriodKey", periodKey));
                    if (marked != null)
                    {
                        continue;
                    }
                    try
                    {
                        await SettleLeaguePeriod(game, league, board, periodKey, now);
                        settled++;
                    }
                    catch (Exception ex)
                    {
                        // The next sweep settles it again. A later period of the
                        // same league waits for this one.
                        _logger.LogWarning(ex, "[GameStudio] Settling league {Game}/{League} {Period} failed",
                            game.Code, league.Code, periodKey);
                        // Leaving the loop keeps this league's remaining keys for a later sweep,
                        // while the outer loop moves on and other leagues still settle.
                        break;
                    }
                }
            }
            return settled;
        }
    }
}
