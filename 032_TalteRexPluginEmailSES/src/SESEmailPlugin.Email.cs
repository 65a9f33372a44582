/*
 * Sends mail through SES after layered checks. SendEmailAsync runs ValidateConfiguration, which
 * requires region, both keys and the From address to be stored. It then checks the request for
 * receivers, subject and body, and calls AreParametersValid, which repeats the configuration check
 * and asks SESEmailPluginHelper whether the sender and each receiver, Cc and Bcc address is a
 * verified identity. Only after that are the settings read again, a client built for the call, and
 * one message sent with the same body as both HTML and text. Failures come back as APIResult
 * values, and the save, process and read operations only report NOT_IMPLEMENTED_YET.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Plugin.Email.SES.Extensions;
using TalteRex.Plugin.Email.SES.Helpers;
using Amazon;
using Amazon.Runtime;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;

namespace TalteRex.Plugin.Email.SES;
public partial class SESEmailPlugin
{
    public SESEmailPlugin(IComponentContext componentContext)
    {
        // Throwing here means every other member can use _componentContext without a null check.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SESEmailPlugin");
    }
    /// <summary>
    /// Returns success only if region, access key, secret key and From address are all non-blank
    /// strings. The error does not say which one is missing, and other settings are not checked.
    /// </summary>
    public APIResult ValidateConfiguration()
    {
        bool isValid = true;
        var componentCode = GetCode();

        if (string.IsNullOrWhiteSpace(_componentContext.Config.GetConfig(componentCode, OBROVIKConfiguration.Get().Plugin().SESEmail().Region).ConfigureAwait(false).GetAwaiter().GetResult() as string))
        {
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(_componentContext.Config.GetSecret(componentCode, OBROVIKConfiguration.Get().Plugin().SESEmail().AccessKey).ConfigureAwait(false).GetAwaiter().GetResult() as string))
        {
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(_componentContext.Config.GetSecret(componentCode, OBROVIKConfiguration.Get().Plugin().SESEmail().SecretKey).ConfigureAwait(false).GetAwaiter().GetResult() as string))
        {
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(_componentContext.Config.GetConfig(componentCode, OBROVIKConfiguration.Get().Plugin().SESEmail().FromEmail).ConfigureAwait(false).GetAwaiter().GetResult() as string))
        {
            isValid = false;
        }

        return isValid
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult();
    }

    /// <summary>
    /// Checks run from cheapest to costliest: stored configuration, then the request's own fields,
    /// then identity lookups through AreParametersValid. The first failure is returned. An
    /// empty-string subject or body passes these null checks.
    /// </summary>
    public async Task<APIResult> SendEmailAsync(EmailRequest request)
    {
        try
        {
            APIResult validationResult = ValidateConfiguration();
            if (!validationResult.Success)
            {
                return validationResult;
            }

            if (request.Receivers == null || request.Receivers.Count == 0)
            {
                return ErrorCodes.Get().Email().MUST_PROVIDE_RECEIVER_EMAIL.GetAPIResult();
            }

            if (request.Subject == null)
            {
                return ErrorCodes.Get().Email().MUST_PROVIDE_EMAIL_SUBJECT.GetAPIResult();
            }

            if (request.Body == null)
            {
                return ErrorCodes.Get().Email().MUST_PROVIDE_EMAIL_BODY.GetAPIResult();
            }

            // AreParametersValid runs ValidateConfiguration again, so the stored configuration is
            // read twice before any identity lookup.
            APIResult parametersValidationResult = AreParametersValid(request);
            if (!parametersValidationResult.Success)
            {
                return parametersValidationResult;
            }

            // Get SES configuration settings
            string sesRegion = await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().Region).ConfigureAwait(false) as string;
            // ConfigurationSet is not required by ValidateConfiguration and may be null. It is
            // passed to the request unchanged.
            string sesConfigurationSet = await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().ConfigurationSet).ConfigureAwait(false) as string;
            string secretKey = await _componentContext.Config.GetSecret(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().SecretKey).ConfigureAwait(false);
            string accessKey = await _componentContext.Config.GetSecret(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().AccessKey).ConfigureAwait(false);
            string sesFromEmail = await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().FromEmail).ConfigureAwait(false) as string;
            // Resolve the From name (display name) and email address
            string configuredFromName = await _componentContext.Config
                .GetConfig(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().FromName)
                .ConfigureAwait(false) as string;
            // `??` keeps an empty SenderEmail instead of falling back, whereas the display name
            // falls back to the configured one whenever the request's name is blank.
            var fromEmail = request.SenderEmail ?? sesFromEmail;
            var fromName = !string.IsNullOrWhiteSpace(request.FromName) ? request.FromName : configuredFromName;

            // Create AWS credentials
            var credentials = new BasicAWSCredentials(accessKey, secretKey);


            // Create SES client
            using (var client = new AmazonSimpleEmailServiceClient(credentials, RegionEndpoint.GetBySystemName(sesRegion)))
            {
                // Create the email request
                var sendEmailRequest = new SendEmailRequest
                {
                    // Use a display-name source when FromName is provided so the recipient
                    // sees a friendly name together with the address.
                    // SES CLI/API accepts a source string in the form of:  "Display Name" <address@example.com>
                    Source = FormatSesSource(fromEmail, fromName),
                    Destination = new Destination
                    {
                        ToAddresses = request.Receivers,
                        CcAddresses = request.Cc ?? new List<string>(),
                        BccAddresses = request.Bcc ?? new List<string>()
                    },
                    Message = new Message
                    {
                        Subject = new Amazon.SimpleEmail.Model.Content(request.Subject),
                        Body = new Amazon.SimpleEmail.Model.Body
                        {
                            Html = new Amazon.SimpleEmail.Model.Content
                            {
                                Charset = "UTF-8",
                                Data = request.Body
                            },
                            Text = new Amazon.SimpleEmail.Model.Content
                            {
                                Charset = "UTF-8",
                                Data = request.Body
                            }
                        }
                    },
                    ConfigurationSetName = sesConfigurationSet
                };

                // Send the email
                var response = await client.SendEmailAsync(sendEmailRequest);

                // Reached only when the service call returns without throwing. The response,
                // including its message id, is discarded.
                return SuccessCodes.Get().Email().EMAIL_SENT_SUCCESSFULLY.GetAPIResult();
            }
        }
        catch (TalteRexException ex)
        {
            // Platform exceptions already carry their own result and are returned as is.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Anything else, including service errors raised by the send call, becomes GENERIC
            // carrying only the exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Combine an email address with an optional display name so that recipients see
    /// a friendly sender name. When <paramref name="displayName"/> is null or whitespace,
    /// returns the email address unchanged.
    /// </summary>
    private static string FormatSesSource(string email, string displayName)
    {
        // A blank address is returned unformatted, so it is never wrapped in quotes and angle
        // brackets.
        if (string.IsNullOrWhiteSpace(email)) return email;
        if (string.IsNullOrWhiteSpace(displayName)) return email;

        // SES allows quoted display names containing spaces and commas; escape any '"' inside.
        string escaped = displayName.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return $"\"{escaped}\" <{email}>";
    }

    /// <summary>
    /// Returns NOT_IMPLEMENTED_YET without reading the request or any store.
    /// </summary>
    public async Task<APIResult> SendAndSaveEmailAsync(EmailRequest emailRequest)
    {
        return ErrorCodes.Get().Email().NOT_IMPLEMENTED_YET.GetAPIResult();
    }

    /// <summary>
    /// Returns the same result for any key, including null.
    /// </summary>
    public async Task<APIResult> ProcessEmailAsync(string key)
    {
        return ErrorCodes.Get().Email().NOT_IMPLEMENTED_YET.GetAPIResult();
    }

    public async Task<APIResult> ReadEmailAsync(string key)
    {
        return ErrorCodes.Get().Email().NOT_IMPLEMENTED_YET.GetAPIResult();
    }

    /// <summary>
    /// Collects failures instead of stopping at the first one, so a single result names every field
    /// with an unverified address. Each loop stops at its first unverified address, so a field
    /// appears at most once. Example: an unverified SenderEmail plus one unverified Cc yields
    /// IDENTITY_NOT_APPROVED with "SenderEmail,Cc".
    /// </summary>
    public APIResult AreParametersValid(EmailRequest request)
    {
        APIResult validationResult = ValidateConfiguration();
        if (!validationResult.Success)
        {
            return validationResult;
        }

        List<string> failedIdentities = [];

        // A null SenderEmail skips the sender check. The configured From address used for the send
        // in that case is not checked here.
        if (request.SenderEmail != null)
        {
            bool isSenderEmailIdentityApproved = SESEmailPluginHelper.CheckEmailVerificationStatus(request.SenderEmail, _componentContext);
            if (!isSenderEmailIdentityApproved)
            {
                failedIdentities.Add(nameof(request.SenderEmail));
            }
        }

        // When called from SendEmailAsync, the list is already known to be non-empty, so this
        // check only matters for direct callers.
        if (request.Receivers.Count == 0)
        {
            return ErrorCodes.Get().Email().MUST_PROVIDE_RECEIVER_EMAIL.GetAPIResult();
        }

        // One helper call per address, made in list order until the first unverified one.
        foreach (var receiver in request.Receivers)
        {
            bool isReceiverEmailIdentityApproved = SESEmailPluginHelper.CheckEmailVerificationStatus(receiver, _componentContext);
            if (!isReceiverEmailIdentityApproved)
            {
                failedIdentities.Add(nameof(request.Receivers));
                break;
            }
        }

        // Cc and Bcc are optional: a null or empty list skips its loop and adds nothing.
        if (request.Cc != null && request.Cc.Count > 0)
        {
            foreach (var cc in request.Cc)
            {
                bool isCcEmailIdentityApproved = SESEmailPluginHelper.CheckEmailVerificationStatus(cc, _componentContext);
                if (!isCcEmailIdentityApproved)
                {
                    failedIdentities.Add(nameof(request.Cc));
                    break;
                }
            }
        }

        if (request.Bcc != null && request.Bcc.Count > 0)
        {
            foreach (var bcc in request.Bcc)
            {
                bool isBccEmailIdentityApproved = SESEmailPluginHelper.CheckEmailVerificationStatus(bcc, _componentContext);
                if (!isBccEmailIdentityApproved)
                {
                    failedIdentities.Add(nameof(request.Bcc));
                    break;
                }
            }
        }

        // Field names are joined with commas in the fixed order sender, receivers, Cc, Bcc.
        if (failedIdentities.Count > 0)
        {
            return ErrorCodes.Get().Email().IDENTITY_NOT_APPROVED.GetAPIResult(string.Join(",", failedIdentities));
        }

        return SuccessCodes.Get().Email().PARAMETERS_ARE_VALID.GetAPIResult();
    }

}
