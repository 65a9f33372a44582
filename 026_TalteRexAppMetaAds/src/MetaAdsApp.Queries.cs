/*
 * Serves the user list to project managers and holds the lookup helpers used by the membership and
 * invite endpoints. These resolve an e-mail to a user id, load user details in one batch call,
 * delete an invite row and list pending invites. Listing pending invites also deletes any that
 * have run out, so every caller of PendingInvites, InvitesOf included, removes expired rows as a
 * side effect.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Helpers;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds;

public partial class MetaAdsApp
{
    public Task<APIResult> GetUsers(object? obj) => Run("GetUsers", async () =>
    {
        await RequireUser();
        // RequireUser runs first, and then only a project manager gets the directory, while anyone
        // else gets PROJECT_ACCESS_DENIED.
        if (!await IsProjectManager()) throw Fail(ErrorCodes.Get().MetaAdsApp().PROJECT_ACCESS_DENIED, "");
        return SuccessCodes.Get().MetaAdsApp().USERS_LOADED.GetAPIResult(await UserDirectory());
    });

    private async Task<Guid> FindUserByEmail(string email)
    {
        var r = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().FindUserIdByEmail,
            Data = new FindUserIdByEmailModel { Email = email }
        });
        // Any failure, or data that does not parse as a Guid, returns Guid.Empty, which callers
        // treat as "no such user".
        return r.Success && Guid.TryParse(r.Data?.ToString(), out var id) ? id : Guid.Empty;
    }

    private async Task<Dictionary<Guid, Dictionary<string, object?>>> UsersByIds(IEnumerable<Guid> ids)
    {
        // Empty ids and duplicates are dropped, and when nothing is left no authentication call is
        // made.
        var wanted = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        var users = new Dictionary<Guid, Dictionary<string, object?>>();
        if (wanted.Count == 0) return users;

        var r = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetUsersByIds,
            Data = new GetUsersByIdsModel { Ids = wanted }
        });
        // A failed lookup is logged and returns an empty dictionary, so callers see missing
        // entries instead of an error.
        if (!r.Success || r.Data == null)
        {
            _logger.LogWarning("[MetaAds] Looking up {Count} users failed: {Message}", wanted.Count, r.Message);
            return users;
        }

        var element = MetaAdsJson.ToElement(r.Data);
        if (element.ValueKind != JsonValueKind.Array) return users;

        // Entries without a parsable Id are skipped, DisplayName takes priority over Fullname, and
        // a repeated Id overwrites the earlier entry.
        foreach (var u in element.EnumerateArray())
            if (Guid.TryParse(MetaAdsJson.Prop(u, "Id"), out var id))
                users[id] = new Dictionary<string, object?>
                {
                    ["Username"] = MetaAdsJson.Prop(u, "Username"),
                    ["Fullname"] = MetaAdsJson.Prop(u, "DisplayName") ?? MetaAdsJson.Prop(u, "Fullname"),
                    ["Email"] = MetaAdsJson.Prop(u, "Email")
                };
        return users;
    }

    private Task DeleteInvite(Guid inviteId) => Db(Actions.Get().Provider().Database().DeleteRecordById,
        new DeleteRecordByIdModel { Collection = "OBROVIK_APP_META_ADS_PROJECT_INVITES", Id = inviteId });

    /// <summary>
    /// Invites still within their lifetime, removing any that ran out along the way.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> PendingInvites(Guid? projectId = null)
    {
        // A null projectId applies no filter, so invites from all projects are checked and expired
        // ones removed.
        var rows = await Query("OBROVIK_APP_META_ADS_PROJECT_INVITES", projectId is Guid p ? new() { Eq("Project", p) } : null);
        var pending = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            // A row is kept only when ExpiresAt reads as a date later than now in UTC; a missing
            // or unreadable date counts as expired. A failed delete is logged and left out of the
            // result so the listing still completes.
            if (MetaAdsJson.ToDate(MetaAdsJson.Get(row, "ExpiresAt")) is { } expires && expires.ToUniversalTime() > DateTime.UtcNow)
                pending.Add(row);
            else
                try { await DeleteInvite(RowId(row)); }
                catch (MetaAdsResultException e)
                { _logger.LogWarning("[MetaAds] Removing expired invite {Invite} failed: {Message}", RowId(row), e.Result.Message); }
        }
        return pending;
    }

    /// <summary>
    /// Rows are reshaped for the client and sorted newest first by CreatedOn; rows with no readable
    /// date sort last because null ranks lowest.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> InvitesOf(Guid projectId) =>
        (await PendingInvites(projectId)).Select(row => new Dictionary<string, object?>
        {
            ["Id"] = RowId(row),
            ["Email"] = Text(row, "Email"),
            ["ExpiresAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "ExpiresAt")),
            ["InvitedOn"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "CreatedOn"))
        }).OrderByDescending(invite => invite["InvitedOn"] as DateTime?).ToList();
}
