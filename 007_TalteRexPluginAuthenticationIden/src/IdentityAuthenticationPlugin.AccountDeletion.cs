using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Branding;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using Task = System.Threading.Tasks.Task;

namespace TalteRex.Plugin.Authentication.Identity
{
  public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
  {
    private const string AccountDeletionTag = "ACCOUNT_DELETION";
    private const string BackgroundJobsDeleteAction = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_DELETE_BACKGOUND_JOB";

    /// <summary>
    /// Account-deletion rows that are still Scheduled but whose RunAt has passed — the scheduled Hangfire
    /// purge job never fired (app/server restart, lost job, etc.).
    /// </summary>
    private async Task<List<Dictionary<string, object>>> GetOverduePendingAccountDeletionRequests()
    {
      APIResult getResult = await GetTrackedAccountDeletions(null);
      if (!getResult.Success || getResult.Data is not List<Dictionary<string, object>> all)
      {
        return new List<Dictionary<string, object>>();
      }

      DateTime now = DateTime.UtcNow;
      return all.Where(row =>
        row.TryGetValue("RunAt", out object? runAt) &&
        runAt != null &&
        DateTime.TryParse(runAt.ToString(), out DateTime runAtUtc) &&
        runAtUtc <= now).ToList();
    }

    /// <summary>
    /// Explicit reconcile entrypoint for ops/crons. Finds overdue pending account
    /// deletions and purges each row that still has a valid UserId, using the same purge path as the Hangfire job.
    /// </summary>
    public async Task<APIResult> ReconcileOverdueAccountDeletions(ActionCallerContext? actionCallerContext)
    {
      try
      {
        if (actionCallerContext == null || actionCallerContext.Type == CallerType.User)
        {
          _logger.LogWarning("Blocked a direct end-user call to ReconcileOverdueAccountDeletions — this action is internal-only.");
          return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult("");
        }

        List<Dictionary<string, object>> overdue = await GetOverduePendingAccountDeletionRequests();

        int processed = 0;
        foreach (Dictionary<string, object> row in overdue)
        {
          if (!row.TryGetValue("UserId", out object? userIdObj) || userIdObj == null || !Guid.TryParse(userIdObj.ToString(), out Guid userId))
          {
            continue;
          }

          _logger.LogWarning(
            "Reconciling overdue account deletion for user {UserId} — its scheduled purge job never fired.",
            userId
          );

          var request = new TalteRexComponentActionRequest
          {
            Action = Actions.Get().Plugin().IdentityAuthentication().PurgeUserAccount,
            Data = new Dictionary<string, object>
            {
              { "UserId", userId }
            }
          };

          APIResult? purgeResult = await _componentContext.Actions.RunAction(request);
          if (purgeResult == null || !purgeResult.Success)
          {
            _logger.LogWarning("Purge of overdue account deletion for user {UserId} did not succeed: {ErrorCode}", userId, purgeResult?.ErrorCode);
            continue;
          }
          processed++;
        }

        return SuccessCodes.Get().IdentityAuthentication().ACCOUNT_DELETIONS_RECONCILED.GetAPIResult(
          new Dictionary<string, object> { { "Processed", processed } },
          null,
          ""
        );
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, ex.Message);
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
      }
    }

    /// <summary>
    /// Cancels a pending-deletion tracking row: deletes the never-fired Hangfire job and marks the
    /// row Cancelled.
    /// </summary>
    private async Task CancelPendingAccountDeletionRow(Dictionary<string, object> row)
    {
      string jobId = row.TryGetValue("JobId", out object? jobIdObj) ? jobIdObj?.ToString() ?? "" : "";
      await TryDeleteBackgroundJob(jobId);
      await SetAccountDeletionRowStatus(row, "Cancelled");
    }

    /// <summary>
    /// Marks a pending-deletion tracking row with the given status (e.g. "Cancelled").
    /// </summary>
    private async Task SetAccountDeletionRowStatus(Dictionary<string, object> row, string status)
    {
      if (!row.TryGetValue("Id", out object? idObj) || idObj == null || !Guid.TryParse(idObj.ToString(), out Guid rowId))
      {
        return;
      }
      await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
      {
        Action = Actions.Get().Provider().BackgroundJobs().SetTrackedJobStatus,
        Data = new SetTrackedJobStatusModel { Id = rowId, Status = status }
      });
    }

    private async Task<APIResult?> GetTrackedAccountDeletions(Guid? userId)
    {
      return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
      {
        Action = Actions.Get().Provider().BackgroundJobs().GetTrackedJobs,
        Data = new GetTrackedJobsModel { Tag = AccountDeletionTag, UserId = userId, Status = "Scheduled" }
      });
    }

    /// <summary>
    /// Removes a Hangfire job via the background-jobs plugin; an empty job id is ignored.
    /// </summary>
    private async Task TryDeleteBackgroundJob(string jobId)
    {
      if (string.IsNullOrWhiteSpace(jobId))
      {
        return;
      }

      var request = new TalteRexComponentActionRequest
      {
        Action = BackgroundJobsDeleteAction,
        Data = new RunDeleteBackgroundJobModel { JobId = jobId }
      };

      await _componentContext.Actions.RunAction(request);
    }

    /// <summary>
    /// On a SUCCESSFUL login, cancels a pending account deletion the user scheduled by themselves
    /// (signing back in restores the account). Keyed by the authenticated UserId — never by a submitted
    /// email/username. Returns true only when a Scheduled row actually existed and was cancelled; the
    /// caller uses that to surface an additive "account restored" annotation. No-op (false) when there
    /// is no pending deletion.
    /// </summary>
    private async Task<bool> TryCancelPendingAccountDeletionOnLogin(Guid userId)
    {
      Console.WriteLine($"[Identity][AccountLifecycle] TryCancelOnLogin START userId={userId}");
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

        // Cancel the scheduled purge job and mark the row Cancelled.
        Console.WriteLine("[Identity][AccountLifecycle] TryCancelOnLogin cancelling pending row + sending Cancelled email…");
        await CancelPendingAccountDeletionRow(pending);
        await RecordAuthEventAsync("ACCOUNT_DELETION_CANCELLED", true, userId, "login", _contextAccessor.HttpContext);

        // Notify the user that the pending deletion was cancelled.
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
    /// Additively marks a successful login response as having restored a pending account deletion:
    /// sets AdditionalSuccessInformation to the account-restored success code, adds AccountRestored: true
    /// to a dictionary payload, and sets it in Meta.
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
        if (loginResult.Data is Dictionary<string, object> payload)
        {
          payload["AccountRestored"] = true;
        }
        Console.WriteLine($"[Identity][AccountLifecycle] AnnotateAccountRestored SET AdditionalSuccessInformation={loginResult.AdditionalSuccessInformation} Data.AccountRestored=true Meta.AccountRestored=true");
      }
      else
      {
        Console.WriteLine($"[Identity][AccountLifecycle] AnnotateAccountRestored SKIP — restored={restored}");
      }
      return loginResult!;
    }

    /// <summary>
    /// Completes a login (plus optional MFA step-2) and, when the login SUCCEEDED with no pending MFA
    /// challenge, runs the self-serve account-deletion cancellation (keyed by userId) and annotates the
    /// response. On a failed login or a pending MFA challenge nothing runs.
    /// </summary>
    private async Task<APIResult> CompleteLoginAndCancelPendingDeletionAsync(Dictionary<string, object> userRecord, HttpContext httpContext, Guid? userId)
    {
      Console.WriteLine($"[Identity][AccountLifecycle] CompleteLogin START userId={userId}");
      APIResult loginResult = await CompleteLoginOrChallengeForMfaAsync(userRecord, httpContext);
      bool mfaChallenge = string.Equals(loginResult.SuccessCode, SuccessCodes.Get().IdentityAuthentication().MFA_CHALLENGE_REQUIRED.Code, StringComparison.Ordinal);
      Console.WriteLine($"[Identity][AccountLifecycle] CompleteLogin loginResult Success={loginResult.Success} SuccessCode={loginResult.SuccessCode} isMfaChallenge={mfaChallenge}");

      // Only cancel once the user is ACTUALLY signed in (no pending MFA challenge); restore-on-login
      // is best-effort and never fails the login.
      if (loginResult.Success && !mfaChallenge)
      {
        bool restored = await TryCancelPendingAccountDeletionOnLogin(userId ?? Guid.Empty);
        return AnnotateAccountRestored(loginResult, restored);
      }

      Console.WriteLine("[Identity][AccountLifecycle] CompleteLogin SKIP cancel/Meta — login not fully established (fail or MFA challenge)");
      return loginResult;
    }

    /// <summary>
    /// Sends an account-lifecycle email (scheduled/cancelled) to the account's own address, best-effort,
    /// resolved from userId (never a submitted email). Never fails the calling action: every error is
    /// logged and swallowed. Subject/body come from the named template.
    /// The username is included so the template's ${Username} greeting resolves; pass optional
    /// replacements for template-specific placeholders such as ${ScheduledDeletionOn}.
    /// </summary>
    private async Task SendAccountLifecycleEmailAsync(Guid userId, string templateName, Dictionary<string, string>? extraReplacements = null)
    {
      Console.WriteLine($"[Identity][AccountLifecycle] SendEmail START userId={userId} template='{templateName}'");
      try
      {
        // Informational only — provider availability is not used to skip the send.
        Console.WriteLine($"[Identity][AccountLifecycle] SendEmail IsProviderAvailable(Email)={_componentContext.IsProviderAvailable(TalteRexProviderType.Email)} (informational only — not used to skip)");

        Dictionary<string, object>? user = await GetUserFromDatabase(userId);
        string email = user?.TryGetValue("Email", out object? emailObj) == true ? emailObj?.ToString() ?? "" : "";
        Console.WriteLine($"[Identity][AccountLifecycle] SendEmail userLoaded={user != null} email='{email}'");
        if (string.IsNullOrWhiteSpace(email))
        {
          Console.WriteLine("[Identity][AccountLifecycle] SendEmail SKIP — user email empty");
          return;
        }
        string username = user?.TryGetValue("Fullname", out object? fn) == true && !string.IsNullOrWhiteSpace(fn?.ToString())
          ? fn!.ToString()!
          : (user?.TryGetValue("Username", out object? un) == true ? un?.ToString() ?? "" : "");

        await SendTemplatedEmailAsync(email, username, templateName, extraReplacements);
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Identity][AccountLifecycle] SendEmail EXCEPTION {ex.GetType().Name}: {ex.Message}");
        _logger.LogWarning(ex, "Failed to send account lifecycle email ({TemplateName})", templateName);
      }
    }

    /// <summary>
    /// Loads an email template by name ("Body" + "Subject"), substitutes ${Username} and the optional
    /// per-template replacements, applies the email-branding substitutions (AppName, AppLogo,
    /// AppUrl, PreHeader), and sends it via the Email provider. Returns false when the templates
    /// cannot be loaded, the template is missing or the provider result is not successful.
    /// </summary>
    private async Task<bool> SendTemplatedEmailAsync(string email, string username, string templateName, Dictionary<string, string>? replacements = null, bool encodeReplacements = false)
    {
      try
      {
        APIResult templatesResult = await GetEmailTemplatesResult();
        if (!templatesResult.Success || templatesResult.Data is not List<Dictionary<string, object>> templates)
        {
          Console.WriteLine($"[Identity][Email] SKIP — templates load failed ErrorCode={templatesResult.ErrorCode} Additional={templatesResult.AdditionalErrorInformation}");
          return false;
        }

        Dictionary<string, object>? template = templates.FirstOrDefault(t => t["Name"]?.ToString() == templateName);
        if (template == null)
        {
          _logger.LogWarning("Email template '{TemplateName}' not found; email not sent", templateName);
          return false;
        }

        string subject = template.TryGetValue("Subject", out object? subjectObj) ? subjectObj?.ToString() ?? "" : "";
        string html = template.TryGetValue("Body", out object? bodyObj) ? bodyObj?.ToString() ?? "" : "";

        string brandingName = "Dorravel Workspace";
        string brandingLogo = "";
        TalteRexComponentActionRequest brandSettingsRequest = new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Branding().GetBrandSettings
        };
        APIResult? brandSettingsResult = await _componentContext.Actions.RunAction(brandSettingsRequest);
        if (brandSettingsResult?.Data is Dictionary<string, object> brandSettings)
        {
          if (brandSettings.TryGetValue("OBROVIK_BRANDING_NAME", out object? brandingNameObj))
          {
            brandingName = brandingNameObj?.ToString() ?? brandingName;
          }
          if (brandSettings.TryGetValue("OBROVIK_BRANDING_LOGO", out object? brandingLogoObj))
          {
            string? brandingLogoId = brandingLogoObj?.ToString();
            if (!string.IsNullOrWhiteSpace(brandingLogoId) && Guid.TryParse(brandingLogoId, out Guid brandingLogoGuid))
            {
              brandingLogo = await FetchBrandingLogo(brandingLogoGuid);
            }
          }
        }

        string origin = AllowedOrigin(_contextAccessor.HttpContext);
        string appUrl = "";
        if (Uri.TryCreate(origin, UriKind.Absolute, out Uri? originUri) &&
            (originUri.Scheme == Uri.UriSchemeHttp || originUri.Scheme == Uri.UriSchemeHttps))
        {
          appUrl = originUri.GetLeftPart(UriPartial.Authority);
        }

        html = html
          .Replace("${Username}", encodeReplacements ? WebUtility.HtmlEncode(username) : username)
          .Replace("${AppName}", brandingName)
          .Replace("${AppLogo}", brandingLogo)
          .Replace("${AppUrl}", WebUtility.HtmlEncode(appUrl))
          .Replace("${PreHeader}", "");

        if (replacements != null)
        {
          foreach (KeyValuePair<string, string> replacement in replacements)
          {
            string replacementValue = encodeReplacements ? WebUtility.HtmlEncode(replacement.Value) : replacement.Value;
            html = html.Replace(replacement.Key, replacementValue);
            subject = subject.Replace(replacement.Key, replacement.Value);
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
          Data = new SendEmailAsyncModel
          {
            EmailRequest = emailRequest
          }
        };

        APIResult? result = await _componentContext.Actions.RunAction(request);
        if (result == null || !result.Success)
        {
          _logger.LogWarning("Email ({TemplateName}) to {Email} was not sent: {ErrorCode} {Message} {AdditionalErrorInformation}",
            templateName, email, result?.ErrorCode, result?.Message, result?.AdditionalErrorInformation);
          return false;
        }

        return true;
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Failed to send email ({TemplateName})", templateName);
        return false;
      }
    }

    private Task SendAccountDeletionScheduledEmailAsync(Guid userId, DateTime scheduledDeletionOn)
    {
      Console.WriteLine($"[Identity][AccountLifecycle] SendScheduledEmail userId={userId} scheduledOn={scheduledDeletionOn:u}");
      return SendAccountLifecycleEmailAsync(userId, "Account Deletion Scheduled", new Dictionary<string, string>
      {
        { "${ScheduledDeletionOn}", scheduledDeletionOn.ToString("u") }
      });
    }

    private Task SendAccountDeletionCancelledEmailAsync(Guid userId)
    {
      Console.WriteLine($"[Identity][AccountLifecycle] SendCancelledEmail userId={userId}");
      return SendAccountLifecycleEmailAsync(userId, "Account Deletion Cancelled");
    }
    internal Task<string> GetAuthCookieDomainAsync() => AuthCookieDomainHelper.ResolveAuthCookieDomainAsync(_obrovikEntitlements, _componentContext.Environment);

    private static SameSiteMode GetAuthCookieSameSiteMode()
    {
      string? crossSite = Environment.GetEnvironmentVariable("OBROVIK_CROSS_SITE_AUTH_COOKIES");
      if (!string.Equals(crossSite, "true", StringComparison.OrdinalIgnoreCase))
      {
        return SameSiteMode.Lax;
      }

      return SameSiteMode.None;
    }
  }
}
