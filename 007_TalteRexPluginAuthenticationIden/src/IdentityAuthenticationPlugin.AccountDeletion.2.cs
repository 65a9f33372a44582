/*
 * Manages the account-deletion lifecycle kept in the background-jobs records collection, where
 * each deletion is a row tagged with AccountDeletionTag and holding a Status, a JobId and a RunAt
 * time. A per-user lookup finds a user's Scheduled row, and a bulk lookup finds rows whose RunAt
 * has passed; reconciliation sends each overdue user to the PurgeUserAccount action. A successful,
 * non-MFA login goes through CompleteLoginAndCancelPendingDeletionAsync. That path deletes the
 * pending row's job, marks the row Cancelled, records an auth event, emails the user and flags the
 * login result as restored. Lifecycle emails are built from a named template plus branding
 * settings, and they swallow their own failures.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Branding;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.File;
using TalteRex.Abstractions.Providers.Cache;
using TalteRex.Abstractions.Providers.Template;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text.Json;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Text.Json.Nodes;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using static TalteRex.Abstractions.Enums;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Primitives;
using TalteRex.Abstractions.Core.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin:
        TalteRexPluginBase, 
        IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Returns the first Scheduled deletion row for the user, or null both when none matches
        /// and when the lookup fails, so callers cannot tell the two apart. Tag and Status match
        /// case-insensitively and UserId is an exact match. If several Scheduled rows exist, only
        /// the first is returned, in whatever order the store yields them.
        /// </summary>
        private async Task<Dictionary<string, object>?> GetPendingAccountDeletionRequest(Guid userId)
        {
            Console.WriteLine($"[Identity][AccountLifecycle] GetPending START userId={userId} tag={AccountDeletionTag} status=Scheduled");

            List<DatabaseQuerySearchItem> queries = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "UserId", Condition = AttributeCondition.Equal, Value = userId },
                new DatabaseQuerySearchItem { Name = "Tag", Condition = AttributeCondition.Equal, Value = AccountDeletionTag, CaseSensitive = false },
                new DatabaseQuerySearchItem { Name = "Status", Condition = AttributeCondition.Equal, Value = "Scheduled", CaseSensitive = false }
            };

            // Queries the background-jobs records collection, where deletion rows carry their
            // JobId and RunAt alongside UserId, Tag and Status.
            APIResult result = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS",
                queries);

            // A failed lookup is logged with its error details and reported to the caller as no
            // pending row.
            if (!result.Success)
            {
                Console.WriteLine($"[Identity][AccountLifecycle] GetPending FAIL GetRecords Success=false ErrorCode={result.ErrorCode} Message={result.Message} Additional={result.AdditionalErrorInformation}");
                return null;
            }

            // The as-cast yields null for any other Data shape, and the null-conditional chain
            // below turns that into rowCount 0 and a null result rather than an exception.
            List<Dictionary<string, object>>? rows = result.Data as List<Dictionary<string, object>>;
            int rowCount = rows?.Count ?? 0;
            Dictionary<string, object>? row = rows?.FirstOrDefault();
            // JobId and Id are read only for the log line; a missing key or a null value becomes
            // an empty string.
            string jobId = row != null && row.TryGetValue("JobId", out object? j) ? (j?.ToString() ?? "") : "";
            string rowId = row != null && row.TryGetValue("Id", out object? i) ? (i?.ToString() ?? "") : "";
            Console.WriteLine($"[Identity][AccountLifecycle] GetPending RESULT rowCount={rowCount} found={row != null} rowId={rowId} jobId={jobId}");
            return row;
        }
        /// <summary>
        /// Loads every Scheduled deletion row for all users and keeps those whose RunAt has already
        /// passed. A failed lookup or an unexpected Data shape yields an empty list, so
        /// reconciliation then does nothing.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetOverduePendingAccountDeletionRequests()
        {
            List<DatabaseQuerySearchItem> queries = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "Tag", Condition = AttributeCondition.Equal, Value = AccountDeletionTag, CaseSensitive = false },
                new DatabaseQuerySearchItem { Name = "Status", Condition = AttributeCondition.Equal, Value = "Scheduled", CaseSensitive = false }
            };

            APIResult result = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS",
                queries);

            if (!result.Success || result.Data is not List<Dictionary<string, object>> rows)
            {
                return new List<Dictionary<string, object>>();
            }

            // now is taken once, so every row is compared against the same instant. Rows with a
            // missing, null or unparseable RunAt are dropped rather than treated as overdue. The
            // comparison is inclusive: a RunAt equal to now counts as overdue, while one tick
            // later does not.
            DateTime now = DateTime.UtcNow;
            return rows
                .Where(row =>
                    row.TryGetValue("RunAt", out object? runAtValue) &&
                    runAtValue != null &&
                    DateTime.TryParse(runAtValue.ToString(), out DateTime runAt) &&
                    runAt <= now)
                .ToList();
        }

        /// <summary>
        /// On-demand backup for missed purge jobs: finds Scheduled account-deletion rows whose
        /// RunAt has passed but whose background job never fired, then runs the real purge for
        /// each one.
        /// </summary>
        public async Task<APIResult> ReconcileOverdueAccountDeletions(ActionCallerContext? actionCallerContext)
        {
            try
            {
                // Only callers with a context whose type is not EndUser may run this. A null
                // context is rejected too, since its caller type cannot be checked.
                if (actionCallerContext == null || actionCallerContext.Type == CallerType.EndUser)
                {
                    _logger.LogWarning("Blocked a direct end-user call to ReconcileOverdueAccountDeletions — this action is internal-only.");
                    return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult();
                }

                List<Dictionary<string, object>> overdue = await GetOverduePendingAccountDeletionRequests();
                int processed = 0;

                // Each row is handled on its own: rows without a parseable UserId and purges that
                // fail are skipped, so one bad row does not stop the rest. Example: three overdue
                // rows, one with a non-GUID UserId and one whose purge fails, give Processed = 1.
                foreach (Dictionary<string, object> row in overdue)
                {
                    if (!row.TryGetValue("UserId", out object? userIdValue) || userIdValue == null || !Guid.TryParse(userIdValue.ToString(), out Guid userId))
                    {
                        continue;
                    }

                    _logger.LogWarning("Reconciling overdue account deletion for user {UserId} — its scheduled purge job never fired.", userId);

                    // The purge runs through the action pipeline as the registered
                    // PurgeUserAccount action, with only the UserId as data. The row's Status is
                    // not changed here.
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Plugin().IdentityAuthentication().PurgeUserAccount,
                        Data = new Dictionary<string, object>
                        {
                            { "UserId", userId }
                        }
                    };

                    APIResult purgeResult = await _componentContext.Actions.RunAction(request);
                    // A null result is treated the same as an unsuccessful one.
                    if (purgeResult == null || !purgeResult.Success)
                    {
                        _logger.LogWarning("Overdue account deletion purge for user {UserId} did not succeed: {ErrorCode} {Message}", userId, purgeResult?.ErrorCode, purgeResult?.Message);
                        continue;
                    }
                    // Only successful purges are counted.
                    processed++;
                }

                return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETIONS_RECONCILED.GetAPIResult(
                    new Dictionary<string, object> { { "Processed", processed } }
                );
            }
            catch (Exception ex)
            {
                // An exception anywhere, including inside a purge call, ends the loop and returns
                // a generic error. Purges already completed are not rolled back, and their count
                // is not returned.
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Deletes the row's background job first, then marks the row Cancelled. Neither step's
        /// result is checked, so the row is marked Cancelled even when job deletion reports
        /// failure. A row without a JobId just skips the deletion.
        /// </summary>
        private async Task CancelPendingAccountDeletionRow(Dictionary<string, object> row)
        {
            string jobId = row.TryGetValue("JobId", out object? j) ? (j?.ToString() ?? "") : "";
            await TryDeleteBackgroundJob(jobId);
            await SetAccountDeletionRowStatus(row, "Cancelled");
        }
        /// <summary>
        /// Updates the one row matched by its Id, setting Status and stamping ResolvedOn with the
        /// current UTC time. A row whose Id is missing, null or not a GUID is left untouched
        /// without error, and the update result is ignored.
        /// </summary>
        private async Task SetAccountDeletionRowStatus(Dictionary<string, object> row, string status)
        {
            if (!row.TryGetValue("Id", out object? idValue) || idValue == null || !Guid.TryParse(idValue.ToString(), out Guid id))
            {
                return;
            }

            List<DatabaseQuerySearchItem> queries = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = id }
            };

            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS",
                    Parameters = queries,
                    Data = new Dictionary<string, object>
                    {
                        { "Status", status },
                        { "ResolvedOn", DateTime.UtcNow }
                    }
                }
            };

            await _componentContext.Actions.RunAction(request);
        }

        /// <summary>
        /// Blank or whitespace job ids are skipped, so no delete request is sent for rows that
        /// never stored a job.
        /// </summary>
        private async Task TryDeleteBackgroundJob(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId))
            {
                return;
            }

            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
            {
                Action = BackgroundJobsDeleteAction,
                Data = new RunDeleteBackgroundJobModel
                {
                    JobId = jobId
                }
            };

            await _componentContext.Actions.RunAction(request);
        }

        /// <summary>
        /// Cancels the user's pending deletion after a completed login and reports whether one was
        /// cancelled. Every exception is caught, logged and turned into false, so this never breaks
        /// the login. An exception raised after the row was cancelled, for example while recording
        /// the event, still returns false, and the login response then carries no restored flag.
        /// </summary>
        private async Task<bool> TryCancelPendingAccountDeletionOnLogin(Guid userId)
        {
            Console.WriteLine($"[Identity][AccountLifecycle] TryCancelOnLogin START userId={userId}");

            // Guid.Empty arrives when the caller had no user id, so no lookup is made.
            if (userId == Guid.Empty)
            {
                Console.WriteLine("[Identity][AccountLifecycle] TryCancelOnLogin SKIP — userId is Empty (Meta will stay null)");
                return false;
            }

            try
            {
                Dictionary<string, object>? pending = await GetPendingAccountDeletionRequest(userId);
                if (pending == null)
                {
                    Console.WriteLine("[Identity][AccountLifecycle] TryCancelOnLogin NO PENDING Scheduled row — Meta will stay null (already Cancelled, wrong UserId, or GetRecords failed)");
                    return false;
                }

                Console.WriteLine("[Identity][AccountLifecycle] TryCancelOnLogin cancelling pending row + sending Cancelled email…");
                // The row is cancelled before the event and the email, so a failure in those later
                // steps cannot leave the deletion scheduled.
                await CancelPendingAccountDeletionRow(pending);
                await RecordAuthEventAsync("ACCOUNT_DELETION_CANCELLED", true, userId, "login", _contextAccessor.HttpContext);
                await SendAccountDeletionCancelledEmailAsync(userId);

                Console.WriteLine("[Identity][AccountLifecycle] TryCancelOnLogin DONE restored=true → Meta.AccountRestored expected");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Identity][AccountLifecycle] TryCancelOnLogin EXCEPTION {ex.GetType().Name}: {ex.Message}");
                _logger.LogError(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Mutates and returns the same result object, and changes it only when a deletion was
        /// actually cancelled and the login succeeded. It sets AdditionalSuccessInformation to the
        /// restored code and replaces Meta wholesale, so any Meta the login produced is discarded.
        /// It adds the flag to Data only when Data is a string-keyed dictionary.
        /// </summary>
        private APIResult AnnotateAccountRestored(APIResult loginResult, bool restored)
        {
            Console.WriteLine($"[Identity][AccountLifecycle] AnnotateAccountRestored restored={restored} loginSuccess={loginResult?.Success} SuccessCode={loginResult?.SuccessCode}");
            if (restored && loginResult != null && loginResult.Success)
            {
                SuccessCode restoredCode = SuccessCodes.Get().IdentityAuthentication().ACCOUNT_RESTORED_ON_LOGIN;
                loginResult.AdditionalSuccessInformation = restoredCode.Code;
                loginResult.Meta = new Dictionary<string, object>
                {
                    { "AccountRestored", true }
                };

                if (loginResult.Data is Dictionary<string, object> dataDict)
                {
                    dataDict["AccountRestored"] = true;
                }
                Console.WriteLine($"[Identity][AccountLifecycle] AnnotateAccountRestored SET AdditionalSuccessInformation={loginResult.AdditionalSuccessInformation} Data.AccountRestored=true Meta.AccountRestored=true");
            }
            else
            {
                Console.WriteLine($"[Identity][AccountLifecycle] AnnotateAccountRestored SKIP — restored={restored}");
            }

            return loginResult;
        }

        /// <summary>
        /// Runs the normal login, which may stop at an MFA challenge, and only then attempts the
        /// restore. A first login step that ends in a challenge therefore never cancels a deletion.
        /// </summary>
        private async Task<APIResult> CompleteLoginAndCancelPendingDeletionAsync(
            Dictionary<string, object> userRecord,
            HttpContext httpContext,
            Guid? userId)
        {
            Console.WriteLine($"[Identity][AccountLifecycle] CompleteLogin START userId={userId}");
            APIResult loginResult = await CompleteLoginOrChallengeForMfaAsync(userRecord, httpContext);

            // An MFA challenge is itself a successful result, so it is recognised by an ordinal
            // compare of its success code. Without this check, the first login step would cancel
            // the deletion before the second factor is given.
            bool isMfaChallenge = string.Equals(loginResult.SuccessCode, SuccessCodes.Get().IdentityAuthentication().MFA_CHALLENGE_REQUIRED.Code, StringComparison.Ordinal);
            Console.WriteLine($"[Identity][AccountLifecycle] CompleteLogin loginResult Success={loginResult.Success} SuccessCode={loginResult.SuccessCode} isMfaChallenge={isMfaChallenge}");

            if (loginResult.Success && !isMfaChallenge)
            {
                // A null userId maps to Guid.Empty, which TryCancelPendingAccountDeletionOnLogin
                // treats as nothing to cancel.
                bool restored = await TryCancelPendingAccountDeletionOnLogin(userId ?? Guid.Empty);
                return AnnotateAccountRestored(loginResult, restored);
            }

            Console.WriteLine("[Identity][AccountLifecycle] CompleteLogin SKIP cancel/Meta — login not fully established (fail or MFA challenge)");
            return loginResult;
        }
        /// <summary>
        /// Best-effort lifecycle notification: loads the template + branding + user's email and sends
        /// it. Never throws and never fails the caller — email delivery is not part of correctness.
        /// </summary>
        private async Task SendAccountLifecycleEmailAsync(
            Guid userId,
            string templateName,
            Dictionary<string, string>? extraReplacements = null)
        {
            Console.WriteLine($"[Identity][AccountLifecycle] SendEmail START userId={userId} template='{templateName}'");
            try
            {
                Console.WriteLine($"[Identity][AccountLifecycle] SendEmail IsProviderAvailable(Email)={_componentContext.IsProviderAvailable(TalteRexProviderType.Email)} (informational only — not used to skip)");

                // The recipient is the address on the stored user record for userId. A missing
                // user or a blank Email ends the send with no email and no error.
                Dictionary<string, object>? user = await GetUserFromDatabase(userId);
                string email = user?.TryGetValue("Email", out object? emailObj) ?? false ? emailObj?.ToString() ?? "" : "";
                Console.WriteLine($"[Identity][AccountLifecycle] SendEmail userLoaded={user != null} email='{email}'");
                if (string.IsNullOrWhiteSpace(email))
                {
                    Console.WriteLine("[Identity][AccountLifecycle] SendEmail SKIP — user email empty");
                    return;
                }

                // All templates are loaded, then matched in memory by exact, case-sensitive Name.
                APIResult templatesResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_EMAIL_TEMPLATES");
                Console.WriteLine($"[Identity][AccountLifecycle] SendEmail TEMPLATES GetRecords Success={templatesResult.Success} ErrorCode={templatesResult.ErrorCode} Message={templatesResult.Message} DataType={templatesResult.Data?.GetType().Name ?? "null"}");
                if (!templatesResult.Success || templatesResult.Data is not List<Dictionary<string, object>> templates)
                {
                    Console.WriteLine("[Identity][AccountLifecycle] SendEmail SKIP — templates load failed or wrong shape Additional=" + templatesResult.AdditionalErrorInformation);
                    return;
                }

                Console.WriteLine($"[Identity][AccountLifecycle] SendEmail TEMPLATES count={templates.Count} names=[{string.Join(" | ", templates.Select(t => t.TryGetValue("Name", out object? n) ? n?.ToString() ?? "" : ""))}]");
                // The indexer throws for a template row without a Name key, and the outer catch
                // turns that into a skipped send.
                Dictionary<string, object>? template = templates.FirstOrDefault(t => t["Name"]?.ToString() == templateName);
                if (template == null)
                {
                    Console.WriteLine($"[Identity][AccountLifecycle] SendEmail SKIP — template '{templateName}' NOT FOUND (exact Name match required)");
                    _logger.LogWarning("Email template '{TemplateName}' not found; skipping account lifecycle email", templateName);
                    return;
                }

                string subject = template.TryGetValue("Subject", out object? s) ? s?.ToString() ?? "" : "";
                string html = template.TryGetValue("Body", out object? b) ? b?.ToString() ?? "" : "";
                Console.WriteLine($"[Identity][AccountLifecycle] SendEmail template OK subjectLen={subject.Length} bodyLen={html.Length}");

                // The default branding name applies when the settings call fails or lacks the key,
                // and a null name value also keeps it. The logo is fetched only when the setting
                // holds a GUID file id; otherwise AppLogo becomes empty.
                string brandingName = "Dorravel Workspace";
                string brandingLogo = "";
                TalteRexComponentActionRequest settingsRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Branding().GetBrandSettings
                };
                APIResult? settingsResult = await _componentContext.Actions.RunAction(settingsRequest);
                if (settingsResult?.Data is Dictionary<string, object> settings)
                {
                    if (settings.TryGetValue("OBROVIK_BRANDING_NAME", out object? nameObj))
                    {
                        brandingName = nameObj?.ToString() ?? brandingName;
                    }

                    if (settings.TryGetValue("OBROVIK_BRANDING_LOGO", out object? logoObj))
                    {
                        string fileId = logoObj?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(fileId) && Guid.TryParse(fileId, out Guid parsed))
                        {
                            brandingLogo = await FetchLogo(parsed);
                        }
                    }
                }

                // Greeting name: a non-blank Fullname wins, then Username, then an empty string.
                string username = user?.TryGetValue("Fullname", out object? fn) == true && !string.IsNullOrWhiteSpace(fn?.ToString())
                    ? fn!.ToString()!
                    : user?.TryGetValue("Username", out object? un) == true ? un?.ToString() ?? "" : "";
                // The request's Origin header is kept only when it is an absolute http or https
                // URI. Anything else, including a missing request or header, becomes empty, so no
                // link is built from it.
                string appUrl = _contextAccessor.HttpContext?.Request?.Headers["Origin"].ToString() ?? "";
                if (!Uri.TryCreate(appUrl, UriKind.Absolute, out Uri? appUri) ||
                    (appUri.Scheme != Uri.UriSchemeHttp && appUri.Scheme != Uri.UriSchemeHttps))
                {
                    appUrl = "";
                }

                // Username and AppUrl are HTML-encoded because they come from user data and from
                // the request. AppName and AppLogo are inserted as stored, and PreHeader is always
                // blanked.
                html = html
                    .Replace("${Username}", System.Net.WebUtility.HtmlEncode(username))
                    .Replace("${AppName}", brandingName)
                    .Replace("${AppLogo}", brandingLogo)
                    .Replace("${AppUrl}", System.Net.WebUtility.HtmlEncode(appUrl))
                    .Replace("${PreHeader}", "");

                // Extra replacements are applied after the standard ones, unencoded and to the
                // body only; the subject is sent exactly as stored in the template.
                if (extraReplacements != null)
                {
                    foreach (KeyValuePair<string, string> kvp in extraReplacements)
                    {
                        html = html.Replace(kvp.Key, kvp.Value);
                    }
                }

                EmailRequest emailRequest = new EmailRequest
                {
                    Subject = subject,
                    Body = html,
                    Receivers = new List<string> { email }
                };

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Email().SendEmailAsync,
                    Data = new SendEmailAsyncModel { EmailRequest = emailRequest }
                };

                Console.WriteLine($"[Identity][AccountLifecycle] SendEmail CALLING SendEmailAsync to={email} subject='{subject}'");
                APIResult result = await _componentContext.Actions.RunAction(request);
                // A null or unsuccessful send result is logged and dropped, and the caller is not
                // told.
                if (result == null || !result.Success)
                {
                    Console.WriteLine($"[Identity][AccountLifecycle] SendEmail FAIL Success={result?.Success} ErrorCode={result?.ErrorCode} Message={result?.Message} Additional={result?.AdditionalErrorInformation}");
                    _logger.LogWarning(
                        "Account lifecycle email ({TemplateName}) to {Email} was not sent: {ErrorCode} {Message} {AdditionalErrorInformation}",
                        templateName, email, result?.ErrorCode, result?.Message, result?.AdditionalErrorInformation);
                    return;
                }
                Console.WriteLine($"[Identity][AccountLifecycle] SendEmail OK SuccessCode={result.SuccessCode} Message={result.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Identity][AccountLifecycle] SendEmail EXCEPTION {ex.GetType().Name}: {ex.Message}");
                _logger.LogWarning(ex, "Failed to send account lifecycle email ({TemplateName})", templateName);
            }
        }
        /// <summary>
        /// Fills the template's ${ScheduledDeletionOn} placeholder with the deletion time in the
        /// "u" sortable pattern, yyyy-MM-dd HH:mm:ssZ.
        /// </summary>
        private Task SendAccountDeletionScheduledEmailAsync(Guid userId, DateTime scheduledDeletionOn)
        {
            Console.WriteLine($"[Identity][AccountLifecycle] SendScheduledEmail userId={userId} scheduledOn={scheduledDeletionOn:u}");
            return SendAccountLifecycleEmailAsync(
                userId,
                "Account Deletion Scheduled",
                new Dictionary<string, string>
                {
                    { "${ScheduledDeletionOn}", scheduledDeletionOn.ToString("u") }
                });
        }

        /// <summary>
        /// The cancelled template gets only the standard placeholders, with no extra replacements.
        /// </summary>
        private Task SendAccountDeletionCancelledEmailAsync(Guid userId)
        {
            Console.WriteLine($"[Identity][AccountLifecycle] SendCancelledEmail userId={userId}");
            return SendAccountLifecycleEmailAsync(userId, "Account Deletion Cancelled");
        }
        /// <summary>
        /// Resolves the auth cookie domain from the entitlements and the component environment
        /// through the shared helper.
        /// </summary>
        internal Task<string> GetAuthCookieDomainAsync()
        {
            return AuthCookieDomainHelper.ResolveAuthCookieDomainAsync(_obrovikEntitlements, _componentContext.Environment);
        }
    }
}
