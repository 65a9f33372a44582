/*
 * Handles the admin and staff calls that save and list games, leaderboards and client keys for the
 * caller's organization, plus the checks that run before every game-client call. Each admin write
 * is scoped to the caller's organization, recorded with Audit, and followed by dropping the
 * matching cached lookups. RunGameClient checks a client key against a static cache keyed by key
 * hash, then loads the game through a cache keyed by game id. It applies a per-key rate limit,
 * resolves the optional device token with its own per-device limit, and runs the handler inside
 * call.Organization's data scope. Both caches are shared static state, so any write that changes a
 * key or game row must call ForgetKeys or ForgetGame, or clients keep the old status until
 * LookupCacheTtl runs out.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

using TalteRex.App.GameStudio.Constants;
using TalteRex.App.GameStudio.Helpers;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
    // ===== Admin SDK =========================================================

    public Task<APIResult> AdminSaveGame(object obj) => RunAdmin(
        "ADMIN_SAVE_GAME",
        obj,
        async call =>
        {
            // Codes are upper-cased before the pattern check, so "abc" and "ABC" look up and
            // collide as the same game.
            var code = (call.Text("Code") ?? "").ToUpperInvariant();
            if (!GameCodePattern.IsMatch(code)) throw Fail(Errors.DATA_NOT_VALID, "Code");

            // Status is optional: null leaves the stored value alone on update and becomes ACTIVE
            // on create.
            var status = call.Text("Status")?.ToUpperInvariant();
            if (status is not (null or "ACTIVE" or "PAUSED" or "ARCHIVED"))
                throw Fail(Errors.DATA_NOT_VALID, "Status");

            // data holds only the fields present in the input, so an update is a partial patch and
            // fields not sent keep their stored values.
            var data = new Dictionary<string, object?>();
            var name = call.Text("Name");
            if (name is not null) data["Name"] = Clip(name, 120);
            // Presence is tested on the raw JSON node, so a field that is sent is always written,
            // using whatever Text returns for it.
            if (GsJson.Get(call.Input, "Description") is not null) data["Description"] = call.Text("Description");
            if (status is not null) data["Status"] = status;
            if (GsJson.Get(call.Input, "WalletCode") is not null) data["WalletCode"] = call.Text("WalletCode");
            // JSON-valued fields are stored as serialized text; GameView hands them back through
            // GsJson.Get.
            foreach (var key in new[] { "Platforms", "Settings", "PowerupWalletCodes" })
            {
                var node = GsJson.Get(call.Input, key);
                if (node is not null) data[key] = GsJson.Serialize(node);
            }

            // The code is looked up across all organizations, which is what lets the ownership
            // check below spot a code held elsewhere.
            var existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_GAMES", Eq("Code", code));
            Guid id;
            if (existing is null)
            {
                // Name is required only when creating; updates may omit it.
                if (!data.ContainsKey("Name")) throw Fail(Errors.DATA_NOT_VALID, "Name");
                data["Code"] = code;
                data["Organization"] = call.Organization;
                // TryAdd keeps a status the caller sent and fills in ACTIVE only when none was
                // given.
                data.TryAdd("Status", "ACTIVE");

                var created = await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_GAMES", data, call.UserId);
                // A null result from TryInsertUnique is reported as CODE_TAKEN, the same error a
                // cross-organization clash gets.
                if (created is null) throw Fail(Errors.CODE_TAKEN, code);
                id = created.Value;
                // A null before-value in the audit marks this entry as a creation.
                await Audit(call, id, "ADMIN_SAVE_GAME", code, null, data);
            }
            else
            {
                // A row with no organization, or one owned by another organization, is reported as
                // CODE_TAKEN and never updated, so one organization cannot overwrite another's
                // game.
                var organization = Uuid(existing, "Organization");
                if (organization is null || organization != call.Organization)
                {
                    throw Fail(Errors.CODE_TAKEN, code);
                }

                id = RowId(existing);
                await Update("OBROVIK_APP_GAME_STUDIO_GAMES", id, data);
                await Audit(call, id, "ADMIN_SAVE_GAME", code, GameView(existing), data);
            }

            // The game's cache entry is dropped before the re-read, so later client calls load the
            // new status and settings instead of the cached ones.
            ForgetGame(id);
            // The response is read back from the store rather than echoed from input, so it
            // includes defaults and CreatedOn.
            var saved = await QueryOne("OBROVIK_APP_GAME_STUDIO_GAMES", Eq("Id", id)) ?? throw Fail(Errors.SAVE_FAILED, "Game");
            return Ok(Successes.GAME_SAVED, GameView(saved));
        });

    /// <summary>
    /// Shapes a game row for responses and audit entries; JSON columns pass through as stored.
    /// </summary>
    private static Dictionary<string, object?> GameView(Dictionary<string, object?> row) => new()
    {
        ["Id"] = RowId(row),
        ["Code"] = Text(row, "Code"),
        ["Name"] = Text(row, "Name"),
        ["Description"] = Text(row, "Description"),
        ["Status"] = Text(row, "Status"),
        ["Platforms"] = GsJson.Get(row, "Platforms"),
        ["Settings"] = GsJson.Get(row, "Settings"),
        ["WalletCode"] = Text(row, "WalletCode"),
        ["PowerupWalletCodes"] = GsJson.Get(row, "PowerupWalletCodes"),
        ["CreatedOn"] = GsJson.Get(row, "CreatedOn")
    };

    public Task<APIResult> GetLeaderboards(object obj) => RunStaff(
        "GET_LEADERBOARDS",
        obj,
        async call =>
        {
            // The listing always goes through RequireOwnGame first, so boards are only read for a
            // game it returns.
            var game = await RequireOwnGame(call, call.Text("Game"));
            var boards = await Query("OBROVIK_APP_GAME_STUDIO_LEADERBOARDS", [Eq("Game", RowId(game))]);
            // Boards are ordered by Position, then by Code using ordinal comparison. For example,
            // (0,"b"), (1,"a"), (0,"a") comes out as (0,"a"), (0,"b"), (1,"a").
            return Ok(Successes.LEADERBOARDS_LOADED, boards
                .Select(BoardView)
                .OrderBy(board => (int)board["Position"]!)
                .ThenBy(board => (string)board["Code"]!, StringComparer.Ordinal)
                .ToList());
        });

    public Task<APIResult> AdminSaveLeaderboard(object obj) => RunAdmin(
        "ADMIN_SAVE_LEADERBOARD",
        obj,
        async call =>
        {
            var game = await RequireOwnGame(call, call.Text("Game"));
            var gameId = RowId(game);

            // Leaderboard codes are lower-cased, unlike game codes, which are upper-cased.
            var code = (call.Text("Code") ?? "").ToLowerInvariant();
            if (!BoardCodePattern.IsMatch(code)) throw Fail(Errors.DATA_NOT_VALID, "Code");

            var data = new Dictionary<string, object?>();
            var name = call.Text("Name");
            if (name is not null) data["Name"] = Clip(name, 120);

            // Each enumerated field is checked only when it is sent; an absent field is left out
            // of the patch.
            var sortOrder = call.Text("SortOrder")?.ToUpperInvariant();
            if (sortOrder is not null)
            {
                if (sortOrder is not ("ASC" or "DESC")) throw Fail(Errors.DATA_NOT_VALID, "SortOrder");
                data["SortOrder"] = sortOrder;
            }

            var period = call.Text("Period")?.ToUpperInvariant();
            if (period is not null)
            {
                if (!BoardPeriods.All.Contains(period)) throw Fail(Errors.DATA_NOT_VALID, "Period");
                data["Period"] = period;
            }

            var policy = call.Text("SubmitPolicy")?.ToUpperInvariant();
            if (policy is not null)
            {
                if (policy is not ("BEST" or "LATEST")) throw Fail(Errors.DATA_NOT_VALID, "SubmitPolicy");
                data["SubmitPolicy"] = policy;
            }

            var maxScore = GsJson.Get(call.Input, "MaxScore");
            if (maxScore is not null)
            {
                // MaxScore must parse as a decimal; a value that does not parse fails the call
                // instead of being dropped.
                data["MaxScore"] = GsJson.ToDecimal(maxScore) ?? throw Fail(Errors.DATA_NOT_VALID, "MaxScore");
            }

            var rules = GsJson.Get(call.Input, "Rules");
            if (rules is not null) data["Rules"] = GsJson.Serialize(rules);

            var visible = GsJson.Get(call.Input, "IsVisible");
            // IsVisible and Position never fail: values that don't parse become false and 0.
            if (visible is not null) data["IsVisible"] = GsJson.ToBool(visible, false);

            var position = GsJson.Get(call.Input, "Position");
            if (position is not null) data["Position"] = GsJson.ToInt(position, 0);

            // Board codes are unique per game, so the same code may exist under different games.
            var existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEADERBOARDS", new[] { Eq("Game", gameId), Eq("Code", code) });
            Guid id;
            if (existing is null)
            {
                if (!data.ContainsKey("Name")) throw Fail(Errors.DATA_NOT_VALID, "Name");
                data["Organization"] = call.Organization;
                data["Game"] = gameId;
                data["Code"] = code;
                // Creation defaults: descending sort, ALL_TIME period, BEST submit policy,
                // visible, and position 0.
                data.TryAdd("SortOrder", "DESC");
                data.TryAdd("Period", "ALL_TIME");
                data.TryAdd("SubmitPolicy", "BEST");
                data.TryAdd("IsVisible", true);
                data.TryAdd("Position", 0);

                var created = await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_LEADERBOARDS", data, call.UserId);
                if (created is null) throw Fail(Errors.CODE_TAKEN, code);

                id = created.Value;
                await Audit(call, gameId, "ADMIN_SAVE_LEADERBOARD", code, null, data);
            }
            else
            {
                id = RowId(existing);
                // The lock applies only when a field is sent and differs from the stored value.
                // Sending ALL_TIME for a board already on ALL_TIME does not trigger it.
                var lockPeriod = data.TryGetValue("Period", out var newPeriod) && (string?)newPeriod != Text(existing, "Period");
                var lockSort = data.TryGetValue("SortOrder", out var newSort) && (string?)newSort != Text(existing, "SortOrder");
                // Once any score exists for the board, a change to period or sort order is
                // refused, because scores already recorded would rank differently. Scores are
                // counted only when such a change is actually requested.
                if ((lockPeriod || lockSort) && await Count("OBROVIK_APP_GAME_STUDIO_SCORES", [Eq("Leaderboard", id)]) > 0)
                {
                    throw Fail(Errors.DATA_NOT_VALID, "PERIOD_OR_SORT_LOCKED");
                }

                await Update("OBROVIK_APP_GAME_STUDIO_LEADERBOARDS", id, data);
                // The audit entry is attached to the game id, with the board code as its target.
                await Audit(call, gameId, "ADMIN_SAVE_LEADERBOARD", code, BoardView(existing), data);
            }

            ForgetBoards(gameId);
            var saved = await QueryOne("OBROVIK_APP_GAME_STUDIO_LEADERBOARDS", Eq("Id", id)) ?? throw Fail(Errors.SAVE_FAILED, "Leaderboard");
            return Ok(Successes.LEADERBOARD_SAVED, BoardView(saved));
        });

    /// <summary>
    /// Shapes a board row; MaxScore is formatted with ScoreText when it parses as a decimal and is
    /// null otherwise.
    /// </summary>
    private static Dictionary<string, object?> BoardView(Dictionary<string, object?> row) => new()
    {
        ["Id"] = RowId(row),
        ["Code"] = Text(row, "Code"),
        ["Name"] = Text(row, "Name"),
        ["SortOrder"] = Text(row, "SortOrder"),
        ["Period"] = Text(row, "Period"),
        ["SubmitPolicy"] = Text(row, "SubmitPolicy"),
        ["MaxScore"] = GsJson.ToDecimal(GsJson.Get(row, "MaxScore")) is decimal max ? GsJson.ScoreText(max) : null,
        ["Rules"] = GsJson.Get(row, "Rules"),
        ["IsVisible"] = GsJson.ToBool(GsJson.Get(row, "IsVisible"), false),
        ["Position"] = GsJson.ToInt(GsJson.Get(row, "Position"), 0)
    };

    // ===== Client keys =======================================================

    public Task<APIResult> GetClientKeys(object obj) => RunStaff(
        "GET_CLIENT_KEYS",
        obj,
        async call =>
        {
            // The listing is always limited to the caller's organization; an optional Game narrows
            // it to one game that passes RequireOwnGame.
            var where = new List<DatabaseQuerySearchItem> { Eq("Organization", call.Organization) };
            var ownerGame = call.Text("Game");
            if (ownerGame is not null)
            {
                var game = await RequireOwnGame(call, ownerGame);
                where.Add(Eq("Game", RowId(game)));
            }

            var keys = await Query("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS", where);
            return Ok(Successes.CLIENT_KEYS_LOADED, keys.Select(KeyView).ToList());
        });

    public Task<APIResult> AdminCreateClientKey(object obj) => RunAdmin(
        "ADMIN_CREATE_CLIENT_KEY",
        obj,
        async call =>
        {
            // Kind defaults to GAME when absent. COMPANION keys are stored with a null Game.
            var kind = call.Text("Kind")?.ToUpperInvariant() ?? "GAME";
            if (kind is not ("GAME" or "COMPANION")) throw Fail(Errors.DATA_NOT_VALID, "Kind");

            Guid? gameId = null;
            var target = kind;
            if (kind == "GAME")
            {
                var game = await RequireOwnGame(call, call.Text("Game"));
                gameId = RowId(game);
                // The audit target is the game code for GAME keys and the kind itself for
                // COMPANION keys.
                target = Text(game, "Code") ?? kind;
            }

            // Name is required: a null result from Clip fails the call.
            var name = Clip(call.Text("Name"), 120) ?? throw Fail(Errors.DATA_NOT_VALID, "Name");
            // ExpiresAt is optional; RunGameClient treats a key as expired only when a date is
            // present.
            var expiresAt = GsJson.ToDate(GsJson.Get(call.Input, "ExpiresAt"));

            var key = Secrets.NewClientKey();
            var data = new Dictionary<string, object?>
            {
                ["Kind"] = kind,
                ["Game"] = gameId,
                ["Organization"] = call.Organization,
                ["Name"] = name,
                ["KeyHash"] = Secrets.Hash(key),
                ["Prefix"] = Secrets.DisplayPrefix(key),
                ["Status"] = "ACTIVE",
                ["ExpiresAt"] = expiresAt
            };

            // The raw key is returned exactly once; only its hash is stored.
            var id = await Insert("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS", data, call.UserId);
            // The audit entry is built from KeyView plus the new id, so it never holds the raw key
            // or KeyHash.
            await Audit(call, gameId, "ADMIN_CREATE_CLIENT_KEY", target, null, KeyView(new Dictionary<string, object?>(data) { ["Id"] = id }));

            ForgetKeys();
            // The raw key is added to the response dictionary only, on top of the same view the
            // audit received.
            return Ok(Successes.CLIENT_KEY_CREATED, new Dictionary<string, object?>(KeyView(new Dictionary<string, object?>(data) { ["Id"] = id }))
            {
                ["Key"] = key
            });
        });

    public Task<APIResult> AdminRevokeClientKey(object obj) => RunAdmin(
        "ADMIN_REVOKE_CLIENT_KEY",
        obj,
        async call =>
        {
            // The id must parse as a Guid before any lookup runs.
            if (GsJson.ToGuid(GsJson.Get(call.Input, "Id")) is not { } id) throw Fail(Errors.DATA_NOT_VALID, "Id");

            var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS", Eq("Id", id));
            // A key owned by another organization gets the same not-found error as a missing one.
            if (row is null || Uuid(row, "Organization") != call.Organization) throw Fail(Errors.CLIENT_KEY_NOT_FOUND, "");

            // Revoking only changes Status and keeps the row. Clearing KeyCache afterwards makes
            // the next client call see REVOKED and be rejected by the ACTIVE check in
            // RunGameClient.
            await Update("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS", id, new Dictionary<string, object?> { ["Status"] = "REVOKED" });
            await Audit(call, Uuid(row, "Game"), "ADMIN_REVOKE_CLIENT_KEY", Text(row, "Prefix") ?? id.ToString(), KeyView(row), new { Status = "REVOKED" }, call.Text("Note"));

            ForgetKeys();
            return Ok(Successes.CLIENT_KEY_REVOKED, KeyView(new Dictionary<string, object?>(row) { ["Status"] = "REVOKED" }));
        });

    /// <summary>
    /// Shapes a key row; KeyHash is never included.
    /// </summary>
    private static Dictionary<string, object?> KeyView(Dictionary<string, object?> row) => new()
    {
        ["Id"] = RowId(row),
        ["Kind"] = Text(row, "Kind"),
        ["Game"] = Uuid(row, "Game"),
        ["Name"] = Text(row, "Name"),
        ["Prefix"] = Text(row, "Prefix"),
        ["Status"] = Text(row, "Status"),
        ["ExpiresAt"] = GsJson.ToDate(GsJson.Get(row, "ExpiresAt")),
        ["CreatedOn"] = GsJson.Get(row, "CreatedOn")
    };

    // ===== Client SDK plumbing ==============================================

    private Task<APIResult> RunGameClient(
        string action,
        object? obj,
        DeviceNeed device,
        bool write,
        Func<ClientCall, Task<APIResult>> body,
        bool scoped = true)
    {
        // The checks run in a fixed order: key, game, per-key limit, device, and then the
        // handler. Every key failure raises the same CLIENT_KEY_NOT_VALID code.
        return Run(action, async () =>
        {
            var http = _contextAccessor?.HttpContext ?? throw Fail(Errors.CLIENT_KEY_NOT_VALID, "NO_REQUEST");
            var info = await ResolveClientKey(http.Request.Headers[GameStudioHeaders.ClientKey].ToString());
            // A key with no Game, such as a COMPANION key, fails here as GAME_NOT_FOUND.
            var game = (info.Game is { } gameId ? await LoadGame(gameId) : null) ?? throw Fail(Errors.GAME_NOT_FOUND);
            if (game.Status != "ACTIVE")
            {
                // Only PAUSED gets its own error; ARCHIVED or any other non-active status reports
                // GAME_NOT_FOUND.
                throw Fail(game.Status == "PAUSED" ? Errors.GAME_PAUSED : Errors.GAME_NOT_FOUND);
            }

            // The per-key bucket is "g:" followed by the key id as 32 hex digits, with a
            // one-minute window sized from the game's settings or the default.
            Limit($"g:{info.Id:N}", game.SettingInt(GsSettings.RequestsPerMinutePerGame, GameStudioDefaults.DefaultRequestsPerMinutePerGame), TimeSpan.FromMinutes(1));

            var input = GsJson.Payload(obj);
            var call = new ClientCall
            {
                Input = input,
                Key = info,
                Game = game,
                ClientIp = ClientAddress(http),
                Platform = Clip(GsJson.ToText(GsJson.Get(input, "Platform")), 32),
                ClientVersion = Clip(GsJson.ToText(GsJson.Get(input, "ClientVersion")), 32)
            };
            // The device token is read only when the action uses one; with Required, a missing or
            // unknown token fails the call.
            await ResolveDevice(call, device != DeviceNeed.None ? http.Request.Headers[GameStudioHeaders.DeviceToken].ToString() : null, required: device == DeviceNeed.Required);

            return await InOrganization(call.Key.Organization, () => body(call));
        });
    }

    private async Task<T> InOrganization<T>(Guid organization, Func<Task<T>> work)
    {
        // Reading DataScope can throw NotSupportedException; in that case the work runs without an
        // organization scope.
        IComponentDataScopeContext? dataScope;
        try
        {
            dataScope = _componentContext.DataScope;
        }
        catch (NotSupportedException)
        {
            dataScope = null;
        }

        return dataScope is null ? await work() : await dataScope.RunInOrganization(organization, work);
    }

#if false // repeat: client keys are resolved by ResolveClientKey (GameStudioApp.ClientKeys.cs)
    private async Task<ClientKeyInfo?> RequireClientKey(string? presented)
    {
        var raw = Secrets.NormalizeClientKey(presented);
        // Keys that fail normalization return null without being cached.
        if (raw is null) return null;

        var hash = Secrets.Hash(raw);
        // Cache entries are keyed by the key's hash and reused until LookupCacheTtl has passed
        // since they were stored.
        if (KeyCache.TryGetValue(hash, out var cached) && DateTime.UtcNow - cached.Item2 < GameStudioDefaults.LookupCacheTtl)
        {
            return cached.Item1;
        }

        var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS", Eq("KeyHash", hash));
        ClientKeyInfo? info = null;
        if (row is not null)
        {
            info = new ClientKeyInfo
            {
                KeyId = RowId(row),
                Organization = Uuid(row, "Organization")!.Value,
                Game = Uuid(row, "Game"),
                Kind = Text(row, "Kind") ?? "GAME",
                Status = Text(row, "Status") ?? "ACTIVE",
                ExpiresAt = GsJson.ToDate(GsJson.Get(row, "ExpiresAt"))
            };
        }

        // Misses are cached too, as null, so a repeated unknown key skips the database until the
        // entry expires or ForgetKeys clears it.
        KeyCache[hash] = (info!, DateTime.UtcNow);
        return info;
    }

#endif

    private async Task<GameInfo?> LoadGame(Guid id)
    {
        // Game lookups follow the same rules as key lookups: same TTL, with misses cached as null.
        if (GameCache.TryGetValue(id, out var cached) && DateTime.UtcNow - cached.Item2 < GameStudioDefaults.LookupCacheTtl)
        {
            return cached.Item1;
        }

        var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_GAMES", Eq("Id", id));
        var info = row is null ? null : ToGameInfo(row);
        GameCache[id] = (info!, DateTime.UtcNow);
        return info;
    }

    private static GameInfo ToGameInfo(Dictionary<string, object?> row) => new()
    {
        Id = RowId(row),
        Code = Text(row, "Code") ?? "",
        Name = Text(row, "Name") ?? "",
        Status = Text(row, "Status") ?? "ACTIVE",
        Organization = Uuid(row, "Organization") ?? Guid.Empty,
        Settings = GsJson.Map(GsJson.Get(row, "Settings")),
        WalletCode = Text(row, "WalletCode"),
        PowerupWalletCodes = GsJson.Map(GsJson.Get(row, "PowerupWalletCodes"))
    };

    // ===== Cache invalidation ===============================================

    private static void ForgetGame(Guid id)
    {
        // Only this game's entry is dropped; other cached games stay.
        GameCache.TryRemove(id, out _);
    }

    /// <summary>
    /// Clears every cached key entry, not just the changed one.
    /// </summary>
    private static void ForgetKeys() => KeyCache.Clear();

    private async Task ResolveDevice(ClientCall call, string? presented, bool required)
    {
        // A blank token is allowed when the device is optional; the call then proceeds with no
        // device or player.
        if (string.IsNullOrWhiteSpace(presented))
        {
            if (required) throw Fail(Errors.DEVICE_TOKEN_NOT_VALID, "MISSING");
            return;
        }

        // The variable named hash holds the device row. The lookup runs only for tokens that start
        // with "gsd_" and are at most 128 characters; any other token is treated as unknown
        // without a query.
        var hash = presented.StartsWith("gsd_", StringComparison.Ordinal) && presented.Length <= 128
            ? await QueryOne("OBROVIK_APP_GAME_STUDIO_DEVICES", Eq("TokenHash", Secrets.Hash(presented)))
            : null;
        // The device must name a player, and that player must belong to the game this key was
        // issued for.
        var player = hash is null || Uuid(hash, "Player") is not { } playerId
            ? null
            : await QueryOne("OBROVIK_APP_GAME_STUDIO_PLAYERS", Eq("PlayerId", playerId));
        // A mismatch is handled like an unknown token: it fails only when the device is required.
        if (hash is null || player is null || Uuid(player, "Game") != call.Game.Id)
        {
            if (required) throw Fail(Errors.DEVICE_TOKEN_NOT_VALID, "");
            return;
        }

        // Revocation is checked only after the device matches, and it fails even when the device
        // is optional.
        if (GsJson.Get(hash, "RevokedAt") is not null) throw Fail(Errors.DEVICE_REVOKED, "");

        // The per-device bucket is "dev:" followed by the device row id, allowing 60 requests a
        // minute unless the game's settings give another value.
        Limit($"dev:{RowId(hash):N}", call.Game.SettingInt("RequestsPerMinutePerDevice", 60), TimeSpan.FromMinutes(1));

        call.Device = hash;
        call.Player = player;
        await TouchDevice(call);
    }

    private async Task TouchDevice(ClientCall call)
    {
        // Calls without a resolved device and player skip the update.
        if (call.Device is null || call.Player is null)
        {
            return;
        }

        var seen = GsJson.ToDate(GsJson.Get(call.Device, "LastSeenAt"));
        var versionChanged = call.ClientVersion is not null && call.ClientVersion != Text(call.Device, "ClientVersion");
        // Writes are throttled. If LastSeenAt was 10:15 and the version is unchanged, a call at
        // 10:50 writes nothing, while a call at 11:20 updates the device and the player.
        if (seen is not null && call.Now - seen < TimeSpan.FromHours(1) && !versionChanged)
        {
            return;
        }

        var data = new Dictionary<string, object?> { ["LastSeenAt"] = call.Now };
        // ClientVersion and Platform are written only when known, so a missing value never erases
        // a stored one.
        if (call.ClientVersion is not null) data["ClientVersion"] = call.ClientVersion;
        if (call.Platform is not null) data["Platform"] = call.Platform;
        await Update("OBROVIK_APP_GAME_STUDIO_DEVICES", call.DeviceId, data);
        // The player's LastSeenAt moves together with the device's.
        await Update("OBROVIK_APP_GAME_STUDIO_PLAYERS", RowId(call.Player), new Dictionary<string, object?> { ["LastSeenAt"] = call.Now });
    }

    private static void Limit(string bucket, int permits, TimeSpan window)
    {
        if (!RateLimits.TryAcquire(bucket, permits, window, out var retry))
        {
            // The retry hint is given in whole seconds, rounded up, with a minimum of 1: 0.2
            // seconds gives "1" and 2.1 seconds gives "3".
            throw Fail(Errors.RATE_LIMITED, Math.Max(1, (int)Math.Ceiling(retry.TotalSeconds)).ToString());
        }
    }
}
