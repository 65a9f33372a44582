/*
 * Handles email verification, logout and the account-deletion lifecycle for the identity plugin,
 * all reporting outcomes as APIResult codes. Verify checks a JWT, matches its embedded token
 * against stored verification tokens, flags the user's email as verified, deletes the used token
 * and fires the signup webhook. Logout clears the auth cookies on the current request and removes
 * the stored user token record. DeleteUserAccount schedules a purge job seven days out, writes a
 * tracking row, emails the user and then calls Logout. CancelAccountDeletion,
 * GetAccountDeletionStatus and PurgeUserAccount all start from the pending request found by
 * GetPendingAccountDeletionRequest, and the purge only marks that request's row "PurgeDisabled"
 * without deleting the account.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Verifies an email-verification link token and, on a match, marks the user's email as
        /// verified. Any path that does not reach a specific outcome falls through to TOKEN_INVALID
        /// at the end.
        /// </summary>
        public async Task<APIResult> Verify(string token)
        {
            try
            {
                // Get current HttpContext to access the request headers
                var httpContext = _contextAccessor.HttpContext;
                // Check if the token is valid otherwise return error
                if (string.IsNullOrWhiteSpace(token) || token.Length == 0 || !JWT.IsJWTValid(token, _componentContext))
                {
                    return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();
                }

                // Check if the token is expired otherwise return error
                if (JWT.IsJWTExpired(token))
                {
                    return ErrorCodes.Get().Authentication().TOKEN_EXPIRED.GetAPIResult();
                }
                var userToken = new JwtSecurityTokenHandler().ReadJwtToken(token);
                // Claim types are matched with Contains, a substring test, so a claim type that
                // merely includes the expected text also passes; all three claims (subject, token
                // type and embedded token) must be present before any value is read.
                if (userToken is null || userToken.Claims is null || !userToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.ST.ToString())) || !userToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TT])) || !userToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.T.ToString())))
                {
                    return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();
                }
                // First returns the first claim whose type contains the token-type key; only
                // tokens whose type equals the LoginToken name continue, and every other type ends
                // in TOKEN_INVALID.
                var type = userToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TT])).Value;
                if (!string.IsNullOrWhiteSpace(type) && type == JWTTokenTypes.LoginToken.ToString())
                {
                    var userIdString = userToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.ST.ToString())).Value;
                    // Guid.Parse throws on a non-empty value that is not a GUID; that exception
                    // lands in the general catch and yields GENERIC with the parse message rather
                    // than TOKEN_INVALID.
                    Guid userId = string.IsNullOrWhiteSpace(userIdString) ? Guid.Empty : Guid.Parse(userIdString);
                    if (userId != Guid.Empty)
                    {
                        var tokenString = userToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.T.ToString())).Value;
                        if (!string.IsNullOrWhiteSpace(tokenString))
                        {
                            // The three conditions together pin a single verification token to
                            // this user; the same list is reused below as the delete filter, so
                            // only the matched verification-token rows are removed.
                            var searchParams = new List<DatabaseQuerySearchItem>()
                                    {
                                        new() { Name = "User", CaseSensitive=false, Condition = AttributeCondition.EqualTo, Value= userId },
                                        new() { Name = "Token", CaseSensitive=false, Condition = AttributeCondition.EqualTo, Value= tokenString },
                                        new() { Name = "TokenType", CaseSensitive=false, Condition = AttributeCondition.EqualTo, Value=TalteRexTokenTypesConstant.VerificationToken }
                                    };
                            var tokensActionResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchParams);
                            // A failed lookup or a null payload is reported as OLD_TOKEN, whereas
                            // a successful lookup that returns no rows, or data of another shape,
                            // skips both branches and ends in TOKEN_INVALID.
                            if (tokensActionResult.Success && tokensActionResult.Data is not null)
                            {
                                if (tokensActionResult.Data is List<Dictionary<string, object>> userTokens && userTokens.Count > 0)
                                {
                                    var data = new Dictionary<string, object>
                                    {
                                        { "EmailVerified", true }
                                    };
                                    // The update targets the users collection by Id, setting only
                                    // the EmailVerified field.
                                    var parameters = new List<DatabaseQuerySearchItem>()
                                    {
                                        new() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value= userId },
                                    };
                                    var updateEmailVerifiedResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                                    {
                                        Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                                        Data = new UpdateRecordsByConditionsModel
                                        {
                                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                                            Parameters = parameters,
                                            Data = data
                                        }
                                    });
                                    // The token is deleted only after the user row is updated, so
                                    // a failed update leaves the token in place for another
                                    // attempt and returns ACCOUNT_NOT_VERIFIED.
                                    if (updateEmailVerifiedResult != null && updateEmailVerifiedResult.Success)
                                    {
                                        var deleteUserTokenActionResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                                        {
                                            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                                            Data = new DeleteRecordsByConditionsModel
                                            {
                                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                                Parameters = searchParams
                                            }
                                        });

                                        // Hook failures are absorbed inside
                                        // DispatchUserSignupHookAsync, so the verified result is
                                        // returned even when the webhook fails.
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
                return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();
            }
            catch (TalteRexException ex)
            {

                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Sends the user-signup webhook with the user id as its only field. A failed result or an
        /// exception is logged as a warning and not rethrown, so callers always continue
        /// afterwards.
        /// </summary>
        private async Task DispatchUserSignupHookAsync(Guid userId)
        {
            try
            {
                var result = await _componentContext.Actions.RunWebhook("HOOK_USER_SIGNUP", new Dictionary<string, object>
                {
                    ["UserId"] = (object)userId
                });

                if (!result.Success)
                {
                    _logger.LogWarning("HOOK_USER_SIGNUP failed for user {UserId}: {ErrorCode} {Message}", userId, result.ErrorCode, result.Message);
                    Console.WriteLine($"[AuthTrace] HOOK_USER_SIGNUP failed user={userId} code={result.ErrorCode} message={result.Message}");
                    return;
                }

                Console.WriteLine($"[AuthTrace] HOOK_USER_SIGNUP dispatched user={userId} successCode={result.SuccessCode}");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "HOOK_USER_SIGNUP dispatch failed for user {UserId}", userId);
            }
        }

        /// <summary>
        /// Ends the current session by expiring the auth cookies and deleting the stored token
        /// record; the result of RemoveUserTokenRecord is not inspected, so any outcome that does
        /// not throw reports LOGOUT_SUCCESSFULLY.
        /// </summary>
        public async Task<APIResult> Logout()
        {
            try
            {
                var httpContext = _contextAccessor.HttpContext;
                if (httpContext is not null)
                {
                    AuthCookieClearHelper.ClearAuthCookie(httpContext, TalteRexCookie.AccessToken.ToString(), _componentContext.Environment);
                    AuthCookieClearHelper.ClearAuthCookie(httpContext, TalteRexCookie.RefreshToken.ToString(), _componentContext.Environment);
                    AuthCookieClearHelper.ClearAuthCookie(httpContext, TalteRexCookie.SessionToken.ToString(), _componentContext.Environment);
                    // Besides the three fixed cookies, any cookie whose name begins with the
                    // access-token enum name plus "C" is cleared; with ordinal comparison
                    // "AccessTokenC1" matches, while "accesstokenc1" and "AccessTokenX" do not.
                    foreach (var cookieName in httpContext.Request.Cookies.Keys)
                    {
                        if (cookieName.StartsWith(TalteRexCookie.AccessToken.ToString() + "C", StringComparison.Ordinal))
                        {
                            AuthCookieClearHelper.ClearAuthCookie(httpContext, cookieName, _componentContext.Environment);
                        }
                    }
                }
                // Runs even when there is no HttpContext, passing null through to
                // RemoveUserTokenRecord.
                var result = await RemoveUserTokenRecord(httpContext, null);
                return SuccessCodes.Get().Authentication().LOGOUT_SUCCESSFULLY.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Schedules deletion of the signed-in user's account rather than deleting it at once.
        /// Checks run in order: session, root user, password step-up, then no existing pending
        /// request. Only the general catch exists here, so a TalteRexException is returned as
        /// GENERIC with its message.
        /// </summary>
        public async Task<APIResult> DeleteUserAccount(object obj)
        {
            try
            {
                // If the payload deserializes to null, the null-conditional passes a null password
                // to the step-up check.
                var requestData = ActionHelper.DeserializeSingleValue<DeleteUserAccountModel>(obj);
                var httpContext = _contextAccessor.HttpContext;

                var userId = ResolveCurrentUserId(httpContext);
                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();
                }

                // Root users cannot delete their own account.
                if (await IsRootUser(userId))
                {
                    return ErrorCodes.Get().IdentityAuthentication().CANNOT_DELETE_ROOT_USER.GetAPIResult();
                }

                // Step-up: re-verify the account password inside an open session. Without this
                // a hijacked session could schedule an account purge without proving knowledge of the password.
                if (!await VerifyStepUpCredentialAsync(userId, requestData?.Password))
                {
                    await RecordAuthEventAsync("STEP_UP_FAILED", false, userId, "delete_account", httpContext);
                    return ErrorCodes.Get().Authentication().STEP_UP_VERIFICATION_FAILED.GetAPIResult();
                }

                // Only one pending request (and therefore one scheduled purge job) per account.
                var pendingDeletion = await GetPendingAccountDeletionRequest(userId);
                if (pendingDeletion is not null)
                {
                    return ErrorCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_ALREADY_PENDING.GetAPIResult();
                }

                // The actual purge is resolved by name at fire time.
                var now = DateTime.UtcNow;
                // Example: a request at 10:00 UTC on day D gets RunAt at 10:00 UTC on day D+7,
                // matching the job delay below.
                var scheduledDeletionOn = now.AddDays(7);
                var purgeActionName = Actions.Get().Plugin().IdentityAuthentication().PurgeUserAccount;

                // The purge request carries only the user id in a dictionary, which is one of the
                // two payload shapes PurgeUserAccount accepts.
                var purgeActionRequest = new TalteRexComponentActionRequest()
                {
                    Action = purgeActionName,
                    Data = new Dictionary<string, object>
                    {
                        { "UserId", userId }
                    }
                };

                // Schedule the purge through the Background Jobs plugin.
                var scheduledJob = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = BackgroundJobsScheduleAction,
                    Data = new RunScheduledBackgroundJobModel
                    {
                        ActionRequest = purgeActionRequest,
                        Delay = TimeSpan.FromDays(7).ToString()
                    }
                });

                if (!scheduledJob.Success)
                {
                    return scheduledJob;
                }

                // When the scheduler returns no data, the job id becomes an empty string, and that
                // value is both stored and passed to TryDeleteBackgroundJob if the insert fails.
                var jobId = scheduledJob.Data?.ToString() ?? "";
                // The tracking row carries the deletion tag, the purge action name and Status
                // "Scheduled" next to the job id, linking the background job back to this account.
                var accountDeletionModel = new Dictionary<string, object>
                {
                    { "JobId", jobId },
                    { "UserId", userId },
                    { "Tag", AccountDeletionTag },
                    { "Action", purgeActionName },
                    { "Status", "Scheduled" },
                    { "ScheduledOn", now },
                    { "RunAt", scheduledDeletionOn }
                };

                var insertResult = await InsertRecordActionResult("OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS", accountDeletionModel, userId);

                if (!insertResult.Success)
                {
                    // Don't leave an un-tracked keyed job that would still purge the account.
                    await TryDeleteBackgroundJob(jobId);
                    return insertResult;
                }

                // Record that the user asked to delete their account.
                await RecordAuthEventAsync("ACCOUNT_DELETION_REQUESTED", true, userId, null, httpContext);

                // The job and its tracking row already exist by this point, so the email and
                // logout steps run after the deletion is committed to the schedule.
                Console.WriteLine($"[Identity][AccountLifecycle] DeleteUserAccount scheduled jobId={jobId} runAt={scheduledDeletionOn:u} — sending Scheduled email…");
                await SendAccountDeletionScheduledEmailAsync(userId, scheduledDeletionOn);
                Console.WriteLine($"[Identity][AccountLifecycle] DeleteUserAccount Scheduled email call returned — logging out");

                // Logout clears cookies on the same request, so the caller is signed out once
                // scheduling succeeds; its APIResult is ignored and the scheduled result is
                // returned regardless.
                await Logout();

                return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_SCHEDULED
                    .GetAPIResult(new Dictionary<string, object>
                    {
                        { "ScheduledDeletionOn", scheduledDeletionOn },
                        { "JobId", jobId }
                    });
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Cancels the signed-in user's pending deletion; the result of
        /// CancelPendingAccountDeletionRow is not checked, so the event, email and success code
        /// follow whenever it does not throw.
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

                var pendingDeletion = await GetPendingAccountDeletionRequest(userId);
                if (pendingDeletion is null)
                {
                    return ErrorCodes.Get().IdentityAuthentication().NO_PENDING_ACCOUNT_DELETION.GetAPIResult();
                }

                await CancelPendingAccountDeletionRow(pendingDeletion);

                await RecordAuthEventAsync("ACCOUNT_DELETION_CANCELLED", true, userId, null, _contextAccessor.HttpContext);
                await SendAccountDeletionCancelledEmailAsync(userId);

                return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_CANCELLED.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Reports whether a deletion is pending and, if so, when it runs.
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

                var pendingDeletion = await GetPendingAccountDeletionRequest(userId);
                var isPending = pendingDeletion is not null;
                // Example: with no pending row, IsPending is false and ScheduledDeletionOn is
                // null; with a row lacking RunAt, IsPending is true and the date is still null.
                object? scheduledDeletionOn = isPending && pendingDeletion!.TryGetValue("RunAt", out var runAt) ? runAt : null;

                return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_STATUS_FETCHED
                    .GetAPIResult(new Dictionary<string, object>
                    {
                        { "IsPending", isPending },
                        { "ScheduledDeletionOn", scheduledDeletionOn! }
                    });
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Target of the scheduled purge job; it takes the user id from the job payload and
        /// resolves the pending deletion request for that user.
        /// </summary>
        public async Task<APIResult> PurgeUserAccount(object obj, ActionCallerContext actionCallerContext)
        {
            try
            {
                // This action is internal-only: end-user callers and calls without a caller
                // context are blocked.
                if (actionCallerContext is null || actionCallerContext.Type == CallerType.User)
                {
                    _logger.LogWarning("Blocked a direct end-user call to PurgeUserAccount — this action is internal-only.");
                    return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult();
                }

                Guid userId = Guid.Empty;
                switch (obj)
                {
                    // A JObject covers a payload that arrives as JSON, and a dictionary covers the
                    // in-process form built by DeleteUserAccount; any other shape, a missing key
                    // or an unparsable value leaves userId empty.
                    case JObject jObject when jObject.TryGetValue("UserId", out var userIdToken):
                        Guid.TryParse(userIdToken?.ToString(), out userId);
                        break;
                    case IDictionary<string, object> dictionary when dictionary.TryGetValue("UserId", out var userIdValue):
                        Guid.TryParse(userIdValue?.ToString(), out userId);
                        break;
                }

                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().IdentityAuthentication().USER_ID_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("UserId");
                }

                // Returns a success code rather than an error when no pending request exists, so a
                // job firing after cancellation does not report a failure.
                var pendingDeletion = await GetPendingAccountDeletionRequest(userId);
                if (pendingDeletion is null)
                {
                    // The user cancelled (or it was already purged) — no-op.
                    return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETION_CANCELLED.GetAPIResult();
                }

                // Marks the tracking row "PurgeDisabled" instead of deleting user data; no account
                // records are removed on this path.
                await SetAccountDeletionRowStatus(pendingDeletion, "PurgeDisabled");

                _logger.LogWarning("PurgeUserAccount fired for user {UserId} but deletion is currently disabled; no account was deleted.", userId);

                return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_PURGE_DISABLED.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }
    }
}
