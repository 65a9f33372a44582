/*
 * Exercises the Game Studio app through two kinds of caller. Staff posts admin and read actions
 * with root's cookie unless another cookie is given. Client posts raw RunAction requests that
 * carry an X-Client-Key header, an optional X-Device-Token and an optional player cookie. Each
 * test builds its own game with NewGame, registers devices and submits runs made by Run. Shift
 * edits rows directly in PostgreSQL to age data, so that the period-close and daily roll-up jobs
 * treat it as past. NewPerson adds a second signed-in account in root's organization for linking,
 * merging and friendship cases.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.GameStudio;

/// <summary>
/// The Game Studio app: staff set a game up, game clients call with its client key and a device
/// token, and the scheduled jobs roll the figures up and close periods.
/// </summary>
[Collection(HostCollection.Name)]
public class GameStudioTests(HostFixture host)
{
    /// <summary>
    /// The prefix of both the app's action names and its table names, which Shift also uses.
    /// </summary>
    private const string App = "OBROVIK_APP_GAME_STUDIO_";

    /// <summary>
    /// Reads SuccessCode or ErrorCode, depending on Success, so one assertion covers both outcomes.
    /// </summary>
    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    /// <summary>
    /// Asserts success, printing the whole result on failure, before handing back Data. Helpers and
    /// tests wrap a call in it whenever a failure should stop the test at that step.
    /// </summary>
    private static JsonElement Data(JsonElement result)
    {
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result.GetProperty("Data");
    }

    /// <summary>
    /// JsonElement.ToString gives a number's raw text and a string's value, so numeric fields are
    /// compared as text such as "2000".
    /// </summary>
    private static string Text(JsonElement element, string name) => element.GetProperty(name).ToString();

    /// <summary>
    /// Defaults to root's cookie; a test passes another cookie to act as a different organization.
    /// </summary>
    private Task<JsonElement> Staff(string action, object data, string cookie = null) => host.RunAction(App + action, data, cookie ?? host.RootCookie);

    /// <summary>A game client's call: its client key, a device token, and the player's cookie when signed in.</summary>
    private async Task<JsonElement> Client(string action, object data, string key, string token = null, string cookie = null)
    {
        // The relative path resolves against host.Client's base address, the same endpoint
        // RunAction uses.
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/RunAction")
        {
            Content = JsonContent.Create(new { Action = App + action, Data = data }, options: new JsonSerializerOptions()),
        };
        // The key header is always sent, including a made-up key when the test checks how it is
        // refused.
        request.Headers.Add("X-Client-Key", key);
        if (token != null) request.Headers.Add("X-Device-Token", token);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        using var response = await host.Client.SendAsync(request);
        // The body is read as JSON whatever the status code, so refusals come back as results the
        // test can inspect.
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A new game with the given settings, one board, and a client key for it.</summary>
    private async Task<(string Game, string Key)> NewGame(object settings, string walletCode = null, Func<string, object> board = null)
    {
        // "G" plus ten upper-case hex characters from a new GUID, so each test's game code is
        // distinct.
        string game = "G" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant();
        // A null WalletCode leaves the game without a wallet pool.
        Assert.Equal("GAME_SAVED", Code(await Staff("ADMIN_SAVE_GAME", new { Code = game, Name = "Tiles " + game, Settings = settings, WalletCode = walletCode })));
        if (board != null)
        {
            // The board factory receives the new game's code, so it can fill in the board's Game
            // field.
            Assert.Equal("LEADERBOARD_SAVED", Code(await Staff("ADMIN_SAVE_LEADERBOARD", board(game))));
        }
        // Creates one client key for the game and keeps only its Key text.
        string key = Text(Data(await Staff("ADMIN_CREATE_CLIENT_KEY", new { Game = game, Name = "build" })), "Key");
        return (game, key);
    }

    private async Task<(string PlayerId, string Token)> Register(string key, string name)
    {
        // A fresh DeviceKey on each call makes every Register a new device and a new player.
        var device = Data(await Client("CLIENT_REGISTER_DEVICE", new { DeviceKey = "device-" + Guid.NewGuid().ToString("N"), DisplayName = name }, key));
        return (Text(device, "PlayerId"), Text(device, "DeviceToken"));
    }

    /// <summary>
    /// Puts the board code under both Leaderboard and boardCode. A new RunId makes every call a
    /// distinct run. Score is a decimal so that a fractional score can be sent, and BestTile goes
    /// inside Meta.
    /// </summary>
    private static object Run(string board, decimal score, int bestTile) => new { Leaderboard = board, boardCode = board, Score = score, RunId = Guid.NewGuid(), Meta = new { BestTile = bestTile } };

    /// <summary>Changes the rows of one game's collection in place: what a day or a week passing would do.</summary>
    private async Task Shift(string collection, string assignment, string game, object value = null)
    {
        await using var connection = new NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        // The collection name and the assignment are spliced into the SQL. The game code is bound
        // as @game, and the statement touches every row of that game's collection. Example:
        // Shift("SCORES", "\"PeriodKey\" = @value", game, lastWeek) sets every score's PeriodKey
        // to lastWeek.
        await using var command = new NpgsqlCommand($"UPDATE system.\"{App}{collection}\" SET {assignment} WHERE \"Game\" = (SELECT \"Id\" FROM system.\"{App}GAMES\" WHERE \"Code\" = @game)", connection);
        command.Parameters.AddWithValue("game", game);
        // @value is bound even when the assignment does not use it, as DBNull when no value is
        // given.
        command.Parameters.AddWithValue("value", value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>A second player: a person signed up and taken into root's organization, signed in.</summary>
    private async Task<string> NewPerson()
    {
        string name = "player" + Guid.NewGuid().ToString("N")[..8];
        var signup = await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP",
            new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = "Player " + name });
        // Reads the Id of root's active organization, which is where the new member is imported.
        string organization = Text(Data(await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_GET_ACTIVE_ORGANIZATION")), "Id");
        Data(await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_IMPORT_ORGANIZATION_MEMBER",
            new { OrganizationId = organization, UserId = Text(Data(signup), "Id"), Role = "Member" }));
        // Answers the new person's sign-in cookie for use as a player cookie.
        return await host.Login(name + "@example.com", "Member#Pass123");
    }

    [Fact]
    public async Task A_device_registers_with_the_client_key_and_its_valid_scores_rank_while_impossible_ones_are_refused()
    {
        var (game, key) = await NewGame(new { Rules = "2048" }, null, g => new { Game = g, Code = "classic", Name = "Classic" });
        var (player, token) = await Register(key, "Alice");

        // The first valid run on an empty board is ranked first.
        var accepted = Data(await Client("CLIENT_SUBMIT_SCORE", Run("classic", 2000, 256), key, token));
        Assert.True(accepted.GetProperty("Accepted").GetBoolean());
        Assert.Equal("1", Text(accepted, "Rank"));
        // A 2048 run whose best tile is 256 cannot have scored 100000: kept as REJECTED, off the board.
        var forged = Data(await Client("CLIENT_SUBMIT_SCORE", Run("classic", 100000, 256), key, token));
        Assert.False(forged.GetProperty("Accepted").GetBoolean());
        // The refused run leaves the player's best at the earlier 2000.
        Assert.Equal("2000", Text(forged, "Best"));

        var board = Data(await Client("CLIENT_GET_LEADERBOARD", new { boardCode = "classic" }, key));
        Assert.Equal(player, Text(board.GetProperty("Entries").EnumerateArray().Single(), "PlayerId"));
        var submissions = Data(await Staff("GET_SUBMISSIONS", new { Game = game })).GetProperty("Submissions").EnumerateArray().ToList();
        // The refused run is still stored as a submission, with a reason mentioning "impossible".
        Assert.Contains(submissions, s => Text(s, "Verdict") == "REJECTED" && Text(s, "Reason").Contains("impossible"));
        // A banned player's scores leave the board.
        Assert.Equal("BANNED", Text(Data(await Staff("ADMIN_SET_PLAYER_STATUS", new { Game = game, PlayerId = player, Status = "banned" })), "Status"));
        // After the ban, the board reports a Total of zero.
        Assert.Equal("0", Text(Data(await Client("CLIENT_GET_LEADERBOARD", new { boardCode = "classic" }, key)), "Total"));
        // A guest linked into an account that already plays keeps the better of the two scores.
        string person = await NewPerson();
        // This first device is linked to the new person and scores 2000 before the guest exists.
        var (_, first) = await Register(key, "Linked");
        Data(await Client("CLIENT_LINK_ACCOUNT", new { }, key, first, person));
        Data(await Client("CLIENT_SUBMIT_SCORE", Run("classic", 2000, 256), key, first));
        var (_, guest) = await Register(key, "Guest");
        Data(await Client("CLIENT_SUBMIT_SCORE", Run("classic", 2500, 256), key, guest));
        // The guest, holding 2500, is linked to the same person, and its data is merged.
        Assert.True(Data(await Client("CLIENT_LINK_ACCOUNT", new { }, key, guest, person)).GetProperty("Merged").GetBoolean());
        var merged = Data(await Client("CLIENT_GET_LEADERBOARD", new { boardCode = "classic" }, key)).GetProperty("Entries").EnumerateArray().Single();
        // A single merged entry remains, with the higher score of 2500 rather than 2000.
        Assert.Equal("2500", Text(merged, "Score"));

        // An unknown client key is refused, and so is an unknown device token on the next call.
        Assert.Equal("CLIENT_KEY_NOT_VALID", Code(await Client("CLIENT_GET_GAME_CONFIG", new { }, "gsk_unknown")));
        Assert.Equal("DEVICE_TOKEN_NOT_VALID", Code(await Client("CLIENT_SUBMIT_SCORE", Run("classic", 2000, 256), key, "gsd_unknown")));
        // Saving with only Code and Status changes the status of the existing game; a paused game
        // then refuses client calls.
        Assert.Equal("GAME_SAVED", Code(await Staff("ADMIN_SAVE_GAME", new { Code = game, Status = "PAUSED" })));
        Assert.Equal("GAME_PAUSED", Code(await Client("CLIENT_GET_GAME_CONFIG", new { }, key)));
    }

    [Fact]
    public async Task The_score_rules_refuse_runs_a_board_or_a_2048_game_cannot_hold()
    {
        // The board caps scores at 3000, so the 3500 run below exceeds it.
        var (game, key) = await NewGame(new { Rules = "2048" }, null, g => new { Game = g, Code = "capped", Name = "Capped", MaxScore = 3000 });
        var (_, token) = await Register(key, "Rules");

        var runs = new object[]
        {
            Run("capped", 2500, 256),
            Run("capped", 3500, 512),                                  // above the board's maximum
            Run("capped", 100, 256),                                   // too low to have built a 256
            Run("capped", 1500.5m, 256),                               // not a whole number
            new { Leaderboard = "capped", Score = 2000, RunId = Guid.NewGuid() },   // no best tile
            Run("missing", 2000, 256),
        };
        // The batch action answers one result for each run, in the order sent.
        var results = Data(await Client("CLIENT_SUBMIT_SCORES", new { Scores = runs }, key, token)).GetProperty("Results").EnumerateArray().ToList();
        // Only the first run passes, and each of the other five is refused.
        Assert.Equal([true, false, false, false, false, false], results.Select(r => r.GetProperty("Accepted").GetBoolean()));
        // The sixth run names a board the game lacks, so it is refused with an error code.
        Assert.Equal("LEADERBOARD_NOT_FOUND", Text(results[5], "ErrorCode"));
        var reasons = Data(await Staff("GET_SUBMISSIONS", new { Game = game })).GetProperty("Submissions").EnumerateArray()
            .Where(s => Text(s, "Verdict") == "REJECTED").Select(s => Text(s, "Reason")).ToList();
        // Four rejected submissions are counted, for the second to fifth runs; the run for the
        // missing board is not among them.
        Assert.Equal(4, reasons.Count);
        Assert.Contains(reasons, r => r.Contains("maximum"));
        Assert.Contains(reasons, r => r.Contains("BestTile is missing"));

        // A game naming a rule set nobody knows refuses every score rather than waving them through.
        var (_, chessKey) = await NewGame(new { Rules = "chess" }, null, g => new { Game = g, Code = "capped", Name = "Capped" });
        var (_, chessToken) = await Register(chessKey, "Chess");
        // The same kind of run that a 2048 game accepts is refused when the rule set is unknown.
        Assert.False(Data(await Client("CLIENT_SUBMIT_SCORE", Run("capped", 2600, 256), chessKey, chessToken)).GetProperty("Accepted").GetBoolean());
    }

    [Fact]
    public async Task A_linked_player_keeps_a_cloud_save_whose_revisions_refuse_a_stale_write()
    {
        // No rules and no board are given; saves do not need either.
        var (game, key) = await NewGame(new { });
        var (player, token) = await Register(key, "Saver");
        // A device not linked to an account gets ACCOUNT_REQUIRED for saves, and linking without a
        // cookie is refused the same way.
        Assert.Equal("ACCOUNT_REQUIRED", Code(await Client("CLIENT_GET_SAVE", new { }, key, token)));
        Assert.Equal("ACCOUNT_REQUIRED", Code(await Client("CLIENT_LINK_ACCOUNT", new { }, key, token)));

        var linked = Data(await Client("CLIENT_LINK_ACCOUNT", new { }, key, token, host.RootCookie));
        Assert.True(linked.GetProperty("Linked").GetBoolean());
        // The first write from base revision 0 creates revision 1.
        Assert.Equal("1", Text(Data(await Client("CLIENT_PUT_SAVE", new { BaseRevision = 0, Blob = new { Board = new[] { 2, 4 } } }, key, token)), "Revision"));
        // A second write still based on revision 0 is stale. It is refused with SAVE_CONFLICT, and
        // the current blob is returned so the client can reconcile.
        var stale = await Client("CLIENT_PUT_SAVE", new { BaseRevision = 0, Blob = new { Board = new[] { 8 } } }, key, token);
        Assert.Equal("SAVE_CONFLICT", Code(stale));
        Assert.Equal("[2,4]", stale.GetProperty("Data").GetProperty("Blob").GetProperty("Board").GetRawText());
        // Based on the current revision 1, the write creates revision 2.
        Assert.Equal("2", Text(Data(await Client("CLIENT_PUT_SAVE", new { BaseRevision = 1, Blob = new { Board = new[] { 8 } } }, key, token)), "Revision"));
        // The same bytes again are a retry, not a new revision.
        Assert.Equal("2", Text(Data(await Client("CLIENT_PUT_SAVE", new { BaseRevision = 2, Blob = new { Board = new[] { 8 } } }, key, token)), "Revision"));
        // Even with the stale base 1, a write of bytes identical to the current save answers
        // revision 2 instead of a conflict.
        Assert.Equal("2", Text(Data(await Client("CLIENT_PUT_SAVE", new { BaseRevision = 1, Blob = new { Board = new[] { 8 } } }, key, token)), "Revision"));

        // Restoring revision 1 writes its blob as a new revision 3.
        Assert.Equal("3", Text(Data(await Staff("ADMIN_RESTORE_SAVE", new { Game = game, PlayerId = player, Revision = 1 })), "Revision"));
        var save = Data(await Client("CLIENT_GET_SAVE", new { }, key, token));
        Assert.Equal("[2,4]", save.GetProperty("Blob").GetProperty("Board").GetRawText());
        var saves = Data(await Staff("GET_SAVES", new { Game = game, PlayerId = player }));
        // The player keeps one save row, while older revisions are listed under History.
        Assert.Single(saves.GetProperty("Saves").EnumerateArray());
        // The restore keeps the revision it replaced, so it can be undone.
        Assert.Contains(saves.GetProperty("History").EnumerateArray(), h => Text(h, "Revision") == "2");
    }

    [Fact]
    public async Task Wallet_rewards_and_spends_answer_as_the_wallet_app_decides()
    {
        // A unique wallet code keeps this test's pool apart from pools made by other tests.
        string pool = "gems" + Guid.NewGuid().ToString("N")[..8];
        Data(await host.RunAsRoot("OBROVIK_APP_DIGITAL_WALLET_CREATE_WALLET", new { Code = pool, Name = "Gems" }));
        // Ties the new game to that pool through WalletCode.
        var (game, key) = await NewGame(new { }, pool);
        var (player, token) = await Register(key, "Spender");
        // Before linking, the wallet reports Linked false.
        Assert.False(Data(await Client("CLIENT_GET_WALLET", new { }, key, token)).GetProperty("Linked").GetBoolean());
        Data(await Client("CLIENT_LINK_ACCOUNT", new { }, key, token, host.RootCookie));

        // The daily reward credits 10 to an empty balance.
        var daily = Data(await Client("CLIENT_CLAIM_REWARD", new { Reason = "daily" }, key, token, host.RootCookie));
        Assert.Equal("10", Text(daily, "Balance"));
        // A second daily claim is answered with AlreadyClaimed rather than a second credit.
        Assert.True(Data(await Client("CLIENT_CLAIM_REWARD", new { Reason = "daily" }, key, token, host.RootCookie)).GetProperty("AlreadyClaimed").GetBoolean());
        Assert.Equal("REWARD_NOT_EARNED", Code(await Client("CLIENT_CLAIM_REWARD", new { Reason = "milestone:4096" }, key, token, host.RootCookie)));
        // Every call makes a new SpendId, so each purchase counts as a separate spend, not a
        // retry.
        object Buy() => new { Reason = "buy:skin:sunset", SpendId = Guid.NewGuid() };
        // With a balance of 10, the skin cannot be bought.
        Assert.Equal("INSUFFICIENT_FUNDS", Code(await Client("CLIENT_SPEND", Buy(), key, token, host.RootCookie)));
        Assert.Equal("60", Text(Data(await Staff("ADMIN_GRANT", new { Game = game, PlayerId = player, Amount = 50, Reason = "apology" })), "Balance"));
        // The grant lifts the balance to 60, and buying the skin leaves 45, so the purchase costs
        // 15.
        Assert.Equal("45", Text(Data(await Client("CLIENT_SPEND", Buy(), key, token, host.RootCookie)), "Gems"));
        // A second purchase is answered with AlreadyOwned, and the balance stays at 45, as the
        // wallet read below confirms.
        Assert.True(Data(await Client("CLIENT_SPEND", Buy(), key, token, host.RootCookie)).GetProperty("AlreadyOwned").GetBoolean());
        var wallet = Data(await Client("CLIENT_GET_WALLET", new { }, key, token, host.RootCookie));
        Assert.Equal("45", Text(wallet, "Gems"));
        Assert.Contains("sunset", wallet.GetProperty("Owned").EnumerateArray().Select(o => o.GetString()));
        // A local wallet's skins move only as far as the account's history could have paid for them.
        var migrated = Data(await Client("CLIENT_MIGRATE_LOCAL_WALLET", new { Gems = 0, Unlocks = new[] { "ocean" } }, key, token, host.RootCookie));
        Assert.Empty(migrated.GetProperty("Unlocks").EnumerateArray());

        // Without a signed-in caller the wallet has no organization to keep the pool in.
        Assert.Equal("ORGANIZATION_REQUIRED", Code(await Client("CLIENT_GET_WALLET", new { }, key, token)));
        // This game has no WalletCode, so rewards are refused with ECONOMY_OFF once the player is
        // linked.
        var (_, plainKey) = await NewGame(new { });
        var (_, plainToken) = await Register(plainKey, "NoEconomy");
        Data(await Client("CLIENT_LINK_ACCOUNT", new { }, plainKey, plainToken, host.RootCookie));
        Assert.Equal("ECONOMY_OFF", Code(await Client("CLIENT_CLAIM_REWARD", new { Reason = "daily" }, plainKey, plainToken, host.RootCookie)));
    }

    [Fact]
    public async Task Two_linked_players_befriend_each_other_see_it_in_their_feed_and_one_reports_the_other()
    {
        var (game, key) = await NewGame(new { });
        var (_, aliceToken) = await Register(key, "Alice");
        var (_, bobToken) = await Register(key, "Bob");
        // Alice is linked to root and Bob to a new person, so the two profiles belong to different
        // accounts.
        var alice = Data(await Client("CLIENT_LINK_ACCOUNT", new { }, key, aliceToken, host.RootCookie)).GetProperty("Profile");
        var bob = Data(await Client("CLIENT_LINK_ACCOUNT", new { }, key, bobToken, await NewPerson())).GetProperty("Profile");

        // Alice finds Bob by his friend code, and the request waits as PENDING.
        var sent = Data(await Client("CLIENT_SEND_FRIEND_REQUEST", new { FriendCode = Text(bob, "FriendCode") }, key, aliceToken));
        Assert.Equal("PENDING", Text(sent, "Status"));
        var incoming = Data(await Client("CLIENT_GET_FRIENDS", new { }, key, bobToken)).GetProperty("Incoming").EnumerateArray().Single();
        Assert.Equal(Text(alice, "ProfileId"), Text(incoming, "ProfileId"));
        // Alice cannot answer a request that she herself sent to Bob.
        Assert.Equal("FRIEND_REQUEST_NOT_FOUND", Code(await Client("CLIENT_RESPOND_FRIEND_REQUEST", new { profileId = Text(bob, "ProfileId"), Action = "ACCEPT" }, key, aliceToken)));
        Data(await Client("CLIENT_RESPOND_FRIEND_REQUEST", new { profileId = Text(alice, "ProfileId"), Action = "accept" }, key, bobToken));
        // Once Bob accepts, Alice's single friend shows the relation FRIEND.
        Assert.Equal("FRIEND", Text(Data(await Client("CLIENT_GET_FRIENDS", new { game }, key, aliceToken)).GetProperty("Friends").EnumerateArray().Single(), "Relation"));

        var feed = Data(await Client("CLIENT_GET_FEED", new { }, key, bobToken)).GetProperty("Items").EnumerateArray().ToList();
        // Bob's feed announces the new friendship, using Alice's name in its payload.
        Assert.Contains(feed, item => Text(item, "Kind") == "NEW_FRIEND" && Text(item.GetProperty("Payload"), "FriendName") == "Alice");

        // Alice reporting her own profile is refused as DATA_NOT_VALID.
        Assert.Equal("DATA_NOT_VALID", Code(await Client("CLIENT_REPORT_PROFILE", new { ProfileId = Text(alice, "ProfileId"), Kind = "NAME" }, key, aliceToken)));
        Data(await Client("CLIENT_REPORT_PROFILE", new { ProfileId = Text(bob, "ProfileId"), Kind = "harassment", Game = game, Note = "rude" }, key, aliceToken));
        var report = Data(await Staff("GET_REPORTS", new { Game = game })).GetProperty("Reports").EnumerateArray().Single();
        // The report's kind is stored in upper case, whatever case it was sent in.
        Assert.Equal("HARASSMENT", Text(report, "Kind"));
        Assert.Equal("Bob", Text(report.GetProperty("Target"), "GamerName"));
        Assert.Equal("WARN", Text(Data(await Staff("ADMIN_RESOLVE_REPORT", new { Id = Text(report, "Id"), Outcome = "warn" })), "Outcome"));
        // A resolved report no longer appears in the open reports list.
        Assert.Empty(Data(await Staff("GET_REPORTS", new { Game = game })).GetProperty("Reports").EnumerateArray());

        // A block ends the friendship and hides each profile from the other.
        Data(await Client("CLIENT_BLOCK_PROFILE", new { profileId = Text(bob, "ProfileId") }, key, aliceToken));
        // After the block, Alice's friends list is empty, and Bob can no longer read Alice's
        // profile.
        Assert.Empty(Data(await Client("CLIENT_GET_FRIENDS", new { }, key, aliceToken)).GetProperty("Friends").EnumerateArray());
        Assert.Equal("PROFILE_NOT_FOUND", Code(await Client("CLIENT_GET_PROFILE", new { profileId = Text(alice, "ProfileId") }, key, bobToken)));
    }

    [Fact]
    public async Task The_period_close_job_settles_the_league_into_standings_once()
    {
        // One league, gold, runs on the weekly board with MinEntries 1. Tier Bronze starts at 0
        // points and tier Silver at 20. First place earns 25 points and second place 10.
        var leagues = new[] { new { Code = "gold", Board = "weekly", MinEntries = 1, Tiers = new object[] { new { Name = "Bronze", Points = 0 }, new { Name = "Silver", Points = 20 } }, PlacePoints = new Dictionary<string, int> { ["1"] = 25, ["2"] = 10 } } };
        var (game, key) = await NewGame(new { Rules = "2048", Leagues = leagues }, null, g => new { Game = g, Code = "weekly", Name = "Weekly", Period = "WEEKLY" });
        var (winner, winnerToken) = await Register(key, "Winner");
        var (_, runnerUpToken) = await Register(key, "RunnerUp");
        // The winner scores 3000 and the runner-up 2000, so the winner starts in first place.
        Data(await Client("CLIENT_SUBMIT_SCORE", Run("weekly", 3000, 256), key, winnerToken));
        Data(await Client("CLIENT_SUBMIT_SCORE", Run("weekly", 2000, 256), key, runnerUpToken));
        // A better score later in the week replaces the entry's score; the board keeps the best.
        Data(await Client("CLIENT_SUBMIT_SCORE", Run("weekly", 4000, 256), key, winnerToken));
        var live = Data(await Client("CLIENT_GET_LEAGUE", new { leagueCode = "gold" }, key, winnerToken)).GetProperty("Group");
        // First place earns 25 points, and the entry's score shows the later 4000.
        Assert.Equal("25", Text(live.GetProperty("Me"), "Points"));
        Assert.Equal("4000", Text(live.GetProperty("Me"), "Score"));

        // The week's entries are moved back one week, so the job finds them in a closed period.
        string lastWeek = Text(Data(await Client("CLIENT_GET_LEAGUE", new { leagueCode = "gold", period = "previous" }, key, winnerToken)), "PeriodKey");
        // Both the league entries and the scores are moved to last week's key; the job settles
        // entries for a period that has ended.
        await Shift("LEAGUE_ENTRIES", "\"PeriodKey\" = @value", game, lastWeek);
        await Shift("SCORES", "\"PeriodKey\" = @value", game, lastWeek);
        Assert.Equal("JOB_COMPLETED", Code(await Staff("RUN_PERIOD_CLOSE_JOB", new { })));

        var tiers = Data(await Staff("GET_LEAGUES", new { Game = game })).GetProperty("Leagues").EnumerateArray().Single().GetProperty("TierCounts").EnumerateArray().ToList();
        // One player lands in each tier: the winner's 25 points reach Silver's 20, and the
        // runner-up's 10 stays in Bronze.
        Assert.Equal(["1", "1"], tiers.Select(t => Text(t, "Players")));
        var closed = Data(await Client("CLIENT_GET_LEAGUE", new { leagueCode = "gold", period = lastWeek }, key, winnerToken));
        // Tier 1 is the second tier in the list, Silver, matching the winner's 25 points.
        Assert.Equal("1", Text(closed.GetProperty("Me"), "Tier"));
        Assert.Equal("25", Text(closed.GetProperty("Results").EnumerateArray().Single(), "Points"));
        var podium = Data(await Staff("GET_PERIOD_RESULTS", new { Game = game, Leaderboard = "weekly" })).EnumerateArray().Single();
        // The first of the period's winners is the player with 4000.
        Assert.Equal(winner, Text(podium.GetProperty("Winners")[0], "PlayerId"));

        // A second run settles nothing again: the points stay where they are.
        Assert.Equal("JOB_COMPLETED", Code(await Staff("RUN_PERIOD_CLOSE_JOB", new { })));
        // After a second run the points are still 25, not counted twice.
        Assert.Equal("25", Text(Data(await Client("CLIENT_GET_LEAGUE", new { leagueCode = "gold" }, key, winnerToken)).GetProperty("Me"), "Points"));
    }

    [Fact]
    public async Task The_daily_roll_up_counts_yesterday_into_the_overview()
    {
        var (game, key) = await NewGame(new { Rules = "2048" }, null, g => new { Game = g, Code = "classic", Name = "Classic" });
        var (_, token) = await Register(key, "Counter");
        Data(await Client("CLIENT_SUBMIT_SCORE", Run("classic", 2000, 256), key, token));
        // A score of 90000 with a best tile of 256 is rejected, so the day holds one accepted and
        // one rejected submission.
        Data(await Client("CLIENT_SUBMIT_SCORE", Run("classic", 90000, 256), key, token));
        // Moves both submissions back one day, so the roll-up counts them as yesterday's.
        await Shift("SUBMISSIONS", "\"ReceivedAt\" = \"ReceivedAt\" - interval '1 day'", game);

        // The job runs twice to show that a rerun does not count the same day twice.
        for (int run = 0; run < 2; run++)
        {
            Assert.Equal("JOB_COMPLETED", Code(await Staff("RUN_DAILY_ROLLUP_JOB", new { })));
        }
        // Yesterday's date in UTC, in the yyyy-MM-dd form the overview uses for its day keys.
        string yesterday = DateTime.UtcNow.Date.AddDays(-1).ToString("yyyy-MM-dd");
        var day = Data(await Staff("GET_GAME_OVERVIEW", new { Game = game })).GetProperty("Days").EnumerateArray().Single(d => Text(d, "Day") == yesterday);
        Assert.Equal(("2", "1", "1"), (Text(day, "Submissions"), Text(day, "Accepted"), Text(day, "Rejected")));
        // Classic counts 1, matching the accepted run rather than both submissions.
        Assert.Equal("1", Text(day.GetProperty("PerBoard"), "classic"));
    }

    [Fact]
    public async Task A_game_code_and_its_staff_reads_belong_to_one_organization()
    {
        var (game, _) = await NewGame(new { });
        // Creates a second organization, which is reached below through root's organization
        // switch.
        string other = Text(Data(await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_CREATE_ORGANIZATION", new { Name = "Rival " + game })), "Id");
        // Sent directly so that the response headers, which RunAction does not expose, can be
        // read.
        using var switched = await host.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "core/RunAction")
        {
            Content = JsonContent.Create(new { Action = "OBROVIK_PROVIDER_AUTHENTICATION_SWITCH_ORGANIZATION", Data = new { OrganizationId = other } }),
            Headers = { { "Cookie", host.RootCookie } },
        });
        // Takes the AccessToken cookie from Set-Cookie and cuts it at the first ';' to drop its
        // attributes. That cookie acts for the other organization.
        string rival = switched.Headers.GetValues("Set-Cookie").Select(v => v.Split(';')[0]).First(v => v.StartsWith("AccessToken="));

        // Game codes are unique across organizations, so the rival cannot claim this code.
        Assert.Equal("CODE_TAKEN", Code(await Staff("ADMIN_SAVE_GAME", new { Code = game, Name = "Stolen" }, rival)));
        // To the rival, the game does not exist, both for reads and in its game list, while root's
        // organization still lists it.
        Assert.Equal("GAME_NOT_FOUND", Code(await Staff("GET_LEADERBOARDS", new { Game = game }, rival)));
        Assert.DoesNotContain(Data(await Staff("GET_GAMES", new { }, rival)).EnumerateArray(), g => Text(g, "Code") == game);
        Assert.Contains(Data(await Staff("GET_GAMES", new { })).EnumerateArray(), g => Text(g, "Code") == game);
    }

    [Fact]
    public async Task The_release_checklist_checks_card_steps_and_says_why_a_page_cannot_be_fetched()
    {
        var (game, _) = await NewGame(new { });
        // The card has a well-formed package id, a bundle id containing a space, and a website on
        // the reserved .invalid domain.
        Data(await Staff("ADMIN_SAVE_RELEASE_CARD", new { Game = game, Card = new { PackageId = "com.studio.tiles", BundleId = "bad id", Website = "https://example.invalid/about" } }));

        async Task<JsonElement> Verify(string step) => Data(await Staff("ADMIN_VERIFY_RELEASE_STEP", new { Game = game, Step = step }));
        Assert.True((await Verify("PACKAGE_ID")).GetProperty("Done").GetBoolean());
        Assert.False((await Verify("BUNDLE_ID")).GetProperty("Done").GetBoolean());
        var website = await Verify("WEBSITE");
        // The website step reports in its detail why the page cannot be fetched.
        Assert.Contains("may not fetch example.invalid", Text(website.GetProperty("Verification"), "Detail"));
        // Done, since NewGame already created a client key.
        Assert.True((await Verify("GAME_STUDIO_CLIENT_KEY")).GetProperty("Done").GetBoolean());
        // Screenshots cannot be verified by the app, so that step is only marked by hand.
        Assert.Equal("RELEASE_STEP_NOT_VERIFIABLE", Code(await Staff("ADMIN_VERIFY_RELEASE_STEP", new { Game = game, Step = "STORE_SCREENSHOTS" })));
        // "card" is not a step name that the app accepts.
        Assert.Equal("DATA_NOT_VALID", Code(await Staff("ADMIN_SET_RELEASE_STEP", new { Game = game, Step = "card", Done = true })));
        Data(await Staff("ADMIN_SET_RELEASE_STEP", new { Game = game, Step = "STORE_SCREENSHOTS", Done = true }));

        var checklist = Data(await Staff("GET_RELEASE_CHECKLIST", new { Game = game }));
        Assert.Equal("com.studio.tiles", Text(checklist.GetProperty("Card"), "PackageId"));
        // The checklist lists five steps.
        Assert.Equal(5, checklist.GetProperty("Steps").EnumerateObject().Count());
    }
}
