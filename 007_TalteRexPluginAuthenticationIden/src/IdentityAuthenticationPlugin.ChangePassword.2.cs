/*
 * Changes a user's password. It reads the stored hash, lets the reuse check refuse the new text,
 * hashes that text through the hash action and writes it to the user row matched by Id. Password
 * history and the local identity are touched only after that update succeeds, and history receives
 * the hash that was read first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Extensions;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        public async Task<APIResult> ChangePasswordForUser(dynamic userId, string plainPassword)
        {
            // A Guid is used as is; anything else is parsed from its string form, and a value that
            // is not a Guid throws out of this method.
            Guid userGuid = userId is Guid g ? g : Guid.Parse(userId.ToString());
            var queryFilters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userGuid },
            };
            var userResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", queryFilters);
            string? oldHash = null;
            // oldHash stays null when the read fails, returns no rows or the row has no Password
            // value; it is read before the update so the reuse check and history both see the
            // previous value.
            if (userResult.Success && userResult.Data is List<Dictionary<string, object>> rows && rows.Count > 0)
            {
                oldHash = rows[0].TryGetValue("Password", out var v) && v != null ? v.ToString() : null;
            }

            var hashOk = await CheckPasswordNotRecentlyUsedAsync(userGuid, plainPassword, oldHash);
            // A non-null result means the policy refused the password, and it is returned
            // unchanged.
            if (hashOk != null)
            {
                return hashOk;
            }

            var hashRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Hash().Hash,
                Data = new HashRequestModel { Text = plainPassword }
            };
            var hashResult = await _componentContext!.Actions.RunAction(hashRequest);
            // A failed hash action and a null or empty hash all leave an empty string, which is
            // rejected below rather than written as the password.
            string passwordHash = hashResult.Success ? hashResult.Data?.ToString() ?? "" : "";
            if (string.IsNullOrEmpty(passwordHash))
            {
                return ErrorCodes.Get().IdentityAuthentication().FAILED_TO_CHANGE_PASSWORD.GetAPIResult(hashResult.Message);
            }

            var updateData = new Dictionary<string, object> { { "Password", passwordHash } };
            var updateFilters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userGuid },
            };
            var updateRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    Parameters = updateFilters,
                    Data = updateData
                }
            };
            var updateResult = await _componentContext!.Actions.RunAction(updateRequest);

            if (updateResult.Success)
            {
                // History gets the previous hash, not the new one.
                await RecordPasswordHistoryAsync(userGuid, oldHash);
                await EnsureLocalIdentityAsync(userGuid);
                return SuccessCodes.Get().IdentityAuthentication().PASSWORD_CHANGED.GetAPIResult();
            }

            return ErrorCodes.Get().IdentityAuthentication().FAILED_TO_CHANGE_PASSWORD.GetAPIResult(updateResult.Message);
        }
    }
}
