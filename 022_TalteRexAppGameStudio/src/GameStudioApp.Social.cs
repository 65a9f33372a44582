/*
 * Handles a signed-in player's social requests: sending and answering friend requests, removing
 * friends, blocking and unblocking, reading the activity feed and reading a game's announcements.
 * Each public function runs inside RunProfileClient or RunGameClient, which hands it a call
 * carrying the caller's ProfileId, input and current time. A friendship is one row per pair in the
 * friendships table, keyed by PairKey, with Status PENDING or ACCEPTED and RequestedBy. A block is
 * one directional row per blocker. Accepting a friendship and setting a new all-time best both go
 * through WriteActivity, and ClientGetFeed reads those activity rows back, filtered through
 * friendships and blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp
{
    // ── friends ────────────────────────────────
    [TalteRexAppFunction("CLIENT_SEND_FRIEND_REQUEST")]
    public Task<APIResult> ClientSendFriendRequest(object? obj)
        => RunProfileClient("CLIENT_SEND_FRIEND_REQUEST", obj, async call => {
            Dictionary<string, object>? target;
            // A valid ProfileId takes precedence, and FriendCode is used only when none is given.
            // Codes are matched in upper case, so the case the player typed does not matter.
            var profileId = GsJson.ToGuid(GsJson.Get(call.Input, "ProfileId"));
            if (profileId != null) target = await ActiveProfile(profileId.Value);
            else
            {
                var code = GsJson.ToText(GsJson.Get(call.Input, "FriendCode"))?.ToUpperInvariant();
                // We do not reveal whether a code exists – the answer is always "sent".
                if (code == null) throw Fail(Errors.DATA_NOT_VALID, "ProfileId|FriendCode");
                target = await QueryOne("OBROVIK_APP_GAME_STUDIO_PROFILES",
                    [Eq("FriendCode", code), Eq("Status", "ACTIVE")]);
            }
            // Unknown targets, the caller themselves and blocked pairs all get this same PENDING
            // reply that a real request gets, so the response never shows which case applied.
            var silent = new Dictionary<string, object?> { ["Status"] = "PENDING" };
            var other = target == null ? (Guid?)null : Uuid(target, "ProfileId");
            if (other == null || other == call.ProfileId) return Ok(Successes.FRIEND_REQUEST_SENT, silent);

            var blocked = await BlockedBoth(call.ProfileId);
            // A target in the caller's blocked set gets the silent reply, and no row is written.
            if (blocked.Contains(other!.Value)) return Ok(Successes.FRIEND_REQUEST_SENT, silent);

            var friendships = await FriendRows(call.ProfileId);
            if (friendships.TryGetValue(other.Value, out var existing))
            {
                // A pending request from the other player means both sides want the friendship, so
                // sending one back accepts it at once instead of creating a second row. Any other
                // existing row, such as the caller's own pending request or an accepted
                // friendship, is left alone and its status is echoed back.
                if (Text(existing, "Status") == "PENDING"
                    && Uuid(existing, "RequestedBy") != call.ProfileId)
                {
                    if (friendships.Values.Count(r => Text(r, "Status") == "ACCEPTED") >= MaxFriends)
                        throw Fail(Errors.FRIEND_LIMIT, "FRIENDS");
                    await Accept(existing, call.ProfileId, other.Value, call.Now);
                    return Ok(Successes.FRIEND_REQUEST_SENT, new() {
                        ["Status"] = "ACCEPTED", ["Friend"] = PublicProfile(target!, "FRIEND") });
                }
                return Ok(Successes.FRIEND_REQUEST_SENT, new() { ["Status"] = Text(existing, "Status") });
            }
            // Both caps count only the caller's rows: accepted friends from either direction, and
            // pending requests the caller sent. Incoming requests do not count toward
            // MaxPendingOut.
            if (friendships.Values.Count(r => Text(r, "Status") == "ACCEPTED") >= MaxFriends)
                throw Fail(Errors.FRIEND_LIMIT, "FRIENDS");
            if (friendships.Values.Count(r => Text(r, "Status") == "PENDING"
                && Uuid(r, "RequestedBy") == call.ProfileId) >= MaxPendingOut)
                throw Fail(Errors.FRIEND_LIMIT, "PENDING");
            // The limit of 20 per hour is keyed per caller and is reached only by requests about
            // to insert a row. The silent and existing-row replies above return before it and use
            // none of it.
            Limit($"friendreq:{call.ProfileId:N}", 20, TimeSpan.FromHours(1));

            // The lower Guid by CompareTo always goes into ProfileA, so a request from either side
            // stores the pair in the same order. RequestedBy still records who sent it.
            var (lower, higher) = call.ProfileId.CompareTo(other.Value) < 0
                ? (call.ProfileId, other.Value) : (other.Value, call.ProfileId);
            await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_FRIENDSHIPS", new() {
                ["PairKey"] = PairKey(lower, higher), ["ProfileA"] = lower, ["ProfileB"] = higher,
                ["Status"] = "PENDING", ["RequestedBy"] = call.ProfileId
            });
            return Ok(Successes.FRIEND_REQUEST_SENT, new() {
                ["Status"] = "PENDING", ["Profile"] = PublicProfile(target!, "OUTGOING") });
        });

    /// <summary>
    /// Marks the pair ACCEPTED with the response time, then writes one NEW_FRIEND activity for each
    /// side, naming the other as Friend. The activity writes cannot fail the accept, because
    /// WriteActivity catches its own errors.
    /// </summary>
    private async Task Accept(Dictionary<string, object> row, Guid me, Guid other, DateTime now)
    {
        await Update("OBROVIK_APP_GAME_STUDIO_FRIENDSHIPS", RowId(row), new()
        {
            ["Status"] = "ACCEPTED", ["RespondedAt"] = now
        });
        foreach (var (self, friend) in new[] { (me, other), (other, me) })
            await WriteActivity(self, null, "NEW_FRIEND", new() { ["Friend"] = friend }, "FRIENDS");
    }

    [TalteRexAppFunction("CLIENT_RESPOND_FRIEND_REQUEST")]
    public Task<APIResult> ClientRespondFriendRequest(object? obj)
        => RunProfileClient("CLIENT_RESPOND_FRIEND_REQUEST", obj, async call => {
            var otherNullable = GsJson.ToGuid(GsJson.Get(call.Input, "profileId"))
                ?? throw Fail(Errors.DATA_NOT_VALID, "profileId");
            var other = otherNullable;
            var action = GsJson.ToText(GsJson.Get(call.Input, "Action"))?.ToUpperInvariant() ?? "";
            var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_FRIENDSHIPS", [Eq("PairKey", PairKey(call.ProfileId, other))]);
            // Only the recipient may answer: the row must still be PENDING and must not have been
            // sent by the caller. All three failures share one error, so the caller cannot tell
            // them apart.
            if (row == null || Text(row, "Status") != "PENDING"
                || Uuid(row, "RequestedBy") == call.ProfileId)
                throw Fail(Errors.FRIEND_REQUEST_NOT_FOUND, "");
            if (action == "ACCEPT")
            {
                // The friend cap is checked on the responder's side only, against their current
                // friend ids.
                if ((await FriendIds(call.ProfileId)).Count >= MaxFriends)
                    throw Fail(Errors.FRIEND_LIMIT, "FRIENDS");
                await Accept(row, call.ProfileId, other, call.Now);
                return Ok(Successes.FRIEND_REQUEST_ANSWERED, new() { ["Status"] = "ACCEPTED" });
            }
            if (action == "DECLINE")
            {
                // Declining deletes the row outright, so the sender can send a new request later.
                await DeleteById("OBROVIK_APP_GAME_STUDIO_FRIENDSHIPS", RowId(row));
                return Ok(Successes.FRIEND_REQUEST_ANSWERED, new() { ["Status"] = "DECLINED" });
            }
            // Any action other than ACCEPT or DECLINE is rejected, including a missing one, which
            // was mapped to an empty string.
            throw Fail(Errors.DATA_NOT_VALID, "Action");
        });

    [TalteRexAppFunction("CLIENT_REMOVE_FRIEND")]
    public Task<APIResult> ClientRemoveFriend(object? obj)
        => RunProfileClient("CLIENT_REMOVE_FRIEND", obj, async call => {
            var otherNullable = GsJson.ToGuid(GsJson.Get(call.Input, "profileId"))
                ?? throw Fail(Errors.DATA_NOT_VALID, "profileId");
            var other = otherNullable;
            // Deletes the pair's row whatever its status, so this also withdraws an outgoing
            // request or drops an incoming one. It succeeds even when no row exists.
            await DeleteWhere("OBROVIK_APP_GAME_STUDIO_FRIENDSHIPS", [Eq("PairKey", PairKey(call.ProfileId, other))]);
            return Ok(Successes.FRIEND_REMOVED, new() { ["ProfileId"] = other });
        });

    // ── blocks ─────────────────────────────────
    [TalteRexAppFunction("CLIENT_BLOCK_PROFILE")]
    public Task<APIResult> ClientBlockProfile(object? obj)
        => RunProfileClient("CLIENT_BLOCK_PROFILE", obj, async call => {
            var otherNullable = GsJson.ToGuid(GsJson.Get(call.Input, "profileId"))
                ?? throw Fail(Errors.DATA_NOT_VALID, "profileId");
            var other = otherNullable;
            if (other == call.ProfileId) throw Fail(Errors.DATA_NOT_VALID, "profileId");
            // BlockKey is directional, blocker first: A blocking B gives "A:B", and B blocking A
            // is a separate row. The N format writes each Guid as 32 digits with no hyphens.
            await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_BLOCKS", new() {
                ["BlockKey"] = $"{call.ProfileId:N}:{other:N}", ["Blocker"] = call.ProfileId, ["Blocked"] = other });
            // Blocking also ends any friendship or pending request between the two, whoever sent
            // it.
            await DeleteWhere("OBROVIK_APP_GAME_STUDIO_FRIENDSHIPS", [Eq("PairKey", PairKey(call.ProfileId, other))]);
            return Ok(Successes.PROFILE_BLOCKED, new() { ["ProfileId"] = other, ["Blocked"] = true });
        });

    [TalteRexAppFunction("CLIENT_UNBLOCK_PROFILE")]
    public Task<APIResult> ClientUnblockProfile(object? obj)
        => RunProfileClient("CLIENT_UNBLOCK_PROFILE", obj, async call => {
            var otherNullable = GsJson.ToGuid(GsJson.Get(call.Input, "profileId"))
                ?? throw Fail(Errors.DATA_NOT_VALID, "profileId");
            var other = otherNullable;
            // Removes only the caller's own block row. A block the other player set stays in
            // place.
            await DeleteWhere("OBROVIK_APP_GAME_STUDIO_BLOCKS", [Eq("BlockKey", $"{call.ProfileId:N}:{other:N}")]);
            return Ok(Successes.PROFILE_BLOCKED, new() { ["ProfileId"] = other, ["Blocked"] = false });
        });

    // ── feed ───────────────────────────────────
    private async Task WriteActivity(Guid profile, Guid? game, string kind,
        Dictionary<string, object?> payload, string visibility)
    {
        // Social records are best effort. A feed or blocked-user issue must
        // never turn a successful score or progress write into an error.
        try
        {
            // OccurredAt comes from the server's UTC clock at insert time, not from the call's
            // Now.
            await Insert("OBROVIK_APP_GAME_STUDIO_ACTIVITY", new()
            {
                ["Profile"] = profile, ["Game"] = game, ["Kind"] = kind,
                ["Payload"] = GsJson.Serialize(payload), ["Visibility"] = visibility,
                ["OccurredAt"] = DateTime.UtcNow
            });
        }
        catch (Exception exception)
        {
            // Only the exception message is logged, as a warning, and the caller carries on as if
            // the write succeeded.
            _logger.LogWarning(
                "[GameStudio] Activity {Kind} for {Profile} not written: {Message}",
                kind, profile, exception.Message);
        }
    }

    [TalteRexAppFunction("CLIENT_GET_FEED")]
    public Task<APIResult> ClientGetFeed(object? obj)
        => RunProfileClient("CLIENT_GET_FEED", obj, async call => {
            // The limit defaults to 30 and is clamped, so 500 becomes 100 and 0 or a negative
            // value becomes 1.
            var limit = Math.Clamp(GsJson.ToInt(GsJson.Get(call.Input, "limit"), 30), 1, 100);
            var people = await FriendIds(call.ProfileId);
            var blocked = await BlockedBoth(call.ProfileId);
            // The feed covers accepted friends who are not in the blocked set, plus the caller's
            // own activity.
            people = people.Where(id => !blocked.Contains(id)).Append(call.ProfileId).ToList();
            var more = new List<DatabaseQuerySearchItem>();
            var gameCode = GsJson.ToText(GsJson.Get(call.Input, "game"))?.ToUpperInvariant();
            if (gameCode != null)
            {
                // An unknown game code fails the request rather than returning an empty feed.
                var game = await QueryOne("OBROVIK_APP_GAME_STUDIO_GAMES", [Eq("Code", gameCode)])
                    ?? throw Fail(Errors.GAME_NOT_FOUND, gameCode);
                more.Add(Eq("Game", RowId(game)));
            }
            var before = GsJson.ToDate(GsJson.Get(call.Input, "before"));
            // before is an exclusive cursor: passing the OccurredAt of the last item shown fetches
            // the next older page without repeating that item.
            if (before != null) more.Add(Cmp("OccurredAt", AttributeCondition.LessThan, before.Value));
            var rows = await QueryIn("OBROVIK_APP_GAME_STUDIO_ACTIVITY", "Profile", people, more,
                new SelectSettings { Page = 1, PageSize = limit, OrderDescendingBy = "OccurredAt" });
            // The rows are sorted newest first and cut to the limit again on the returned list.
            // Rows without a readable OccurredAt sort last as DateTime.MinValue.
            rows = rows.OrderByDescending(r => GsJson.ToDate(GsJson.Get(r, "OccurredAt")) ?? DateTime.MinValue)
                       .Take(limit).ToList();
            // One profile query looks up gamer names for every actor and every payload Friend on
            // the page. Ids are deduplicated and empty ones dropped, and profiles without a
            // ProfileId are skipped before the lookup is built.
            var names = (await QueryIn("OBROVIK_APP_GAME_STUDIO_PROFILES", "ProfileId",
                    rows.Select(r => Uuid(r, "Profile") ?? Guid.Empty)
                        .Concat(rows.Select(r => GsJson.ToGuid(GsJson.Get(
                            GsJson.Map(GsJson.Get(r, "Payload")), "Friend")) ?? Guid.Empty))
                        .Where(id => id != Guid.Empty).ToHashSet()))
                .Where(p => Uuid(p, "ProfileId") != null)
                .ToDictionary(p => Uuid(p, "ProfileId")!.Value, p => Text(p, "GamerName"));
            var items = new List<Dictionary<string, object?>>();
            foreach (var row in rows)
            {
                var who = Uuid(row, "Profile") ?? Guid.Empty;
                var payload = GsJson.Map(GsJson.Get(row, "Payload"));
                // Activities naming a blocked player as Friend are dropped after the limit was
                // applied, so a page can hold fewer items than the limit.
                if (GsJson.ToGuid(GsJson.Get(payload, "Friend")) is { } friend && blocked.Contains(friend)) continue;
                // FriendName is null when the friend's profile was not found.
                if (GsJson.ToGuid(GsJson.Get(payload, "Friend")) is { } s) payload["FriendName"] = names.GetValueOrDefault(s);
                // Game details are loaded per row through LoadGame. Rows without a Game get a null
                // code and name.
                var game = Uuid(row, "Game") is { } g ? await LoadGame(g) : null;
                items.Add(new() {
                    ["Id"] = RowId(row), ["ProfileId"] = who,
                    ["GamerName"] = names.GetValueOrDefault(who), ["IsMe"] = who == call.ProfileId,
                    ["Kind"] = Text(row, "Kind"), ["Game"] = game?.Code, ["GameName"] = game?.Name,
                    ["Payload"] = payload, ["OccurredAt"] = GsJson.ToDate(GsJson.Get(row, "OccurredAt"))
                });
            }
            return Ok(Successes.FEED_LOADED, new() { ["Items"] = items });
        });

    private async Task NoteNewBest(ClientCall call, BoardInfo board, decimal score)
    {
        // Only all-time boards produce feed entries, and only for calls whose player record links
        // to a profile. Other boards and players without a profile write nothing.
        if (board.Period != "ALL_TIME" || call.Player == null) return;
        if (Uuid(call.Player, "Profile") is not { } profileId) return;
        // The score is stored as text from GsJson.ScoreText, and the entry is visible to FRIENDS
        // like NEW_FRIEND entries.
        await WriteActivity(profileId, call.Game.Id, "NEW_BEST", new() {
            ["Leaderboard"] = board.Code, ["LeaderboardName"] = board.Name,
            ["Score"] = GsJson.ScoreText(score) }, "FRIENDS");
    }

    [TalteRexAppFunction("CLIENT_GET_ANNOUNCEMENTS")]
    public Task<APIResult> ClientGetAnnouncements(object? obj)
        => RunGameClient("CLIENT_GET_ANNOUNCEMENTS", obj, DeviceNeed.None, false, async call => {
            var rows = (await Query("OBROVIK_APP_GAME_STUDIO_ANNOUNCEMENTS", new List<DatabaseQuerySearchItem> {
                    Eq("Game", call.Game.Id), Eq("Status", "PUBLISHED") }))
                .Where(r => (GsJson.ToDate(GsJson.Get(r, "StartsAt")) ?? DateTime.MinValue) <= call.Now
                    && (GsJson.ToDate(GsJson.Get(r, "EndsAt")) ?? DateTime.MaxValue) > call.Now);
            // Pinned announcements come first, then the newest by StartsAt, falling back to
            // CreatedOn when no start is set. At most 20 are returned.
            var items = rows.OrderByDescending(r => GsJson.ToBool(GsJson.Get(r, "Pinned"), false))
                .ThenByDescending(r => GsJson.ToDate(GsJson.Get(r, "StartsAt"))
                    ?? GsJson.ToDate(GsJson.Get(r, "CreatedOn")))
                .Take(20).Select(AnnouncementView).ToList();
            return Ok(Successes.ANNOUNCEMENTS_LOADED, new() { ["Announcements"] = items });
        }, true);
}
