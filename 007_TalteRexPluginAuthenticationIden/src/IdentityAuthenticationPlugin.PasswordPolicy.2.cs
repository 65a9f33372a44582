/*
 * Supplies the identity plugin's password-policy and step-up helpers plus its role and profile
 * endpoints; all storage and hashing goes through component actions run on _componentContext. A
 * password change is screened by ValidateNewPasswordStrength, then by
 * CheckPasswordNotRecentlyUsedAsync, which matches the plaintext against the current hash and the
 * five newest history hashes via PasswordMatchesHashAsync. RecordPasswordHistoryAsync then stores
 * the outgoing hash and trims history to five rows. VerifyStepUpCredentialAsync tries the stored
 * password, then a TOTP code, then a one-time recovery code consumed through
 * TryConsumeRecoveryCodeAsync. Role create and update reject names that already exist, ignoring
 * case, before writing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalteRex.Abstractions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Extensions;
using TalteRex.Abstractions.Core.Attributes;
using TalteRex.Abstractions.Models;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Hash;
using Microsoft.AspNetCore.Http;
using System.Net.Mail;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Runs the Hash provider's Hash action on the text and returns its output as a string.
        /// </summary>
        private async System.Threading.Tasks.Task<string> HashTextAsync(string text)
        {
            var hashRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Hash().Hash,
                Data = new HashRequestModel { Text = text }
            };
            var result = await _componentContext.Actions.RunAction(hashRequest);
            // A failed action and a null Data both come back as "", so a caller can only detect
            // failure by checking for the empty string.
            return result.Success ? (result.Data?.ToString() ?? "") : "";
        }

        /// <summary>
        /// Loads every unused recovery-code row for the user and tests the candidate against each
        /// stored hash in turn, since salted hashes cannot be found by a value lookup. The first
        /// matching row is marked used and true is returned. Blank or whitespace input returns
        /// false without touching the database.
        /// </summary>
        private async Task<bool> TryConsumeRecoveryCodeAsync(Guid userId, string candidateCode)
        {
            if (string.IsNullOrWhiteSpace(candidateCode)) return false;
            var parameters = new List<DatabaseQuerySearchItem>
            {
                new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = userId },
                new() { Name = "Used", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = false },
            };
            var codesRes = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES", parameters);
            // A failed query or a Data value of any other shape is treated as "no codes left" and
            // returns false.
            if (!codesRes.Success || codesRes.Data is not List<Dictionary<string, object>> codeRows) return false;
            foreach (var row in codeRows)
            {
                // A missing or null CodeHash becomes "" and that row is skipped without calling
                // the hash provider.
                var codeHash = row.TryGetValue("CodeHash", out var ch) ? ch?.ToString() ?? "" : "";
                if (!string.IsNullOrEmpty(codeHash) && await PasswordMatchesHashAsync(candidateCode, codeHash))
                {
                    // Mark this code consumed. One-time use.
                    if (Guid.TryParse(row.TryGetValue("Id", out var id) ? id?.ToString() : null, out var codeId))
                    {
                        // The update is filtered on that single Id, so only the matched code is
                        // flagged. Its result is not inspected: true is returned once the hash
                        // matched and the Id parsed.
                        await UpdateRecordsByConditionsAsync(
                            "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES",
                            new List<DatabaseQuerySearchItem>
                            {
                                new() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = codeId }
                            },
                            new Dictionary<string, object>
                            {
                                { "Used", true },
                                { "UsedOn", DateTime.UtcNow }
                            });
                        return true;
                    }
                }
            }
            // Reached when no row matched, or when every matching row had an unparseable Id.
            return false;
        }

        // Thin wrapper around the Database provider's update-by-
        // conditions action, run via ComponentContext directly.
        private async System.Threading.Tasks.Task UpdateRecordsByConditionsAsync(
            string collection,
            List<DatabaseQuerySearchItem> parameters,
            Dictionary<string, object> data)
        {
            // Which rows change is decided entirely by the caller's conditions. The action's
            // APIResult is awaited and then discarded, so callers get no success signal.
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
            await _componentContext.Actions.RunAction(request);
        }

        // Deletes all rows of a collection that match a single User
        // condition, by running the database provider's
        // DeleteRecordsByConditions action via the component context
        // (mirrors the update helper above).
        private async System.Threading.Tasks.Task DeleteAllRowsForUserAsync(string collection, Guid userId)
        {
            // A single User condition, so every row in the collection tied to this user is
            // targeted.
            var parameters = new List<DatabaseQuerySearchItem>
            {
                new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = userId },
            };
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = collection,
                    Parameters = parameters
                }
            };
            // As with the update helper, the delete result is discarded.
            await _componentContext.Actions.RunAction(request);
        }

        /// <summary>
        /// Enforces the password policy: minimum 8 characters with at
        /// least one lowercase letter, one uppercase letter, one digit,
        /// and one special character (any symbol or punctuation).
        /// Returns null on pass, a populated APIResult on failure.
        /// </summary>
        private APIResult? ValidateNewPasswordStrength(string password)
        {
            // One pattern, four lookaheads anchored at the start. The
            // \W_ alternation covers any non-alphanumeric symbol OR
            // underscore as "special"; the character class then allows
            // letters, digits, symbols, underscore and a minimum length
            // of 8 with no upper bound.
            var pattern = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_])[A-Za-z\d\W_]{8,}$";
            // Worked cases: "Abcdef1!" passes (8 chars, lower, upper, digit, symbol). "abcdef1!"
            // fails with no uppercase, and "Ab1!" fails the {8,} length. "Abcdéf1!" also fails: in
            // .NET, é is a word character, so it is neither in A-Za-z nor in \W. A null password
            // makes Regex.IsMatch throw ArgumentNullException.
            if (!Regex.IsMatch(password, pattern))
            {
                // The "Password" argument ties the error to that input field for the caller.
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_TOO_WEAK.GetAPIResult("Password");
            }
            // Null is the pass signal; callers return the non-null APIResult directly.
            return null;
        }

        /// <summary>
        /// Prevents same-password and recently-used password resets. The
        /// current password check short-circuits the common "reset with
        /// same password" case; the OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY
        /// check uses the Hash provider's Validate action to compare
        /// the candidate plaintext against each stored hash - we can't
        /// SQL-compare hashes because every hash is salted and non-deterministic.
        /// Returns null on pass, an APIResult to return immediately on fail.
        /// </summary>
        private async Task<APIResult?> CheckPasswordNotRecentlyUsedAsync(
            Guid userId,
            string plainPassword,
            string currentPasswordHash)
        {
            // Any exception from the queries or hash calls is caught below, logged, and turned
            // into null, which lets the password change go ahead.
            try
            {
                // Current password
                if (!string.IsNullOrEmpty(currentPasswordHash)
                    && await PasswordMatchesHashAsync(plainPassword, currentPasswordHash))
                {
                    // The same PASSWORD_RECENTLY_USED result serves current-password and history
                    // matches, so the caller cannot tell which one triggered.
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_RECENTLY_USED.GetAPIResult("Password");
                }

                // History window: fetch the last 5 entries for this user
                // and compare. Exactly the "reuse of the last N" pattern.
                var historyRes = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY",
                    new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = userId }
                    },
                    new SelectSettings { PageSize = 5, Page = 1, OrderDescendingBy = "CreatedOn" });
                // If the history query fails or returns another shape, the history check is
                // skipped and the method passes.
                if (historyRes.Success && historyRes.Data is List<Dictionary<string, object>> history)
                {
                    foreach (var entry in history)
                    {
                        // Entries with a missing or null PasswordHash are skipped. Each remaining
                        // entry costs one Validate action, so at most five calls.
                        var histHash = entry.TryGetValue("PasswordHash", out var h) ? h?.ToString() : null;
                        if (!string.IsNullOrEmpty(histHash) && await PasswordMatchesHashAsync(plainPassword, histHash))
                        {
                            return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_RECENTLY_USED.GetAPIResult("Password");
                        }
                    }
                }
                // No match against the current hash or any of the fetched history hashes.
                return null;
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "Password history check failed for user {UserId}", userId);
                return null;
            }
        }

        /// <summary>
        /// Step-up gate for sensitive ops. Accepts EITHER a password that
        /// matches the stored hash OR a valid TOTP/recovery code. Returns
        /// false for an empty userId or when no supplied credential checks
        /// out. This method is "is either credential OK", so an account
        /// without MFA enabled can use password-only and an account with
        /// MFA can use either factor.
        /// </summary>
        private async Task<bool> VerifyStepUpCredentialAsync(Guid userId, string? password, string? code)
        {
            // An empty Guid is rejected before any database or hash action runs.
            if (userId == Guid.Empty) return false;

            // Password path.
            if (!string.IsNullOrWhiteSpace(password))
            {
                // Looks the user up by Id and reads the Password column of the first row returned.
                var userRes = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = userId }
                    });
                // A failed lookup, a missing user or a wrong password does not return; control
                // falls through so a supplied code can still succeed.
                if (userRes.Success
                    && userRes.Data is List<Dictionary<string, object>> userRows && userRows.Count > 0)
                {
                    var storedHash = userRows[0].TryGetValue("Password", out var ph) ? ph?.ToString() ?? "" : "";
                    if (!string.IsNullOrEmpty(storedHash)
                        && await PasswordMatchesHashAsync(password, storedHash))
                    {
                        return true;
                    }
                }
            }

            // MFA path. Only succeed when the caller actually provides a
            // non-empty code. Fail closed if the user hasn't enabled MFA.
            if (!string.IsNullOrWhiteSpace(code))
            {
                var mfaRes = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                    new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = userId }
                    });
                // Enabled is read through ToString and bool.TryParse, so a stored true or "True"
                // both count. A missing key parses "false", and a null value gives a null string
                // that fails TryParse, so both leave MFA off.
                var enabled = mfaRes.Success
                                && mfaRes.Data is List<Dictionary<string, object>> mfaRows
                                && mfaRows.Count > 0
                                && bool.TryParse(mfaRows[0].TryGetValue("Enabled", out var eb) ? eb?.ToString() : "false", out var enabledVal)
                                && enabledVal;
                if (enabled)
                {
                    // mfaRes.Data is matched again because mfaRows is only definitely assigned
                    // inside the && chain above, not in this block. A missing EncryptedSecret
                    // yields "".
                    var encSecret = mfaRes.Data is List<Dictionary<string, object>> r2 && r2.Count > 0
                        ? (r2[0].TryGetValue("EncryptedSecret", out var es) ? es?.ToString() ?? "" : "")
                        : "";
                    // If decryption yields an empty string, the TOTP check is skipped and only the
                    // recovery-code path remains.
                    var decryptedSecret = await DecryptMfaSecretAsync(encSecret);
                    // The decrypted secret is Base32-decoded into key bytes before the code is
                    // checked against it.
                    if (!string.IsNullOrEmpty(decryptedSecret)
                        && Helpers.Totp.ValidateCode(Helpers.Totp.Base32Decode(decryptedSecret), code, windowSteps: 1))
                    {
                        return true;
                    }
                    // Recovery codes are tried only when MFA is enabled. A matching one is marked
                    // used here, so a step-up spends it just as a login would.
                    if (await TryConsumeRecoveryCodeAsync(userId, code))
                    {
                        return true;
                    }
                }
            }

            // Neither a password match nor a valid TOTP or recovery code was found.
            return false;
        }

        // Thin helper so the callers above read naturally: invokes the
        // Hash provider's Validate action with the plaintext + stored
        // hash and returns whether they match.
        private async Task<bool> PasswordMatchesHashAsync(string plainPassword, string hash)
        {
            // Sends the plaintext and the stored hash to the Hash provider's Validate action
            // rather than re-hashing, since each stored hash carries its own salt.
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Hash().Validate,
                Data = new HashValidateRequestModel { Text = plainPassword, Hash = hash }
            };
            // Any provider error also sets Success to false, so it reads the same as a mismatch.
            var result = await _componentContext.Actions.RunAction(request);
            // Success=true means the plaintext is valid for the hash.
            return result.Success;
        }

        /// <summary>
        /// Appends a password change to OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY
        /// and prunes the per-user history to the last 5 entries. Failures
        /// are logged but don't propagate - a history write failure must
        /// never block a successful password reset.
        /// </summary>
        private async System.Threading.Tasks.Task RecordPasswordHistoryAsync(Guid userId, string previousPasswordHash)
        {
            // With no previous hash, nothing is inserted and no pruning runs.
            if (string.IsNullOrEmpty(previousPasswordHash)) return;

            try
            {
                var entry = new Dictionary<string, object>
                {
                    { "User", userId },
                    { "PasswordHash", previousPasswordHash }
                };
                // userId is passed as the third argument of the insert helper. The insert result
                // is not checked, and pruning runs either way.
                await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY", entry, userId);

                // Prune: keep only the most recent 5 entries for this user.
                var selectByUserRes = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY",
                    new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = userId }
                    });
                // Pruning runs only when the user has more than five rows; at five or fewer,
                // nothing is deleted.
                if (selectByUserRes.Success && selectByUserRes.Data is List<Dictionary<string, object>> all && all.Count > 5)
                {
                    // Sorts newest first by CreatedOn. Missing or unparseable dates become
                    // DateTime.MinValue, sort last, and so are deleted first. Example: with 7
                    // rows, Skip(5) leaves the two oldest, whose Ids are collected. Rows without
                    // an Id are dropped from the list and never deleted.
                    var toDeleteIds = all
                        .OrderByDescending(r => r.TryGetValue("CreatedOn", out var ca) && DateTime.TryParse(ca?.ToString(), out var d) ? d : DateTime.MinValue)
                        .Skip(5)
                        .Select(r => r.TryGetValue("Id", out var id) ? id?.ToString() : null)
                        .Where(id => !string.IsNullOrEmpty(id))
                        .Select(id => id!)
                        .ToList();
                    foreach (var idStr in toDeleteIds)
                    {
                        // Guid.Parse throws on a non-Guid Id. The catch below logs it, and any
                        // later deletes in the loop are skipped.
                        var deleteParams = new List<DatabaseQuerySearchItem>
                        {
                            new() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = Guid.Parse(idStr) }
                        };
                        // One DeleteRecordsByConditions action per surplus row, each filtered on
                        // that row's Id alone. Results are not checked.
                        var deleteReq = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                            Data = new DeleteRecordsByConditionsModel
                            {
                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY",
                                Parameters = deleteParams
                            }
                        };
                        await _componentContext.Actions.RunAction(deleteReq);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Logged only, so the caller's password reset result is unaffected.
                _logger.LogWarning(ex, "Failed to record/prune password history for user {UserId}", userId);
            }
        }

        /// <summary>
        /// Creates a role after checking the payload is non-empty, carries a Name, and does not
        /// repeat an existing name regardless of case.
        /// </summary>
        public async Task<APIResult> CreateRole(object obj)
        {
            var createRoleModel = obj.DeserializeSingleValue<CreateRoleModel>();
            // A null model or null Data becomes an empty dictionary, so the null half of the check
            // below cannot be hit here and an empty payload returns DATA_CANNOT_BE_NULL_OR_EMPTY.
            var data = createRoleModel?.Data ?? new Dictionary<string, object>();

            // The caller's id is resolved before the payload is validated, and the (Guid) unbox
            // requires GetUserId to return a boxed Guid in Data.
            var currentUserId = (Guid)GetUserId(_contextAccessor.HttpContext!.User).Data;

            if (data == null || data.Count == 0)
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }
            if (!data.ContainsKey("Name"))
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .ROLE_NAME_REQUIRED.GetAPIResult("Name");
            }

            // The Name value may be null; string.Equals then matches only existing roles whose
            // Name text compares equal to null, which none do.
            string? newRoleName = data["Name"]?.ToString();
            // Loads all roles and compares names in memory, so "Admin" and "admin" count as
            // duplicates. If the fetch fails, the duplicate check is skipped and the insert still
            // runs. Each role row must carry a Name key or the indexer throws.
            var rolesResponse = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
            if (rolesResponse.Success)
            {
                var roles = rolesResponse.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                bool roleExists = roles.Any(role =>
                    string.Equals(role["Name"].ToString(), newRoleName, StringComparison.OrdinalIgnoreCase));
                if (roleExists)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension
                        .IdentityAuthentication(ErrorCodes.Get())
                        .ROLE_NAME_ALREADY_EXISTS.GetAPIResult("Name");
                }
            }
            // The new role row is stamped with the id of the user making the request.
            return await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", data, userId: currentUserId);
        }

        public async Task<APIResult> UpdateRole(object obj)
        {
            var updateRoleModel = obj.DeserializeSingleValue<UpdateRoleModel>();
            var id = updateRoleModel.Id;
            var data = updateRoleModel.Data;

            if (data == null || data.Count == 0)
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }
            if (!data.ContainsKey("Name"))
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .ROLE_NAME_REQUIRED.GetAPIResult("Name");
            }

            // Lowercased only for the duplicate comparison; the data written below keeps the
            // caller's original casing.
            string updatedRoleName = data["Name"].ToString().ToLower();
            var rolesResponse = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
            if (rolesResponse.Success)
            {
                var roles = rolesResponse.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                // The role being updated is excluded by comparing Id strings, so renaming "Admin"
                // to "ADMIN" on itself passes. Another role with a case-insensitively equal name
                // blocks the update.
                bool roleExists = roles.Any(role =>
                    role["Id"].ToString() != id.ToString() && string.Equals(role["Name"].ToString(), updatedRoleName, StringComparison.OrdinalIgnoreCase));
                if (roleExists)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension
                        .IdentityAuthentication(ErrorCodes.Get())
                        .ROLE_NAME_ALREADY_EXISTS.GetAPIResult("Name");
                }
            }
            // Updates by Id with the caller's dictionary as given. The provider's APIResult is
            // returned unchanged.
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                    Id = id,
                    Data = data,
                },
            };
            return await _componentContext.Actions.RunAction(request);
        }

        public async Task<APIResult> DeleteRole(object obj)
        {
            // Deletes the role by Id with no further checks in this method; the provider's result
            // is returned as is.
            var id = obj.DeserializeSingleValue<DeleteRoleModel>().Id;
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                    Id = id,
                },
            };
            return await _componentContext.Actions.RunAction(request);
        }

        public async Task<APIResult> GetUserProfile()
        {
            var httpContext = _contextAccessor.HttpContext;
            var userIdRes = GetUserId(httpContext!.User);
            // A null Data yields Guid.Empty, so the query then matches profiles whose User is
            // Guid.Empty. A non-Guid string makes Guid.Parse throw.
            var userId = userIdRes.Data != null ? Guid.Parse(userIdRes.Data?.ToString()) : Guid.Empty;
            DatabaseQuerySearchItem queryParam = new DatabaseQuerySearchItem
            {
                Name = "User",
                Condition = AttributeCondition.EqualTo,
                Value = userId,
                CaseSensitive = false
            };
            // The HTTP context is forwarded as userContext together with the User filter, and the
            // query result is returned as is.
            var userProfileRes = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", new List<DatabaseQuerySearchItem>() { queryParam }, userContext: httpContext);

            return userProfileRes;
        }
    }
}
