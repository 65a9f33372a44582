/*
 * Serves staff read endpoints for one game's player backend, and one admin write that sets a
 * player's status. Each public method runs through RunStaff or RunAdmin under an action code and
 * first resolves the caller's own game or player through RequireOwnGame or RequireOwnPlayer. It
 * then builds a list of Eq or Contains filters and pages a table with it. The same filter list is
 * passed to Count, so Total always matches the filtered rows. Raw rows are mapped to response
 * dictionaries by the view helpers, and PlayerView and SubmissionView are shared across endpoints.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp
{
    /// <summary>
    /// Maps one row of per-day figures into a response dictionary. Each count defaults to 0 when
    /// missing or unparsable, and PerBoard is passed through as stored.
    /// </summary>
    private static Dictionary<string, object?> DayView(Dictionary<string, object?> row) => new()
    {
        ["Day"] = Text(row, "Day"),
        ["NewPlayers"] = GsJson.ToInt(GsJson.Get(row, "NewPlayers"), 0),
        ["ActivePlayers"] = GsJson.ToInt(GsJson.Get(row, "ActivePlayers"), 0),
        ["LinkedPlayers"] = GsJson.ToInt(GsJson.Get(row, "LinkedPlayers"), 0),
        ["Submissions"] = GsJson.ToInt(GsJson.Get(row, "Submissions"), 0),
        ["Accepted"] = GsJson.ToInt(GsJson.Get(row, "Accepted"), 0),
        ["Rejected"] = GsJson.ToInt(GsJson.Get(row, "Rejected"), 0),
        ["PerBoard"] = GsJson.Get(row, "PerBoard")
    };

    /// <summary>
    /// Lists one leaderboard's scores for one period, ranks each visible entry, and returns the
    /// board, the period key and the filtered total with the page.
    /// </summary>
    public Task<APIResult> GetLeaderboardEntries(object? obj) =>
        RunStaff("GET_LEADERBOARD_ENTRIES", obj, async call =>
        {
            var game = await RequireOwnGame(call, call.Text("Game"));
            // The requested code is lower-cased before an exact comparison with board.Code, so a
            // board whose stored code has upper-case letters never matches; a missing code becomes
            // "" and fails with LEADERBOARD_NOT_FOUND.
            var code = (call.Text("Leaderboard") ?? "").ToLowerInvariant();
            var boards = await LoadBoards(RowId(game));
            var board = boards.FirstOrDefault(b => b.Code == code) ?? throw Fail(Errors.LEADERBOARD_NOT_FOUND, code);
            // The period key comes from the board's period kind, the requested period and the
            // current UTC time; if Periods.Resolve returns null, the call fails with
            // DATA_NOT_VALID on "Period".
            var periodKey = Periods.Resolve(board.Period, call.Text("Period"), DateTime.UtcNow) ?? throw Fail(Errors.DATA_NOT_VALID, "Period");
            var (page, size) = Paging(call, MaxPendingOut);

            var where = new List<DatabaseQuerySearchItem>
            {
                Eq("Leaderboard", board.Id),
                Eq("PeriodKey", periodKey)
            };
            // IncludeHidden defaults to true, so hidden rows are listed unless the caller passes
            // false; this filter also narrows the Total below.
            if (!GsJson.ToBool(GsJson.Get(call.Input, "IncludeHidden"), true))
                where.Add(Eq("Hidden", false));

            // Exactly one sort field is set: boards where higher is better sort by Score
            // descending, others ascending, so page 1 always starts with the best scores.
            var rows = await Query(
                "OBROVIK_APP_GAME_STUDIO_SCORES",
                where,
                new SelectSettings { Page = page, PageSize = size, OrderDescendingBy = board.HigherIsBetter ? "Score" : null, OrderBy = board.HigherIsBetter ? null : "Score" });

            var entries = new List<Dictionary<string, object?>>();
            foreach (var row in rows)
            {
                // A missing or unparsable score is treated as 0 for both the rank lookup and the
                // displayed text.
                var score = GsJson.ToDecimal(GsJson.Get(row, "Score")) ?? 0;
                var hidden = GsJson.ToBool(GsJson.Get(row, "Hidden"), false);
                // RankOf is awaited once per visible row, one after another, so a full page costs
                // one rank lookup per entry on top of the page query.
                entries.Add(new()
                {
                    // A hidden entry gets no rank.
                    ["Rank"] = hidden ? null : await RankOf(board, periodKey, score),
                    ["PlayerId"] = Uuid(row, "Player"),
                    ["DisplayName"] = Text(row, "DisplayName"),
                    ["Score"] = GsJson.ScoreText(score),
                    ["Hidden"] = hidden,
                    ["Meta"] = GsJson.Get(row, "Meta"),
                    ["SubmittedAt"] = GsJson.ToDate(GsJson.Get(row, "SubmittedAt")),
                    ["Platform"] = Text(row, "Platform"),
                    ["ClientVersion"] = Text(row, "ClientVersion")
                });
            }

            return Ok(Successes.LEADERBOARD_LOADED, new()
            {
                ["Leaderboard"] = BoardView(new() { ["Id"] = board.Id, ["Code"] = board.Code, ["Name"] = board.Name, ["SortOrder"] = board.SortOrder, ["Period"] = board.Period, ["SubmitPolicy"] = board.SubmitPolicy, ["IsVisible"] = board.IsVisible, ["Position"] = board.Position }),
                ["PeriodKey"] = periodKey,
                ["Total"] = await Count("OBROVIK_APP_GAME_STUDIO_SCORES", where),
                ["Page"] = page,
                ["PageSize"] = size,
                ["Entries"] = entries
            });
        });

    /// <summary>
    /// Pages the game's players, newest CreatedOn first, with optional search and status filters.
    /// </summary>
    public Task<APIResult> GetPlayers(object? obj) =>
        RunStaff("GET_PLAYERS", obj, async call =>
        {
            var game = await RequireOwnGame(call, call.Text("Game"));
            var (page, size) = Paging(call, MaxPendingOut);

            var where = new List<DatabaseQuerySearchItem> { Eq("Game", RowId(game)) };
            var search = call.Text("Search");
            if (search is not null)
            {
                // A search that parses as a Guid matches PlayerId exactly and never searches
                // names; any other text, such as "Ann", is lowered by NamePolicy.Lower and matched
                // as a substring of NameLower.
                if (Guid.TryParse(search, out var id)) where.Add(Eq("PlayerId", id));
                else where.Add(Contains("NameLower", NamePolicy.Lower(search)));
            }
            // Status is upper-cased so "banned" filters on "BANNED".
            var status = call.Text("Status")?.ToUpperInvariant();
            if (status is not null) where.Add(Eq("Status", status));

            var rows = await Query("OBROVIK_APP_GAME_STUDIO_PLAYERS", where, new SelectSettings { Page = page, PageSize = size, OrderDescendingBy = "CreatedOn" });
            return Ok(Successes.PLAYERS_LOADED, new()
            {
                ["Total"] = await Count("OBROVIK_APP_GAME_STUDIO_PLAYERS", where),
                ["Page"] = page,
                ["PageSize"] = size,
                ["Players"] = rows.Select(PlayerView).ToList()
            });
        });

    /// <summary>
    /// Builds the player summary used by the list, detail and status-update responses; Linked is
    /// true whenever the row carries a Profile id.
    /// </summary>
    private static Dictionary<string, object?> PlayerView(Dictionary<string, object?> row) => new()
    {
        ["PlayerId"] = Uuid(row, "PlayerId"),
        ["DisplayName"] = Text(row, "DisplayName"),
        ["Status"] = Text(row, "Status"),
        ["Linked"] = Uuid(row, "Profile") is not null,
        ["Platform"] = Text(row, "Platform"),
        ["Country"] = Text(row, "Country"),
        ["LastSeenAt"] = GsJson.ToDate(GsJson.Get(row, "LastSeenAt")),
        ["CreatedOn"] = GsJson.ToDate(GsJson.Get(row, "CreatedOn"))
    };

    /// <summary>
    /// Returns one player with their most recent scores (up to MaxFriends), most recent submissions
    /// (up to MaxPendingOut) and all devices, unpaged.
    /// </summary>
    public Task<APIResult> GetPlayer(object? obj) =>
        RunStaff("GET_PLAYER", obj, async call =>
        {
            var (game, player) = await RequireOwnPlayer(call);
            // The null-forgiving operator assumes every player row returned by RequireOwnPlayer
            // has a PlayerId; a row without one throws here.
            var playerId = Uuid(player, "PlayerId")!.Value;
            var boards = await LoadBoards(RowId(game));
            // Maps board id to code so score and submission rows show a code instead of an id;
            // ToDictionary throws if two boards share an id.
            var boardCodes = boards.ToDictionary(b => b.Id, b => b.Code);

            // Only the first page is read, so older scores and submissions beyond each limit are
            // not returned.
            var scores = await Query("OBROVIK_APP_GAME_STUDIO_SCORES", [Eq("Player", playerId)], new SelectSettings { Page = 1, PageSize = MaxFriends, OrderDescendingBy = "SubmittedAt" });
            var submissions = await Query("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", [Eq("Player", playerId)], new SelectSettings { Page = 1, PageSize = MaxPendingOut, OrderDescendingBy = "ReceivedAt" });
            var devices = await Query("OBROVIK_APP_GAME_STUDIO_DEVICES", [Eq("Player", playerId)], null);

            return Ok(Successes.PLAYER_LOADED, new()
            {
                ["Player"] = PlayerView(player),
                ["Scores"] = scores.Select(row => new Dictionary<string, object?>
                {
                    ["Leaderboard"] = boardCodes.GetValueOrDefault(Uuid(row, "Leaderboard") ?? Guid.Empty),
                    ["PeriodKey"] = Text(row, "PeriodKey"),
                    ["Score"] = GsJson.ScoreText(GsJson.ToDecimal(GsJson.Get(row, "Score")) ?? 0),
                    ["Hidden"] = GsJson.ToBool(GsJson.Get(row, "Hidden"), false),
                    ["SubmittedAt"] = GsJson.ToDate(GsJson.Get(row, "SubmittedAt"))
                }).ToList(),
                ["Submissions"] = submissions.Select(row => SubmissionView(row, boardCodes)).ToList(),
                ["Devices"] = devices.Select(row => new Dictionary<string, object?>
                {
                    ["Platform"] = Text(row, "Platform"),
                    ["ClientVersion"] = Text(row, "ClientVersion"),
                    ["Name"] = Text(row, "Name"),
                    ["LastSeenAt"] = GsJson.ToDate(GsJson.Get(row, "LastSeenAt")),
                    ["Revoked"] = GsJson.Get(row, "RevokedAt") is not null,
                    ["CreatedOn"] = GsJson.ToDate(GsJson.Get(row, "CreatedOn"))
                }).ToList()
            });
        });

    /// <summary>
    /// Shared by GetPlayer and GetSubmissions. A row without a Leaderboard id is looked up under
    /// Guid.Empty, and an unknown id yields a null code rather than an error.
    /// </summary>
    private static Dictionary<string, object?> SubmissionView(Dictionary<string, object?> row, IReadOnlyDictionary<Guid, string> boardCodes) => new()
    {
        ["Leaderboard"] = boardCodes.GetValueOrDefault(Uuid(row, "Leaderboard") ?? Guid.Empty),
        ["PlayerId"] = Uuid(row, "Player"),
        ["RunId"] = Uuid(row, "RunId"),
        ["Score"] = GsJson.ScoreText(GsJson.ToDecimal(GsJson.Get(row, "Score")) ?? 0),
        ["Verdict"] = Text(row, "Verdict"),
        ["Reason"] = Text(row, "Reason"),
        ["Meta"] = GsJson.Get(row, "Meta"),
        ["ReceivedAt"] = GsJson.ToDate(GsJson.Get(row, "ReceivedAt"))
    };

    /// <summary>
    /// Pages a game's submissions, newest ReceivedAt first, optionally narrowed by leaderboard
    /// code, player and verdict.
    /// </summary>
    public Task<APIResult> GetSubmissions(object? obj) =>
        RunStaff("GET_SUBMISSIONS", obj, async call =>
        {
            var game = await RequireOwnGame(call, call.Text("Game"));
            var boards = await LoadBoards(RowId(game));
            var (page, size) = Paging(call, MaxPendingOut);

            var where = new List<DatabaseQuerySearchItem> { Eq("Game", RowId(game)) };
            var code = call.Text("Leaderboard")?.ToLowerInvariant();
            // An unknown leaderboard code fails the call instead of returning an empty page.
            if (code is not null) where.Add(Eq("Leaderboard", (boards.FirstOrDefault(b => b.Code == code) ?? throw Fail(Errors.LEADERBOARD_NOT_FOUND, code)).Id));
            // A PlayerId that does not parse as a Guid adds no filter, so the call then lists
            // submissions for every player.
            var player = GsJson.ToGuid(GsJson.Get(call.Input, "PlayerId"));
            if (player is not null) where.Add(Eq("Player", player.Value));
            // Verdict is upper-cased before matching, as with player status.
            var verdict = call.Text("Verdict")?.ToUpperInvariant();
            if (verdict is not null) where.Add(Eq("Verdict", verdict));

            var rows = await Query("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", where, new SelectSettings { Page = page, PageSize = size, OrderDescendingBy = "ReceivedAt" });
            var codes = boards.ToDictionary(b => b.Id, b => b.Code);
            return Ok(Successes.SUBMISSIONS_LOADED, new()
            {
                ["Total"] = await Count("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", where),
                ["Page"] = page,
                ["PageSize"] = size,
                ["Submissions"] = rows.Select(row => SubmissionView(row, codes)).ToList()
            });
        });

    /// <summary>
    /// Pages audit entries, newest first, always limited to the caller's organization.
    /// </summary>
    public Task<APIResult> GetAuditLog(object? obj) =>
        RunStaff("GET_AUDIT_LOG", obj, async call =>
        {
            var (page, size) = Paging(call, MaxPendingOut);
            var where = new List<DatabaseQuerySearchItem> { Eq("Organization", call.Organization) };
            var game = call.Text("Game");
            // The game is resolved only when one is given, and RequireOwnGame checks it belongs to
            // the caller before it narrows the filter.
            if (game is not null) where.Add(Eq("Game", RowId(await RequireOwnGame(call, game))));

            var rows = await Query("OBROVIK_APP_GAME_STUDIO_AUDIT_LOG", where, new SelectSettings { Page = page, PageSize = size, OrderDescendingBy = "CreatedOn" });
            return Ok(Successes.AUDIT_LOADED, new()
            {
                ["Total"] = await Count("OBROVIK_APP_GAME_STUDIO_AUDIT_LOG", where),
                ["Page"] = page,
                ["PageSize"] = size,
                ["Entries"] = rows.Select(row => new Dictionary<string, object?>
                {
                    ["Action"] = Text(row, "Action"),
                    ["Target"] = Text(row, "Target"),
                    ["Actor"] = Uuid(row, "Actor"),
                    ["Before"] = GsJson.Get(row, "Before"),
                    ["After"] = GsJson.Get(row, "After"),
                    ["Note"] = Text(row, "Note"),
                    ["CreatedOn"] = GsJson.ToDate(GsJson.Get(row, "CreatedOn"))
                }).ToList()
            });
        });

    /// <summary>
    /// Admin-only. Sets a player's status, hides or shows all of their scores and league entries to
    /// match, writes an audit entry, and returns the updated player view.
    /// </summary>
    public Task<APIResult> AdminSetPlayerStatus(object? obj) =>
        RunAdmin("ADMIN_SET_PLAYER_STATUS", obj, async call =>
        {
            var (game, player) = await RequireOwnPlayer(call);
            var status = call.Text("Status")?.ToUpperInvariant() ?? "";
            // After upper-casing, only ACTIVE, HIDDEN and BANNED pass; a missing status becomes ""
            // and fails with DATA_NOT_VALID.
            if (status is not ("ACTIVE" or "HIDDEN" or "BANNED")) throw Fail(Errors.DATA_NOT_VALID, "Status");
            var playerId = Uuid(player, "PlayerId")!.Value;

            await Update("OBROVIK_APP_GAME_STUDIO_PLAYERS", RowId(player), new() { ["Status"] = status });

            // Hide or restore the player's scores and league figures with the
            // status, so a banned player disappears from the boards.
            var visible = status == "ACTIVE";
            // The filters match on Player only, so every board and period is changed. HIDDEN and
            // BANNED both set Hidden true, while ACTIVE sets Hidden false on every row, including
            // rows that were hidden before.
            await UpdateWhere("OBROVIK_APP_GAME_STUDIO_SCORES", [Eq("Player", playerId)], new() { ["Hidden"] = !visible });
            await UpdateWhere("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", [Eq("Player", playerId)], new() { ["Hidden"] = !visible });

            // The before value is read from the loaded player dictionary, which still holds the
            // old status because the in-memory assignment comes after this call.
            await Audit(call, RowId(game), "ADMIN_SET_PLAYER_STATUS", playerId.ToString(),
                new { Status = Text(player, "Status") },
                new { Status = status }, call.Text("Note"));

            // The loaded row is updated in memory so the response shows the new status without
            // reading the player again.
            player["Status"] = status;
            return Ok(Successes.PLAYER_UPDATED, PlayerView(player));
        });
}
