/*
 * Serves the game studio back office: game announcements (list, create or update, change status),
 * player reports (paged list with reporter and target details, resolve with an outcome) and game
 * activity (paged list, delete), plus component loading and the three-phase install. Each public
 * handler passes its action name and raw input to RunStaff or RunAdmin and does its work in a
 * lambda through the call object. Game-scoped handlers first resolve the game with RequireOwnGame
 * and filter every query by its id. Admin handlers write the row, then record an Audit entry with
 * before and after values. Rows are loose dictionaries, read through Text, Uuid, RowId and GsJson,
 * and reshaped into view dictionaries before they are returned.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Constants;
using TalteRex.App.GameStudio.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using GsJson = TalteRex.App.GameStudio.Helpers.GsJson;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text.Json.Serialization;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
    /// <summary>The caller's address. When the connection comes from loopback the forwarded client address is used.</summary>
    private static string ClientAddress(HttpContext http)
    {
        var remote = http.Connection.RemoteIpAddress;
        if (remote is not null && remote.IsIPv4MappedToIPv6)
        {
            remote = remote.MapToIPv4();
        }

        if (remote is not null && IPAddress.IsLoopback(remote)
            && IPAddress.TryParse(http.Request.Headers["X-OBROVIK-Client-IP"].ToString(), out var forwarded))
        {
            return forwarded.ToString();
        }

        // With no remote address at all the result is the literal "unknown".
        return remote?.ToString() ?? "unknown";
    }

    private static string? Clip(string? value, int max)
    {
        // Null, empty and whitespace-only input all become null, so callers can use ?? to treat a
        // blank field as missing.
        var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (trimmed == null)
        {
            return null;
        }

        // Trimming happens before cutting, so "  abcdef  " with max 3 gives "abc".
        return trimmed.Length > max ? trimmed.Substring(0, max) : trimmed;
    }

    private static Dictionary<string, object?> AnnouncementView(Dictionary<string, object?> row)
    {
        // Gives the list, save and publish responses one fixed shape: a missing Kind reads as
        // NEWS, Pinned falls back to false, and both dates go through GsJson.ToDate.
        return new Dictionary<string, object?>
        {
            ["Id"] = RowId(row),
            ["Title"] = Text(row, "Title"),
            ["Body"] = Text(row, "Body"),
            ["Kind"] = Text(row, "Kind") ?? "NEWS",
            ["Link"] = Text(row, "Link"),
            ["StartsAt"] = GsJson.ToDate(GsJson.Get(row, "StartsAt")),
            ["EndsAt"] = GsJson.ToDate(GsJson.Get(row, "EndsAt")),
            ["Status"] = Text(row, "Status"),
            ["Pinned"] = GsJson.ToBool(GsJson.Get(row, "Pinned"), false),
        };
    }

    // ===================== ANNOUNCEMENTS ======================================

    public Task<APIResult> GetAnnouncements (object obj) {
        return RunStaff("GET_ANNOUNCEMENTS", obj, async call => {
            var game = await RequireOwnGame(call, call.Text("Game"));
            // There is no paging here: only page 1 is read, newest CreatedOn first, with at most
            // MaxFriends rows. The only filter is the game id returned by RequireOwnGame.
            var rows = await Query("OBROVIK_APP_GAME_STUDIO_ANNOUNCEMENTS",
                new List<DatabaseQuerySearchItem> { Eq("Game", RowId(game)) },
                new SelectSettings { Page = 1, PageSize = MaxFriends, OrderDescendingBy = "CreatedOn" });
            return Ok(Successes.ANNOUNCEMENTS_LOADED, rows.Select(AnnouncementView).ToList());
        });
    }

    public Task<APIResult> AdminSaveAnnouncement (object obj) {
        return RunAdmin("ADMIN_SAVE_ANNOUNCEMENT", obj, async call => {
            var game = await RequireOwnGame(call, call.Text("Game"));
            // Title is required and is stored at no more than 120 characters. A blank title fails
            // with DATA_NOT_VALID naming "Title".
            var title = Clip(call.Text("Title"), 120) ?? throw Fail(Errors.DATA_NOT_VALID, "Title");

            var data = new Dictionary<string, object?> {
                ["Title"] = title,
                ["Body"] = Clip(call.Text("Body"), 4000),
                ["Kind"] = (call.Text("Kind") ?? "NEWS").ToUpperInvariant(),
                ["Link"] = call.Text("Link") is { } link && link.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? Clip(link, 500) : null,
                ["StartsAt"] = GsJson.ToDate(GsJson.Get(call.Input, "StartsAt")),
                ["EndsAt"] = GsJson.ToDate(GsJson.Get(call.Input, "EndsAt")),
                ["Pinned"] = GsJson.ToBool(GsJson.Get(call.Input, "Pinned"))
            };

            Guid id;
            // An Id that parses as a Guid selects the update path. A missing or unparseable Id
            // inserts a new row.
            if (GsJson.ToGuid(GsJson.Get(call.Input, "Id")) is { } existingId)
            {
                // The lookup is filtered by game as well as id, so an id from another game fails
                // with ANNOUNCEMENT_NOT_FOUND. The row read here also gives the before-state for
                // the audit entry.
                var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_ANNOUNCEMENTS",
                               Eq("Id", existingId), Eq("Game", RowId(game)))
                           ?? throw Fail(Errors.ANNOUNCEMENT_NOT_FOUND);
                await Update("OBROVIK_APP_GAME_STUDIO_ANNOUNCEMENTS", existingId, data);
                await Audit(call, RowId(game), "ADMIN_SAVE_ANNOUNCEMENT", title, AnnouncementView(row), data);
                id = existingId;
            }
            else
            {
                // Organization, Game and Status are set only on insert. Updates therefore never
                // move an announcement to another game or change its status. New rows start as
                // DRAFT until AdminPublishAnnouncement changes them.
                data["Organization"] = call.Organization;
                data["Game"] = RowId(game);
                data["Status"] = "DRAFT";
                id = await Insert("OBROVIK_APP_GAME_STUDIO_ANNOUNCEMENTS", data, call.UserId);
                await Audit(call, RowId(game), "ADMIN_SAVE_ANNOUNCEMENT", title, null, data);
            }

            // Re-reading the row makes the response show the stored values. If the row cannot be
            // found the call fails with SAVE_FAILED.
            var saved = await QueryOne("OBROVIK_APP_GAME_STUDIO_ANNOUNCEMENTS", Eq("Id", id))
                        ?? throw Fail(Errors.SAVE_FAILED, "Announcement");
            return Ok(Successes.ANNOUNCEMENT_SAVED, AnnouncementView(saved));
        });
    }

    public Task<APIResult> AdminPublishAnnouncement (object obj) {
        return RunAdmin("ADMIN_PUBLISH_ANNOUNCEMENT", obj, async call => {
            var game = await RequireOwnGame(call, call.Text("Game"));
            if (GsJson.ToGuid(GsJson.Get(call.Input, "Id")) is not { } id)
            {
                throw Fail(Errors.DATA_NOT_VALID, "Id");
            }

            // Status defaults to PUBLISHED and is uppercased, so "draft" is accepted as DRAFT. Any
            // value outside the three listed fails.
            var status = (call.Text("Status") ?? "PUBLISHED").ToUpperInvariant();
            if (status is not ("PUBLISHED" or "DRAFT" or "ARCHIVED"))
            {
                throw Fail(Errors.DATA_NOT_VALID, "Status");
            }

            // Scoped to the caller's game, the same way as the save path.
            var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_ANNOUNCEMENTS",
                          Eq("Id", id), Eq("Game", RowId(game)))
                      ?? throw Fail(Errors.ANNOUNCEMENT_NOT_FOUND);
            await Update("OBROVIK_APP_GAME_STUDIO_ANNOUNCEMENTS", id, new Dictionary<string, object?> { ["Status"] = status });
            // The audit label falls back to the id text when the row has no title.
            await Audit(call, RowId(game), "ADMIN_PUBLISH_ANNOUNCEMENT", Text(row, "Title") ?? id.ToString(),
                new { Status = Text(row, "Status") }, new { Status = status });
            // The in-memory row is patched so the response shows the new status without a second
            // read.
            row["Status"] = status;
            return Ok(Successes.ANNOUNCEMENT_SAVED, AnnouncementView(row));
        });
    }

    // ============================ REPORTS =====================================

    public Task<APIResult> GetReports (object obj) {
        return RunStaff("GET_REPORTS", obj, async call => {
            // Without a Status the list shows OPEN reports. The filter matches the uppercased
            // value exactly.
            var status = (call.Text("Status") ?? "OPEN").ToUpperInvariant();
            var (page, pageSize) = Paging(call, MaxPendingOut);
            var where = new List<DatabaseQuerySearchItem> {
                Eq("Organization", call.Organization), Eq("Status", status)
            };
            Guid? scopedGame = null;
            // Game is optional. Without it, reports from every game in the caller's organization
            // are listed.
            if (call.Text("Game") is { } code)
            {
                var game = await RequireOwnGame(call, code);
                scopedGame = RowId(game);
                where.Add(Eq("Game", scopedGame.Value));
            }

            var reportsResult = await Query("OBROVIK_APP_GAME_STUDIO_REPORTS", where, new SelectSettings { Page = page, PageSize = pageSize, OrderDescendingBy = "CreatedOn" });
            var rows = reportsResult;
            // Reporter and target ids are gathered together, missing ones are dropped as
            // Guid.Empty, and the set removes repeats, so one QueryIn covers the whole page.
            var profileIds = rows.SelectMany(r => new[] { Uuid(r, "ReporterProfile") ?? Guid.Empty, Uuid(r, "TargetProfile") ?? Guid.Empty }).Where(id => id != Guid.Empty).ToHashSet();
            var profilesResult = await QueryIn("OBROVIK_APP_GAME_STUDIO_PROFILES", "ProfileId", profileIds);
            // Profiles without a ProfileId are skipped. ProfileId must be unique among the
            // returned rows, because ToDictionary throws on a repeated key.
            var profiles = profilesResult.Where(p => Uuid(p, "ProfileId").HasValue).ToDictionary(p => Uuid(p, "ProfileId")!.Value);
            var reports = new List<Dictionary<string, object?>>();
            foreach (var row in rows)
            {
                // A report with no target maps to Guid.Empty, which matches no profile, so Target
                // comes back null.
                var target = Uuid(row, "TargetProfile") ?? Guid.Empty;
                // The player row and the game are read once per report. A page of N reports
                // therefore makes up to 2N further queries.
                var targetPlayer = Uuid(row, "Game") is { } reportGame
                    ? await QueryOne("OBROVIK_APP_GAME_STUDIO_PLAYERS", Eq("Game", reportGame), Eq("Profile", target))
                    : null;
                var game = Uuid(row, "Game") is { } reportGameId ? await LoadGame(reportGameId) : null;
                reports.Add(new Dictionary<string, object?> {
                    ["Id"] = RowId(row),
                    ["Kind"] = Text(row, "Kind"),
                    ["Note"] = Text(row, "Note"),
                    ["Status"] = Text(row, "Status"),
                    ["Game"] = game?.Code,
                    ["Reporter"] = profiles.TryGetValue(Uuid(row, "ReporterProfile") ?? Guid.Empty, out var reporter) ? Text(reporter, "GamerName") : null,
                    ["Target"] = profiles.TryGetValue(target, out var targetProfile) ? ProfileView(targetProfile) : null,
                    ["TargetPlayerId"] = targetPlayer != null ? Uuid(targetPlayer, "PlayerId") : null,
                    ["Resolution"] = Text(row, "Resolution"),
                    ["CreatedOn"] = GsJson.ToDate(GsJson.Get(row, "CreatedOn")),
                });
            }
            // Total is counted with the same organization, status and game filter, so it covers
            // every matching report, not just this page.
            return Ok(Successes.REPORTS_LOADED, new Dictionary<string, object?> {
                ["Total"] = await Count("OBROVIK_APP_GAME_STUDIO_REPORTS", where), ["Page"] = page, ["PageSize"] = pageSize, ["Reports"] = reports
            });
        });
    }

    public Task<APIResult> AdminResolveReport (object obj) {
        return RunAdmin("ADMIN_RESOLVE_REPORT", obj, async call => {
            if (GsJson.ToGuid(GsJson.Get(call.Input, "Id")) is not { } id)
            {
                throw Fail(Errors.DATA_NOT_VALID, "Id");
            }

            // Outcome defaults to DISMISS and must be one of the six listed values after
            // uppercasing.
            var outcome = (call.Text("Outcome") ?? "DISMISS").ToUpperInvariant();
            if (outcome is not ("DISMISS" or "WARN" or "RENAME"
                or "HIDE" or "BAN" or "SUSPEND"))
            {
                throw Fail(Errors.DATA_NOT_VALID, "Outcome");
            }

            // The report is looked up by organization only, not by game. The current status is not
            // checked, so an already resolved report can be resolved again, which overwrites the
            // earlier resolution.
            var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_REPORTS", Eq("Id", id), Eq("Organization", call.Organization))
                      ?? throw Fail(Errors.REPORT_NOT_FOUND);

            // Outcome WARN with note "  spam  " gives "WARN: spam". Without a note the resolution
            // is just "WARN".
            var resolution = outcome + (call.Text("Note") is { } note ? ": " + Clip(note, 300) : "");
            // DISMISS sets DISMISSED and every other outcome sets RESOLVED. The specific outcome
            // survives only in the Resolution text.
            await Update("OBROVIK_APP_GAME_STUDIO_REPORTS", id, new Dictionary<string, object?> {
                ["Status"] = outcome == "DISMISS" ? "DISMISSED" : "RESOLVED",
                ["ResolvedBy"] = call.UserId, ["Resolution"] = resolution
            });
            // The audit game id comes from the report row and may be null. The note is passed as
            // entered, without the 300-character clip.
            await Audit(call, Uuid(row, "Game"), "ADMIN_RESOLVE_REPORT", id.ToString(),
                new { Status = Text(row, "Status") }, new { Outcome = outcome }, call.Text("Note"));
            return Ok(Successes.REPORT_RESOLVED, new Dictionary<string, object?> { ["Id"] = id, ["Outcome"] = outcome });
        });
    }

    // ===================== ACTIVITY ===========================================

    public Task<APIResult> GetActivity (object obj) {
        return RunStaff("GET_ACTIVITY", obj, async call => {
            var game = await RequireOwnGame(call, call.Text("Game"));
            var (page, pageSize) = Paging(call, MaxPendingOut);
            // Newest OccurredAt first, paged the same way as reports.
            var rows = await Query("OBROVIK_APP_GAME_STUDIO_ACTIVITY",
                new List<DatabaseQuerySearchItem> { Eq("Game", RowId(game)) },
                new SelectSettings { Page = page, PageSize = pageSize, OrderDescendingBy = "OccurredAt" });
            // Profile ids are gathered once per page without repeats, so one QueryIn resolves
            // every gamer name.
            var profiles = await QueryIn("OBROVIK_APP_GAME_STUDIO_PROFILES", "ProfileId", rows.Select(r => Uuid(r, "Profile") is { } id && id != Guid.Empty ? id : Guid.Empty).Where(g => g != Guid.Empty).ToHashSet());
            var byProfileId = profiles.Where(p => Uuid(p, "ProfileId").HasValue).ToDictionary(p => Uuid(p, "ProfileId")!.Value);
            // GamerName is null when the row has no profile or the profile is not found. Payload
            // is passed through unconverted.
            return Ok(Successes.ACTIVITY_LOADED, rows.Select(r => new Dictionary<string, object?> {
                ["Id"] = RowId(r),
                ["GamerName"] = Uuid(r, "Profile") is { } pid && byProfileId.TryGetValue(pid, out var profile) ? Text(profile, "GamerName") : null,
                ["Kind"] = Text(r, "Kind"), ["Payload"] = GsJson.Get(r, "Payload"),
                ["OccurredAt"] = GsJson.ToDate(GsJson.Get(r, "OccurredAt"))
            }).ToList());
        });
    }

    public Task<APIResult> AdminDeleteActivity (object obj) {
        return RunAdmin("ADMIN_DELETE_ACTIVITY", obj, async call => {
            var game = await RequireOwnGame(call, call.Text("Game"));
            if (GsJson.ToGuid(GsJson.Get(call.Input, "Id")) is not { } id)
            {
                throw Fail(Errors.DATA_NOT_VALID, "Id");
            }

            // The row is read before deletion so its Kind and Payload can go into the audit entry,
            // since they cannot be read after DeleteById.
            var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_ACTIVITY",
                          Eq("Id", id), Eq("Game", RowId(game)))
                      ?? throw Fail(Errors.ACTIVITY_NOT_FOUND);
            await DeleteById("OBROVIK_APP_GAME_STUDIO_ACTIVITY", id);
            // After-state is null because the row no longer exists.
            await Audit(call, RowId(game), "ADMIN_DELETE_ACTIVITY", id.ToString(),
                new { Kind = Text(row, "Kind"), Payload = GsJson.Get(row, "Payload") }, null, call.Text("Note"));
            return Ok(Successes.ACTIVITY_DELETED, new Dictionary<string, object?> { ["Id"] = id });
        });
    }

    public override string GetCode() => Code;

    public override void Load()
    {
        // Marks the component as loaded. StartJobRegistration is called here and also in the
        // constructor.
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        StartJobRegistration();
    }

    public GameStudioApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<GameStudioApp> logger)
    {
        // A null component context fails construction at once. The other two dependencies are
        // stored without a check.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in GameStudioApp");
        _contextAccessor = contextAccessor;
        _logger = logger;
        StartJobRegistration();
    }

    // Install phases: pre-installation, schema, data.
    public override async Task<APIResult> Install(
        OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                // The pre-installation phase does no work and reports success.
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Schema)
            {
                // Each definition file creates one collection, and the first failure is returned
                // as is. Collections created before that failure stay in place. The files are read
                // through the stored _componentContext, while the actions run through the context
                // passed in.
                foreach (var collection in GameStudioCollections.DefinitionFiles)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel()
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                        }
                    });
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Data)
            {
                // The data phase walks the same definition files in the same order, registering
                // each collection's information, and stops at the first failure the same way.
                foreach (var collection in GameStudioCollections.DefinitionFiles)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel()
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                        }
                    });
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            // Any other phase value reports COMPONENT_INSTALLED without doing any work.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception exception)
        {
            // Any exception in any phase becomes a generic error result carrying the exception
            // message, instead of propagating to the caller.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + exception.Message);
        }
    }
}
