/*
 * Settles finished league and leaderboard periods and exposes the results to staff.
 * RunPeriodCloseJob loads active games as a system caller and, inside each game's organization,
 * runs ClosePeriods and then CloseLeagues, each returning how many periods it closed.
 * SettleLeaguePeriod ranks a league period's entries group by group and credits points through
 * AddLeaguePoints, whose LastSettled check keeps a repeated run from crediting twice. Both
 * settlement paths write their ledger row with TryInsertUnique, which lets reruns and parallel
 * nodes skip periods that are already closed. The staff endpoints read those ledgers back, and
 * AdminRetireClientKey puts a key into its grace period.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;

namespace TalteRex.App.GameStudio {
    public partial class GameStudioApp : TalteRexAppBase {
        // A league settles one period at a time: every visible entry gets its Rank/Points/Gems and its points are credited to the standings table
        // (LastSettled makes a crash retry-safe), hidden entries are settled with nothing, and a ledger row closes the period.
        private async Task SettleLeaguePeriod(GameInfo game, LeagueConfig league, BoardInfo board, string periodKey, DateTime now) {
            // Entries are read in pages of 1000 ordered by Id, and the loop stops at the first
            // short page. A total that is an exact multiple of 1000, such as 2000, costs one extra
            // query that returns an empty page.
            var entries = new List<Dictionary<string, object?>>();
            for (var page = 1; ; page++) {
                var batch = await Query("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", new() { Eq("Game", game.Id), Eq("League", league.Code), Eq("PeriodKey", periodKey) }, new SelectSettings() { Page = page, PageSize = 1000, OrderBy = "Id" });
                entries.AddRange(batch);
                if (batch.Count < 1000)
                    break;
            }
            var groups = 0;
            var pointsAwarded = 0;
            var gemsAwarded = 0;
            // Each tier is settled on its own, and an entry with no Tier is put in tier 0.
            foreach (var tier in entries.GroupBy(e => GsJson.ToInt(e.Get("Tier"), 0))) {
                var visible = tier.Where(e => !GsJson.ToBool(e.Get("Hidden"), false)).ToList();
                // lastGroup is the highest GroupNo among all of the tier's entries, hidden ones
                // included, while lastCount counts only the visible entries in that group.
                var lastGroup = tier.Max(e => GsJson.ToInt(e.Get("GroupNo"), 0));
                var lastCount = visible.Count(e => GsJson.ToInt(e.Get("GroupNo"), 0) == lastGroup);
                // Visible entries are grouped again by the first value LeagueMath.RankedWith
                // returns for their GroupNo, given the last group's number, its visible count and
                // league.MinEntries. Each resulting group is ranked and paid separately.
                foreach (var group in visible.GroupBy(e => LeagueMath.RankedWith(GsJson.ToInt(e.Get("GroupNo"), 0), lastGroup, lastCount, league.MinEntries)[0])) {
                    groups++;
                    var rows = BestFirst(group, board);
                    // ranks[i] must belong to rows[i], so the scores are taken from rows in the
                    // same order BestFirst returned them, and a missing score counts as 0.
                    var ranks = LeagueMath.Ranks(rows.Select(r => GsJson.ToDecimal(r.Get("Score")) ?? 0m).ToList());
                    for (var i = 0; i < rows.Count; i++) {
                        // Points and gems depend on both the rank and the group's size, so the
                        // same rank can pay differently in a smaller group.
                        int points = league.PointsFor(ranks[i], rows.Count);
                        int gems = league.GemsFor(ranks[i], rows.Count);
                        await Update("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", RowId(rows[i]), new() { { "Rank", (int)ranks[i] }, { "GroupTotal", rows.Count }, { "Points", points }, { "Gems", gems }, { "SettledAt", now } });
                        pointsAwarded += points;
                        gemsAwarded += gems;
                        // Only positive points reach the standings. An entry with no Player is
                        // passed as Guid.Empty, which AddLeaguePoints ignores.
                        if (points > 0)
                            await AddLeaguePoints(game, league, Uuid(rows[i], "Player") ?? Guid.Empty, periodKey, points);
                    }
                }
                // Hidden entries are still stamped with SettledAt and zero rewards, but they get
                // no Rank or GroupTotal.
                foreach (var entry in tier.Where(e => GsJson.ToBool(e.Get("Hidden"), false)))
                    await Update("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", RowId(entry), new() { { "Points", 0 }, { "Gems", 0 }, { "SettledAt", now } });
            }
            // The ledger row is written last, so a crash before it leaves the period open to a
            // rerun. Its Entries total includes hidden entries.
            await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_LEAGUE_PERIODS", new() {
                { "Organization", game.Organization }, { "Game", game.Id }, { "League", league.Code }, { "PeriodKey", periodKey },
                { "Entries", entries.Count }, { "Groups", groups }, { "PointsAwarded", pointsAwarded }, { "GemsAwarded", gemsAwarded }, { "SettledAt", now }
            });
        }

        private async Task AddLeaguePoints(GameInfo game, LeagueConfig league, Guid playerId, string periodKey, int points) {
            // Without a player id there is no standing to credit.
            if (playerId == Guid.Empty)
                return;
            var standing = await EnsureStanding(game.Id, league, playerId);
            var lastSettled = Text(standing, "LastSettled") ?? "";
            // A standing whose LastSettled already equals this period has been credited, so
            // returning here keeps points from being added twice.
            if (lastSettled == periodKey)
                return;  // a previous run got this far and crashed before the ledger row
            int before = GsJson.ToInt(standing.Get("Points"), 0);
            int tierBefore = league.TierFor(before);
            // For example, 80 points before plus 25 from this period gives after = 105, and tier
            // becomes TierFor(105).
            int after = before + points;
            int tier = league.TierFor(after);
            // BestTier never goes down, even when the tier computed now is lower.
            int best = Math.Max(GsJson.ToInt(standing.Get("BestTier"), 0), tier);
            // The update only matches while LastSettled still holds the value read above, so a
            // concurrent run that has already moved it changes nothing here.
            await UpdateWhere("OBROVIK_APP_GAME_STUDIO_LEAGUE_STANDINGS", new() { Eq("Id", RowId(standing)), Eq("LastSettled", lastSettled) },
                new() { { "Points", after }, { "Tier", tier }, { "BestTier", best }, { "LastSettled", periodKey } });
            // Activity is written only when the tier rises, only for a player row that has a
            // Profile, and it uses Tiers[tier] for the tier's name.
            if (tier > tierBefore) {
                var player = await QueryOne("OBROVIK_APP_GAME_STUDIO_PLAYERS", [Eq("PlayerId", playerId)]);
                if (player is not null && Uuid(player, "Profile") is Guid profile)
                    await WriteActivity(profile, game.Id, "LEAGUE_TIER",
                        new() { { "League", league.Code }, { "LeagueName", league.Name }, { "Tier", tier }, { "TierName", league.Tiers[tier].Name }, { "PeriodKey", periodKey } }, "FRIENDS");
            }
        }

        // GET_LEAGUES: the definitions plus standing counts per tier and the periods already settled - the admin's window on promotions and demotions.
        public Task<APIResult> GetLeagues(object? obj)
            => RunStaff("GET_LEAGUES", obj, async call => {
                // RequireOwnGame limits the caller to a game of its own.
                var game = ToGameInfo(await RequireOwnGame(call, call.Text("Game")));
                var leagues = new List<Dictionary<string, object?>>();
                foreach (var league in LeaguesOf(game)) {
                    var tiers = new List<Dictionary<string, object?>>();
                    // Every tier of every league costs one Count query on the standings table.
                    for (var i = 0; i < league.Tiers.Count; i++)
                        tiers.Add(new() { { "Tier", i }, { "Name", league.Tiers[i].Name }, { "Points", league.Tiers[i].Points },
                            { "Players", await Count("OBROVIK_APP_GAME_STUDIO_LEAGUE_STANDINGS", [Eq("Game", game.Id), Eq("League", league.Code), Eq("Tier", i)]) } });
                    // The 30 most recent ledger rows, ordered by PeriodKey text from highest down.
                    var periods = (await Query("OBROVIK_APP_GAME_STUDIO_LEAGUE_PERIODS", [Eq("Game", game.Id), Eq("League", league.Code)], new SelectSettings { Page = 1, PageSize = 30, OrderDescendingBy = "PeriodKey" }))
                        .Select(p => new Dictionary<string, object?> { { "PeriodKey", Text(p, "PeriodKey") }, { "Entries", GsJson.ToInt(p.Get("Entries"), 0) },
                            { "Groups", GsJson.ToInt(p.Get("Groups"), 0) }, { "PointsAwarded", GsJson.ToInt(p.Get("PointsAwarded"), 0) },
                            { "GemsAwarded", GsJson.ToInt(p.Get("GemsAwarded"), 0) }, { "SettledAt", GsJson.ToDate(p.Get("SettledAt")) } })
                        .ToList();
                    // The league's own view is extended with the per-tier counts and the settled
                    // periods.
                    var view = league.View();
                    view["TierCounts"] = tiers;
                    view["Periods"] = periods;
                    leagues.Add(view);
                }
                return Ok(Successes.LEAGUES_LOADED, new Dictionary<string, object?> { { "Leagues", leagues } });
            });

        // ADMIN_RETIRE_CLIENT_KEY: marks an own organization's key RETIRING with an expiry GraceDays (1-365, default 30) ahead and drops the key cache.
        public Task<APIResult> AdminRetireClientKey(object? obj)
            => RunAdmin("ADMIN_RETIRE_CLIENT_KEY", obj, async call => {
                // A missing or invalid Id fails before any database read.
                var id = GsJson.ToGuid(call.Input.Get("Id")) ?? throw Fail(Errors.DATA_NOT_VALID, "Id");
                var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS", [Eq("Id", id)]);
                // A key that belongs to another organization gets the same error as a key that
                // does not exist.
                if (row is null || Uuid(row, "Organization") != call.Organization)
                    throw Fail(Errors.CLIENT_KEY_NOT_FOUND, "");
                // A GraceDays of 0 becomes 1 and one of 1000 becomes 365.
                var grace = Math.Clamp(GsJson.ToInt(call.Input.Get("GraceDays"), 30), 1, 365);
                var expires = DateTime.UtcNow.AddDays(grace);
                await Update("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS", id, new() { { "Status", "RETIRING" }, { "ExpiresAt", expires } });
                await Audit(call, Uuid(row, "Game"), "ADMIN_RETIRE_CLIENT_KEY", Text(row, "Prefix") ?? id.ToString(), KeyView(row), new { Status = "RETIRING", ExpiresAt = expires }, call.Text("Note"));
                // The cache is cleared after the update, so later lookups read the RETIRING
                // status.
                ForgetKeys();
                // The response is built from a copy of the row with the new values applied, which
                // saves a second read.
                return Ok(Successes.CLIENT_KEY_RETIRED, KeyView(new(row) { ["Status"] = "RETIRING", ["ExpiresAt"] = expires }));
            });

        // RUN_PERIOD_CLOSE_JOB: closes the previous UTC period of every visible leaderboard and of the leagues of every active game, and writes the
        // winners' activity. Idempotent; the games are loaded as a system caller.
        public Task<APIResult> RunPeriodCloseJob(object? obj)
            => Run("RUN_PERIOD_CLOSE_JOB", async () => {
                // One timestamp serves every game, so all of them compute their previous period
                // from the same instant.
                var now = DateTime.UtcNow;
                // Only games with Status ACTIVE are processed.
                var games = await AsSystem("period-close", async () =>
                    (await Query("OBROVIK_APP_GAME_STUDIO_GAMES", null)).Select(ToGameInfo).Where(g => g.Status == "ACTIVE").ToList());
                var closed = 0;
                foreach (var game in games) {
                    // A failure is logged and the job moves on to the next game. Periods closed
                    // before the failure stay counted.
                    try {
                        closed += await InOrganization(game.Organization, () => ClosePeriods(game, now));
                        closed += await InOrganization(game.Organization, () => CloseLeagues(game, now));
                    } catch (Exception ex) {
                        _logger.LogWarning(ex, "[GameStudio] Closing periods of {Game} failed", game.Code);
                    }
                }
                return Ok(Successes.JOB_COMPLETED, new Dictionary<string, object?> { { "Closed", closed } });
            });

        private async Task<int> ClosePeriods(GameInfo game, DateTime now) {
            var closed = 0;
            var boards = await LoadBoards(game.Id);
            // Hidden boards and ALL_TIME boards are never closed.
            foreach (var board in boards.Where(b => b.IsVisible && b.Period != "ALL_TIME")) {
                var periodKey = Periods.PreviousKey(board.Period, now);
                // A period that already has a results row is skipped, which is what makes the job
                // safe to rerun.
                if (await QueryOne("OBROVIK_APP_GAME_STUDIO_PERIOD_RESULTS", [Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey)]) is not null)
                    continue;
                var visible = new List<DatabaseQuerySearchItem> { Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Hidden", false) };
                var rows = await Query("OBROVIK_APP_GAME_STUDIO_SCORES", visible, Ordered(board, true, 3));
                var winners = new List<Dictionary<string, object?>>();
                long rank = 0;
                decimal? previous = null;
                for (var i = 0; i < rows.Count; i++) {
                    var score = GsJson.ToDecimal(rows[i].Get("Score")) ?? 0m;
                    // For sorted scores 100, 100, 90 the ranks come out as 1, 1, 3. The first row
                    // always gets rank 1 because previous starts as null.
                    rank = previous == score ? rank : i + 1;  // ties share a rank
                    previous = score;
                    winners.Add(new() { { "Rank", rank }, { "PlayerId", Uuid(rows[i], "Player") }, { "DisplayName", Text(rows[i], "DisplayName") }, { "Score", GsJson.ScoreText(score) } });
                }
                var result = await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_PERIOD_RESULTS", new() {
                    { "Organization", game.Organization }, { "Game", game.Id }, { "Leaderboard", board.Id }, { "PeriodKey", periodKey },
                    { "Winners", GsJson.Serialize(winners) }, { "Entries", (int)await Count("OBROVIK_APP_GAME_STUDIO_SCORES", visible) }, { "ClosedAt", now }
                });
                // A null result means the unique insert found an existing row, so no activity is
                // written.
                if (result is null)
                    continue;  // another node closed it while we were reading
                closed++;
                foreach (var row in winners) {
                    // Winners with no player id get no activity.
                    if (GsJson.ToGuid(row["PlayerId"]) is not { } winnerId)
                        continue;
                    var player = await QueryOne("OBROVIK_APP_GAME_STUDIO_PLAYERS", [Eq("PlayerId", winnerId)]);
                    if (player is not null && Uuid(player, "Profile") is Guid winnerProfile)
                        await WriteActivity(winnerProfile, game.Id, "PODIUM",
                            new() { { "Leaderboard", board.Code }, { "LeaderboardName", board.Name }, { "PeriodKey", periodKey }, { "Rank", row["Rank"] }, { "Score", row["Score"] } }, "FRIENDS");
                }
            }
            return closed;
        }

        // GET_PERIOD_RESULTS: the leaderboard's period ledger, newest first - the winners board with its display text and rank.
        public Task<APIResult> GetPeriodResults(object? obj)
            => RunStaff("GET_PERIOD_RESULTS", obj, async call => {
                var game = await RequireOwnGame(call, call.Text("Game"));
                var boards = await LoadBoards(RowId(game));
                // The code is lowercased before it is compared with the stored board codes.
                var code = (call.Text("Leaderboard") ?? "").ToLowerInvariant();
                var board = boards.FirstOrDefault(b => b.Code == code) ?? throw Fail(Errors.LEADERBOARD_NOT_FOUND, code);
                // The 52 most recently closed periods, newest first.
                var rows = await Query("OBROVIK_APP_GAME_STUDIO_PERIOD_RESULTS", [Eq("Leaderboard", board.Id)], new SelectSettings { Page = 1, PageSize = 52, OrderDescendingBy = "ClosedAt" });
                // Winners is returned as stored, which is the serialized list that ClosePeriods
                // wrote.
                return Ok(Successes.LEADERBOARD_LOADED, rows.Select(r => new Dictionary<string, object?> { { "PeriodKey", Text(r, "PeriodKey") }, { "Winners", r.Get("Winners") },
                    { "Entries", GsJson.ToInt(r.Get("Entries"), 0) }, { "ClosedAt", GsJson.ToDate(r.Get("ClosedAt")) } }).ToList());
            });

        // ---------- Share to Nexus ----------
        private bool NexusInstalled()
            => _componentContext.GetAllActions().Any(a => a.Name == NexusShare);
    }
}
