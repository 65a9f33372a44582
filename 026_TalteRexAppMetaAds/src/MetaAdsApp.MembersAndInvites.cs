/*
 * Deletes projects, manages project members and handles e-mail invitations. Each endpoint runs
 * inside Run, reads its input through MetaAdsJson.Read and falls back to an empty model when the
 * input is null, then loads the project with RequireProject(id, true) before reading or writing
 * the project-user and project-invite collections. Most endpoints then return a fresh member or
 * invite list through MembersOf or InvitesOf. Invitations are matched by normalized e-mail.
 * Answering one works only through the list InvitesFor gives for the calling user, and the invite
 * row is deleted once it is answered.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds;

public partial class MetaAdsApp
{
    public Task<APIResult> DeleteProject(object? obj) => Run("DeleteProject", async () =>
    {
        // A null or unreadable input becomes an empty model, so RequireProject gets a missing Id
        // and settles the outcome.
        var c = MetaAdsJson.Read<DeleteProjectModel>(obj) ?? new DeleteProjectModel();
        var project = await RequireProject(c.Id, true);
        // Child collections are emptied before the project record is deleted, so the project stays
        // findable by RequireProject until its rows are gone.
        foreach (var collection in new[]
        {
            "OBROVIK_APP_META_ADS_INSIGHTS", "OBROVIK_APP_META_ADS_REPORTS", "OBROVIK_APP_META_ADS_CAMPAIGNS",
            "OBROVIK_APP_META_ADS_AD_ACCOUNTS", "OBROVIK_APP_META_ADS_PROJECT_INVITES", "OBROVIK_APP_META_ADS_PROJECT_USERS"
        })
        {
            // Each collection gets one batch delete of all its rows for the project, and the
            // delete is skipped when there are none.
            var rows = await Query(collection, new() { InProject(project) });
            if (rows.Count > 0) await Db(Actions.Get().Provider().Database().DeleteRecordsByIds,
                new DeleteRecordsByIdsModel { Collection = collection, Ids = rows.Select(RowId).ToList() });
        }
        await Db(Actions.Get().Provider().Database().DeleteRecordById,
            new DeleteRecordByIdModel { Collection = "OBROVIK_APP_META_ADS_PROJECTS", Id = project.Id });
        ClearProjectSettings(project.Id);
        return SuccessCodes.Get().MetaAdsApp().PROJECT_DELETED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = project.Id });
    });

    public Task<APIResult> AddProjectMember(object? obj) => Run("AddProjectMember", async () =>
    {
        var input = MetaAdsJson.Read<AddProjectMemberModel>(obj) ?? new AddProjectMemberModel();
        var project = await RequireProject(input.ProjectId, true);
        Guid memberId;
        // A parsable, non-empty UserId takes precedence, and Email is used only when UserId is
        // missing, unparsable or an empty Guid.
        if (Guid.TryParse(input.UserId, out var byId) && byId != Guid.Empty)
            memberId = byId;
        else if (!string.IsNullOrWhiteSpace(input.Email))
        {
            var lookup = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().FindUserIdByEmail,
                Data = new FindUserIdByEmailModel { Email = input.Email.Trim() }
            });
            // A failed lookup or an unparsable id gives Guid.Empty, which is then reported as
            // USER_NOT_FOUND with the trimmed address.
            memberId = lookup.Success && Guid.TryParse(lookup.Data?.ToString(), out var id) ? id : Guid.Empty;
            if (memberId == Guid.Empty) throw Fail(ErrorCodes.Get().MetaAdsApp().USER_NOT_FOUND, input.Email.Trim());
        }
        else throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, "UserId");

        // Adding an existing member is rejected rather than creating a duplicate membership row.
        if ((await Query("OBROVIK_APP_META_ADS_PROJECT_USERS", new() { Eq("Project", project.Id), Eq("User", memberId) })).Count > 0)
            throw Fail(ErrorCodes.Get().MetaAdsApp().ALREADY_MEMBER, "");
        // The third argument passed to Insert is the project's UserId, not the id of the member
        // being added.
        await Insert("OBROVIK_APP_META_ADS_PROJECT_USERS", new() { ["Project"] = project.Id, ["User"] = memberId }, project.UserId);
        return SuccessCodes.Get().MetaAdsApp().MEMBER_ADDED.GetAPIResult(await MembersOf(project.Id));
    });

    public Task<APIResult> RemoveProjectMember(object? obj) => Run("RemoveProjectMember", async () =>
    {
        var input = MetaAdsJson.Read<RemoveProjectMemberModel>(obj) ?? new RemoveProjectMemberModel();
        var project = await RequireProject(input.ProjectId, true);
        // Only an unparsable UserId is an error, and a user who is not a member still yields
        // MEMBER_REMOVED.
        if (!Guid.TryParse(input.UserId, out var userId))
            throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, "UserId");

        var rows = await Query("OBROVIK_APP_META_ADS_PROJECT_USERS", new() { Eq("Project", project.Id), Eq("User", userId) });
        // Every matching row is deleted, so duplicate membership rows for the same user are all
        // removed.
        foreach (var row in rows)
            await Db(Actions.Get().Provider().Database().DeleteRecordById,
                new DeleteRecordByIdModel { Collection = "OBROVIK_APP_META_ADS_PROJECT_USERS", Id = RowId(row) });
        return SuccessCodes.Get().MetaAdsApp().MEMBER_REMOVED.GetAPIResult(await MembersOf(project.Id));
    });

    public Task<APIResult> InviteProjectMember(object? obj) => Run("InviteProjectMember", async () =>
    {
        var input = MetaAdsJson.Read<InviteProjectMemberModel>(obj) ?? new InviteProjectMemberModel();
        var project = await RequireProject(input.ProjectId, true);
        var email = NormalizeEmail(input.Email);
        if (email.Length == 0) throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, "Email");
        if (!IsEmail(email)) throw Fail(ErrorCodes.Get().MetaAdsApp().EMAIL_NOT_VALID, email);

        // An address with no account gives Guid.Empty, which skips the membership check so that
        // people without an account can still be invited.
        var userId = await FindUserByEmail(email);
        if (userId != Guid.Empty && (await Query("OBROVIK_APP_META_ADS_PROJECT_USERS",
                new() { Eq("Project", project.Id), Eq("User", userId) })).Count > 0)
            throw Fail(ErrorCodes.Get().MetaAdsApp().ALREADY_MEMBER, "");

        // PendingInvites also deletes expired rows for this project, so a lapsed invite to the
        // same address does not block a new one.
        if ((await PendingInvites(project.Id)).Any(row => NormalizeEmail(Text(row, "Email")) == email))
            throw Fail(ErrorCodes.Get().MetaAdsApp().ALREADY_INVITED, email);

        // ExpiresAt is set in UTC, so PendingInvites can compare it with DateTime.UtcNow.
        await Insert("OBROVIK_APP_META_ADS_PROJECT_INVITES", new Dictionary<string, object?>
        {
            ["Project"] = project.Id,
            ["Email"] = email,
            ["ExpiresAt"] = DateTime.UtcNow.Add(MetaAdsInvites.Lifetime),
            ["InvitedBy"] = project.UserId
        }, project.UserId);
        return SuccessCodes.Get().MetaAdsApp().INVITE_SENT.GetAPIResult(await InvitesOf(project.Id));
    });

    public Task<APIResult> CancelProjectInvite(object? obj) => Run("CancelProjectInvite", async () =>
    {
        var input = MetaAdsJson.Read<CancelProjectInviteModel>(obj) ?? new CancelProjectInviteModel();
        var project = await RequireProject(input.ProjectId, true);
        if (!Guid.TryParse(input.InviteId, out var inviteId))
            throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, "InviteId");

        // The query filters on both the invite Id and the project, so an invite belonging to
        // another project is never deleted; an unknown id still returns INVITE_CANCELLED.
        if ((await Query("OBROVIK_APP_META_ADS_PROJECT_INVITES",
                new() { Eq("Id", inviteId), Eq("Project", project.Id) })).Count > 0)
            await DeleteInvite(inviteId);
        return SuccessCodes.Get().MetaAdsApp().INVITE_CANCELLED.GetAPIResult(await InvitesOf(project.Id));
    });

    public Task<APIResult> GetMyInvites(object? obj) => Run("GetMyInvites", async () =>
    {
        var userId = await RequireUser();
        return SuccessCodes.Get().MetaAdsApp().INVITES_LOADED.GetAPIResult(await InvitesFor(userId));
    });

    public Task<APIResult> RespondToInvite(object? obj) => Run("RespondToInvite", async () =>
    {
        var userId = await RequireUser();
        var input = MetaAdsJson.Read<RespondToInviteModel>(obj) ?? new RespondToInviteModel();
        if (!Guid.TryParse(input.InviteId, out var inviteId))
            throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, "InviteId");

        // Only an invite in the caller's InvitesFor list can be answered, and any other id gives
        // INVITE_NOT_FOUND.
        var invite = (await InvitesFor(userId))
            .FirstOrDefault(i => MetaAdsJson.ToGuid(i["Id"]) == inviteId)
            ?? throw Fail(ErrorCodes.Get().MetaAdsApp().INVITE_NOT_FOUND, "");
        // An invite without a readable ProjectId becomes Guid.Empty.
        var projectId = MetaAdsJson.ToGuid(invite["ProjectId"]) ?? Guid.Empty;

        // On accept, a membership row is inserted only if none exists yet, with the caller's id as
        // the third argument.
        if (input.Accept && (await Query("OBROVIK_APP_META_ADS_PROJECT_USERS",
                new() { Eq("Project", projectId), Eq("User", userId) })).Count == 0)
            await Insert("OBROVIK_APP_META_ADS_PROJECT_USERS", new() { ["Project"] = projectId, ["User"] = userId }, userId);

        // The invite is deleted on both accept and decline, so it cannot be answered twice.
        await DeleteInvite(inviteId);
        return input.Accept
            ? SuccessCodes.Get().MetaAdsApp().INVITE_ACCEPTED.GetAPIResult(new Dictionary<string, object?> { ["ProjectId"] = projectId })
            : SuccessCodes.Get().MetaAdsApp().INVITE_DECLINED.GetAPIResult(new Dictionary<string, object?> { ["ProjectId"] = projectId });
    });

    private static string NormalizeEmail(string? email) => (email ?? "").Trim().ToLowerInvariant();

    private static bool IsEmail(string email) =>
        email.IndexOf('@') is > 0 and var at && at == email.LastIndexOf('@')
        && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.')
        && !email.Any(char.IsWhiteSpace);
}
