/*
 * Provides password hashing and checking, the password strength and reuse policy, step-up
 * verification and role creation and lookup. All hashing and checking goes through hash provider
 * actions, and all user, MFA, recovery code, password history and role rows go through database
 * provider actions on the shared component context. CheckPasswordNotRecentlyUsedAsync reads the
 * history rows that RecordPasswordHistoryAsync writes and trims to the newest five. Step-up
 * verification tries the password first, then a time-based code, then a recovery code, and a
 * matching recovery code is spent at once. CreateRole and EditableRoleAsync share one scope rule:
 * root users work on instance roles, and others work on roles of their own organization within
 * their level caps.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using Microsoft.Extensions.Logging;
namespace TalteRex.Plugin.Authentication.Identity
{
    /// <summary>
    /// Plugin responsibility: Authentication — password hashing and history,
    /// step-up verification (password, MFA or recovery code) and role management.
    /// </summary>
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Hashes text through the hash provider action; a failed action or null data yields an
        /// empty string, so an empty result means no hash was produced.
        /// </summary>
        private async Task<string> HashTextAsync(string text)
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Hash().Hash,
                Data = new HashRequestModel { Text = text }
            };
            var result = await _componentContext.Actions.RunAction(request, null);
            return result.Success ? result.Data?.ToString() ?? "" : "";
        }

        // === Database helpers ===

        /// <summary>
        /// Try to consume one of this user's recovery codes (one-time,
        /// valid while unused). Marks the matching active code as used.
        /// </summary>
        private async Task<bool> TryConsumeRecoveryCodeAsync(Guid userId, string candidateCode)
        {
            // Blank or whitespace input is rejected before any database read, so it can never
            // match a stored code.
            if (string.IsNullOrWhiteSpace(candidateCode)) return false;

            // Load the user's unused recovery codes.
            var codeParameters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId },
                new DatabaseQuerySearchItem { Name = "Used", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = false }
            };
            // Only rows still marked unused are loaded, so a code that was already spent cannot
            // match again.
            var rowsResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES", codeParameters);
            if (!rowsResult.Success) return false;
            // A failed read or an unexpected data shape is treated as no match rather than an
            // error.
            if (rowsResult.Data is not List<Dictionary<string, object?>> rows) return false;

            foreach (var row in rows)
            {
                // Codes are stored only as hashes, so each candidate is checked against every
                // unused row through the hash provider in turn; rows with no hash are skipped.
                var hash = row.TryGetValue("CodeHash", out var hObj) ? hObj?.ToString() ?? "" : "";
                if (string.IsNullOrEmpty(hash)) continue;
                if (!await PasswordMatchesHashAsync(candidateCode, hash)) continue;

                // A matching row whose Id cannot be parsed is skipped and the search goes on,
                // because without an Id it could not be marked as used.
                if (Guid.TryParse(row.TryGetValue("Id", out var idObj) ? idObj?.ToString() : null, out var id))
                {
                    // Mark as used.
                    await UpdateRecordsByConditionsAsync(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES",
                        new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = id }
                        },
                        new Dictionary<string, object?>
                        {
                            ["Used"] = true,
                            ["UsedOn"] = DateTime.UtcNow
                        });
                    // The code counts as consumed once the update request is sent; the update's
                    // result is not checked.
                    return true;
                }
            }
            // Reached when there are no unused rows or none of them matches.
            return false;
        }

        /// <summary>
        /// Sends one update to every row in the collection that meets all the given conditions; the
        /// action result is discarded.
        /// </summary>
        private async Task UpdateRecordsByConditionsAsync(
            string collection,
            List<DatabaseQuerySearchItem> parameters,
            Dictionary<string, object?> data)
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = collection,
                    Parameters = parameters,
                    Data = data
                }
            };
            await _componentContext.Actions.RunAction(request, null);
        }

        /// <summary>
        /// Deletes every row in the collection whose user column equals userId; with no matching
        /// rows nothing is removed, and the action result is discarded.
        /// </summary>
        private async Task DeleteAllRowsForUserAsync(string collection, Guid userId)
        {
            var parameters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
            };
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel { Collection = collection, Parameters = parameters }
            };
            await _componentContext.Actions.RunAction(request, null);
        }

        // ----- Password policy -----

        /// <summary>
        /// 8+ chars and at least one of each class: lower, upper, digit, symbol.
        /// </summary>
        private APIResult? ValidateNewPasswordStrength(string password)
        {
            // Each lookahead demands one lowercase letter, one uppercase letter, one digit and one
            // non-word character or underscore, and the body allows only those classes with a
            // length of at least eight. For example, "Abcdef1!" passes, while "abcdef1!" fails for
            // lack of an uppercase letter. Because \W excludes Unicode letters, a letter such as
            // "é" makes the whole password fail.
            const string pattern = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_])[A-Za-z\d\W_]{8,}$";
            // Regex.IsMatch throws on a null password, so callers must pass a non-null string.
            if (!System.Text.RegularExpressions.Regex.IsMatch(password, pattern))
            {
                // A null return means the password passed; a non-null result is the error to send
                // back.
                return ErrorCodes.Get().Authentication().PASSWORD_TOO_WEAK.GetAPIResult("Password");
            }
            return null;
        }

        // === Authentication helpers ===

        /// <summary>
        /// Reject the new password if it matches the current password hash or
        /// one of the 5 most recent password history hashes.
        /// </summary>
        private async Task<APIResult?> CheckPasswordNotRecentlyUsedAsync(
            Guid userId,
            string plainPassword,
            string? currentPasswordHash)
        {
            try
            {
                // The current hash is checked first, so reusing the live password is refused
                // without a database read.
                if (!string.IsNullOrEmpty(currentPasswordHash) &&
                    await PasswordMatchesHashAsync(plainPassword, currentPasswordHash))
                {
                    return ErrorCodes.Get().Authentication().PASSWORD_RECENTLY_USED.GetAPIResult("Password");
                }

                // Load up to last 5 history entries.
                var historyParameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
                };
                // Fetches only the first page of five rows ordered by CreatedOn descending, so the
                // check covers the current password plus at most the five newest history entries.
                var historyResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY",
                    historyParameters,
                    new SelectSettings { PageSize = 5, Page = 1, OrderBy = null, OrderDescendingBy = "CreatedOn", GroupBy = null },
                    null);
                // A failed or oddly shaped history read skips the history comparison, and the
                // method then reports no conflict.
                if (historyResult.Success && historyResult.Data is List<Dictionary<string, object?>> history)
                {
                    foreach (var row in history)
                    {
                        // Entries with a missing or empty hash are ignored rather than compared.
                        var prevHash = row.TryGetValue("PasswordHash", out var p) ? p?.ToString() : null;
                        if (!string.IsNullOrEmpty(prevHash) &&
                            await PasswordMatchesHashAsync(plainPassword, prevHash))
                        {
                            return ErrorCodes.Get().Authentication().PASSWORD_RECENTLY_USED.GetAPIResult("Password");
                        }
                    }
                }
                // A null result means the password may be used.
                return null;
            }
            catch (Exception ex)
            {
                // Errors are logged with the user id and end the check with a null result, the
                // same result as no conflict.
                _logger.LogWarning(ex, "Password history check failed for user {UserId}", userId);
                return null;
            }
        }

        // === Step-up verification ===

        /// <summary>
        /// Verify the caller's identity for sensitive operations. Valid if EITHER
        /// the supplied password matches the user's password hash, OR the supplied
        /// MFA / recovery code is valid.
        /// </summary>
        private async Task<bool> VerifyStepUpCredentialAsync(Guid userId, string? password, string? code)
        {
            // An empty user id never verifies, whatever credentials are supplied.
            if (userId == Guid.Empty) return false;

            // Password first (cheap for non-MFA callers).
            if (!string.IsNullOrWhiteSpace(password))
            {
                var userParameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
                };
                // Looks up the user row by Id; when the read fails or finds nothing, the hash
                // stays empty and the password branch cannot succeed.
                var userResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", userParameters);
                var userRow = userResult.Success && userResult.Data is List<Dictionary<string, object?>> rs && rs.Count > 0
                    ? rs[0]
                    : null;
                var currentHash = userRow != null && userRow.TryGetValue("Password", out var pwObj)
                    ? pwObj?.ToString() ?? ""
                    : "";
                // A wrong password does not end verification; control falls through to the code
                // branch if a code was supplied.
                if (!string.IsNullOrEmpty(currentHash) &&
                    await PasswordMatchesHashAsync(password, currentHash))
                {
                    return true;
                }
            }

            // Otherwise MFA / recovery code.
            if (!string.IsNullOrWhiteSpace(code))
            {
                // Loads the user's MFA row, and only the first row is used.
                var mfaResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                    new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
                    });
                // Codes are considered only when MFA is enabled; a missing or unparsable Enabled
                // value counts as false. So with MFA disabled, recovery codes are never checked
                // either.
                if (mfaResult.Success
                    && mfaResult.Data is List<Dictionary<string, object?>> mfaRows
                    && mfaRows.Count > 0
                    && bool.TryParse(mfaRows[0].TryGetValue("Enabled", out var encObj) ? encObj?.ToString() : "false", out var enabledVal)
                    && enabledVal)
                {
                    var encId = mfaRows[0].TryGetValue("EncryptedSecret", out var s) ? s?.ToString() ?? "" : "";
                    // The stored secret must be decrypted and then Base32-decoded before the
                    // time-based code can be checked against it.
                    var secretPlain = await DecryptMfaSecretAsync(encId);
                    if (!string.IsNullOrEmpty(secretPlain) &&
                        Totp.ValidateCode(Totp.Base32Decode(secretPlain), code!, 1))
                    {
                        return true;
                    }
                    // A code that fails the time-based check is tried as a recovery code, which
                    // marks it used if it matches.
                    if (await TryConsumeRecoveryCodeAsync(userId, code!))
                    {
                        return true;
                    }
                }
            }
            // Reached when neither the password nor the code verified.
            return false;
        }

        /// <summary>
        /// Verification is just the success flag of the hash provider's Validate action, so a
        /// provider failure reads as a mismatch.
        /// </summary>
        private async Task<bool> PasswordMatchesHashAsync(string plainPassword, string hash)
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Hash().Validate,
                Data = new HashValidateRequestModel { Text = plainPassword, Hash = hash }
            };
            var result = await _componentContext.Actions.RunAction(request, null);
            return result.Success;
        }

        /// <summary>
        /// Stores the outgoing password hash as a history row, then trims the history to the newest
        /// five rows.
        /// </summary>
        private async Task RecordPasswordHistoryAsync(Guid userId, string previousPasswordHash)
        {
            // An empty previous hash is not recorded, so there is never a history row without a
            // hash.
            if (string.IsNullOrEmpty(previousPasswordHash)) return;
            try
            {
                var fields = new Dictionary<string, object?>
                {
                    [UserRoleName] = userId,
                    ["PasswordHash"] = previousPasswordHash
                };
                // The insert result is not checked, and pruning runs even if the insert failed.
                await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY", fields, userId);

                // Prune history older than the most recent 5.
                var historyParameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
                };
                // Loads all of the user's history rows so the ones beyond the newest five can be
                // found.
                var result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY", historyParameters);
                // Pruning starts only above five rows; for example, seven rows means the two
                // oldest are deleted.
                if (result.Success && result.Data is List<Dictionary<string, object?>> rows && rows.Count > 5)
                {
                    var toDelete = rows
                        .OrderByDescending(r =>
                        {
                            // A row with a missing or unparsable CreatedOn sorts as
                            // DateTime.MinValue, so it lands among the oldest and is deleted
                            // first.
                            if (!r.TryGetValue("CreatedOn", out var c)) return DateTime.MinValue;
                            return DateTime.TryParse(c?.ToString(), out var d) ? d : DateTime.MinValue;
                        })
                        .Skip(5)
                        .Select(r =>
                        {
                            if (!r.TryGetValue("Id", out var v)) return (string?)null;
                            if (v is null) return (string?)null;
                            return v.ToString();
                        })
                        .Where(id => !string.IsNullOrEmpty(id))
                        .Select(id => id!)
                        .ToList();
                    // Rows are deleted one request at a time by Id; Guid.Parse throws on a
                    // malformed Id, and the catch below ends the pruning.
                    foreach (var id in toDelete)
                    {
                        var ps = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = Guid.Parse(id) }
                        };
                        var del = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                            Data = new DeleteRecordsByConditionsModel
                            {
                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY",
                                Parameters = ps
                            }
                        };
                        await _componentContext.Actions.RunAction(del, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the user id and not rethrown, so a password change in
                // progress is not aborted by history upkeep.
                _logger.LogWarning(ex, "Failed to record/prune password history for user {UserId}", userId);
            }
        }

        /// <summary>
        /// Create a custom role. An Instance-scoped role is a global role
        /// (root only); otherwise the role belongs to the caller's organization
        /// and its level must be within the caller's caps.
        /// </summary>
        public async Task<APIResult> CreateRole(object obj)
        {
            // Role payload is { Name, Description, Level, Scope }.
            CreateRoleModel? model = ActionHelper.DeserializeSingleValue<CreateRoleModel>(obj);
            // A missing or undeserializable payload becomes an empty dictionary, so it is caught
            // by the empty-data check below.
            var data = model?.Data ?? new Dictionary<string, object>();

            var callerUserId = (Guid)GetUserId(_contextAccessor.HttpContext!.User).Data!;

            if (data == null || data.Count == 0)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("");
            }
            if (!data.ContainsKey("Name"))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).ROLE_NAME_REQUIRED.GetAPIResult("Name");
            }

            // The name is trimmed before the duplicate checks and before storage, so names that
            // differ only by surrounding spaces count as the same.
            var newRoleName = data["Name"]?.ToString()?.Trim() ?? "";

            var scope = data.GetValueOrDefault("Scope")?.ToString();
            // Scope matching ignores case; any scope other than the instance scope falls through
            // to organization role creation.
            if (string.Equals(scope, InstanceRoleScope, StringComparison.OrdinalIgnoreCase))
            {
                if (!await IsRootUser(callerUserId))
                {
                    return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult("Scope");
                }
                // Instance role names must differ, ignoring case, from every standard role name
                // and every existing instance role name.
                if (IsStandardRoleName(newRoleName)
                    || (await AllRolesAsync()).Any(role => IsInstanceRole(role) && string.Equals(TextOf(role, "Name"), newRoleName, StringComparison.OrdinalIgnoreCase)))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).ROLE_NAME_ALREADY_EXISTS.GetAPIResult("Name");
                }
                // A missing or non-integer Level falls back to InvitesPerUserPerDay. Instance
                // roles skip the level-cap check that organization roles go through.
                var instanceLevel = int.TryParse(data.GetValueOrDefault("Level")?.ToString(), out var il) ? il : InvitesPerUserPerDay;
                var instRow = new Dictionary<string, object?>
                {
                    ["Name"] = newRoleName,
                    ["Description"] = data.GetValueOrDefault("Description")?.ToString() ?? newRoleName,
                    ["Level"] = instanceLevel,
                    ["Scope"] = InstanceRoleScope,
                    ["IsStandard"] = false
                };
                // The caller's id is passed with the insert, and the insert result is returned to
                // the client unchanged.
                return await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", instRow, callerUserId);
            }

            // An organization role requires the caller to belong to an organization; without one,
            // creation fails with ORGANIZATION_REQUIRED.
            var orgId = CallerOrganizationId();
            if (orgId == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult("");
            }
            var existing = await RolesOfOrganizationAsync(orgId.Value);

            // The duplicate check covers only this organization's roles plus the standard names,
            // so two organizations may each have a role with the same name.
            if (IsStandardRoleName(newRoleName)
                || existing.Any(role => string.Equals(TextOf(role, "Name"), newRoleName, StringComparison.OrdinalIgnoreCase)))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).ROLE_NAME_ALREADY_EXISTS.GetAPIResult("Name");
            }

            // The same Level fallback as for instance roles applies here, and the resulting level
            // must then lie within the caller's caps.
            var newLevel = int.TryParse(data.GetValueOrDefault("Level")?.ToString(), out var l) ? l : InvitesPerUserPerDay;
            // A caller cannot create a role above their own permission level in the organization;
            // that request is refused with ORGANIZATION_PERMISSION_DENIED on Level.
            if (!await MayHandleRoleLevelsAsync(callerUserId, orgId.Value, new[] { newLevel }))
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult("Level");
            }

            // Create the role row in the caller's organization.
            var roleCreateData = new Dictionary<string, object?>
            {
                ["Name"] = newRoleName,
                ["Description"] = data.GetValueOrDefault("Description")?.ToString() ?? newRoleName,
                ["Level"] = newLevel,
                ["Organization"] = orgId.Value,
                ["IsStandard"] = false
            };
            // The new role row is tied to the caller's organization by its Organization column.
            return await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", roleCreateData, callerUserId);
        }

        /// <summary>
        /// Resolve a role the caller may edit: a role of the caller's
        /// organization within the caller's caps, or (root only) an
        /// instance role.
        /// </summary>
        private async Task<(Dictionary<string, object?>? Role, Guid OrgId, APIResult? Error)> EditableRoleAsync(Guid roleId, Guid callerId)
        {
            // Organization roles first; root may also edit instance roles.
            var callerOrgIdOpt = CallerOrganizationId();
            // The caller's own organization is searched first, so an organization role whose id
            // matches is resolved before any instance role.
            if (callerOrgIdOpt != null)
            {
                var org = callerOrgIdOpt.Value;
                var teamRoles = await RolesOfOrganizationAsync(org);
                // Role ids are compared as parsed Guids through IdOf, so only a role in the
                // caller's organization can match here.
                var roleInTeam = teamRoles.FirstOrDefault(r => IdOf(r, "Id") == roleId);
                if (roleInTeam != null)
                {
                    // Finding the role is not enough: its Level must also be within the caller's
                    // caps, or the caller is denied with that organization's id.
                    if (!await MayHandleRoleLevelsAsync(callerId, org, new[] { IntOf(roleInTeam, "Level") }))
                    {
                        return (Role: null, OrgId: org, Error: ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult(""));
                    }
                    return (Role: roleInTeam, OrgId: org, Error: null);
                }
            }

            // Only root users get the second search, which is limited to instance roles.
            if (await IsRootUser(callerId))
            {
                var instanceRoles = await AllRolesAsync();
                var roleInInstance = instanceRoles.FirstOrDefault(r => IdOf(r, "Id") == roleId && IsInstanceRole(r));
                if (roleInInstance != null)
                {
                    // An instance role is returned with Guid.Empty as its organization id, because
                    // it belongs to no organization.
                    return (Role: roleInInstance, OrgId: Guid.Empty, Error: null);
                }
            }

            // Not found in caller's org (we never leak cross-tenant role ids)
            // — return the canonical roles-not-found error.
            Guid fallbackOrg = Guid.Empty;
            // The error depends on the caller: with an organization the result is ROLES_NOT_FOUND,
            // and without one it is ORGANIZATION_REQUIRED.
            if (callerOrgIdOpt != null)
            {
                fallbackOrg = callerOrgIdOpt.Value;
            }
            else
            {
                return (Role: null, OrgId: Guid.Empty, Error: ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult(""));
            }
            return (Role: null, OrgId: fallbackOrg, Error: ErrorCodes.Get().Authentication().ROLES_NOT_FOUND.GetAPIResult(""));
        }
    }
}
