/*
 * Stores per-player cloud saves for each game in named slots, exposes staff and admin tools over
 * them and over player profiles, and checks whether a game's packages are publicly listed on
 * Google Play and the App Store. A client write goes through ClientPutSave, which compares the
 * phone's BaseRevision with the stored revision, snapshots the row being replaced into the history
 * collection, makes a conditional update, and then re-reads the row to learn whether it won. Staff
 * and admin handlers resolve the game and player through RequireOwnPlayer, and every admin change
 * is written to the audit trail. All handlers share one schema task, kept in _schemaEnsured under
 * SchemaLock, so missing collections are created once rather than on every request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using Microsoft.Extensions.Logging;
using DbActionsAccess = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension;
using DbErrorAccess = TalteRex.Abstractions.Providers.Database.DatabaseErrorCodesExtension;

namespace TalteRex.App.GameStudio;

// SAVES AND MODERATION
//
// Saves are the payload contract of the SDKs, so everything here is deliberately dumb: a slot
// holds whatever JSON the game wants, guarded by a monotonic revision. That is not an arbitrary
// engine — it is the optimistic concurrency every shipped mobile game needs when one character
// can be played on two phones. The server SHALL NOT interpret a save; the only two things it
// does with one are size-check it and keep a short history.
public partial class GameStudioApp
{
    /// <summary>
    /// Every caller shares one AddMissingCollections task. A successful task is kept for good, a
    /// running one is reused, and a failed one is replaced only once SchemaRetry has passed since
    /// _schemaTriedAt. This method never reports the result: after at most SchemaWait the request
    /// carries on, even if the task has not finished.
    /// </summary>
    private async Task WaitForSchema()
    {
        Task<bool> task;
        lock (SchemaLock)
        {
            // A failed attempt is retried, but not on every request: recreating missing tables is
            // schema work, and a database that is briefly unreachable must not be hammered.
            bool failed = _schemaEnsured is { IsCompleted: true, Result: false };
            // Worked cases: with no task yet, one starts. If the last task finished with false and
            // is older than SchemaRetry, a new one starts. If it is still running, or finished
            // with true, the same task is reused.
            if (_schemaEnsured == null || (failed && DateTime.UtcNow - _schemaTriedAt > SchemaRetry))
            {
                _schemaTriedAt = DateTime.UtcNow;
                _schemaEnsured = AddMissingCollections();
            }
            // The task is copied out of the lock because C# does not allow an await inside a lock
            // block.
            task = _schemaEnsured;
        }

        // The very first request after the app loads may arrive before the tables exist. A short
        // bounded wait turns that into a normal answer instead of a 500; anything longer is the
        // database being down, which the request reports rather than hangs on.
        if (!task.IsCompleted)
            await Task.WhenAny(task, Task.Delay(SchemaWait));
    }

    /// <summary>
    /// Every collection in AddedCollections is tried even after an earlier one fails, so one bad
    /// table does not block the others. A single false makes the whole result false, and
    /// WaitForSchema treats that as retryable.
    /// </summary>
    private async Task<bool> AddMissingCollections()
    {
        // A failure is logged and reported, not thrown, so a later request can retry it.
        bool ok = true;
        foreach (var collection in AddedCollections)
        {
            try
            {
                var res = await CreateCollectionIfMissing(collection);
                if (!res.Success)
                {
                    _logger.LogWarning("[GameStudio] Could not create {Collection}: {Message} {Detail}",
                        collection, res.Message, res.AdditionalErrorInformation);
                    ok = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[GameStudio] Creating {Collection} failed", collection);
                ok = false;
            }
        }
        return ok;
    }

    // ===================== VERIFY: actually public on the store =====================
    //
    // Two stores, deliberately the same shape: one public, unauthenticated request, nothing
    // of ours sent. This verifies LISTINGS ONLY — that these exact packages now exist for all
    // to download. So a Pass here is real evidence, never proof that the release is complete.

    private async Task<ReleaseVerdict> VerifyPlayListing(string? packageId)
    {
        // A null id means there is nothing to look up. An empty string is not checked here and
        // goes on to the request.
        if (packageId == null)
            return ReleaseVerdict.Fail("No package id on the project card.");

        // The id is escaped so it cannot add query parameters of its own. When Fetch gives back no
        // response, its error text becomes the failure message.
        var (res, err) = await Fetch($"https://play.google.com/store/apps/details?id={Uri.EscapeDataString(packageId)}&hl=en_GB");
        if (res == null)
            return ReleaseVerdict.Fail(err!);

        // The status code is the whole signal: a published package answers 2xx, one that is
        // not public answers 404.
        return res.StatusCode switch
        {
            >= 200 and < 300 => ReleaseVerdict.Pass($"{packageId} is public on Google Play."),
            404 => ReleaseVerdict.Fail($"Not public on Google Play yet. That is expected until the production release is approved (or the listing is in a country you excluded)."),
            _ => ReleaseVerdict.Fail($"Google Play answered {res.StatusCode}; try again later."),
        };
    }

    // Public JSON, no key, nothing of ours sent. The lookup is tried without a country first
    // and then for the GB store.

    private async Task<ReleaseVerdict> VerifyAppStoreListing(string? bundleId)
    {
        if (bundleId == null)
            return ReleaseVerdict.Fail("No bundle id on the project card.");

        // There are two passes: first the default lookup, then the GB store, and the first
        // non-empty result wins. A failed request, a non-2xx status or a body that is not JSON
        // ends the check at once, without trying the other pass.
        foreach (var extra in new[] { "", "&country=gb" })
        {
            var (res, err) = await Fetch($"https://itunes.apple.com/lookup?bundleId={Uri.EscapeDataString(bundleId)}{extra}");
            if (res == null)
                return ReleaseVerdict.Fail(err!);

            if (!res.IsSuccessStatusCode)
                return ReleaseVerdict.Fail($"Apple's lookup answered {res.StatusCode}; try again later.");

            try
            {
                using var doc = JsonDocument.Parse(res.Content);
                // Valid JSON with no "results", or with an empty array, falls through to the next
                // pass.
                if (doc.RootElement.TryGetProperty("results", out var results) && results.GetArrayLength() > 0)
                {
                    var app = results[0];
                    // The bundle id stands in for a missing or null trackName, and "?" stands in
                    // for a missing version.
                    var name = app.TryGetProperty("trackName", out var t) ? t.GetString() ?? bundleId : bundleId;
                    var version = app.TryGetProperty("version", out var v) ? v.GetString() ?? "?" : "?";
                    return ReleaseVerdict.Pass($"{name} {version} is public on the App Store.");
                }
            }
            catch (JsonException)
            {
                return ReleaseVerdict.Fail("Apple's lookup answered something that isn't JSON; try again later.");
            }
        }

        // Reached only when both lookups answered with valid JSON and neither found the bundle.
        return ReleaseVerdict.Fail("Not on the App Store yet (Apple's lookup finds nothing for this bundle id). Expected until the version is approved and released.");
    }

    // ===================== SAVES =====================

    private static string SlotOf(Dictionary<string, object?> input)
    {
        // A missing slot means "main". The name is lower-cased before the SlotPattern check, so
        // "Main" and "main" are the same slot. Anything that fails the pattern is DATA_NOT_VALID,
        // tagged "slot".
        var slot = GsJson.ToText(GsJson.Get(input, "slot"))?.ToLowerInvariant() ?? "main";
        if (!SlotPattern.IsMatch(slot))
            throw Fail(Errors.DATA_NOT_VALID, "slot");
        return slot;
    }

    private static void RequireLinked(ClientCall call)
    {
        // Both a player and a Profile uuid on that player are needed. A player with no linked
        // profile gets ACCOUNT_REQUIRED.
        if (call.Player == null || Uuid(call.Player, "Profile") == null)
            throw Fail(Errors.ACCOUNT_REQUIRED);
    }

    /// <summary>
    /// Metadata only, never the Blob, so lists of saves stay small however large the payloads are.
    /// </summary>
    private static Dictionary<string, object?> SaveSummary(Dictionary<string, object?> row) => new()
    {
        ["Slot"] = Text(row, "Slot"),
        ["Revision"] = GsJson.ToInt(GsJson.Get(row, "Revision")),
        ["Summary"] = GsJson.Get(row, "Summary"),
        ["SizeBytes"] = GsJson.ToInt(GsJson.Get(row, "SizeBytes")),
        ["SavedAt"] = GsJson.ToDate(GsJson.Get(row, "SavedAt")),
        ["ClientVersion"] = Text(row, "ClientVersion"),
    };

    private static Dictionary<string, object?> SaveView(Dictionary<string, object?> row, Guid deviceId)
    {
        var view = SaveSummary(row);
        view["Blob"] = GsJson.Get(row, "Blob");
        // ThisDevice is true only for a real device id that equals the row's Device. Staff views
        // pass Guid.Empty and admin-restored rows have a null Device, so both always show false.
        view["ThisDevice"] = deviceId != Guid.Empty && Uuid(row, "Device") == deviceId;
        return view;
    }

    public Task<APIResult> ClientGetSave(object? obj) => RunGameClient("CLIENT_GET_SAVE", obj, DeviceNeed.Required, false, async call =>
    {
        RequireLinked(call);
        var slot = SlotOf(call.Input);

        // An empty slot is not an error: the answer is SAVE_LOADED with null data.
        var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_SAVES",
            Eq("Game", call.Game.Id), Eq("Player", call.PlayerId), Eq("Slot", slot));

        return Ok(Successes.SAVE_LOADED, row == null ? null : SaveView(row, call.DeviceId));
    }, true);

    public Task<APIResult> ClientPutSave(object? obj) => RunGameClient("CLIENT_PUT_SAVE", obj, DeviceNeed.Required, true, async call =>
    {
        RequireLinked(call);
        var slot = SlotOf(call.Input);

        // A missing BaseRevision becomes -1 and is rejected at the check further down, after the
        // size check. An oversized blob is therefore reported as SAVE_TOO_LARGE first. For an
        // empty slot, any non-negative base is accepted.
        var base_ = GsJson.ToInt(GsJson.Get(call.Input, "BaseRevision"), -1);
        if (GsJson.Get(call.Input, "Blob") is not { } blob)
            throw Fail(Errors.DATA_NOT_VALID, "Blob");
        var text = GsJson.Serialize(blob);
        // Size is counted in UTF-8 bytes of the serialized text, against the game's SaveMaxBytes
        // setting or 262144 if it has none. Example: a 300000-byte text fails with "300000" as its
        // detail.
        var size = System.Text.Encoding.UTF8.GetByteCount(text);
        if (size > call.Game.SettingInt("SaveMaxBytes", 262144))
            throw Fail(Errors.SAVE_TOO_LARGE, size.ToString());
        if (base_ < 0)
            throw Fail(Errors.DATA_NOT_VALID, "BaseRevision");

        // The limit is keyed on the player, with 120 per one hour as its arguments. It is applied
        // only after the payload has passed validation.
        Limit($"save:{call.PlayerId:N}", 120, TimeSpan.FromHours(1));

        // The lower-case hex SHA-256 of the exact stored text. It is used both for the same-bytes
        // retry check and for confirming after the update that this request's content landed.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        var data = new Dictionary<string, object?>
        {
            ["Blob"] = text,
            ["Summary"] = GsJson.Get(call.Input, "Summary") is { } summary ? GsJson.Serialize(summary) : null,
            ["SizeBytes"] = size,
            ["Hash"] = hash,
            ["Device"] = call.DeviceId,
            ["SavedAt"] = call.Now,
            ["ClientVersion"] = call.ClientVersion,
        };

        // The read that decides between a first upload and a revision check. Another device can
        // change the row right after it, which the later steps allow for.
        var existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_SAVES",
            Eq("Game", call.Game.Id), Eq("Player", call.PlayerId), Eq("Slot", slot));

        if (existing == null)
        {
            // First upload: the slot starts at revision 1.
            var first = new Dictionary<string, object?>(data)
            {
                ["Game"] = call.Game.Id,
                ["Player"] = call.PlayerId,
                ["Slot"] = slot,
                ["Revision"] = 1,
            };

            // InsertRecord would happily make a second row for the same slot if two devices
            // uploaded at once, and the next read would be nondeterministic. So the unique
            // key is what decides: exactly one of them gets to be revision 1.
            var inserted = await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_SAVES", first);

            // A null result is taken to mean the unique key rejected this row because another
            // upload got there first.
            if (inserted != null)
                return Ok(Successes.SAVE_STORED, new Dictionary<string, object?>
                {
                    ["Revision"] = 1, ["SavedAt"] = call.Now,
                });

            // Somebody else created it between the read and the insert. That is a
            // conflict, not a failure — report it the same way so the phone resolves it
            // instead of logging "something broke".
            existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_SAVES",
                Eq("Game", call.Game.Id), Eq("Player", call.PlayerId), Eq("Slot", slot));
            // The conflict carries the winning row, or no data if that row is already gone again.
            return Conflict(existing, call.DeviceId);
        }

        // Example: the stored revision is 7. A phone sending base 7 goes on, while base 6 gets
        // SAVE_CONFLICT with the server's copy so it can choose or merge.
        var revision = GsJson.ToInt(GsJson.Get(existing!, "Revision"));

        // Saving the same bytes again is not a new revision. A phone retries a request it
        // never heard an answer to, and a retry must not be able to climb the counter and
        // orphan its own other device.
        if (Text(existing!, "Hash") == hash)
            return Ok(Successes.SAVE_STORED, new Dictionary<string, object?>
            {
                ["Revision"] = revision, ["SavedAt"] = GsJson.ToDate(GsJson.Get(existing!, "SavedAt")),
            });

        if (base_ != revision)
            return Conflict(existing!, call.DeviceId);

        // Record what is being REPLACED, not what is replacing it, so an admin can go
        // back without anyone ever having to ask. The save write below is conditional on
        // the revision it read, so only one of two concurrent writers can win it.
        //
        // History is written BEFORE the row it describes moves on, so a crash in between
        // leaves an extra snapshot rather than a lost one.
        await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_SAVE_HISTORY", new Dictionary<string, object?>
        {
            ["Game"] = call.Game.Id,
            ["Player"] = call.PlayerId,
            ["Slot"] = slot,
            ["Revision"] = revision,
            ["Blob"] = GsJson.Serialize(GsJson.Get(existing!, "Blob")),
            ["Summary"] = GsJson.Get(existing!, "Summary") is { } old ? GsJson.Serialize(old) : null,
            ["Device"] = Uuid(existing!, "Device"),
            ["SavedAt"] = GsJson.ToDate(GsJson.Get(existing!, "SavedAt")) ?? call.Now,
        });

        // Example: revision 7 becomes 8, and the history holds 7's content. The trim below then
        // uses a cutoff of 8 + 1 - 5 = 4, deleting history revisions up to 4 and keeping 5, 6 and
        // 7.
        data["Revision"] = revision + 1;
        // Matching on both Id and the revision that was read means that, once another writer has
        // moved the row to 8, this update matches nothing.
        await UpdateWhere("OBROVIK_APP_GAME_STUDIO_SAVES",
            new List<DatabaseQuerySearchItem> { Eq("Id", RowId(existing!)), Eq("Revision", revision) },
            data);

        // The update is conditional on the revision, but the database client never
        // reports how many rows it changed. So whether THIS request won has
        // to be re-read — reporting success on a lost race would tell a writer its save
        // landed when another device's did.
        var after = await QueryOne("OBROVIK_APP_GAME_STUDIO_SAVES", Eq("Id", RowId(existing!)));
        // Both revision and hash must match. Another device that also reached revision + 1 with
        // different content fails the hash test, so this writer gets the conflict with that
        // device's save.
        if (after == null || GsJson.ToInt(GsJson.Get(after, "Revision")) != revision + 1 || Text(after, "Hash") != hash)
            return Conflict(after, call.DeviceId);

        // Keep the last few revisions. The cap is deliberately small: this is for
        // humans recovering a bad write, not a backup system, and an unbounded
        // history is just another way to fill the database.
        await DeleteWhere("OBROVIK_APP_GAME_STUDIO_SAVE_HISTORY", new List<DatabaseQuerySearchItem>
        {
            Eq("Game", call.Game.Id), Eq("Player", call.PlayerId), Eq("Slot", slot),
            Cmp("Revision", AttributeCondition.LessThan, revision + 2 - 5),
        });

        // Reached only after the re-read has confirmed that this request's content is the one now
        // stored.
        return Ok(Successes.SAVE_STORED, new Dictionary<string, object?>
        {
            ["Revision"] = revision + 1, ["SavedAt"] = call.Now,
        });
    }, true);

    /// <summary>
    /// The conflict response includes the full current save, blob and all, so the client can
    /// resolve the conflict without a second request. A null row leaves Data null.
    /// </summary>
    private static APIResult Conflict(Dictionary<string, object?>? server, Guid deviceId)
    {
        var res = Errors.SAVE_CONFLICT.GetAPIResult();
        res.Data = server == null ? null : SaveView(server, deviceId);
        return res;
    }

    /// Deletes the matching rows without reporting a drop for nothing to drop.
    ///
    /// For a delete, NO_DATA_FOUND means "nothing to delete", which is the desired end state,
    /// so only other errors are thrown.
    private async Task DeleteWhere(string collection, List<DatabaseQuerySearchItem> conditions)
    {
        // The delete goes through the workspace's component actions, using the provider's
        // DeleteRecordsByConditions action. Any error other than NO_DATA_FOUND is thrown wrapped
        // in GameStudioResultException.
        var res = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DbActionsAccess.Database(Actions.Get().Provider()).DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel { Collection = collection, Parameters = conditions },
        });

        if (!res.Success && res.ErrorCode != DbErrorAccess.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
            throw new GameStudioResultException(res);
    }

    public Task<APIResult> GetSaves(object? obj) => RunStaff("GET_SAVES", obj, async call =>
    {
        // RequireOwnPlayer supplies the game row and the player row. The player row is assumed to
        // carry a PlayerId.
        var (game, player) = await RequireOwnPlayer(call);
        var gameId = RowId(game);
        var playerId = Uuid(player, "PlayerId")!.Value;

        var current = await Query("OBROVIK_APP_GAME_STUDIO_SAVES",
            new List<DatabaseQuerySearchItem> { Eq("Game", gameId), Eq("Player", playerId) }, null);
        // History covers every slot of the player and is capped at the 50 newest revisions.
        // Current saves are not paged.
        var history = await Query("OBROVIK_APP_GAME_STUDIO_SAVE_HISTORY",
            new List<DatabaseQuerySearchItem> { Eq("Game", gameId), Eq("Player", playerId) },
            new SelectSettings { Page = 1, PageSize = 50, OrderDescendingBy = "Revision" });

        // Blobs are the payload, so they only come down when someone asked for them: the
        // list a Staff client polls should stay small however large the saves get.
        var withBlob = GsJson.ToBool(GsJson.Get(call.Input, "IncludeBlob"));

        // History entries never carry blobs. Current saves carry them only when IncludeBlob is
        // set, and Guid.Empty keeps ThisDevice false.
        return Ok(Successes.SAVES_LOADED, new Dictionary<string, object?>
        {
            ["Saves"] = current.Select(row => withBlob ? SaveView(row, Guid.Empty) : SaveSummary(row)).ToList(),
            ["History"] = history.Select(SaveSummary).ToList(),
        });
    });

    public Task<APIResult> AdminRestoreSave(object? obj) => RunAdmin("ADMIN_RESTORE_SAVE", obj, async call =>
    {
        var (game, player) = await RequireOwnPlayer(call);
        var gameId = RowId(game);
        var playerId = Uuid(player, "PlayerId")!.Value;
        var slot = SlotOf(call.Input);
        // A missing Revision becomes -1, which matches no history row and ends in SAVE_NOT_FOUND.
        var revision = GsJson.ToInt(GsJson.Get(call.Input, "Revision"), -1);

        var old = await QueryOne("OBROVIK_APP_GAME_STUDIO_SAVE_HISTORY",
            Eq("Game", gameId), Eq("Player", playerId), Eq("Slot", slot), Eq("Revision", revision))
            ?? throw Fail(Errors.SAVE_NOT_FOUND);
        // A current row is required. Clearing a slot deletes its history too, so a cleared slot
        // cannot be restored.
        var current = await QueryOne("OBROVIK_APP_GAME_STUDIO_SAVES",
            Eq("Game", gameId), Eq("Player", playerId), Eq("Slot", slot))
            ?? throw Fail(Errors.SAVE_NOT_FOUND);

        // Example: current revision 8, restoring 5, writes revision 9 with revision 5's content.
        // Phones still holding base 8 get a conflict on their next put and are shown the restored
        // save.
        var next = GsJson.ToInt(GsJson.Get(current, "Revision")) + 1;
        // The hash and size are recomputed from this text, so a phone that later uploads identical
        // content matches the same-bytes check. A null Device marks the row as written by no
        // device.
        var blobText = GsJson.Serialize(GsJson.Get(old, "Blob"));

        // The content being replaced is kept in the history first, so the restore can be undone.
        await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_SAVE_HISTORY", new Dictionary<string, object?>
        {
            ["Game"] = gameId,
            ["Player"] = playerId,
            ["Slot"] = slot,
            ["Revision"] = next - 1,
            ["Blob"] = GsJson.Serialize(GsJson.Get(current, "Blob")),
            ["Summary"] = GsJson.Get(current, "Summary") is { } cur ? GsJson.Serialize(cur) : null,
            ["Device"] = Uuid(current, "Device"),
            ["SavedAt"] = GsJson.ToDate(GsJson.Get(current, "SavedAt")) ?? DateTime.UtcNow,
        });

        // New revision, same content as the old one: the history is not rewritten.
        await Update("OBROVIK_APP_GAME_STUDIO_SAVES", RowId(current), new Dictionary<string, object?>
        {
            ["Revision"] = next,
            ["Blob"] = blobText,
            ["Summary"] = GsJson.Get(old, "Summary") is { } s ? GsJson.Serialize(s) : null,
            ["SizeBytes"] = System.Text.Encoding.UTF8.GetByteCount(blobText),
            ["Hash"] = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(blobText))).ToLowerInvariant(),
            ["Device"] = null,
            ["SavedAt"] = DateTime.UtcNow,
        });

        // The audit records the revision replaced, the new revision and the history revision it
        // came from, plus any note.
        await Audit(call, gameId, "ADMIN_RESTORE_SAVE", $"{playerId}/{slot}",
            new { Revision = next - 1 }, new { Revision = next, From = revision }, call.Text("Note"));

        return Ok(Successes.SAVE_RESTORED, new Dictionary<string, object?> { ["Revision"] = next });
    });

    public Task<APIResult> AdminClearSave(object? obj) => RunAdmin("ADMIN_CLEAR_SAVE", obj, async call =>
    {
        var (game, player) = await RequireOwnPlayer(call);
        var gameId = RowId(game);
        var playerId = Uuid(player, "PlayerId")!.Value;
        var slot = SlotOf(call.Input);

        // Both deletes accept that there is nothing to delete, so clearing an empty slot still
        // succeeds. The current save is removed before its history.
        await DeleteWhere("OBROVIK_APP_GAME_STUDIO_SAVES",
            new List<DatabaseQuerySearchItem> { Eq("Game", gameId), Eq("Player", playerId), Eq("Slot", slot) });
        await DeleteWhere("OBROVIK_APP_GAME_STUDIO_SAVE_HISTORY",
            new List<DatabaseQuerySearchItem> { Eq("Game", gameId), Eq("Player", playerId), Eq("Slot", slot) });

        await Audit(call, gameId, "ADMIN_CLEAR_SAVE", $"{playerId}/{slot}", null, null, call.Text("Note"));

        return Ok(Successes.SAVE_CLEARED, new Dictionary<string, object?> { ["Slot"] = slot });
    });

    // ===================== MODERATION =====================

    public Task<APIResult> GetProfileForModeration(object? obj) => RunStaff("GET_PROFILE_FOR_MODERATION", obj, async call =>
    {
        // Only the profile is needed here. ProfileOf finding nothing gives PROFILE_NOT_FOUND.
        var (_, player) = await RequireOwnPlayer(call);
        var profile = await ProfileOf(player) ?? throw Fail(Errors.PROFILE_NOT_FOUND);
        return Ok(Successes.PROFILE_LOADED, ProfileView(profile));
    });

    public Task<APIResult> AdminSetProfileStatus(object? obj) => RunAdmin("ADMIN_SET_PROFILE_STATUS", obj, async call =>
    {
        var (game, player) = await RequireOwnPlayer(call);
        var profile = await ProfileOf(player) ?? throw Fail(Errors.PROFILE_NOT_FOUND);

        // The status is matched case-insensitively and only ACTIVE or SUSPENDED are accepted. A
        // missing status becomes an empty string and is rejected.
        var status = call.Text("Status")?.ToUpperInvariant() ?? "";
        if (status is not ("ACTIVE" or "SUSPENDED"))
            throw Fail(Errors.DATA_NOT_VALID, "Status");

        await Update("OBROVIK_APP_GAME_STUDIO_PROFILES", RowId(profile), new Dictionary<string, object?> { ["Status"] = status });

        // The old status is read from the profile before the in-memory row is changed below, so
        // the audit gets the real before-value.
        await Audit(call, RowId(game), "ADMIN_SET_PROFILE_STATUS", Uuid(profile, "ProfileId")?.ToString() ?? "",
            new { Status = Text(profile, "Status") }, new { Status = status }, call.Text("Note"));

        // The loaded row is patched for the response instead of being re-read from the database.
        profile["Status"] = status;
        return Ok(Successes.PROFILE_UPDATED, ProfileView(profile));
    });
}
