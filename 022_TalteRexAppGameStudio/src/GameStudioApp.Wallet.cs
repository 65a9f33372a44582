/*
 * Admin handlers rename a player across the players, scores and league-entry tables, delete one
 * ranked score, hide a leaderboard and rebuild one day's statistics. Each runs inside RunAdmin and
 * ends with an Audit record of before and after values. The currency part reaches the wallet
 * module through Wallet, which sends one action through the component action runner and turns its
 * failures into this app's errors. Deposit, Deduct and Balance build on Wallet, using an owner
 * Guid from WalletOwner and a pool code from the game's EconomyRules. Owned items, claimed
 * milestones and the daily flag come from this game's own economy-event rows, whose keys come from
 * Key, and ClientGetWallet joins both sources into one view.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Logger;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
    #region Admin

    public Task<APIResult> AdminRename(object? obj) => RunAdmin("ADMIN_RENAME", obj, async call =>
    {
        var (game, player) = await RequireOwnPlayer(call);
        var gameInfo = ToGameInfo(game);
        // NamePolicy.Check returns a null name and a reason when the name fails, tested against
        // the game's NameBlocklist setting; a missing DisplayName is checked as the guest name.
        var (validName, reason) = NamePolicy.Check(call.Text("DisplayName") ?? NamePolicy.GuestName(), gameInfo.SettingList("NameBlocklist"));
        if (validName == null) throw Fail(Errors.NAME_NOT_VALID, reason ?? "");

        var playerId = Uuid(player, "PlayerId")!.Value;
        try
        {
            // The players row is written first, so a clash on the name surfaces before any score
            // or league entry is touched and nothing else has changed.
            await Update("OBROVIK_APP_GAME_STUDIO_PLAYERS", RowId(player),
                new Dictionary<string, object?> { ["DisplayName"] = validName, ["NameLower"] = NamePolicy.Lower(validName) });
        }
        catch (GameStudioResultException ex) when (IsUniqueViolation(ex.Result))
        {
            // Only a unique-index clash becomes NAME_TAKEN; any other failure of the update
            // propagates unchanged.
            throw Fail(Errors.NAME_TAKEN, "");
        }

        // The board carries the screen name beside every score; keep it current
        // instead of asking each player to open every board once.
        await UpdateWhere("OBROVIK_APP_GAME_STUDIO_SCORES",
            [Eq("Player", playerId)], new Dictionary<string, object?> { ["DisplayName"] = validName });
        // League entries keep their own copy of the name, matched by the same player id as the
        // scores.
        await UpdateWhere("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES",
            [Eq("Player", playerId)], new Dictionary<string, object?> { ["DisplayName"] = validName });

        // The before value still holds the old name because the loaded row is updated in memory
        // only after this call.
        await Audit(call, RowId(game), "ADMIN_RENAME", playerId.ToString(),
            new { DisplayName = Text(player, "DisplayName") }, new { DisplayName = validName }, call.Text("Note"));
        // The database already holds the new name, so updating the loaded row lets PlayerView
        // return it without another read.
        player["DisplayName"] = validName;
        return Ok(Successes.PLAYER_UPDATED, PlayerView(player));
    });

    public Task<APIResult> AdminDeleteScore(object? obj) => RunAdmin("ADMIN_DELETE_SCORE", obj, async call =>
    {
        var (game, player) = await RequireOwnPlayer(call);
        // Board codes are compared in lower case, so Weekly and weekly find the same board.
        var code = (call.Text("Leaderboard") ?? "").ToLowerInvariant();
        var board = (await LoadBoards(RowId(game))).FirstOrDefault(b => b.Code == code)
                    ?? throw Fail(Errors.LEADERBOARD_NOT_FOUND, code);
        // Periods.Resolve turns the board's period kind and the optional requested period into the
        // key that scores are stored under; a null result is reported as bad Period input.
        var periodKey = Periods.Resolve(board.Period, call.Text("Period"), DateTime.UtcNow)
                        ?? throw Fail(Errors.DATA_NOT_VALID, "Period");
        var playerId = Uuid(player, "PlayerId")!.Value;

        // One score is looked up by board, period key and player; no match means SCORE_NOT_FOUND,
        // and nothing is deleted or audited.
        var score = await QueryOne("OBROVIK_APP_GAME_STUDIO_SCORES",
            Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Player", playerId))
                    ?? throw Fail(Errors.SCORE_NOT_FOUND, "");
        // Deletion comes before the audit, so a failed delete leaves no audit entry. The audited
        // Score and Meta come from the row read above.
        await DeleteById("OBROVIK_APP_GAME_STUDIO_SCORES", RowId(score));
        // The target joins board code, period key and player id with slashes; a Score that cannot
        // be read as a number is recorded as 0.
        await Audit(call, RowId(game), "ADMIN_DELETE_SCORE",
            $"{code}/{periodKey}/{playerId}",
            new { Score = GsJson.ScoreText(GsJson.ToDecimal(GsJson.Get(score, "Score")) ?? 0), Meta = GsJson.Get(score, "Meta") },
            null, call.Text("Note"));
        return Ok(Successes.SCORE_DELETED, new Dictionary<string, object?> { ["Leaderboard"] = code, ["PeriodKey"] = periodKey, ["PlayerId"] = playerId });
    });

    public Task<APIResult> AdminArchiveLeaderboard(object? obj) => RunAdmin("ADMIN_ARCHIVE_LEADERBOARD", obj, async call =>
    {
        var game = await RequireOwnGame(call, call.Text("Game"));
        var code = (call.Text("Code") ?? "").ToLowerInvariant();
        // The code is lowercased here too, and the board must belong to the given game.
        var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEADERBOARDS", Eq("Game", RowId(game)), Eq("Code", code))
                  ?? throw Fail(Errors.LEADERBOARD_NOT_FOUND, code);
        // Only the visibility flag changes; the board's scores stay in place.
        await Update("OBROVIK_APP_GAME_STUDIO_LEADERBOARDS", RowId(row), new Dictionary<string, object?> { ["IsVisible"] = false });
        await Audit(call, RowId(game), "ADMIN_ARCHIVE_LEADERBOARD", code,
            new { IsVisible = GsJson.ToBool(GsJson.Get(row, "IsVisible"), false) }, new { IsVisible = false }, call.Text("Note"));
        // Called after the write so that later board loads for this game do not reuse what was
        // held before the change.
        ForgetBoards(RowId(game));
        row["IsVisible"] = false;
        return Ok(Successes.LEADERBOARD_SAVED, BoardView(row));
    });

    public Task<APIResult> AdminRecomputeStats(object? obj) => RunAdmin("ADMIN_RECOMPUTE_STATS", obj, async call =>
    {
        var game = await RequireOwnGame(call, call.Text("Game"));
        // A missing or unreadable Day falls back to today in UTC. Any time part is dropped, so the
        // roll-up always covers a whole day.
        var day = GsJson.ToDate(GsJson.Get(call.Input, "Day"))?.Date ?? DateTime.UtcNow.Date;
        var stats = await RollUpDay(ToGameInfo(game), day);
        // The audit records only the day in yyyy-MM-dd form, with no before value, after value or
        // note.
        await Audit(call, RowId(game), "ADMIN_RECOMPUTE_STATS", day.ToString("yyyy-MM-dd"), null, null, null);
        return Ok(Successes.STATS_RECOMPUTED, stats);
    });

    private async Task DeleteById(string collection, Guid id)
    {
        await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel
        {
            Collection = collection,
            Id = id
        });
    }

    #endregion

    #region Currency

    /// <summary>The economy settings of the player's game: its pools and prices.</summary>
    private static EconomyRules Economy(GameInfo game) => new()
    {
        Game = game,
        Settings = GsJson.Map(GsJson.Get(game.Settings, "Economy"))
    };

    /// <summary>The DWAL account that owns a player's pools. Guests have none;
    /// a suspended player does not trade.</summary>
    private async Task<Guid> WalletOwner(ClientCall call)
    {
        // RequireLinked is checked first. A linked player with no profile, or with a profile that
        // has no User id, gets ACCOUNT_REQUIRED.
        RequireLinked(call);
        var profile = await ProfileOf(call.Player);
        if (profile == null) throw Fail(Errors.ACCOUNT_REQUIRED);
        if (Text(profile, "Status") == "SUSPENDED")
            throw Fail(Errors.PROFILE_SUSPENDED);
        return Uuid(profile, "User") ?? throw Fail(Errors.ACCOUNT_REQUIRED);
    }

    /// <summary>The idempotency key of one ledger entry for one player and reason.</summary>
    private string Key(ClientCall call, string reason) =>
        $"gs:{call.Game.Code}:{call.PlayerId:N}:{reason}";

    /// <summary>Runs a DWAL wallet action and surfaces what matters from the result.</summary>
    private async Task<Dictionary<string, object?>> Wallet(string action, object data)
    {
        // Every wallet call goes through the component action runner, so the wallet stays a
        // separate module that is reached by action name.
        var answer = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = action,
            Data = data
        });
        // Failures are sorted in order: an unknown action means the economy is off. Text
        // containing INSUFFICIENT, in any case, means insufficient funds. Anything else is
        // rethrown with the raw answer.
        if (!answer.Success)
        {
            // A missing action means the wallet module is not installed:
            // the economy counts as switched off.
            if (answer.ErrorCode == "ACTION_NOT_FOUND"
                || (answer.Message ?? "").Contains("ACTION_NOT_FOUND", StringComparison.Ordinal))
                throw Fail(Errors.ECONOMY_OFF, "WALLET_NOT_INSTALLED");
            // The error code is searched when present; the message is searched only when there is
            // no code.
            if ((answer.ErrorCode ?? answer.Message ?? "").Contains("INSUFFICIENT", StringComparison.OrdinalIgnoreCase))
                throw Fail(Errors.INSUFFICIENT_FUNDS);
            throw new GameStudioResultException(answer);
        }
        // The answer data becomes a dictionary so that BalanceOf and callers can read fields by
        // name.
        return GsJson.Map(GsJson.ToElement(answer.Data));
    }

    /// <summary>The balance in a wallet answer, read as `CreditBalance`,
    /// else as `Balance`.</summary>
    private static decimal? BalanceOf(Dictionary<string, object?> answer) =>
        GsJson.ToDecimal(GsJson.Get(answer, "CreditBalance"))
        ?? GsJson.ToDecimal(GsJson.Get(answer, "Balance"));

    /// <summary>
    /// Deposit and Deduct send the same fields and differ only in the action name. The result is
    /// the balance after the change, or null when the answer has neither balance field.
    /// </summary>
    private async Task<decimal?> Deposit(Guid owner, string pool, decimal amount,
        string type, string key, string reference) =>
        BalanceOf(await Wallet(WalletDeposit, new Dictionary<string, object?>
        {
            ["UserId"] = owner,
            ["Amount"] = amount,
            ["WalletCode"] = pool,
            ["TransactionType"] = type,
            ["ExternalReferenceId"] = reference,
            ["IdempotencyKey"] = key
        }));

    private async Task<decimal?> Deduct(Guid owner, string pool, decimal amount,
        string type, string key, string reference) =>
        BalanceOf(await Wallet(WalletDeduct, new Dictionary<string, object?>
        {
            ["UserId"] = owner,
            ["Amount"] = amount,
            ["WalletCode"] = pool,
            ["TransactionType"] = type,
            ["ExternalReferenceId"] = reference,
            ["IdempotencyKey"] = key
        }));

    /// <summary>
    /// Unlike Deposit and Deduct, an answer without a balance reads as 0 here.
    /// </summary>
    private async Task<decimal> Balance(Guid owner, string pool) =>
        BalanceOf(await Wallet(WalletBalance, new Dictionary<string, object?>
        {
            ["UserId"] = owner,
            ["WalletCode"] = pool
        })) ?? 0;

    /// <summary>The owned-store row a key already produced, if it has run.</summary>
    private Task<Dictionary<string, object?>?> EventByKey(string key) =>
        QueryOne("OBROVIK_APP_GAME_STUDIO_ECONOMY_EVENTS", Eq("IdempotencyKey", key));

    /// <summary>The player's wallet archive for the game.</summary>
    private Task<List<Dictionary<string, object?>>> EventsOf(ClientCall call) =>
        Query("OBROVIK_APP_GAME_STUDIO_ECONOMY_EVENTS",
            [Eq("Game", call.Game.Id), Eq("Player", call.PlayerId)],
            new SelectSettings { Page = 1, PageSize = 2000, OrderDescendingBy = "OccurredAt" });

    /// <summary>The owned row for an idempotency key, written once. A
    /// retry after a lost answer finds the row and does nothing again.</summary>
    private async Task RecordEvent(ClientCall call, string key, string kind, string reason,
        string pool, decimal amount, decimal? balanceAfter = null) =>
        await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_ECONOMY_EVENTS", new Dictionary<string, object?>
        {
            ["IdempotencyKey"] = key,
            ["Game"] = call.Game.Id,
            ["Player"] = call.PlayerId,
            ["Kind"] = kind,
            ["Reason"] = reason,
            ["Pool"] = pool,
            ["Amount"] = amount,
            ["BalanceAfter"] = balanceAfter,
            ["LedgerRef"] = key,
            ["Device"] = call.DeviceId,
            ["OccurredAt"] = call.Now
        });

    /// <summary>The strongest tile a player has proven per board difficulty,
    /// read from the ranked scores, never from the client's claim of what it unlocked.</summary>
    private async Task<Dictionary<int, int>> TileEvidence(ClientCall call)
    {
        // Boards are indexed by id so that each score can find its board's Difficulty rule.
        var boards = (await LoadBoards(call.Game.Id)).ToDictionary(b => b.Id);
        var best = new Dictionary<int, int>();
        foreach (var score in await Query("OBROVIK_APP_GAME_STUDIO_SCORES", [Eq("Player", call.PlayerId)], null))
        {
            // A score with no tile in its Meta counts as power 0.
            var power = TilePower.Best(GsJson.Map(GsJson.Get(score, "Meta"))) ?? 0;
            // A score whose board is not among the loaded boards, or whose board has no Difficulty
            // rule, counts as difficulty 1.
            var difficulty = boards.TryGetValue(Uuid(score, "Leaderboard") ?? Guid.Empty, out var board)
                ? GsJson.ToInt(GsJson.Get(board.Rules, "Difficulty"), 1)
                : 1;
            // Only the highest power per difficulty is kept. For example, powers 8 and 11 on
            // difficulty-2 boards leave best[2] at 11.
            best[difficulty] = Math.Max(best.GetValueOrDefault(difficulty), power);
        }
        return best;
    }

    /// <summary>What a player has earned from its levels, read from its accepted
    /// submissions and its scores. A day counts as live only when it was played
    /// on that day; a daily counts when it was played on the daily board.</summary>
    private async Task<LevelEvidence> LevelEvidenceOf(ClientCall call, EconomyRules rules)
    {
        // Ids map to codes so that a submission's board can be compared with the daily-level board
        // code in the rules.
        var boards = (await LoadBoards(call.Game.Id)).ToDictionary(b => b.Id, b => b.Code);
        var evidence = new LevelEvidence();

        // Submissions and scores both feed the same evidence through this helper; a Meta without a
        // Level map adds nothing.
        void See(Dictionary<string, object?> meta)
        {
            if (GsJson.Get(meta, "Level") is Dictionary<string, object?> level)
                LevelEconomy.Observe(level, evidence);
        }

        // Accepted submissions carry the level block and its day.
        var submissions = await Query("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS",
            [Eq("Game", call.Game.Id), Eq("Player", call.PlayerId), Eq("Verdict", "ACCEPTED")],
            new SelectSettings { Page = 1, PageSize = 5000, OrderDescendingBy = "ReceivedAt" });
        foreach (var submission in submissions)
        {
            var meta = GsJson.Map(GsJson.Get(submission, "Meta"));
            See(meta);
            // Day-based evidence comes only from submissions, because only they carry a received
            // time to compare against the day.
            if (LevelEconomy.ParseDay(GsJson.ToText(GsJson.Get(meta, "Day"))) is DateTime day)
            {
                // A missing ReceivedAt is passed to IsLive as DateTime.MinValue.
                var on = GsJson.ToDate(GsJson.Get(submission, "ReceivedAt")) ?? DateTime.MinValue;
                if (LevelEconomy.IsLive(day, on))
                    evidence.LiveDays.Add(day);
                // Daily days are stored as text from DayText, while live days keep the DateTime.
                if (boards.GetValueOrDefault(Uuid(submission, "Leaderboard") ?? Guid.Empty) == rules.DailyLevelBoard)
                    evidence.DailyDays.Add(LevelEconomy.DayText(day));
            }
        }

        // Scores are filtered only by player, not by game, and they add level blocks but no live
        // or daily days.
        var scores = await Query("OBROVIK_APP_GAME_STUDIO_SCORES", [Eq("Player", call.PlayerId)], null);
        foreach (var score in scores)
            See(GsJson.Map(GsJson.Get(score, "Meta")));
        return evidence;
    }

    /// <summary>Prize gems already won, keyed by exactly the idempotency key the
    /// grant used — so wallet activity can never masquerade as a league prize.</summary>
    private async Task<List<(string Key, decimal Amount)>> LeagueGemsOf(ClientCall call)
    {
        var entries = await Query("OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES", [Eq("Player", call.PlayerId)],
            new SelectSettings { Page = 1, PageSize = 2000, OrderDescendingBy = "PeriodKey" });
        // Only settled entries with positive Gems count. The key is rebuilt in lower case, so
        // league Gold and period P1 give league:gold:p1.
        return entries.Where(e => GsJson.Get(e, "SettledAt") != null && GsJson.ToInt(GsJson.Get(e, "Gems"), 0) > 0)
            .Select(e => ($"league:{Text(e, "League")}:{Text(e, "PeriodKey")}".ToLowerInvariant(),
                          (decimal)GsJson.ToInt(GsJson.Get(e, "Gems"), 0))).ToList();
    }

    /// <summary>
    /// The view always carries the price list, even for a player with no linked profile.
    /// </summary>
    public Task<APIResult> ClientGetWallet(object? obj) => RunGameClient("CLIENT_GET_WALLET", obj, DeviceNeed.Required, false, async call =>
    {
        var rules = Economy(call.Game);
        var view = new Dictionary<string, object?> { ["Linked"] = false, ["Prices"] = rules.PricesView };
        // Without a Profile id the call returns here with Linked false, before any wallet call.
        if (Uuid(call.Player, "Profile") == null) return Ok(Successes.WALLET_LOADED, view);

        // From here a suspended or ownerless profile fails the whole call instead of returning a
        // partial view.
        var owner = await WalletOwner(call);
        var powerups = new Dictionary<string, object?>();
        // One balance call per power-up kind, awaited in turn, each against that kind's own pool.
        foreach (var kind in rules.PowerupKinds)
            powerups[kind] = await Balance(owner, rules.PowerupPool(kind));
        var events = await EventsOf(call);

        view["Linked"] = true;
        view["Gems"] = await Balance(owner, rules.GemsPool);
        view["Powerups"] = powerups;
        // Ownership is read from this game's event rows, not the wallet: any buy:skin: or
        // buy:item: reason marks the item as owned.
        view["Owned"] = events.Select(e => Text(e, "Reason") ?? "")
            .Where(r => r.StartsWith("buy:skin:", StringComparison.Ordinal) || r.StartsWith("buy:item:", StringComparison.Ordinal))
            .Select(r => r.Substring("buy:item:".Length))
            .Distinct().ToList();
        // Claimed milestones keep their full reason text, prefix included.
        view["Claimed"] = events.Where(e => (Text(e, "Reason") ?? "").StartsWith("milestone:", StringComparison.Ordinal))
            .Select(e => Text(e, "Reason"))
            .Distinct().ToList();
        // The daily bonus is available while no event exists under today's key, with the day taken
        // from the call's clock and formatted in the invariant culture.
        view["DailyAvailable"] = await EventByKey(Key(call, "daily:" + call.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) == null;
        // Migration counts as done once an event row holds this player's migrate key.
        view["Migrated"] = await EventByKey(Key(call, "migrate")) != null;
        // The owner id is given as 32 hex digits with no hyphens.
        view["BillingId"] = owner.ToString("N");

        // The store catalog is optional. A failed answer sets Packs to null, and a thrown error is
        // only logged and leaves Packs unset, so the wallet view still loads.
        try
        {
            var catalog = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = WalletCatalog,
                Data = new Dictionary<string, object?> { ["WalletCode"] = rules.GemsPool, ["Platform"] = StorePlatform(call.Platform) }
            });
            view["Packs"] = catalog.Success ? catalog.Data : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[GameStudio] Store catalog for {Game} failed: {Message}", call.Game.Code, ex.Message);
        }
        return Ok(Successes.WALLET_LOADED, view);
    }, true);

    /// <summary>The store platform name for a client platform.</summary>
    private static string StorePlatform(string? platform) => (platform ?? "").ToLowerInvariant() switch
    {
        "android" => "Android",
        "ios" => "iOS",
        _ => "Web"
    };
    #endregion
}
