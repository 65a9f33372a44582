/*
 * Handles e-mail verification, logout and the account-deletion lifecycle. Each method reads the
 * current request through _contextAccessor and reaches storage, background jobs and webhooks only
 * through _componentContext.Actions. Verify checks a verification JWT and matches its claims
 * against a stored token row. It then sets EmailVerified on the user, deletes the matching token
 * rows and fires the signup webhook. DeleteUserAccount schedules a purge action seven days ahead,
 * tracks that job under AccountDeletionTag and signs the user out; CancelAccountDeletion,
 * GetAccountDeletionStatus and PurgeUserAccount all find that tracked row through
 * GetPendingAccountDeletionRequest. Every public method turns exceptions into an APIResult instead
 * of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Models;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using System;
using System.Buffers;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.IdentityModel.Tokens.Jwt;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Returns ACCOUNT_IS_VERIFIED only after the user's EmailVerified flag has been written. A
    /// failed or null token-row lookup gives OLD_TOKEN, a failed user update gives
    /// ACCOUNT_NOT_VERIFIED, and every other failed check ends at the final TOKEN_INVALID.
    /// </summary>
    public async Task<APIResult> Verify(string token)
    {
        try
        {
            var ctx = _contextAccessor.HttpContext;

            // The signature check runs before the expiry check, so a token that is both invalid
            // and expired reports TOKEN_INVALID, never TOKEN_EXPIRED.
            if (string.IsNullOrWhiteSpace(token) || token.Length == 0 || !JWT.IsJWTValid(token, _componentContext))
                return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();
            if (JWT.IsJWTExpired(token)) return ErrorCodes.Get().Authentication().TOKEN_EXPIRED.GetAPIResult();

            // ReadJwtToken only parses the token without validating it; validation was already
            // done by JWT.IsJWTValid, and the parsed token is used just to read claims.
            var jwtSecurityToken = new JwtSecurityTokenHandler().ReadJwtToken(token);

            if (jwtSecurityToken != null && jwtSecurityToken.Claims != null)
            {
                // Claim types are matched with Contains, not equality, so any claim whose type
                // includes the name counts. The First calls below take the first such claim in
                // token order.
                if (jwtSecurityToken.Claims.Any((Claim c) => c.Type.Contains(JWTClaimTypes.Audience.ToString())))
                {
                    var tokenTypeFound = jwtSecurityToken.Claims.Any((Claim c) => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType]));
                    if (tokenTypeFound && jwtSecurityToken.Claims.Any((Claim c) => c.Type.Contains(JWTClaimTypes.UniqueString.ToString())))
                    {
                        var tokenType = jwtSecurityToken.Claims.First((Claim c) => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])).Value;
                        if (!string.IsNullOrWhiteSpace(tokenType) && tokenType == JWTTokenTypes.verify_token.ToString())
                        {
                            var audience = jwtSecurityToken.Claims.First((Claim c) => c.Type.Contains(JWTClaimTypes.Audience.ToString())).Value;
                            // Guid.Parse throws on a non-GUID audience; the general catch turns
                            // that into a GENERIC result carrying the exception message, not
                            // TOKEN_INVALID.
                            var userId = string.IsNullOrWhiteSpace(audience) ? Guid.Empty : Guid.Parse(audience);
                            if (userId != Guid.Empty)
                            {
                                var uniqueString = jwtSecurityToken.Claims.First((Claim c) => c.Type.Contains(JWTClaimTypes.UniqueString.ToString())).Value;

                                if (!string.IsNullOrWhiteSpace(uniqueString))
                                {
                                    // All three conditions must match: the user, the token's
                                    // unique string and the verification token type. A token
                                    // issued for another user or another purpose therefore finds
                                    // no row. The same list is reused later as the delete
                                    // conditions, so only these rows are removed.
                                    List<DatabaseQuerySearchItem> searchParams = new()
                                    {
                                        new (){ Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId },
                                        new (){ Name = "Token", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = uniqueString},
                                        new (){ Name = "TokenType", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = TalteRexTokenTypesConstant.VerificationToken}
                                    };

                                    var res = await GetRecordsActionResult(
                                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                        searchParams
                                    );

                                    // A successful lookup that returns zero rows, for example when
                                    // the token was already used and its row deleted, does not
                                    // return OLD_TOKEN; it falls through to TOKEN_INVALID.
                                    if (res.Success && res.Data is not null)
                                    {
                                        // If the provider returns some other collection type, the
                                        // cast yields null and the result is treated like no rows.
                                        var verificationTokens = res.Data as List<Dictionary<string, object?>>;
                                        if (verificationTokens != null && verificationTokens.Count > 0)
                                        {
                                            var updateData = new Dictionary<string, object?>
                                            {
                                                { "EmailVerified", true }
                                            };

                                            // The update is keyed on the user's Id alone, and
                                            // EmailVerified is the only field written.
                                            List<DatabaseQuerySearchItem> parameters = new()
                                            {
                                                new (){ Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
                                            };

                                            var updateAction = new TalteRexComponentActionRequest
                                            {
                                                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                                                Data = new UpdateRecordsByConditionsModel()
                                                {
                                                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                                                    Parameters = parameters,
                                                    Data = updateData
                                                }
                                            };

                                            var updateResult = await _componentContext.Actions.RunAction(updateAction);

                                            if (updateResult is not null && updateResult.Success)
                                            {
                                                var deleteAction = new TalteRexComponentActionRequest
                                                {
                                                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                                                    Data = new DeleteRecordsByConditionsModel()
                                                    {
                                                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                                        Parameters = searchParams
                                                    }
                                                };

                                                // The delete result is not inspected. Verification
                                                // is already stored at this point, so a failed
                                                // delete still returns ACCOUNT_IS_VERIFIED.
                                                await _componentContext.Actions.RunAction(deleteAction);
                                                // Webhook failures are absorbed inside
                                                // DispatchUserSignupHookAsync, so they never change
                                                // the verification result.
                                                await DispatchUserSignupHookAsync(userId);
                                                return SuccessCodes.Get().Authentication().ACCOUNT_IS_VERIFIED.GetAPIResult();
                                            }
                                            else
                                            {
                                                return ErrorCodes.Get().Authentication().ACCOUNT_NOT_VERIFIED.GetAPIResult();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        return ErrorCodes.Get().Authentication().OLD_TOKEN.GetAPIResult();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            // Domain exceptions keep their own error code; any other exception is logged and its
            // message is returned under GENERIC.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Sends HOOK_USER_SIGNUP with the user's Id and only reports the outcome. It never throws,
    /// because both a failed result and an exception end in a warning.
    /// </summary>
    private async Task DispatchUserSignupHookAsync(Guid userId)
    {
        try
        {
            var result = await _componentContext.Actions.RunWebhook(
                "HOOK_USER_SIGNUP",
                new Dictionary<string, object?>
                {
                    ["UserId"] = userId
                });

            if (!result.Success)
            {
                _logger.LogWarning(
                    "HOOK_USER_SIGNUP failed for user {UserId}: {ErrorCode} {Message}",
                    userId,
                    result.ErrorCode,
                    result.Message
                );
                // Writes the same failure to the console with an [AuthTrace] prefix, alongside the
                // structured warning above.
                Console.WriteLine($"[AuthTrace] HOOK_USER_SIGNUP failed user={userId} code={result.ErrorCode} message={result.Message}");
                return;
            }

            Console.WriteLine($"[AuthTrace] HOOK_USER_SIGNUP dispatched user={userId} successCode={result.SuccessCode}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "HOOK_USER_SIGNUP dispatch failed for user {UserId}",
                userId
            );
        }
    }

    /// <summary>
    /// Expires the three fixed sign-in cookies and every matching prefixed cookie, then removes the
    /// user's token record. It returns LOGOUT_SUCCESSFULLY whenever no exception escapes.
    /// </summary>
    public async Task<APIResult> Logout()
    {
        try
        {
            var ctx = _contextAccessor.HttpContext;
            if (ctx is not null)
            {
                AuthCookieClearHelper.ClearAuthCookie(ctx, TalteRexCookie.AccessToken.ToString(), _componentContext.Environment);
                AuthCookieClearHelper.ClearAuthCookie(ctx, TalteRexCookie.AccessToken.ToString(), _componentContext.Environment);
                AuthCookieClearHelper.ClearAuthCookie(ctx, TalteRexCookie.RefreshToken.ToString(), _componentContext.Environment);

                // Matches names that start with the authentication cookie name followed by "C",
                // using an ordinal comparison, which is the naming ASP.NET Core uses for chunked
                // cookies; for a cookie named X, this clears XC1 and XC2.
                foreach (var cookieName in ctx.Request.Cookies.Keys)
                {
                    if (cookieName.StartsWith(TalteRexCookie.AccessToken.ToString() + "C", StringComparison.Ordinal))
                    {
                        AuthCookieClearHelper.ClearAuthCookie(ctx, cookieName, _componentContext.Environment);
                    }
                }
            }

            // This call runs even when no HttpContext was found, and its result is not inspected,
            // so it never changes the success code returned below.
            var res = await RemoveUserTokenRecord(ctx!, null);

            return SuccessCodes.Get().Authentication().LOGOUT_SUCCESSFULLY.GetAPIResult();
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

    /// <summary>
    /// The order of steps matters: session, root-user guard, password step-up, duplicate guard,
    /// scheduling, then tracking. The job is created before its tracking row so that a tracking
    /// failure can delete the job again.
    /// </summary>
    public async Task<APIResult> DeleteUserAccount(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteUserAccountModel>(obj);
            var httpContext = _contextAccessor.HttpContext;
            var userId = ResolveCurrentUserId(httpContext);
            // ResolveCurrentUserId yields Guid.Empty when there is no signed-in user, and this is
            // reported as SESSION_EXPIRED.
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();
            }

            if (await IsRootUser(userId))
            {
                return ErrorCodes.Get().IdentityAuthentication().CANNOT_DELETE_ROOT_USER.GetAPIResult();
            }

            // A null request or a missing password is passed straight to the step-up check. A
            // failure is recorded as a STEP_UP_FAILED auth event tagged delete_account before the
            // error is returned.
            if (!await VerifyStepUpCredentialAsync(userId, requestData?.Password, null))
            {
                await RecordAuthEventAsync(
                    "STEP_UP_FAILED",
                    false,
                    userId,
                    "delete_account",
                    httpContext
                );

                return ErrorCodes.Get().Authentication().STEP_UP_VERIFICATION_FAILED.GetAPIResult();
            }

            // Only one pending deletion is allowed per user: an existing tracked row blocks the
            // scheduling of a second purge job.
            var existing = await GetPendingAccountDeletionRequest(userId);
            if (existing is not null)
            {
                return ErrorCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_ALREADY_PENDING.GetAPIResult();
            }

            var now = DateTime.UtcNow;
            // For example, a request at 10:00 UTC on day D gives 10:00 UTC on day D+7. This value
            // is what gets tracked and returned, while the job itself receives a relative delay
            // computed separately.
            var scheduledDeletionOn = now.AddDays(7);
            var purgeActionName = Actions.Get().Plugin().IdentityAuthentication().PurgeUserAccount;

            var purgeActionRequest = new TalteRexComponentActionRequest
            {
                Action = purgeActionName,
                Data = new Dictionary<string, object?>
                {
                    ["UserId"] = userId
                }
            };

            var scheduleModel = new RunScheduledBackgroundJobModel
            {
                ActionRequest = purgeActionRequest,
                Delay = TimeSpan.FromDays(7).ToString()
            };

            var scheduleRequest = new TalteRexComponentActionRequest
            {
                Action = BackgroundJobsScheduleAction,
                Data = scheduleModel
            };

            // A scheduling failure is returned unchanged, before anything is tracked, so no row
            // points at a job that does not exist.
            var scheduleResult = await _componentContext.Actions.RunAction(scheduleRequest);
            if (!scheduleResult.Success)
            {
                return scheduleResult;
            }

            // The scheduler's Data is taken as the job id. A null Data becomes an empty string,
            // and that empty id is still tracked.
            var jobId = scheduleResult.Data?.ToString() ?? "";
            var insertResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().BackgroundJobs().TrackJob,
                Data = new TrackJobModel
                {
                    JobId = jobId,
                    UserId = userId,
                    Tag = AccountDeletionTag,
                    Action = purgeActionName,
                    Status = "Scheduled",
                    RunAt = scheduledDeletionOn
                }
            });

            if (!insertResult.Success)
            {
                // The scheduled job is deleted when tracking fails. Without this, a purge could
                // fire for a request that neither cancel nor the status check can find.
                await TryDeleteBackgroundJob(jobId);
                return insertResult;
            }

            await RecordAuthEventAsync(
                "ACCOUNT_DELETION_REQUESTED",
                true,
                userId,
                null,
                httpContext
            );

            Console.WriteLine($"[Identity][AccountLifecycle] DeleteUserAccount scheduled jobId={jobId} runAt={scheduledDeletionOn:u} — sending Scheduled email…");
            // The e-mail uses the same timestamp that is returned to the caller in
            // ScheduledDeletionOn.
            await SendAccountDeletionScheduledEmailAsync(userId, scheduledDeletionOn);
            Console.WriteLine("[Identity][AccountLifecycle] DeleteUserAccount Scheduled email call returned — logging out");
            // Sign-out happens only after the job, the tracking row, the event and the e-mail are
            // all done. Its result is ignored, so the scheduled success is returned either way.
            await Logout();

            return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_SCHEDULED.GetAPIResult(new Dictionary<string, object?>
            {
                ["ScheduledDeletionOn"] = scheduledDeletionOn,
                ["JobId"] = jobId
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Without a pending row this returns NO_PENDING_ACCOUNT_DELETION. Otherwise it cancels the
    /// tracked row, records the event and sends the cancellation e-mail, in that order.
    /// </summary>
    public async Task<APIResult> CancelAccountDeletion()
    {
        try
        {
            var userId = ResolveCurrentUserId(_contextAccessor.HttpContext);
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();
            }

            var existing = await GetPendingAccountDeletionRequest(userId);
            if (existing is null)
            {
                return ErrorCodes.Get().IdentityAuthentication().NO_PENDING_ACCOUNT_DELETION.GetAPIResult();
            }

            // The row is cancelled first, so the event and the e-mail follow only a cancellation
            // that did not throw.
            await CancelPendingAccountDeletionRow(existing);
            await RecordAuthEventAsync(
                "ACCOUNT_DELETION_CANCELLED",
                true,
                userId,
                null,
                _contextAccessor.HttpContext
            );
            await SendAccountDeletionCancelledEmailAsync(userId);

            return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_CANCELLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// For a signed-in user this reports IsPending false instead of an error when no row exists, so
    /// it succeeds whether or not a deletion is pending.
    /// </summary>
    public async Task<APIResult> GetAccountDeletionStatus()
    {
        try
        {
            var userId = ResolveCurrentUserId(_contextAccessor.HttpContext);
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();
            }

            var existing = await GetPendingAccountDeletionRequest(userId);
            var pending = existing is not null;
            // The row's RunAt is returned as stored. The value is null when nothing is pending or
            // when the row has no RunAt key.
            var scheduledDeletionOn =
                pending && existing!.TryGetValue("RunAt", out var r)
                    ? r
                    : null;

            return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_STATUS_FETCHED.GetAPIResult(new Dictionary<string, object?>
            {
                ["IsPending"] = pending,
                ["ScheduledDeletionOn"] = scheduledDeletionOn
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Runs as the scheduled purge. It refuses calls with no caller context or from a user
    /// (CallerType.User), then acts only when a pending tracked row still exists for the user.
    /// </summary>
    public async Task<APIResult> PurgeUserAccount(object obj, ActionCallerContext actionCallerContext)
    {
        try
        {
            if(actionCallerContext is null || actionCallerContext.Type == CallerType.User)
            {
                _logger.LogWarning("Blocked a direct end-user call to PurgeUserAccount — this action is internal-only.");
                return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult();
            }

            var userId = Guid.Empty;

            // Accepts the payload either as a Newtonsoft JObject or as a dictionary. Guid.TryParse
            // leaves Guid.Empty on failure, so a missing or malformed UserId ends in the error
            // below.
            if (obj is JObject jo && jo.TryGetValue("UserId", out var jv))
                Guid.TryParse(jv?.ToString(), out userId);
            else if (obj is IDictionary<string, object?> idict && idict.TryGetValue("UserId", out var av))
                Guid.TryParse(av?.ToString(), out userId);
            else if (obj is IDictionary<string, object> odict && odict.TryGetValue("UserId", out var ov))
                Guid.TryParse(ov?.ToString(), out userId);

            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().IdentityAuthentication().USER_ID_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("UserId");
            }

            var pending = await GetPendingAccountDeletionRequest(userId);
            // A missing pending row, whether cancelled earlier or not found, ends the job with
            // ACCOUNT_DELETION_CANCELLED rather than an error.
            if (pending is null)
            {
                return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_CANCELLED.GetAPIResult();
            }

            // Only the tracked row's status changes here; no user record is touched before
            // ACCOUNT_PURGE_DISABLED is returned.
            await SetAccountDeletionRowStatus(
                pending,
                "PurgeDisabled"
            );
            _logger.LogWarning("PurgeUserAccount fired for user {UserId} but deletion is currently disabled; no account was deleted.", userId);
            return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_PURGE_DISABLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns the first row from GetTrackedAccountDeletions, or null when the lookup fails, finds
    /// nothing, or returns Data that is not a list of dictionaries. Callers therefore cannot tell a
    /// failed lookup from having no pending deletion.
    /// </summary>
    private async Task<Dictionary<string, object?>?> GetPendingAccountDeletionRequest(Guid userId)
    {
        Console.WriteLine($"[Identity][AccountLifecycle] GetPending START userId={userId} tag={AccountDeletionTag} status=Scheduled");

        var result = await GetTrackedAccountDeletions(userId);
        if (!result.Success)
        {
            Console.WriteLine($"[Identity][AccountLifecycle] GetPending FAIL GetRecords Success=false ErrorCode={result.ErrorCode} Message={result.Message} Additional={result.AdditionalErrorInformation}");
            return null;
        }

        var pendingRequests = result.Data as List<Dictionary<string, object?>>;
        var pending = pendingRequests?.FirstOrDefault();

        // JobId and Id are read only for the console trace, and missing or null values print as
        // empty strings.
        var jobId = pending is not null && pending.TryGetValue("JobId", out var j) ? j?.ToString() ?? "" : "";
        var rowId = pending is not null && pending.TryGetValue("Id", out var idVal) ? idVal?.ToString() ?? "" : "";

        Console.WriteLine($"[Identity][AccountLifecycle] GetPending RESULT rowCount={pendingRequests?.Count ?? 0} found={pending is not null} rowId={rowId} jobId={jobId}");

        return pending;
    }
}
