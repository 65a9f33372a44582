/*
 * Serves the game client's read requests for leaderboards, ranks and configuration, with each
 * public endpoint running its work inside RunGameClient and reading input, player and clock from
 * the call it is given. ClientGetLeaderboard resolves the board and period, ranks the top page
 * with shared ranks for equal scores, then adds the caller's own row and a window of neighbours
 * when the caller sits below that page. The friends scope branches to FriendsBoard, which ranks a
 * small set in memory. ClientGetMyRanks reports the current period for every visible board,
 * ClientGetGameConfig describes visible boards and leagues, and EnterLeagues runs every league
 * tied to a board.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
    // ----- leaderboards -----------------------------------------------

    public Task<APIResult> ClientGetLeaderboard(object? obj)
        => RunGameClient("CLIENT_GET_LEADERBOARD", obj, DeviceNeed.Optional, false, async call =>
        {
            BoardInfo board = await RequireBoard(call, call.Text("boardCode"));
            // A null from Periods.Resolve means the requested period does not fit the board, and
            // the request fails with DATA_NOT_VALID naming "period".
            string periodKey = Periods.Resolve(board.Period, call.Text("period"), call.Now)
                ?? throw Fail(Errors.DATA_NOT_VALID, "period");

            // Missing or out-of-range values are clamped: top defaults to 25 and stays within
            // 1..100, so 500 becomes 100 and 0 becomes 1; around defaults to 0, which turns the
            // neighbour window off, and stays within 0..10.
            int top = Math.Clamp(GsJson.ToInt(GsJson.Get(call.Input, "top"), 25), 1, 100);
            int around = Math.Clamp(GsJson.ToInt(GsJson.Get(call.Input, "around"), 0), 0, 10);

            // The scope match ignores case, and the friends path returns before the global query,
            // so it never builds an around window.
            if (string.Equals(call.Text("scope"), "friends", StringComparison.OrdinalIgnoreCase))
            {
                return Ok(Successes.LEADERBOARD_LOADED, await FriendsBoard(call, board, periodKey));
            }

            // Hidden rows are filtered out here, so they never take a place or push other players
            // down on the public page.
            List<DatabaseQuerySearchItem> filters =
            [
                Eq("Leaderboard", board.Id),
                Eq("PeriodKey", periodKey),
                Eq("Hidden", false)
            ];

            // Ties share a rank.
            var rows = await Query(
                "OBROVIK_APP_GAME_STUDIO_SCORES",
                filters,
                Ordered(board, best: true, top));

            // Competition ranking: a row repeats the previous rank when its score equals the
            // previous score, otherwise it takes its position, so scores 90, 90, 80 get ranks 1,
            // 1, 3. This relies on the query ordering by score so equal scores are adjacent, and
            // on page 1 so position i + 1 is the global position.
            var entries = new List<Dictionary<string, object?>>();
            long last = 0;
            decimal? lastScore = null;
            for (int i = 0; i < rows.Count; i++)
            {
                // A missing or unreadable score counts as 0 for both ranking and display.
                decimal score = GsJson.ToDecimal(GsJson.Get(rows[i], "Score")) ?? 0m;
                last = lastScore == score ? last : i + 1;
                lastScore = score;
                entries.Add(Entry(call, rows[i], last));
            }

            Dictionary<string, object?>? me = null;
            var window = new List<Dictionary<string, object?>>();
            if (call.Player is not null)
            {
                // The caller's row is fetched without the Hidden filter so it is found even when
                // it lies outside the top page; a hidden row is then skipped, leaving Me null.
                Dictionary<string, object?>? mine = await QueryOne(
                    "OBROVIK_APP_GAME_STUDIO_SCORES",
                    Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Player", call.PlayerId));

                if (mine is not null && !GsJson.ToBool(GsJson.Get(mine, "Hidden")))
                {
                    decimal myScore = GsJson.ToDecimal(GsJson.Get(mine, "Score")) ?? 0m;
                    long myRank = await RankOf(board, periodKey, myScore);
                    me = Entry(call, mine, myRank);

                    // The window is built only when the caller is missing from the shown page, for
                    // example top 25 and rank 40 with around 3 gives up to three better rows,
                    // three worse rows and the caller.
                    if (around > 0 && myRank > top)
                    {
                        window = await Around(call, board, periodKey, myScore, around);
                        window.Add(me);
                        // Around returns better rows and worse rows unsorted, so the caller's
                        // entry is merged in and the whole window is sorted by rank; Entry stores
                        // Rank as a long, which the cast depends on.
                        window = window.OrderBy(entry => (long)entry["Rank"]!).ToList();
                    }
                }
            }

            return Ok(Successes.LEADERBOARD_LOADED, new Dictionary<string, object?>
            {
                ["Leaderboard"] = board.Code,
                ["Name"] = board.Name,
                ["SortOrder"] = board.SortOrder,
                ["Period"] = board.Period,
                ["PeriodKey"] = periodKey,
                ["EndsAt"] = periodKey == Periods.KeyFor(board.Period, call.Now) ? Periods.EndsAt(board.Period, call.Now) : null,
                ["Total"] = await TotalOf(board, periodKey),
                ["Entries"] = entries,
                ["Me"] = me,
                ["Around"] = window
            });
        });

    private async Task<Dictionary<string, object?>> FriendsBoard(ClientCall call, BoardInfo board, string periodKey)
    {
        // The friends view needs a caller whose player record carries a profile id; anonymous
        // calls fail with ACCOUNT_REQUIRED.
        Guid me = call.Player is not null && Uuid(call.Player, "Profile") is Guid profile
            ? profile
            : throw Fail(Errors.ACCOUNT_REQUIRED, "");
        HashSet<Guid> blocked = await BlockedBoth(me);

        // Friends whose ids appear in the set returned by BlockedBoth are dropped, and the
        // caller's own profile is appended so the caller ranks among them.
        List<Guid> ids = [.. (await FriendIds(me)).Where(id => !blocked.Contains(id)), me];

        // Profiles are mapped to this game's player ids, keeping ACTIVE players and always the
        // caller whatever its status; rows without a player id are dropped.
        List<Guid> playerIds = [
            .. (await QueryIn(
                "OBROVIK_APP_GAME_STUDIO_PLAYERS", "Profile", ids,
                [Eq("Game", call.Game.Id)]))
            .Where(p => Text(p, "Status") == "ACTIVE" || Uuid(p, "PlayerId") == call.PlayerId)
            .Select(p => Uuid(p, "PlayerId") ?? Guid.Empty)
            .Where(id => id != Guid.Empty)];

        var rows = await QueryIn(
            "OBROVIK_APP_GAME_STUDIO_SCORES", "Player", playerIds,
            [Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Hidden", false)]);

        // The friends rows are few enough to sort in memory; equal scores are ordered by earlier
        // SubmittedAt with missing dates last, which sets display order but not rank, because the
        // loop below still gives tied scores one rank.
        rows = [.. (board.HigherIsBetter ? rows.OrderByDescending(r => GsJson.ToDecimal(GsJson.Get(r, "Score")) ?? 0m) : rows.OrderBy(r => GsJson.ToDecimal(GsJson.Get(r, "Score")) ?? 0m))
            .ThenBy(r => GsJson.ToDate(GsJson.Get(r, "SubmittedAt")) ?? DateTime.MaxValue)];

        var entries = new List<Dictionary<string, object?>>();
        long last = 0;
        decimal? lastScore = null;
        for (int i = 0; i < rows.Count; i++)
        {
            decimal score = GsJson.ToDecimal(GsJson.Get(rows[i], "Score")) ?? 0m;
            last = lastScore == score ? last : i + 1;
            lastScore = score;
            entries.Add(Entry(call, rows[i], last));
        }

        // Total counts only friends with a score, Me is the caller's entry or null when the caller
        // has none, and Around is always empty.
        return new Dictionary<string, object?>
        {
            ["Leaderboard"] = board.Code,
            ["Name"] = board.Name,
            ["SortOrder"] = board.SortOrder,
            ["Period"] = board.Period,
            ["PeriodKey"] = periodKey,
            ["Scope"] = "friends",
            ["Total"] = entries.Count,
            ["Entries"] = entries,
            ["Me"] = entries.FirstOrDefault(e => (bool)e["IsMe"]!),
            ["Around"] = new List<Dictionary<string, object?>>()
        };
    }

    private async Task<List<Dictionary<string, object?>>> Around(ClientCall call, BoardInfo board, string periodKey, decimal score, int around)
    {
        var result = new List<Dictionary<string, object?>>();

        // Better and worse are strict comparisons in the board's direction, so rows tying the
        // caller's score fall in neither query.
        AttributeCondition better = board.HigherIsBetter ? AttributeCondition.GreaterThan : AttributeCondition.LessThan;
        AttributeCondition worse = board.HigherIsBetter ? AttributeCondition.LessThan : AttributeCondition.GreaterThan;

        // Better rows are read worst-first so the page holds the around rows just above the caller
        // rather than the board's top.
        var above = await Query(
            "OBROVIK_APP_GAME_STUDIO_SCORES",
            [Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Hidden", false), Cmp("Score", better, score)],
            Ordered(board, best: false, around));

        // Worse rows are read best-first, giving the around rows just below the caller.
        var below = await Query(
            "OBROVIK_APP_GAME_STUDIO_SCORES",
            [Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Hidden", false), Cmp("Score", worse, score)],
            Ordered(board, best: true, around));

        foreach (var row in above.Concat(below))
        {
            decimal s = GsJson.ToDecimal(GsJson.Get(row, "Score")) ?? 0m;
            // Each neighbour's rank comes from a separate RankOf call, so the window costs one
            // extra query per row.
            result.Add(Entry(call, row, await RankOf(board, periodKey, s)));
        }

        return result;
    }

    // "best: true" orders by the board's natural direction, "best: false" by the opposite one.
    private static SelectSettings Ordered(BoardInfo board, bool best, int pageSize)
    {
        // Sorting is descending when HigherIsBetter equals best: a high-score board with best true
        // sorts descending, and a low-score board with best false also sorts descending.
        bool descending = board.HigherIsBetter == best;
        return new SelectSettings
        {
            Page = 1,
            PageSize = pageSize,
            OrderBy = descending ? null : "Score",
            OrderDescendingBy = descending ? "Score" : null
        };
    }

    private static Dictionary<string, object?> Entry(ClientCall call, Dictionary<string, object?> row, long rank)
    {
        // IsMe compares this player id with the caller's, and is false for every row when there is
        // no caller.
        Guid?pid = Uuid(row, "Player");
        return new Dictionary<string, object?>
        {
            ["Rank"] = rank,
            ["PlayerId"] = pid,
            ["DisplayName"] = Text(row, "DisplayName") ?? "Player",
            ["Score"] = GsJson.ScoreText(GsJson.ToDecimal(GsJson.Get(row, "Score")) ?? 0m),
            ["SubmittedAt"] = GsJson.ToDate(GsJson.Get(row, "SubmittedAt")),
            ["IsMe"] = call.Player is not null && pid == call.PlayerId
        };
    }

    // ----- my rank ----------------------------------------------------

    public Task<APIResult> ClientGetMyRanks(object? obj)
        => RunGameClient("CLIENT_GET_MY_RANKS", obj, DeviceNeed.Required, false, async call =>
        {
            // Only visible boards are reported, and the caller's score rows are loaded once,
            // newest first, up to 500, then matched to each board in memory.
            List<BoardInfo> boards = (await LoadBoards(call.Game.Id)).Where(v => v.IsVisible).ToList();
            var mine = await Query(
                "OBROVIK_APP_GAME_STUDIO_SCORES",
                [Eq("Player", call.PlayerId)],
                new SelectSettings { Page = 1, PageSize = 500, OrderDescendingBy = "SubmittedAt" });

            var ranks = new List<Dictionary<string, object?>>();
            foreach (BoardInfo board in boards)
            {
                // Ranks always use the current period of each board, never a past one.
                string periodKey = Periods.KeyFor(board.Period, call.Now);
                Dictionary<string, object?>? row = mine.FirstOrDefault(r => Uuid(r, "Leaderboard") == board.Id && Text(r, "PeriodKey") == periodKey);
                decimal?score = row is null ? null : GsJson.ToDecimal(GsJson.Get(row, "Score"));
                // A hidden row still reports its best score but gets no rank.
                bool hidden = row is not null && GsJson.ToBool(GsJson.Get(row, "Hidden"));
                ranks.Add(new Dictionary<string, object?>
                {
                    ["Leaderboard"] = board.Code,
                    ["PeriodKey"] = periodKey,
                    ["Best"] = score is null ? null : GsJson.ScoreText(score.Value),
                    ["Rank"] = score is not null && !hidden ? await RankOf(board, periodKey, score.Value) : null,
                    ["Total"] = score is null ? null : await TotalOf(board, periodKey)
                });
            }

            return Ok(Successes.RANKS_LOADED, new Dictionary<string, object?> { ["Ranks"] = ranks });
        });

    // ----- config ------------------------------------------------------

    public Task<APIResult> ClientGetGameConfig(object? obj)
        => RunGameClient("CLIENT_GET_GAME_CONFIG", obj, DeviceNeed.None, false, async call =>
        {
            // Only visible boards are listed, each with its current period key and end time.
            List<BoardInfo> boards = (await LoadBoards(call.Game.Id)).Where(board => board.IsVisible).ToList();

            return Ok(Successes.CONFIG_LOADED, new Dictionary<string, object?>
            {
                ["Game"] = call.Game.Code,
                ["Name"] = call.Game.Name,
                ["Status"] = call.Game.Status,
                ["MinClientVersion"] = call.Game.SettingText("MinClientVersion"),
                ["KeyRetiring"] = call.Key.Status == "RETIRING",
                ["KeyExpiresAt"] = call.Key.ExpiresAt,
                ["ServerTime"] = call.Now,
                ["Leaderboards"] = boards.Select(board => new Dictionary<string, object?>
                {
                    ["Code"] = board.Code,
                    ["Name"] = board.Name,
                    ["SortOrder"] = board.SortOrder,
                    ["Period"] = board.Period,
                    ["PeriodKey"] = Periods.KeyFor(board.Period, call.Now),
                    ["EndsAt"] = Periods.EndsAt(board.Period, call.Now),
                    ["Mode"] = GsJson.Get(board.Rules, "Mode"),
                    ["Difficulty"] = GsJson.Get(board.Rules, "Difficulty")
                }).ToList(),
                ["Leagues"] = LeaguesOf(call.Game).Select(league => league.View()).ToList(),
                ["Client"] = GsJson.Map(GsJson.Get(call.Game.Settings, "Client"))
            });
        });

    // ----- leagues ----------------------------------------------------

    private static List<LeagueConfig> LeaguesOf(GameInfo game) => LeagueConfig.FromSettings(game.Settings);

    // A failed league entry is logged and never fails the caller.
    private async Task EnterLeagues(ClientCall call, BoardInfo board, string periodKey, decimal score, Dictionary<string, object?> meta)
    {
        // Only leagues whose Board matches this board's code are entered, each in its own try
        // block so one failure does not stop the leagues after it.
        foreach (LeagueConfig league in LeaguesOf(call.Game).Where(l => l.Board == board.Code))
        {
            try
            {
                await EnterLeague(call, league, board, periodKey, score, meta);
            }
            catch (Exception exception)
            {
                // The warning carries the game code, league code and player id for each failed
                // entry.
                _logger.LogWarning(exception, "[GameStudio] League {Game}/{League} entry for {Player} failed", call.Game.Code, league.Code, call.PlayerId);
            }
        }
    }
}
