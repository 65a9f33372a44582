/*
 * Connects the platform's email provider contract to the HES service through the component's HTTP
 * client. Sending runs AreParametersValid first, fills a missing sender from the defaults
 * SaveConfiguration stored under the plugin code, builds the JSON payload once, and posts it in a
 * retry loop driven by the helper's failure classification. Load and TestConfiguration both call
 * the usage endpoint, so loading and configuration checks depend on HES being reachable. Send and
 * usage failures share BuildFailureResult, which turns the parsed envelope and HTTP status into an
 * APIResult.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Plugin.Email.Dorravel.Extensions;
using TalteRex.Plugin.Email.Dorravel.Helpers;

namespace TalteRex.Plugin.Email.Dorravel
{
    public class DorravelEmailPlugin : TalteRexPluginBase, IEmailProviderPlugin
    {
        /// <summary>
        /// Supplies both the HTTP transport used by every client and the config store read and
        /// written under GetCode(); it is held for the plugin's lifetime.
        /// </summary>
        private readonly IComponentContext _componentContext;

        public override string GetCode() => "OBROVIK_PLUGIN_EMAIL_DORRAVEL";

        public override string GetProvider() => "OBROVIK_PROVIDER_EMAIL";

        /// <summary>
        /// A null context throws InvalidOperationException at construction, so later members never
        /// check it.
        /// </summary>
        public DorravelEmailPlugin(IComponentContext componentContext)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DorravelEmailPlugin");
        }

        /// <summary>
        /// Each call builds a fresh client over the same component HTTP client; no client state is
        /// kept between calls.
        /// </summary>
        private DorravelEmailClient CreateClient() => new(_componentContext.Http);

        public override void Load()
        {
            try
            {
                // Blocks the synchronous Load on the usage call. On success Status carries the
                // usage snapshot; on failure it carries the whole failure APIResult, so its
                // ErrorCode and message survive inside the loaded status.
                var usage = GetUsageAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult(
                    usage.Success ? usage.Data : usage);
            }
            catch (Exception ex)
            {
                // An exception still yields COMPONENT_LOADED, with only the exception message as
                // its data.
                Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult(ex.Message);
            }
        }

        public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
        {
            try
            {
                // Configuration is judged by reaching the usage endpoint; any 2xx counts as valid
                // whatever the body holds.
                var response = await CreateClient().GetUsageAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
                }

                // A non-2xx reply reports the envelope's ErrorCode when present, otherwise a text
                // built from the status, e.g. a 401 with an empty body gives "HES usage check
                // failed: 401".
                var envelope = DorravelEmailPluginHelper.ParseEnvelope(response.Content);
                return EmailErrorCodeExtension.Email(ErrorCodes.Get()).EMAIL_CONFIGURATION_MISSING.GetAPIResult(
                    envelope.ErrorCode ?? $"HES usage check failed: {response.StatusCode}");
            }
            catch (Exception ex)
            {
                // Any exception thrown by the client call becomes INVALID_CONFIGURATION carrying
                // the exception message.
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()).INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // A null dictionary is treated as empty, so both defaults are then saved as empty
            // strings.
            configs ??= new Dictionary<string, object>();

            var cfg = DorravelEmailPluginOBROVIKConfigurationExtension.DorravelEmail(
                PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get()));

            // Identity defaults are stored as ordinary plugin config.
            var fromName = configs.GetValueOrDefault(cfg.FromName)?.ToString() ?? string.Empty;
            // A missing key is stored as an empty string, overwriting any earlier default;
            // SendEmailAsync treats an empty stored value as absent, so saving without a key
            // clears that default. The async store call is blocked on so the method can stay
            // synchronous.
            _componentContext.Config.SetConfig(GetCode(), cfg.FromName, fromName).ConfigureAwait(false).GetAwaiter().GetResult();

            var fromEmail = configs.GetValueOrDefault(cfg.FromEmail)?.ToString() ?? string.Empty;
            // The two writes run in order, so if this second write throws, the sender name has
            // already been stored.
            _componentContext.Config.SetConfig(GetCode(), cfg.FromEmail, fromEmail).ConfigureAwait(false).GetAwaiter().GetResult();

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task<APIResult> Install(
            OBROVIKInstallationPhase phase,
            IComponentContext componentContext,
            Dictionary<string, object> user)
        {
            // No install work is done for any phase; the result only reports COMPONENT_INSTALLED.
            return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
        }

        public override async Task<APIResult> UnInstall(
            OBROVIKUnInstallationPhase phase,
            IComponentContext componentContext)
        {
            // Likewise no uninstall work is done; every phase reports COMPONENT_UNINSTALLED.
            return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED.GetAPIResult();
        }

        // I/O-free: checks only the local limits before sending.
        public APIResult AreParametersValid(EmailRequest request)
        {
            // Limits come from a fresh configuration object holding the defaults declared in
            // DorravelEmailPluginOBROVIKConfiguration.
            var cfg = DorravelEmailPluginOBROVIKConfigurationExtension.DorravelEmail(
                PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get()));

            // Checks run in this order and the first failing one is returned, so a request missing
            // both receivers and subject reports only the receiver error.
            if (request.Receivers == null || request.Receivers.Count == 0)
            {
                return EmailErrorCodeExtension.Email(ErrorCodes.Get()).MUST_PROVIDE_RECEIVER_EMAIL.GetAPIResult();
            }

            if (string.IsNullOrWhiteSpace(request.Subject))
            {
                return EmailErrorCodeExtension.Email(ErrorCodes.Get()).MUST_PROVIDE_EMAIL_SUBJECT.GetAPIResult();
            }

            if (string.IsNullOrWhiteSpace(request.Body))
            {
                return EmailErrorCodeExtension.Email(ErrorCodes.Get()).MUST_PROVIDE_EMAIL_BODY.GetAPIResult();
            }

            // To, Cc and Bcc entries are counted together and an address listed twice counts
            // twice: with a limit of 5, three To plus three Cc fails even if the addresses repeat.
            if (DorravelEmailPluginHelper.CountRecipients(request) > cfg.MaxRecipients)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    $"HES accepts at most {cfg.MaxRecipients} recipients across To, Cc and Bcc (HES_TOO_MANY_RECIPIENTS).");
            }

            // Subject and body are known non-blank here because the earlier checks would have
            // returned otherwise.
            if (request.Subject.Length > cfg.MaxSubjectLength)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    $"Subject exceeds the {cfg.MaxSubjectLength}-character limit (HES_MESSAGE_TOO_LARGE).");
            }

            // The body is sent as both Text and Html; validate the combined length.
            if (request.Body.Length * 2 > cfg.MaxBodyLength)
            {
                // With MaxBodyLength 256000, a body of 128000 characters passes (256000 is not
                // greater) while 128001 characters fails at 256002.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                    $"Text + Html body exceeds the {cfg.MaxBodyLength}-character limit (HES_MESSAGE_TOO_LARGE).");
            }

            // Reached only when every check passed.
            return EmailSuccessCodeExtension.Email(SuccessCodes.Get()).PARAMETERS_ARE_VALID.GetAPIResult();
        }

        // Builds the HES payload, POSTs /send, maps envelope.Data.MessageId into the
        // result, and applies the retry classification: RateLimited waits Meta.RetryAfterMs
        // and retries (bounded by RateLimitMaxRetries); Backoff retries with exponential
        // delay; everything else returns the envelope's code verbatim.
        public async Task<APIResult> SendEmailAsync(EmailRequest request)
        {
            try
            {
                // Validation also protects the steps below, which assume non-empty receivers,
                // subject and body.
                var validation = AreParametersValid(request);
                if (!validation.Success)
                {
                    return validation;
                }

                var cfg = DorravelEmailPluginOBROVIKConfigurationExtension.DorravelEmail(
                    PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get()));

                // Resolve the sender identity: SaveConfiguration defaults fill
                // whatever the request didn't carry.
                if (string.IsNullOrWhiteSpace(request.SenderEmail))
                {
                    // The caller's request object is changed in place, so the resolved sender
                    // stays on it after the call returns. A stored value that is null, empty or
                    // whitespace leaves SenderEmail unset, and BuildSendPayload then omits From.
                    var from = (await _componentContext.Config.GetConfig(GetCode(), cfg.FromEmail).ConfigureAwait(false))?.ToString();
                    if (!string.IsNullOrWhiteSpace(from))
                    {
                        request.SenderEmail = from;
                    }
                }

                if (string.IsNullOrWhiteSpace(request.FromName))
                {
                    var fromName = (await _componentContext.Config.GetConfig(GetCode(), cfg.FromName).ConfigureAwait(false))?.ToString();
                    if (!string.IsNullOrWhiteSpace(fromName))
                    {
                        // FromName is resolved independently, so one field can come from the
                        // request while the other comes from config.
                        request.FromName = fromName;
                    }
                }

                // The payload is serialized once and the same JSON is reposted on every retry.
                var payload = DorravelEmailPluginHelper.BuildSendPayload(request);
                var client = CreateClient();

                // One counter covers both retry kinds, so rate-limit and backoff retries together
                // stay within RateLimitMaxRetries: with 3, the request is posted at most four
                // times.
                var attempt = 0;
                while (true)
                {
                    var response = await client.SendAsync(payload).ConfigureAwait(false);
                    var envelope = DorravelEmailPluginHelper.ParseEnvelope(response.Content);

                    // Both a 2xx status and an envelope Success of true are required; a 2xx whose
                    // body lacks Success counts as a failure and goes through classification.
                    if (response.IsSuccessStatusCode && envelope.Success)
                    {
                        return EmailSuccessCodeExtension.Email(SuccessCodes.Get()).EMAIL_SENT_SUCCESSFULLY.GetAPIResult(envelope.MessageId);
                    }

                    var policy = DorravelEmailPluginHelper.ClassifyFailure(envelope.ErrorCode);
                    if (policy == DorravelEmailRetryPolicy.RateLimited && attempt < cfg.RateLimitMaxRetries)
                    {
                        attempt++;
                        // A missing RetryAfterMs waits 1000 ms, and a negative hint is also
                        // replaced by 1000 ms, which keeps -1 from meaning an infinite Task.Delay.
                        var waitMs = envelope.RetryAfterMs ?? 1000;
                        await Task.Delay(waitMs < 0 ? 1000 : waitMs).ConfigureAwait(false);
                        continue;
                    }

                    if (policy == DorravelEmailRetryPolicy.Backoff && attempt < cfg.RateLimitMaxRetries)
                    {
                        attempt++;
                        // The delay doubles with each retry counted so far: with BackoffBaseMs
                        // 500, three backoff retries wait 500, 1000 and 2000 ms; if a rate-limit
                        // retry came first, the next backoff waits 1000.
                        await Task.Delay(cfg.BackoffBaseMs * (1 << (attempt - 1))).ConfigureAwait(false);
                        continue;
                    }

                    // PlatformIncident, NoRetry and any policy whose retries are used up all end
                    // here, returning the last attempt's envelope.
                    return BuildFailureResult(response.StatusCode, envelope);
                }
            }
            catch (TalteRexException ex)
            {
                // A TalteRexException keeps its own result instead of being flattened into
                // GENERIC.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        // GET /usage. A 2xx carries the usage snapshot in Data; otherwise the
        // failure envelope is surfaced verbatim, with the raw Data JSON retained
        // in the result's Data.
        public async Task<APIResult> GetUsageAsync()
        {
            try
            {
                var response = await CreateClient().GetUsageAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx whose body is not a usage envelope makes ParseUsage return null and
                    // falls through to the failure path below, which then reports Success false.
                    var usage = DorravelEmailPluginHelper.ParseUsage(response.Content);
                    if (usage != null)
                    {
                        return new APIResult
                        {
                            Success = true,
                            SuccessCode = "OBROVIK_PLUGIN_EMAIL_DORRAVEL_USAGE_LOADED",
                            Data = usage
                        };
                    }
                }

                var envelope = DorravelEmailPluginHelper.ParseEnvelope(response.Content);
                // Serves both non-2xx replies and unparseable 2xx bodies; a 200 whose envelope has
                // no code is reported as HES_HTTP_200.
                return BuildFailureResult(response.StatusCode, envelope);
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        private static APIResult BuildFailureResult(int statusCode, DorravelEmailResponse envelope)
        {
            // The envelope's ErrorCode is surfaced verbatim instead of remapped.
            // Only when a failure carries no code at all (e.g. a non-JSON proxy
            // error) is a code synthesized from the HTTP status, so the caller
            // always gets a machine-readable signal.
            var code = envelope.ErrorCode ?? $"HES_HTTP_{statusCode}";
            // Message repeats the code, Meta is set only when the envelope carried a numeric
            // RetryAfterMs, and Data holds the raw Data JSON or null. Example: a 502 with a
            // non-JSON body gives ErrorCode HES_HTTP_502 and the text "HES request failed with
            // HTTP 502.".
            return new APIResult
            {
                Success = false,
                ErrorCode = code,
                Message = code,
                AdditionalErrorInformation = envelope.AdditionalErrorInformation ?? $"HES request failed with HTTP {statusCode}.",
                Meta = envelope.RetryAfterMs == null
                    ? null
                    : new Dictionary<string, object> { ["RetryAfterMs"] = envelope.RetryAfterMs.Value },
                Data = envelope.DataJson
            };
        }

        public async Task<APIResult> SendAndSaveEmailAsync(EmailRequest emailRequest)
        {
            return EmailErrorCodeExtension.Email(ErrorCodes.Get()).NOT_IMPLEMENTED_YET.GetAPIResult();
        }

        public Task<APIResult> ProcessEmailAsync(string key)
        {
            return Task.FromResult(EmailErrorCodeExtension.Email(ErrorCodes.Get()).NOT_IMPLEMENTED_YET.GetAPIResult());
        }

        public Task<APIResult> ReadEmailAsync(string key)
        {
            return Task.FromResult(EmailErrorCodeExtension.Email(ErrorCodes.Get()).NOT_IMPLEMENTED_YET.GetAPIResult());
        }
    }
}
