/*
 * Handles the project, membership and invitation requests of the ads manager. Each public handler
 * runs its work inside Run under its own name and returns a success code with a dictionary
 * payload. Access goes through RequireProject, which resolves the caller, parses the id, loads the
 * project within the caller's organization and then checks role or membership. Handlers that
 * change members or invites pass manage=true. A project's settings are kept apart from its
 * database row and are read, written and cleared through separate helpers, so SaveProject and
 * DeleteProject must touch both stores. Every member or invite change answers with the fresh list.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : IAdsManagerApp
{
    /// <summary>
    /// Throws instead of returning null, so any caller holding a scope has passed three checks in
    /// order: a parseable id, a row in the caller's organization, then role. A malformed id reports
    /// REQUIRED_FIELD_MISSING, and an id from another organization reports NOT_FOUND, the same as a
    /// missing one.
    /// </summary>
    async Task<ProjectScope> RequireProject(string projectId, bool manage = false)
    {
        var visitor = await RequireUser();
        if (!Guid.TryParse(projectId, out var id))
            throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "ProjectId");

        var organization = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions);
        var rows = await Query(
            "OBROVIK_APP_ADS_MANAGER_PROJECTS",
            [Eq("Id", id), Eq("Organization", organization)]);
        var row = rows.FirstOrDefault()
            ?? throw Fail(ErrorCodes.Get().AdsManagerApp().NOT_FOUND, "ProjectId");

        // Managers skip the membership test. For anyone else, manage=true always denies, even for
        // a member. With manage=false the id must be among the caller's member project ids.
        if (!await IsProjectManager())
            if (manage || !(await MemberProjectIds(visitor)).Contains(id))
                throw Fail(ErrorCodes.Get().AdsManagerApp().PROJECT_ACCESS_DENIED);

        // The visitor is passed into the scope here, while the listing paths pass Guid.Empty
        // instead.
        return ToScope(row, visitor);
    }

    /// <summary>
    /// Keeps only projects flagged active and sorts them by name without regard to case, so
    /// ResolveProject works on a stable order.
    /// </summary>
    async Task<List<ProjectScope>> ActiveProjects()
    {
        var rows = await Query("OBROVIK_APP_ADS_MANAGER_PROJECTS");
        return rows
            .Select(row => ToScope(row, Guid.Empty))
            .Where(project => project.IsActive)
            .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>When projectId is blank there must be exactly one active project.</summary>
    async Task<ProjectScope?> ResolveProject(string? projectId)
    {
        // Only the caller's organization's projects are candidates.
        var organization = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions);
        var own = (await Query("OBROVIK_APP_ADS_MANAGER_PROJECTS", [Eq("Organization", organization)])).Select(RowId).ToHashSet();
        var projects = (await ActiveProjects()).Where(project => own.Contains(project.Id)).ToList();
        // A supplied id must name an active project: inactive and unknown ids both give NOT_FOUND.
        // Unparseable text gives DATA_NOT_VALID, unlike the REQUIRED_FIELD_MISSING used by
        // RequireProject.
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            if (!Guid.TryParse(projectId, out var id))
                throw Fail(ErrorCodes.Get().AdsManagerApp().DATA_NOT_VALID, "ProjectId");
            return projects.FirstOrDefault(project => project.Id == id)
                ?? throw Fail(ErrorCodes.Get().AdsManagerApp().NOT_FOUND, "ProjectId");
        }
        // With no id, zero active projects and two or more both fail with PROJECT_REQUIRED. For
        // example, one active and one inactive project resolves to the active one.
        if (projects.Count != 1)
            throw Fail(ErrorCodes.Get().AdsManagerApp().PROJECT_REQUIRED);
        return projects[0];
    }

    #region Projects

    /// <summary>
    /// Lists the organization's projects, limited to the caller's memberships for non-managers.
    /// Managers also get member counts and whether the required Meta credentials are complete.
    /// </summary>
    public Task<APIResult> GetProjects(object obj)
    {
        return Run(nameof(GetProjects), async () =>
        {
            var visitor = await RequireUser();
            var manager = await IsProjectManager();
            // null means no filter, so managers see every project in the organization.
            HashSet<Guid>? visible = manager ? null : await MemberProjectIds(visitor);
            var organization = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions);
            var rows = await Query(
                "OBROVIK_APP_ADS_MANAGER_PROJECTS",
                [Eq("Organization", organization)]);
            var projects = rows
                .Where(row => visible is null || visible.Contains(RowId(row)))
                .OrderBy(row => Text(row, "Name"), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Account and member rows are loaded once and matched to each project in memory by
            // their Project field. Non-managers get an empty member list because counts are only
            // reported to managers.
            var accounts = await Query("OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS");
            var members = manager
                ? await Query("OBROVIK_APP_ADS_MANAGER_PROJECT_USERS")
                : [];

            return SuccessCodes.Get().AdsManagerApp().PROJECTS_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Projects"] = projects.Select(row =>
                {
                    var project = ToScope(row, Guid.Empty);
                    // Only the first account row for a project supplies the sync time and error. A
                    // project with no account reports null for both.
                    var account = accounts.FirstOrDefault(a => AdsManagerJson.ToGuid(AdsManagerJson.Get(a, "Project")) == project.Id);
                    var item = new Dictionary<string, object?>
                    {
                        ["Id"] = project.Id,
                        ["Name"] = project.Name,
                        ["Description"] = Text(row, "Description"),
                        ["IsActive"] = project.IsActive,
                        ["LastSyncedAt"] = account is null ? null : AdsManagerJson.ToDate(AdsManagerJson.Get(account, "LastSyncedAt")),
                        ["LastSyncError"] = account is null ? null : Text(account, "LastSyncError")
                    };
                    if (manager)
                    {
                        item["MemberCount"] = members.Count(m => AdsManagerJson.ToGuid(AdsManagerJson.Get(m, "Project")) == project.Id);
                        // Configured is true when Missing, given RequiredForMeta, returns an empty
                        // list for the credentials built from the stored settings.
                        item["Configured"] = BuildCredentials(ReadProjectSettings(project.Id)).Missing(AdsManagerProjectFields.RequiredForMeta).Count == 0;
                    }
                    return item;
                }).ToList(),
                ["CanManage"] = manager,
                ["LegacyAvailable"] = manager && rows.Count == 0 && ReadLegacySettings().Count > 0
            });
        });
    }

    /// <summary>
    /// Any member may read the basic fields. The field list, members and invites are added only for
    /// managers.
    /// </summary>
    public Task<APIResult> GetProject(object obj)
    {
        return Run(nameof(GetProject), async () =>
        {
            var input = AdsManagerJson.Read<ProjectIdModel>(obj) ?? new ProjectIdModel();
            var project = await RequireProject(input.ProjectId);
            var manager = await IsProjectManager();

            // Reads the row again by id to get Description for the response.
            var row = (await Query("OBROVIK_APP_ADS_MANAGER_PROJECTS", [Eq("Id", project.Id)])).First();
            var result = new Dictionary<string, object?>
            {
                ["Id"] = project.Id,
                ["Name"] = project.Name,
                ["Description"] = Text(row, "Description"),
                ["IsActive"] = project.IsActive,
                ["CanManage"] = manager
            };
            if (manager)
            {
                // Secret fields never leave the server - the UI only learns whether they are set.
                var settings = ReadProjectSettings(project.Id);
                // Every known field is listed whether or not it is set, so the whole form can be
                // drawn. Value is null both for secrets and for unset fields, and IsSet tells
                // those cases apart.
                result["Fields"] = AdsManagerProjectFields.All.Select(field => new Dictionary<string, object?>
                {
                    ["Field"] = field,
                    ["IsSecret"] = AdsManagerProjectFields.Secrets.Contains(field),
                    ["IsSet"] = settings.ContainsKey(field),
                    ["Value"] = AdsManagerProjectFields.Secrets.Contains(field) || !settings.ContainsKey(field)
                        ? null
                        : settings[field]
                }).ToList();
                result["Members"] = await MembersOf(project.Id);
                result["Invites"] = await InvitesOf(project.Id);
            }
            return SuccessCodes.Get().AdsManagerApp().PROJECT_LOADED.GetAPIResult(result);
        });
    }

    /// <summary>
    /// Creates a project when IsZeroGuid reports the id as empty, and updates it otherwise. Only
    /// managers may update or import legacy settings.
    /// </summary>
    public Task<APIResult> SaveProject(object obj)
    {
        return Run(nameof(SaveProject), async () =>
        {
            var visitor = await RequireUser();
            var manager = await IsProjectManager();
            var input = AdsManagerJson.Read<SaveProjectModel>(obj);
            if (input is null)
                throw Fail(ErrorCodes.Get().AdsManagerApp().DATA_NOT_VALID);

            // The two checks below run in order, so a non-member gets PROJECT_ACCESS_DENIED before
            // PROJECT_MANAGER_ONLY is considered.
            var creating = AdsManagerJson.IsZeroGuid(input.Id);
            if (!creating && !manager && !(await MemberProjectIds(visitor)).Contains(input.Id!.Value))
                throw Fail(ErrorCodes.Get().AdsManagerApp().PROJECT_ACCESS_DENIED);
            if (!creating && !manager)
                throw Fail(ErrorCodes.Get().AdsManagerApp().PROJECT_MANAGER_ONLY);
            if (creating && input.ImportLegacy == true && !manager)
                throw Fail(ErrorCodes.Get().AdsManagerApp().PROJECT_MANAGER_ONLY);

            var organization = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions);
            Guid projectId;
            if (creating)
            {
                // IsActive is stored as true unless the input sends false, so a null value counts
                // as active.
                projectId = await Insert(AdsManagerCollections.Projects, new Dictionary<string, object?>
                {
                    [AdsManagerProjectFields.Name] = input.Name!.Trim(),
                    [AdsManagerProjectFields.Description] = input.Description?.Trim(),
                    [AdsManagerProjectFields.IsActive] = input.IsActive != false,
                    [AdsManagerFields.Organization] = organization
                }, visitor);
                // A project is useless without someone in it - the creator always joins.
                await Insert(AdsManagerCollections.Members, new Dictionary<string, object?>
                {
                    [AdsManagerMemberFields.Project] = projectId,
                    [AdsManagerMemberFields.User] = visitor
                }, visitor);
            }
            else
            {
                // Organization is not part of the update, so an edit keeps the project's
                // organization. A project of another organization is refused before the write.
                await RequireProject(input.Id!.Value.ToString());
                await Update(AdsManagerCollections.Projects, input.Id!.Value, new Dictionary<string, object?>
                {
                    [AdsManagerProjectFields.Name] = input.Name!.Trim(),
                    [AdsManagerProjectFields.Description] = input.Description?.Trim(),
                    [AdsManagerProjectFields.IsActive] = input.IsActive != false
                });
                projectId = input.Id!.Value;
            }

            // Settings are saved only after the row exists, so a new project already has an id to
            // key them by.
            await SaveProjectSettings(projectId, creating, input);
            var project = await RequireProject(projectId.ToString());
            // The response is built from a fresh query, so it reflects the values just stored.
            return SuccessCodes.Get().AdsManagerApp().PROJECT_SAVED.GetAPIResult(ToScope(
                (await Query(AdsManagerCollections.Projects, [Eq(AdsManagerProjectFields.Id, projectId)])).First(), visitor));
        });
    }

    /// <summary>Applies the supplied settings; blank secrets are left untouched so the form can resubmit without retyping them.</summary>
    async Task SaveProjectSettings(Guid id, bool creating, SaveProjectModel input)
    {
        // For a new project with ImportLegacy, the legacy settings become the starting set and are
        // always written, even when no field is supplied. Otherwise the project's own settings are
        // edited.
        var adopt = creating && input.ImportLegacy == true;
        var existing = adopt ? ReadLegacySettings() : ReadProjectSettings(id);
        var changed = adopt;
        foreach (var (field, raw) in input.Settings ?? [])
        {
            // Unknown field names are dropped silently instead of failing the save.
            if (!AdsManagerProjectFields.All.Contains(field))
                continue;
            var value = raw?.Trim() ?? "";
            if (value.Length == 0)
            {
                // Blank secret = keep the stored value; blank normal field = clear it.
                if (!AdsManagerProjectFields.Secrets.Contains(field) && existing.Remove(field))
                    changed = true;
                continue;
            }
            // Ad account ids are normalized before the comparison, so the same account typed in
            // another form does not count as a change.
            if (field == "AdAccountId")
                value = MetaCredentials.NormalizeAdAccountId(value);
            // Unchanged values skip the write. For example, a form sending only blank secrets and
            // unchanged fields leaves changed false, and nothing is written.
            if (existing.GetValueOrDefault(field) == value) continue;
            existing[field] = value;
            changed = true;
        }
        if (changed)
            WriteProjectSettings(id, existing);
        // Legacy rows are adopted after the settings write, and only on the import path.
        if (adopt)
            await AdoptLegacyRows(id);
    }

    /// <summary>
    /// Requires manager rights. It then deletes the project's rows from each dependent collection,
    /// then the project row itself, and finally clears its settings.
    /// </summary>
    public Task<APIResult> DeleteProject(object obj)
    {
        return Run(nameof(DeleteProject), async () =>
        {
            var input = AdsManagerJson.Read<DeleteProjectModel>(obj) ?? new DeleteProjectModel();
            var project = await RequireProject(input.Id, true);

            // Each collection is queried with InProject and its matching rows are removed in one
            // batch call.
            string[] owned =
            [
                "OBROVIK_APP_ADS_MANAGER_INSIGHTS",
                "OBROVIK_APP_ADS_MANAGER_REPORTS",
                "OBROVIK_APP_ADS_MANAGER_CAMPAIGNS",
                "OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS",
                "OBROVIK_APP_ADS_MANAGER_PROJECT_INVITES",
                "OBROVIK_APP_ADS_MANAGER_PROJECT_USERS"
            ];
            foreach (var collection in owned)
            {
                var rows = await Query(collection, [InProject(project)]);
                // Collections with no matching rows are skipped, so no delete call is made with an
                // empty id list.
                if (rows.Count > 0)
                    await Db(Actions.Get().Provider().Database().DeleteRecordsByIds, new DeleteRecordsByIdsModel
                    {
                        Collection = collection,
                        Ids = rows.Select(RowId).ToList()
                    });
            }
            await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel
            {
                Collection = "OBROVIK_APP_ADS_MANAGER_PROJECTS",
                Id = project.Id
            });
            // Settings are cleared last, after every database row tied to the project is gone.
            ClearProjectSettings(project.Id);
            return SuccessCodes.Get().AdsManagerApp().PROJECT_DELETED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Id"] = project.Id
            });
        });
    }

    #endregion Projects

    #region Members

    /// <summary>
    /// Accepts either a user id or an email. A parseable, non-empty UserId wins, and the email is
    /// then ignored.
    /// </summary>
    public Task<APIResult> AddProjectMember(object obj)
    {
        return Run(nameof(AddProjectMember), async () =>
        {
            var input = AdsManagerJson.Read<AddProjectMemberModel>(obj) ?? new AddProjectMemberModel();
            var project = await RequireProject(input.ProjectId, true);

            Guid memberId;
            if (Guid.TryParse(input.UserId, out var directMemberId) && directMemberId != Guid.Empty)
                memberId = directMemberId;
            else if (!string.IsNullOrWhiteSpace(input.Email))
            {
                var found = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authentication().FindUserIdByEmail,
                    Data = new FindUserIdByEmailModel { Email = input.Email.Trim() }
                });
                // A failed lookup, missing data and an unparseable result all become Guid.Empty
                // and report USER_NOT_FOUND with the trimmed email.
                memberId = found.Success && Guid.TryParse(found.Data?.ToString(), out var foundUserId) ? foundUserId : Guid.Empty;
                if (memberId == Guid.Empty)
                    throw Fail(ErrorCodes.Get().AdsManagerApp().USER_NOT_FOUND, input.Email.Trim());
            }
            else
                throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "UserId");

            var existing = await Query("OBROVIK_APP_ADS_MANAGER_PROJECT_USERS", [Eq("Project", project.Id), Eq("User", memberId)]);
            // Duplicate memberships are refused, so one user has at most one row per project
            // through this path.
            if (existing.Count > 0)
                throw Fail(ErrorCodes.Get().AdsManagerApp().ALREADY_MEMBER);

            // The insert records project.UserId from the scope as the acting user.
            await Insert("OBROVIK_APP_ADS_MANAGER_PROJECT_USERS", new Dictionary<string, object?>
            {
                ["Project"] = project.Id,
                ["User"] = memberId
            }, project.UserId);

            return SuccessCodes.Get().AdsManagerApp().MEMBER_ADDED.GetAPIResult(await MembersOf(project.Id));
        });
    }

    /// <summary>
    /// Removes every membership row for this project and user. Finding none is not an error, and
    /// the member list is still returned.
    /// </summary>
    public Task<APIResult> RemoveProjectMember(object obj)
    {
        return Run(nameof(RemoveProjectMember), async () =>
        {
            var input = AdsManagerJson.Read<RemoveProjectMemberModel>(obj) ?? new RemoveProjectMemberModel();
            var project = await RequireProject(input.ProjectId, true);
            if (!Guid.TryParse(input.UserId, out var memberId))
                throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "UserId");

            var rows = await Query(
                "OBROVIK_APP_ADS_MANAGER_PROJECT_USERS",
                [Eq("Project", project.Id), Eq("User", memberId)]);
            // Rows are deleted one at a time, so duplicate rows for the same pair are all cleared.
            foreach (var row in rows)
                await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel
                {
                    Collection = "OBROVIK_APP_ADS_MANAGER_PROJECT_USERS",
                    Id = RowId(row)
                });

            return SuccessCodes.Get().AdsManagerApp().MEMBER_REMOVED.GetAPIResult(await MembersOf(project.Id));
        });
    }

    #endregion Members

    #region Invites

    public Task<APIResult> InviteProjectMember(object obj)
    {
        return Run(nameof(InviteProjectMember), async () =>
        {
            var input = AdsManagerJson.Read<InviteProjectMemberModel>(obj) ?? new InviteProjectMemberModel();
            var project = await RequireProject(input.ProjectId, true);

            // The same NormalizeEmail is applied to stored invites below, so duplicate detection
            // compares normalized forms on both sides.
            var email = NormalizeEmail(input.Email);
            if (email.Length == 0)
                throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "Email");
            if (!IsEmail(email))
                throw Fail(ErrorCodes.Get().AdsManagerApp().EMAIL_NOT_VALID, email);

            // Checked only when the email belongs to a registered user. An unknown email, where
            // FindUserByEmail gives Guid.Empty, skips the membership check.
            var existingUser = await FindUserByEmail(email);
            if (existingUser != Guid.Empty && (await Query("OBROVIK_APP_ADS_MANAGER_PROJECT_USERS", [Eq("Project", project.Id), Eq("User", existingUser)])).Count > 0)
                throw Fail(ErrorCodes.Get().AdsManagerApp().ALREADY_MEMBER);

            // Only pending invites count, so an email whose earlier invite is no longer pending
            // can be invited again.
            if ((await PendingInvites(project.Id)).Any(row => NormalizeEmail(Text(row, "Email")) == email))
                throw Fail(ErrorCodes.Get().AdsManagerApp().ALREADY_INVITED, email);

            await Insert("OBROVIK_APP_ADS_MANAGER_PROJECT_INVITES", new Dictionary<string, object?>
            {
                ["Project"] = project.Id,
                ["Email"] = email,
                ["ExpiresAt"] = DateTime.UtcNow.Add(AdsManagerInvites.Lifetime),
                ["InvitedBy"] = project.UserId
            }, project.UserId);

            return SuccessCodes.Get().AdsManagerApp().INVITE_SENT.GetAPIResult(await InvitesOf(project.Id));
        });
    }

    public Task<APIResult> CancelProjectInvite(object obj)
    {
        return Run(nameof(CancelProjectInvite), async () =>
        {
            var input = AdsManagerJson.Read<CancelProjectInviteModel>(obj) ?? new CancelProjectInviteModel();
            var project = await RequireProject(input.ProjectId, true);
            if (!Guid.TryParse(input.InviteId, out var inviteId))
                throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "InviteId");

            // The lookup is scoped by project, so a manager of one project cannot delete another
            // project's invite by its id.
            var row = await Query("OBROVIK_APP_ADS_MANAGER_PROJECT_INVITES", [Eq("Id", inviteId), Eq("Project", project.Id)]);
            // An invite id that is unknown or belongs to another project does nothing, and the
            // current list is still returned.
            if (row.Count > 0)
                await DeleteInvite(inviteId);

            return SuccessCodes.Get().AdsManagerApp().INVITE_CANCELLED.GetAPIResult(await InvitesOf(project.Id));
        });
    }

    #endregion Invites
}
