/*
 * Forwards a website contact form submission as an email to one configured recipient, through the
 * platform's email-sending action. The contact address is stored as a setting under this app's
 * code. The Data install phase seeds it with an empty string, SaveConfiguration overwrites it, and
 * SendContactMessage reads it on every send. Sending therefore fails with an error result until a
 * non-blank address has been saved. SendContactMessage and Install turn exceptions into error
 * results instead of throwing them.
 */
using System.Net;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.App.EmailStudio.Extension;
using TalteRex.App.EmailStudio.Interfaces;
using TalteRex.App.EmailStudio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.EmailStudio
{
    /// <summary>
    /// EmailStudio App component.
    /// Sends contact form submissions received from the website to the configured email address
    /// by delegating to the EmailProvider ComponentAction's SendEmailAsync action.
    /// </summary>
    public class EmailStudioApp : TalteRexAppBase, IEmailStudioApp
    {
        private readonly IHttpContextAccessor? _contextAccessor;
        /// <summary>
        /// Required: it provides the settings store and the action runner for SaveConfiguration and
        /// SendContactMessage. Install uses its componentContext parameter instead.
        /// </summary>
        private readonly IComponentContext _componentContext;
        private readonly ILogger<EmailStudioApp> _logger;

        /// <summary>
        /// This code scopes every read and write of the contact-email setting. If it changes,
        /// values stored under the old code are no longer found.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_APP_EMAIL_STUDIO";
        }

        public override void Load()
        {
            // Loading only marks the component as loaded. Settings are read lazily at send time.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            string contactEmailKey = OBROVIKConfiguration.Get().EmailStudio().ContactEmail;

            // A missing or null entry is stored as an empty string, which SendContactMessage later
            // rejects as not configured. Other keys in the dictionary are ignored.
            string contactEmailValue = configs.GetValueOrDefault(contactEmailKey)?.ToString() ?? "";

            // Blocks on the async SetConfig because this override is synchronous. Any exception
            // propagates to the caller.
            _componentContext.Config.SetConfig(GetCode(), contactEmailKey, contactEmailValue).ConfigureAwait(false).GetAwaiter().GetResult();

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            try
            {
                // PreInstall does no work and returns at once.
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Data)
                {
                    string contactEmailKey = OBROVIKConfiguration.Get().EmailStudio().ContactEmail;
                    // The setting is only seeded when absent, so reinstalling keeps an address
                    // that was already saved.
                    if (await componentContext.Config.GetConfig(GetCode(), contactEmailKey) is null)
                    {
                        await componentContext.Config.SetConfig(GetCode(), contactEmailKey, "");
                    }

                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Any other phase completes with no work.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // An exception in any phase becomes a generic error result carrying the exception
                // message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            // Neither phase removes the stored contact-email setting.
            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }

            await Task.CompletedTask;

            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }

        public EmailStudioApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<EmailStudioApp> logger)
        {
            // Only the component context is checked for null. The accessor and logger are stored
            // as given.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in EmailStudioApp");
            _contextAccessor = contextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Forwards a contact form submission (SendContactMessageModel) to the configured recipient
        /// by invoking the EmailProvider ComponentAction's SendEmailAsync action.
        /// </summary>
        public async Task<APIResult> SendContactMessage(object obj)
        {
            SendContactMessageModel? requestData = ActionHelper.DeserializeSingleValue<SendContactMessageModel>(obj);

            // The null-conditional accesses make a null model fail here, so the null-forgiving use
            // below only runs on a populated model. Whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(requestData?.FullName) ||
                string.IsNullOrWhiteSpace(requestData?.Email) ||
                string.IsNullOrWhiteSpace(requestData?.Subject) ||
                string.IsNullOrWhiteSpace(requestData?.Message))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("FullName, Email, Subject and Message are required.");
            }

            try
            {
                // Reading the setting per call means a newly saved address takes effect on the
                // next send without reloading.
                string contactEmail = (await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().EmailStudio().ContactEmail))?.ToString() ?? "";

                if (string.IsNullOrWhiteSpace(contactEmail))
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Contact email is not configured.");
                }

                // Each form value is HTML-encoded before being placed in the body, so input markup
                // shows as text. For example, "<b>hi</b>" becomes "&lt;b&gt;hi&lt;/b&gt;". The raw
                // subject is only prefixed with "[Contact] ".
                EmailRequest emailRequest = new()
                {
                    Receivers = [contactEmail],
                    Subject = $"[Contact] {requestData!.Subject}",
                    Body = $"<p><strong>From:</strong> {WebUtility.HtmlEncode(requestData.FullName)} (<a href=\"mailto:{WebUtility.HtmlEncode(requestData.Email)}\">{WebUtility.HtmlEncode(requestData.Email)}</a>)</p>" +
                            $"<p><strong>Subject:</strong> {WebUtility.HtmlEncode(requestData.Subject)}</p>" +
                            $"<p>{WebUtility.HtmlEncode(requestData.Message)}</p>" +
                            $"<p>Reply directly to this message's sender by emailing <a href=\"mailto:{WebUtility.HtmlEncode(requestData.Email)}\">{WebUtility.HtmlEncode(requestData.Email)}</a>.</p>"
                };

                // Only the action name is set here. RunAction decides which email provider carries
                // it out.
                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Email().SendEmailAsync,
                    Data = new SendEmailAsyncModel() { EmailRequest = emailRequest }
                };

                // The provider's result is returned unchanged, whether it succeeded or failed.
                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (TalteRexException wex)
            {
                // Platform exceptions keep their own result. All other exceptions become a generic
                // error carrying the message.
                return wex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
    }
}
