/*
 * Serves staff of a game workspace in two ways: it shares a leaderboard's top five for a period to
 * a chat conversation as a card, and it keeps a per-game release checklist. The checklist is
 * stored as rows in OBROVIK_APP_GAME_STUDIO_RELEASE_CHECKS, one per step plus a row with Step "card"
 * that holds the project card. Manual marks and automatic checks both write through
 * UpsertReleaseRow. Automatic checks read the saved card, run a ReleaseRules check or fetch a page
 * through Fetch, and turn the result into a ReleaseVerdict. A passing verdict marks the step done.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using TalteRex.Abstractions.Core;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using Microsoft.AspNetCore.Http;
using static TalteRex.App.GameStudio.Helpers.GsJson;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
    /// <summary>Posts a game's leaderboard standings to a Nexus conversation, as a card anyone
    /// in the channel can tap through to.</summary>
    public Task<APIResult> ShareLeaderboardToNexus(
        object? obj) =>
        RunStaff("SHARE_LEADERBOARD_TO_NEXUS", obj, async call =>
        {
            // The share is handed to the conversation app's action, so it must be installed before
            // any data is read.
            if (!NexusInstalled()) throw Fail(Errors.DATA_NOT_VALID, "NEXUS_NOT_INSTALLED");
            var game = ToGameInfo(await RequireOwnGame(call, call.Text("Game")));
            // The requested code is lower-cased before matching, so board codes are expected to be
            // stored in lower case; a missing code becomes "" and is reported as not found.
            var code = (call.Text("Leaderboard") ?? "").ToLowerInvariant();
            var boards = await LoadBoards(game.Id);
            var board = boards.FirstOrDefault(b => b.Code == code)
                ?? throw Fail(Errors.LEADERBOARD_NOT_FOUND, code);
            // Periods.Resolve maps the board's period kind plus the optional requested period to a
            // period key, using the current UTC time; null means the request can't be resolved and
            // the call fails.
            var periodKey = Periods.Resolve(board.Period, call.Text("Period"), DateTime.UtcNow)
                ?? throw Fail(Errors.DATA_NOT_VALID, "Period");
            var channel = ToGuid(Get(call.Input, "ChannelId"))
                ?? throw Fail(Errors.DATA_NOT_VALID, "ChannelId");
            // Only visible scores of the resolved period are read, ordered by the board's rule
            // with best first, capped at five rows.
            var rows = await Query("OBROVIK_APP_GAME_STUDIO_SCORES", new() {
                    Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Hidden", false) },
                Ordered(board, true, 5));
            // Ranks come from list position, so row 0 is "#1". A score of 12345.6 shows as
            // "12,346" under N0 with invariant culture, and a missing score shows as "0".
            var fields = rows.Select((row, i) => new Dictionary<string, object?> {
                ["Label"] = $"#{i + 1} {Text(row, "DisplayName")}",
                ["Value"] = ToDecimal(Get(row, "Score")).GetValueOrDefault().ToString("N0", CultureInfo.InvariantCulture),
            }).ToList();
            var request = _contextAccessor?.HttpContext?.Request;
            // Without a current request the origin is empty, so the card's Url becomes the
            // relative path "/app/game-studio/leaderboards".
            var page = request is null ? "" : $"{request.Scheme}://{request.Host}";
            return await _componentContext.Actions.RunAction(new() {
                Action = NexusShare,
                Data = new Dictionary<string, object?> {
                    ["ChannelId"] = channel,
                    ["Comment"] = Clip(call.Text("Comment"), 1000),
                    ["Card"] = new Dictionary<string, object?> {
                        ["Source"] = "Game Studio",
                        ["Title"] = $"{game.Name} · {board.Name}",
                        ["Subtitle"] = board.Period == "ALL_TIME" ? "All time" : periodKey,
                        ["Url"] = $"{page}/app/game-studio/leaderboards",
                        ["Icon"] = "🏆",
                        ["Fields"] = fields,
                        ["Kind"] = "leaderboard",
                        ["Data"] = new Dictionary<string, string> {
                            ["game"] = game.Code, ["leaderboard"] = board.Code, ["period"] = periodKey },
                        ["SourceApp"] = Code }
                }
            });
        });

    /// <summary>Everything verifiable before a release goes in front of a player: which steps the
    /// console can check for itself, what each one found, and the project-card facts the checks read.
    /// Staff-only.</summary>
    public Task<APIResult> GetReleaseChecklist(
        object? obj) =>
        RunStaff("GET_RELEASE_CHECKLIST", obj, async call =>
        {
            var game = await RequireOwnGame(call, call.Text("Game"));
            // One query loads every row for the game, the card row included, and the card and
            // steps are then split in memory.
            var rows = await Query("OBROVIK_APP_GAME_STUDIO_RELEASE_CHECKS", [Eq("Game", RowId(game))]);
            var card = rows.FirstOrDefault(r => Text(r, "Step") == "card");
            return Ok(Successes.RELEASE_LOADED, new Dictionary<string, object?> {
                ["Card"] = card is null ? null : Get(card, "Card"),
                ["CardUpdatedOn"] = card is null ? null : Get(card, "LastUpdatedOn") ?? Get(card, "CreatedOn"),
                ["Steps"] = rows.Where(r => Text(r, "Step") is { } step && step != "card").ToDictionary(
                    r => Text(r, "Step")!, StepView),
                ["Verifiable"] = ReleaseVerifiers.ByStep.Keys.ToList(),
            });
        });

    /// <summary>Saves the project card (console). The write is audited together with the card it
    /// replaces.</summary>
    public Task<APIResult> AdminSaveReleaseCard(object? obj) =>
        RunAdmin("ADMIN_SAVE_RELEASE_CARD", obj, async call =>
        {
            var game = await RequireOwnGame(call, call.Text("Game"));
            var card = Get(call.Input, "Card") as Dictionary<string, object?>
                ?? throw Fail(Errors.DATA_NOT_VALID, "Card");
            // The size limit is applied to the serialized form, and that same string is what gets
            // stored.
            var serialized = Serialize(card);
            if (serialized.Length > ReleaseCardMaxBytes) throw Fail(Errors.DATA_NOT_VALID, "Card too large");
            // The old card is read before the upsert so the audit entry can record what was
            // replaced.
            var before = await ReleaseRow(RowId(game), "card");
            await UpsertReleaseRow(call, RowId(game), "card", new() { ["Card"] = serialized });
            await Audit(call, RowId(game), "ADMIN_SAVE_RELEASE_CARD", Text(game, "Code") ?? "",
                before is null ? null : Get(before, "Card"), card);
            return Ok(Successes.RELEASE_CARD_SAVED, card);
        });

    /// <summary>Marks a step done by hand (or re-opens it) and/or sets its note (console).</summary>
    public Task<APIResult> AdminSetReleaseStep(object? obj) =>
        RunAdmin("ADMIN_SET_RELEASE_STEP", obj, async call =>
        {
            var game = await RequireOwnGame(call, call.Text("Game"));
            var step = RequireStep(call.Text("Step"));
            var data = new Dictionary<string, object?>();
            // Done is only touched when the caller sends it, so a note-only call leaves the done
            // state alone. Re-opening (false) clears DoneBy and DoneAt as well.
            if (Get(call.Input, "Done") is { } doneValue)
            {
                var done = ToBool(doneValue);
                data["Done"] = done;
                data["DoneBy"] = done ? call.UserId : null;
                data["DoneAt"] = done ? DateTime.UtcNow : null;
            }
            // An explicitly sent empty note is kept as an update, which lets a caller clear the
            // note.
            if (Get(call.Input, "Note") is not null) data["Note"] = Clip(call.Text("Note"), 2000);
            // A call that sends neither field would write nothing, so it is rejected.
            if (data.Count == 0) throw Fail(Errors.DATA_NOT_VALID, "Done or Note");
            var saved = await UpsertReleaseRow(call, RowId(game), step, data);
            await Audit(call, RowId(game), "ADMIN_SET_RELEASE_STEP", $"{Text(game, "Code")}:{step}", null, data);
            return Ok(Successes.RELEASE_STEP_SAVED, StepView(saved));
        });

    /// <summary>Runs the console's automatic check for one step (console). Reads the project card
    /// and, for some steps, fetches pages from the internet. Records the verdict; a passing verdict
    /// also marks the step done. A failing verdict never UN-does a human's "done".</summary>
    public Task<APIResult> AdminVerifyReleaseStep(object? obj) =>
        RunAdmin("ADMIN_VERIFY_RELEASE_STEP", obj, async call =>
        {
            var game = await RequireOwnGame(call, call.Text("Game"));
            var step = RequireStep(call.Text("Step"));
            if (!ReleaseVerifiers.ByStep.TryGetValue(step, out var verifier))
                throw Fail(Errors.RELEASE_STEP_NOT_VERIFIABLE, step);
            var row = await ReleaseRow(RowId(game), "card");
            // A game with no saved card is checked against an empty card, so each check fails with
            // its own "missing value" message instead of throwing.
            var card = (row is null ? null : Get(row, "Card") as Dictionary<string, object?>) ?? [];
            // The step's platform is passed along because the ads.txt check picks an AdMob id by
            // platform.
            var verdict = await RunVerifier(verifier, ReleaseVerifiers.PlatformOf(step), card, game);
            // Every run stores its verdict, pass or fail, with time and user, so the last result
            // can be seen even when Done is unchanged.
            var data = new Dictionary<string, object?> {
                ["Verification"] = Serialize(new Dictionary<string, object?> {
                    ["Ok"] = verdict.Ok, ["Detail"] = verdict.Detail, ["At"] = DateTime.UtcNow, ["By"] = call.UserId }) };
            var existing = await ReleaseRow(RowId(game), step);
            // A pass only sets Done when the step isn't already done, which keeps the original
            // DoneBy and DoneAt. A fail never writes Done at all.
            if (verdict.Ok && (existing is null || !ToBool(Get(existing, "Done"))))
            {
                data["Done"] = true;
                data["DoneBy"] = call.UserId;
                data["DoneAt"] = DateTime.UtcNow;
            }
            var saved = await UpsertReleaseRow(call, RowId(game), step, data);
            return Ok(Successes.RELEASE_STEP_VERIFIED, StepView(saved));
        });

    /// <summary>
    /// Only ids ReleaseVerifiers recognises are accepted, so the reserved "card" row can be written
    /// through this path only if it is a recognised id.
    /// </summary>
    static string RequireStep(string? step) =>
        ReleaseVerifiers.IsStepId(step) ? step! : throw Fail(Errors.DATA_NOT_VALID, "Step");

    async Task<Dictionary<string, object?>?> ReleaseRow(Guid game, string step) =>
        await QueryOne("OBROVIK_APP_GAME_STUDIO_RELEASE_CHECKS", [Eq("Game", game), Eq("Step", step)]);

    /// <summary>Release steps are rows one unique index protects; two callers saving the same
    /// step at once lose the second insert, then update the row the first caller created.</summary>
    async Task<Dictionary<string, object?>> UpsertReleaseRow(
        StaffCall call, Guid game, string step, Dictionary<string, object?> data)
    {
        // After a successful insert, existing stays null and the data is already in the new row,
        // so the update below is skipped.
        var existing = await ReleaseRow(game, step);
        if (existing is null)
        {
            var fields = new Dictionary<string, object?>(data) {
                ["Organization"] = call.Organization, ["Game"] = game, ["Step"] = step };
            // A null from TryInsertUnique is treated as losing the race to another caller; that
            // caller's row is re-read so this caller's data lands on it as an update.
            if (await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_RELEASE_CHECKS", fields, call.UserId) is null)
                existing = await ReleaseRow(game, step)
                    ?? throw Fail(Errors.SAVE_FAILED, "Release step");
        }
        if (existing is not null) await Update("OBROVIK_APP_GAME_STUDIO_RELEASE_CHECKS", RowId(existing), data);
        // The row is read back so callers get stored values, including fields this call didn't
        // write.
        return await ReleaseRow(game, step) ?? throw Fail(Errors.SAVE_FAILED, "Release step");
    }

    /// <summary>
    /// Converts a stored row to the console's shape; Done falls back to ToBool of a missing value
    /// when the field was never set.
    /// </summary>
    static Dictionary<string, object?> StepView(Dictionary<string, object?> row) => new() {
        ["Step"] = Text(row, "Step"),
        ["Done"] = ToBool(Get(row, "Done")),
        ["DoneBy"] = Uuid(row, "DoneBy"),
        ["DoneAt"] = ToDate(Get(row, "DoneAt")),
        ["Note"] = Text(row, "Note"),
        ["Verification"] = Get(row, "Verification") };

    /// <summary>
    /// Trims the value and turns blank text into null, so "   " counts as missing in every check.
    /// </summary>
    static string? CardText(Dictionary<string, object?> card, string key) =>
        ToText(Get(card, key))?.Trim() is { Length: > 0 } value ? value : null;

    /// <summary>
    /// Reuses the entitlement list parser for any list on the card by placing the value under the
    /// key it reads.
    /// </summary>
    static List<string> CardList(Dictionary<string, object?> card, string key) =>
        ReleaseRules.Entitlements(new() { ["Entitlements"] = Get(card, key) });

    /// <summary>
    /// Dispatches on the verifier name from ReleaseVerifiers. Identifier checks run offline in
    /// ReleaseRules, and page checks go through Fetch.
    /// </summary>
    async Task<ReleaseVerdict> RunVerifier(
        string verifier, string? platform, Dictionary<string, object?> card,
        Dictionary<string, object?> game)
    {
        var packageId = CardText(card, "PackageId");
        return verifier switch {
            "PACKAGE_ID" => ReleaseRules.CheckPackageId(packageId),
            "BUNDLE_ID" => ReleaseRules.CheckBundleId(CardText(card, "BundleId") ?? packageId),
            "CATALOGUE" => ReleaseRules.CheckCatalogue(
                (Get(card, "Products") as IEnumerable<object?> ?? []).OfType<Dictionary<string, object?>>().ToList(),
                ReleaseRules.LastSegment(packageId), CardList(card, "Entitlements")),
            "GOOGLE_KEY" => ReleaseRules.CheckPublicKey(CardText(card, "GoogleKey"), "goog_"),
            "APPLE_KEY" => ReleaseRules.CheckPublicKey(CardText(card, "AppleKey"), "appl_"),
            "SERVICE_ACCOUNT" => ReleaseRules.CheckServiceAccount(
                CardText(card, "ServiceAccountEmail"), CardText(card, "CloudProjectId")),
            "ADMOB_APP_ID_ANDROID" => ReleaseRules.CheckAdMobAppId(CardText(card, "AdMobAppIdAndroid")),
            "ADMOB_APP_ID_IOS" => ReleaseRules.CheckAdMobAppId(CardText(card, "AdMobAppIdIos")),
            "PRIVACY_POLICY" => await VerifyPrivacyPolicy(card),
            "WEBSITE" => await VerifyPageResolves(CardText(card, "Website"), "website"),
            "SUPPORT_URL" => await VerifyPageResolves(CardText(card, "SupportUrl"), "support URL"),
            "APP_ADS_TXT" => await VerifyAppAdsTxt(card, platform),
            "GAME_STUDIO_CLIENT_KEY" => await VerifyClientKey(game),
            "PLAY_LISTING" => await VerifyPlayListing(packageId),
            "APP_STORE_LISTING" => await VerifyAppStoreListing(CardText(card, "BundleId") ?? packageId),
            _ => ReleaseVerdict.Fail($"No check named {verifier}.")
        };
    }

    /// <summary>One address, with every way of not reaching it turned into the sentence the console
    /// shows, so a failed check says what failed instead of "fetch failed".</summary>
    async Task<(HttpClientResponse? Response, string? Why)> Fetch(string? url)
    {
        // Only absolute https addresses are fetched; a blank value and a non-https value get
        // different messages.
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return (null, string.IsNullOrWhiteSpace(url)
                ? "No address on the project card."
                : $"'{url}' is not an https address.");
        // Each fetch gets its own timeout, and expiry surfaces as OperationCanceledException
        // below.
        using var timeout = new CancellationTokenSource(ReleaseFetchTimeout);
        try { return (await _componentContext.Http.GetAsync(uri.ToString(), cancellationToken: timeout.Token), null); }
        catch (UnauthorizedAccessException)
        {
            return (null, $"Game Studio may not fetch {uri.Host}: only *.dorravel.com, play.google.com and " +
                "itunes.apple.com are on its allowed list (package.obrovik ALLOWED_HTTP_URLS). Check it by hand, " +
                "or add the domain there.");
        }
        catch (OperationCanceledException)
        {
            return (null, $"{uri.Host} did not answer within {ReleaseFetchTimeout.TotalSeconds:0} seconds.");
        }
        catch (Exception error) { return (null, $"Couldn't reach {uri.Host}: {error.Message}"); }
    }

    async Task<ReleaseVerdict> VerifyPageResolves(string? url, string what)
    {
        var (response, why) = await Fetch(url);
        // Fetch always returns a reason when it returns no response, so why is non-null here.
        if (response is null) return ReleaseVerdict.Fail(why!);
        return response.IsSuccessStatusCode
            ? ReleaseVerdict.Pass($"The {what} answers ({response.StatusCode}).")
            : ReleaseVerdict.Fail($"The {what} answers {response.StatusCode}. A listed URL that fails is worse than none: reviewers click it.");
    }

    async Task<ReleaseVerdict> VerifyPrivacyPolicy(Dictionary<string, object?> card)
    {
        var (response, why) = await Fetch(CardText(card, "PrivacyPolicyUrl"));
        if (response is null) return ReleaseVerdict.Fail(why!);
        if (!response.IsSuccessStatusCode)
            return ReleaseVerdict.Fail($"The privacy policy answers {response.StatusCode}.");
        // The page body is checked for the disclosures the card calls for: ads, kids, and the
        // listed anchors.
        return ReleaseRules.CheckPolicyPage(response.Content,
            ToBool(Get(card, "Ads")), ToBool(Get(card, "Kids")), CardList(card, "PolicyAnchors"));
    }

    async Task<ReleaseVerdict> VerifyAppAdsTxt(Dictionary<string, object?> card, string? platform)
    {
        // Listed under the id this platform build carries.
        var adId = platform == "IOS"
            ? CardText(card, "AdMobAppIdIos") ?? CardText(card, "AdMobAppIdAndroid")
            : CardText(card, "AdMobAppIdAndroid");
        // A null publisher means the AdMob id is missing or can't be parsed, and without it there
        // is nothing to look for in app-ads.txt.
        var publisher = ReleaseRules.PublisherOf(adId);
        if (publisher is null)
            return ReleaseVerdict.Fail("Put a valid AdMob app id on the project card first; its publisher id is what app-ads.txt must list.");
        if (!Uri.TryCreate(CardText(card, "Website") ?? "", UriKind.Absolute, out var site))
            return ReleaseVerdict.Fail("No developer website on the project card. app-ads.txt lives at its root.");
        // The path, query and fragment of the website are dropped because app-ads.txt must sit at
        // the site root. An http website yields an http address that Fetch then rejects.
        var url = site.GetLeftPart(UriPartial.Authority) + "/app-ads.txt";
        var (response, why) = await Fetch(url);
        if (response is null) return ReleaseVerdict.Fail(why!);
        if (!response.IsSuccessStatusCode)
            return ReleaseVerdict.Fail($"{url} answers {response.StatusCode}.");
        return ReleaseRules.CheckAppAdsTxt(response.Content, publisher);
    }

    async Task<ReleaseVerdict> VerifyClientKey(Dictionary<string, object?> game)
    {
        // An inactive game fails before keys are read. The status is lower-cased for the message,
        // and a missing status leaves a blank there.
        if (Text(game, "Status") != "ACTIVE")
            return ReleaseVerdict.Fail($"The game is {Text(game, "Status")?.ToLowerInvariant()} in Game Studio; set it Active in Settings before release.");
        var keys = await Query("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS", [
            Eq("Game", RowId(game)), Eq("Kind", "GAME"), Eq("Status", "ACTIVE")]);
        // A key with no expiry, or one that expires in the future, counts as live; expired ACTIVE
        // keys are ignored.
        var live = keys.Where(key => ToDate(Get(key, "ExpiresAt")) is not { } exp || exp > DateTime.UtcNow).ToList();
        // Key prefixes are listed, never full keys, e.g. two live keys give "Active client keys:
        // p1, p2."
        return live.Count > 0
            ? ReleaseVerdict.Pass($"Active client key{(live.Count > 1 ? "s" : "")}: " +
                string.Join(", ", live.Select(key => Text(key, "Prefix"))) + ". Make sure the release build carries one of them.")
            : ReleaseVerdict.Fail("The game has no active client key. Create one in Settings → Client keys and put it in the build.");
    }
}
