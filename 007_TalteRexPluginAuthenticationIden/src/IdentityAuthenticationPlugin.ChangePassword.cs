/*
 * Revokes pending organization invitations for active members and changes user passwords.
 * Revocation resolves the caller's membership and organization, updates only a matching pending
 * invitation, and records an auth event when the update succeeds. Password change reads the user's
 * current stored password and passes it to the reuse check. It then hashes the new text through
 * the hash action and writes it with a conditional database update. After that it records the
 * previous value in history and ensures a local identity.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    public async Task<APIResult> RevokeOrganizationInvitation(
        OrganizationInvitationIdModel request
    )
    {
        try
        {
            var (userId, org, _) = await RequireActiveMembershipAsync();

            // The filter requires the invitation to belong to the caller's organization and still
            // be pending; a null request falls back to Guid.Empty for the id.
            var where = Where(("Id", request?.InvitationId ?? Guid.Empty), ("Organization", IdOf(org, "Id")), ("Status", InvitationPending));

            var data = new Dictionary<string, object?>
            {
                { "Status", InvitationRevoked },
            };

            var revoked = await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", data, where);

            // An unknown id, another organization's invitation and one no longer pending all
            // produce no match, and all report ORGANIZATION_NOT_FOUND.
            if (MatchedNothing(revoked))
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .ORGANIZATION_NOT_FOUND.GetAPIResult("");

            // The event is recorded only after a successful update; a failed result is returned
            // unchanged.
            if (revoked.Success)
                await RecordAuthEventAsync(
                    "ORGANIZATION_INVITATION_REVOKED",
                    true,
                    userId,
                    request?.InvitationId.ToString(),
                    _contextAccessor.HttpContext,
                    null,
                    IdOf(org, "Id")
                );

            return revoked;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> ChangePasswordAsync(
        dynamic userId,
        string plainPassword
    )
    {
        // A Guid is taken directly; any other value is parsed from its string form, and parse
        // failures are not caught here.
        Guid resolvedUserId = userId is Guid guid ? guid : Guid.Parse(userId.ToString());

        var fullFilter = new List<DatabaseQuerySearchItem>
        {
            new()
            { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = resolvedUserId, }
        };

        var usersRes = await GetRecordsActionResult(
            "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
            fullFilter
        );
        var userRow = usersRes.Success && usersRes.Data is List<Dictionary<string, object>> { Count: > 0 } rows
            ? rows[0]
            : null;
        // The stored value is read before the update, so the reuse check and the history entry
        // both see the previous password.
        var legacyHash = userRow?.TryGetValue("Password", out var cp) == true
            ? cp?.ToString()
            : null;

        var policy = await CheckPasswordNotRecentlyUsedAsync(
            resolvedUserId,
            plainPassword,
            legacyHash
        );
        // A non-null result from the policy check means the password was refused, and it is
        // returned as is.
        if (policy != null)
            return policy;

        var setRes = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Hash().Hash,
            Data = new HashRequestModel { Text = plainPassword, },
        });
        var storedPassword = "";
        if (!setRes.Success)
            return ErrorCodes
                .Get()
                .IdentityAuthentication()
                .FAILED_TO_CHANGE_PASSWORD.GetAPIResult(setRes.Message);
        storedPassword = setRes?.Data?.ToString() ?? "";

        // The update reuses fullFilter, so it targets the same user row that was read above.
        var update = new Dictionary<string, object?> { { "Password", storedPassword }, };
        var updateRes = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
            Data = new UpdateRecordsByConditionsModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                Parameters = fullFilter,
                Data = update,
            },
        });
        if (!updateRes.Success)
            return ErrorCodes
                .Get()
                .IdentityAuthentication()
                .FAILED_TO_CHANGE_PASSWORD.GetAPIResult(updateRes.Message);

        // History and the local identity are handled only after the update succeeds.
        await RecordPasswordHistoryAsync(resolvedUserId, legacyHash);
        await EnsureLocalIdentityAsync(resolvedUserId);

        return SuccessCodes
            .Get()
            .IdentityAuthentication()
            .PASSWORD_CHANGED.GetAPIResult();
    }
}
