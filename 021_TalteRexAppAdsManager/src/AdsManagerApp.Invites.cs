/*
 * Serves the invite, member and account-directory endpoints, moves legacy settings and
 * project-less rows into a project, and runs the publish job that handles due work across
 * projects. Endpoints pass through Run and RequireUser, read and write project tables through
 * Query, Insert, Update and DeleteInvite, and get account details from the authentication provider
 * through RunAction. Invites are matched to a user by their account's normalized e-mail rather
 * than by user id. Reading pending invites deletes expired rows along the way, so even read-only
 * endpoints can write. The publish job holds PublishGate for its whole run, and a call that finds
 * the gate taken returns a skipped result instead of waiting.
 */
using System.Text.Json;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
    /// Invites sent to the signed-in user's email address.
    public Task<APIResult> GetMyInvites(object obj) => Run(nameof(GetMyInvites), async () =>
    {
        // The caller's id is only a starting point: InvitesFor resolves the account's e-mail and
        // matches invite rows against it.
        var userId = await RequireUser();
        var success = AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).INVITES_LOADED;
        // The data is a list of dictionaries with Id, ProjectId, ProjectName, InvitedBy and
        // ExpiresAt. It is empty when the account has no e-mail or no pending invites.
        return success.GetAPIResult(data: await InvitesFor(userId));
    });

    /// Accepting joins the project the invite points at; declining removes it.
    public Task<APIResult> RespondToInvite(object obj) => Run(nameof(RespondToInvite), async () =>
    {
        var userId = await RequireUser();
        // A body that can't be read becomes an empty model, so a missing InviteId fails the parse
        // below with REQUIRED_FIELD_MISSING instead of a null error.
        var input = AdsManagerJson.Read<RespondToInviteModel>(obj) ?? new RespondToInviteModel();
        if (!Guid.TryParse(input.InviteId, out var inviteId))
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).REQUIRED_FIELD_MISSING, nameof(input.InviteId));

        // The signed-in user's own pending invites, looked up by the email on the account.
        var myInvite = (await InvitesFor(userId))
            .FirstOrDefault(i => AdsManagerJson.ToGuid(i["Id"]) == inviteId) ?? throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).INVITE_NOT_FOUND);

        // The lookup goes through InvitesFor, so only invites addressed to the caller's own e-mail
        // are found. Expired invites and invites whose project is gone are already excluded, so
        // any other id reports INVITE_NOT_FOUND.
        var projectId = AdsManagerJson.ToGuid(myInvite["ProjectId"]) ?? Guid.Empty;
        if (input.Accept)
        {
            // A member already in the project is not added a second time.
            var alreadyInProject = (await Query("OBROVIK_APP_ADS_MANAGER_PROJECT_USERS",
                [Eq("Project", projectId), Eq("User", userId)])).Count != 0;
            if (!alreadyInProject)
                await Insert("OBROVIK_APP_ADS_MANAGER_PROJECT_USERS", new Dictionary<string, object?>
                {
                    ["Project"] = projectId,
                    ["User"] = userId
                }, userId);
        }

        // The invite is removed on every path, including an accept by someone who was already a
        // member, so it can't be answered twice.
        await DeleteInvite(inviteId);

        // Both outcomes return the same data, the project id; only the success code differs.
        return input.Accept
             ? AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).INVITE_ACCEPTED.GetAPIResult(
                 data: new Dictionary<string, object?> { ["ProjectId"] = projectId })
             : AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).INVITE_DECLINED.GetAPIResult(
                 data: new Dictionary<string, object?> { ["ProjectId"] = projectId });
    });

    /// Every account on the instance: who a project manager can add.
    public Task<APIResult> GetUsers(object obj) => Run(nameof(GetUsers), async () =>
    {
        await RequireUser();
        // Signing in is not enough here: only a project manager may see the full directory, and
        // anyone else gets PROJECT_ACCESS_DENIED.
        if (!await IsProjectManager())
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).PROJECT_ACCESS_DENIED);
        var success = AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).USERS_LOADED;
        // UserDirectory pages through every account and throws if any page fails.
        return success.GetAPIResult(data: await UserDirectory());
    });

    // ------------------------------------------------------- invites

    /// An e-mail address, lower-cased, so matching an account is simple.
    private static string NormalizeEmail(string email) => (email ?? "").Trim().ToLowerInvariant();

    /// Just enough to rule out obvious typos; the mail provider is the real check.
    private static bool IsEmail(string email)
    {
        var at = email.IndexOf('@');
        return at > 0 && at == email.LastIndexOf('@')
            && email.IndexOf('.', at) > at + 1
            && !email.EndsWith('.')
            && !email.Any(char.IsWhiteSpace);
    }

    /// Who an email address belongs to, or Empty when nothing matches.
    private async Task<Guid> FindUserByEmail(string email)
    {
        // A failed provider call and an unknown address both come back as Guid.Empty.
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().FindUserIdByEmail,
            Data = new FindUserIdByEmailModel { Email = email }
        });
        return result.Success && Guid.TryParse(result.Data?.ToString(), out var id) ? id : Guid.Empty;
    }

    /// Display details for the given accounts, keyed by their id.
    private async Task<Dictionary<Guid, Dictionary<string, object?>>> UsersByIds(IEnumerable<Guid> ids)
    {
        // Empty ids are dropped and duplicates merged, so callers can pass raw per-row ids,
        // including Guid.Empty fallbacks. When nothing remains, the provider is not called at all.
        var wanted = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        var users = new Dictionary<Guid, Dictionary<string, object?>>();
        if (wanted.Count == 0)
            return users;

        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetUsersByIds,
            Data = new GetUsersByIdsModel { Ids = wanted }
        });
        // A failed lookup is logged and yields an empty map, so member and sender lists show
        // without names instead of failing.
        if (!result.Success || result.Data == null)
        {
            _logger.LogWarning("[AdsManager] Looking up {Count} users failed: {Message}", wanted.Count, result.Message);
            return users;
        }

        var element = AdsManagerJson.ToElement(result.Data);
        // Data that isn't a JSON array also yields an empty map, without a log entry.
        if (element.ValueKind != JsonValueKind.Array)
            return users;
        foreach (var entry in element.EnumerateArray())
        {
            // Entries without a parseable Id are skipped, and a repeated id overwrites the earlier
            // entry.
            if (!Guid.TryParse(AdsManagerJson.Prop(entry, "Id"), out var id))
                continue;
            // Fullname prefers the provider's DisplayName and falls back to its Fullname. Any of
            // the three values may be null.
            users[id] = new Dictionary<string, object?>
            {
                ["Username"] = AdsManagerJson.Prop(entry, "Username"),
                ["Fullname"] = AdsManagerJson.Prop(entry, "DisplayName") ?? AdsManagerJson.Prop(entry, "Fullname"),
                ["Email"] = AdsManagerJson.Prop(entry, "Email")
            };
        }
        return users;
    }

    /// Removes an invite: accepted, declined, expired or no longer needed.
    private Task DeleteInvite(Guid inviteId) => Db(Actions.Get().Provider().Database().DeleteRecordById,
        new DeleteRecordByIdModel { Collection = "OBROVIK_APP_ADS_MANAGER_PROJECT_INVITES", Id = inviteId });

    /// Pending invites of one project, or of every project; expired ones are removed on the way.
    private async Task<List<Dictionary<string, object?>>> PendingInvites(Guid? projectId = null)
    {
        // A null filter reads invite rows of every project, which is how InvitesFor searches
        // across all of them.
        var rows = await Query("OBROVIK_APP_ADS_MANAGER_PROJECT_INVITES",
            projectId is { } p ? [Eq("Project", p)] : null);
        var pending = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            var expires = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "ExpiresAt"));
            // Only a readable expiry that is still in the future keeps a row. A missing or
            // unparseable ExpiresAt counts as expired, so that row is deleted too.
            if (expires is { } e && e.ToUniversalTime() > DateTime.UtcNow)
            {
                pending.Add(row);
                continue;
            }
            // A failed delete of type AdsManagerResultException is logged and the loop goes on,
            // and the row stays out of the result. Other exception types propagate to the caller.
            try { await DeleteInvite(RowId(row)); }
            catch (AdsManagerResultException ex) { _logger.LogWarning("[AdsManager] Removing expired invite {Invite} failed: {Message}", RowId(row), ex.Result.Message); }
        }
        return pending;
    }

    /// A project's pending invites, for the members screen of the project.
    private async Task<List<Dictionary<string, object?>>> InvitesOf(Guid projectId) => (await PendingInvites(projectId))
        .Select(row => new Dictionary<string, object?>
        {
            ["Id"] = RowId(row),
            ["Email"] = Text(row, "Email"),
            ["ExpiresAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "ExpiresAt")),
            ["InvitedOn"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn"))
        })
        .OrderByDescending(invite => invite["InvitedOn"] as DateTime?).ToList();

    /// The signed-in user's own invites: matched on their account's e-mail, names of the sender and project.
    private async Task<List<Dictionary<string, object?>>> InvitesFor(Guid userId)
    {
        var users = await UsersByIds([userId]);
        // A missing account, a failed lookup and an empty address all normalize to "". Returning
        // here also stops invite rows with a blank Email, which also normalize to "", from
        // matching.
        var email = NormalizeEmail(users.GetValueOrDefault(userId)?["Email"] as string);
        if (email.Length == 0)
            return [];
        var mine = (await PendingInvites()).Where(row => NormalizeEmail(Text(row, "Email")) == email).ToList();
        if (mine.Count == 0)
            return [];
        var memberOf = await MemberProjectIds(userId);
        // Every project is loaded once and keyed by id, so each invite's project becomes a
        // dictionary lookup.
        var projects = (await Query("OBROVIK_APP_ADS_MANAGER_PROJECTS", null)).Select(row => ToScope(row)).ToDictionary(p => p.Id);
        // All senders are resolved in one batched call. Invites without a readable InvitedBy map
        // to Guid.Empty, which UsersByIds drops.
        var senders = await UsersByIds(mine.Select(row => AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "InvitedBy")) ?? Guid.Empty));
        var invites = new List<Dictionary<string, object?>>();
        foreach (var invite in mine)
        {
            var projectId = AdsManagerJson.ToGuid(AdsManagerJson.Get(invite, "Project")) ?? Guid.Empty;
            // Invites whose project no longer exists are skipped but not deleted, so they remain
            // until they expire.
            if (!projects.TryGetValue(projectId, out var project))
                continue;
            // Already in the project (invited another way): the invite does nothing, so clear it.
            if (memberOf.Contains(projectId))
            {
                await DeleteInvite(RowId(invite));
                continue;
            }
            var sender = senders.GetValueOrDefault(AdsManagerJson.ToGuid(AdsManagerJson.Get(invite, "InvitedBy")) ?? Guid.Empty);
            // InvitedBy shows the sender's full name when it is non-empty, then the username, then
            // the e-mail, and null when the sender is unknown. The list keeps stored row order.
            invites.Add(new Dictionary<string, object?>
            {
                ["Id"] = RowId(invite),
                ["ProjectId"] = projectId,
                ["ProjectName"] = project.Name,
                ["InvitedBy"] = sender?["Fullname"] as string is { Length: > 0 } fullname ? fullname : sender?["Username"] ?? sender?["Email"],
                ["ExpiresAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(invite, "ExpiresAt"))
            });
        }
        return invites;
    }

    /// The project's members, with their account's name and e-mail.
    private async Task<List<Dictionary<string, object?>>> MembersOf(Guid projectId)
    {
        // Member names come from one batched UsersByIds call over all rows of the project.
        var rows = await Query("OBROVIK_APP_ADS_MANAGER_PROJECT_USERS", [Eq("Project", projectId)]);
        var users = await UsersByIds(rows.Select(row => AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "User")) ?? Guid.Empty));
        // Members are sorted case-insensitively by full name, falling back to username. Members
        // with neither value have a null key and sort first.
        return rows
            .Select(row =>
            {
                var id = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "User"));
                // A row whose User can't be read keeps a null UserId and null name fields instead
                // of being dropped.
                var user = id is null ? null : users.GetValueOrDefault(id.Value);
                return new Dictionary<string, object?>
                {
                    ["UserId"] = id,
                    ["Username"] = user?["Username"],
                    ["Fullname"] = user?["Fullname"],
                    ["Email"] = user?["Email"],
                    ["AddedOn"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn"))
                };
            })
            .OrderBy(member => member["Fullname"] as string ?? member["Username"] as string, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// Every account on the instance, as the picker for project members needs it.
    private async Task<List<Dictionary<string, object?>>> UserDirectory()
    {
        var users = new List<Dictionary<string, object?>>();
        // Accounts are fetched in pages of 1000, and skip is the offset of the current page.
        var skip = 0;
        while (true)
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().ListUsers,
                Data = new ListUsersModel { Skip = skip, Take = 1000 }
            });
            // A failed page throws, and accounts collected from earlier pages are discarded.
            if (!result.Success)
                throw new AdsManagerResultException(result);
            var root = AdsManagerJson.ToElement(result.Data);
            // A reply without a Users array ends paging and returns what was gathered so far.
            if (!root.TryGetProperty("Users", out var items) || items.ValueKind != JsonValueKind.Array)
                break;
            foreach (var item in items.EnumerateArray())
            {
                if (!Guid.TryParse(AdsManagerJson.Prop(item, "Id"), out var id))
                    continue;
                users.Add(new Dictionary<string, object?>
                {
                    ["Id"] = id,
                    ["Username"] = AdsManagerJson.Prop(item, "Username") ?? "",
                    ["Fullname"] = AdsManagerJson.Prop(item, "DisplayName") ?? "",
                    ["Email"] = AdsManagerJson.Prop(item, "Email") ?? ""
                });
            }
            // A missing or non-integer Total counts as 0, which stops the loop after the first
            // page. Example: with Total 2500 the pages start at 0, 1000 and 2000, and at 2000 the
            // sum 3000 reaches the total, so paging stops.
            var total = root.TryGetProperty("Total", out var totalElement) && totalElement.TryGetInt32(out var parsed) ? parsed : 0;
            if (items.GetArrayLength() < 1000 || skip + 1000 >= total)
                break;
            skip += 1000;
        }
        // Accounts are sorted by display name without regard to case, so accounts with an empty
        // display name come first.
        return users.OrderBy(user => user["Fullname"] as string, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ------------------------------------------------------- migration

    /// The old app kept its Meta credentials as secrets and global settings.
    private Dictionary<string, string> ReadLegacySettings()
    {
        var values = new Dictionary<string, string>();
        foreach (var (key, field) in AdsManagerLegacyKeys.ToField)
        {
            try
            {
                // Secret keys are read with GetSecret and the others with GetConfig, both blocking
                // on the result because this method is synchronous. A null value becomes "".
                var raw = AdsManagerLegacyKeys.Secrets.Contains(key)
                    ? _componentContext.Config.GetSecret(GetCode(), key).ConfigureAwait(false).GetAwaiter().GetResult()?.Trim() ?? ""
                    : _componentContext.Config.GetConfig(GetCode(), key).ConfigureAwait(false).GetAwaiter().GetResult()?.ToString()?.Trim() ?? "";
                // Empty values are left out, so the map holds only the settings that had content.
                if (raw.Length > 0)
                    // The ad account id is stored in its normalized form.
                    values[field] = field == "AdAccountId" ? MetaCredentials.NormalizeAdAccountId(raw) : raw;
            }
            catch (Exception ex)
            {
                // An unreadable key is logged and skipped, so the remaining keys are still read.
                _logger.LogWarning("[AdsManager] Reading the old key {Key} failed: {Message}", key, ex.Message);
            }
        }
        return values;
    }

    /// Rows written before the projects existed carry no project: they move to the given one.
    private async Task AdoptLegacyRows(Guid projectId)
    {
        foreach (var collection in new[] { "OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS", "OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", "OBROVIK_APP_ADS_MANAGER_INSIGHTS", "OBROVIK_APP_ADS_MANAGER_REPORTS" })
        {
            // Each collection is read in full, without a filter.
            foreach (var row in await Query(collection, null))
            {
                // Rows that already have a readable Project are left alone, so running this again
                // only moves rows that still lack one.
                if (AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "Project")) is not null)
                    continue;
                await Update(collection, RowId(row), new Dictionary<string, object?> { ["Project"] = projectId });
            }
        }
    }

    // ------------------------------------------------------- publishing

    /// Publishes everything that is due, across every project, and runs the matching live launches.
    public Task<APIResult> RunPublishJob(object obj) => Run(nameof(RunPublishJob), async () =>
    {
        // The minute job and a manual run must not publish the same video twice at once.
        if (!await PublishGate.WaitAsync(0))
            return AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).PUBLISH_RUN_COMPLETED
                .GetAPIResult(data: new Dictionary<string, object?> { ["Skipped"] = true });
        // The release sits in finally, so a run that throws can't keep the gate taken and block
        // every later run.
        try
        {
            // PublishDue adds to these shared buckets. Launch results are added afterwards under
            // keys named "Campaigns" plus the mode.
            var counts = new Dictionary<string, int> { ["Published"] = 0, ["Waiting"] = 0, ["Retrying"] = 0, ["Failed"] = 0, ["Expired"] = 0 };
            foreach (var project in await ActiveProjects())
            {
                // A failing project is logged and the other projects still run. Counts it added
                // before the failure are kept.
                try { await PublishDue(project, counts); }
                catch (Exception ex) { _logger.LogError(ex, "[AdsManager] Publishing for project {Project} failed", project.Name); }
            }
            foreach (var (mode, count) in await RunLaunches())
                counts["Campaigns" + mode] = count;

            // Media cleanup runs at most once every 24 hours. The time is stored before
            // CleanUpMedia is called, so a cleanup that throws still waits a full day before the
            // next try.
            if (DateTime.UtcNow - _lastMediaCleanup > TimeSpan.FromHours(24))
            {
                _lastMediaCleanup = DateTime.UtcNow;
                await CleanUpMedia();
            }

            // The result carries the filled counts, one entry per bucket and per launch mode.
            return AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get()).PUBLISH_RUN_COMPLETED.GetAPIResult(data: counts);
        }
        finally
        {
            PublishGate.Release();
        }
    });
}
