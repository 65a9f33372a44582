/*
 * Registers the SES e-mail plugin under its code and manages its settings: Load reads the stored
 * region, secret key and access key and sets Status, TestConfiguration tries supplied credentials
 * against the live service, and SaveConfiguration writes the non-blank supplied values into the
 * config and secret stores. Every read and write is scoped by GetCode(), and the key names come
 * from OBROVIKConfiguration, so values must have been saved before Load or the send path can find
 * them. The stores are asynchronous but are blocked on here, so these methods return only after
 * each store call finishes.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Plugin.Email.SES.Extensions;
using TalteRex.Plugin.Email.SES.Helpers;

using System.Collections.Generic;
using System;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;
using Amazon;
using Amazon.Runtime;
using System.Collections.Concurrent;
using System.Linq.Expressions;
namespace TalteRex.Plugin.Email.SES;
public partial class SESEmailPlugin : TalteRexPluginBase, IEmailProviderPlugin
{
    /// <summary>
    /// Gives every member access to the config and secret stores that all settings are read from
    /// and written to.
    /// </summary>
    private readonly IComponentContext _componentContext;
    /// <summary>
    /// Scopes every setting and secret this class reads or writes, so values saved under one code
    /// are not found under another.
    /// </summary>
    public override string GetCode() => "OBROVIK_PLUGIN_EMAIL_SES";
    public override string GetProvider() => "OBROVIK_PROVIDER_EMAIL";
    /// <summary>
    /// Sets Status to loaded only when region, secret key and access key are all non-blank strings.
    /// The From address is not required here, although ValidateConfiguration, run before each send,
    /// requires it too. A stored value that is not a string fails the `as` cast and counts as
    /// missing.
    /// </summary>
    public override void Load()
    {
        bool isValid = true;
        if (string.IsNullOrWhiteSpace(_componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().Region).ConfigureAwait(false).GetAwaiter().GetResult() as string))
        {
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(_componentContext.Config.GetSecret(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().SecretKey).ConfigureAwait(false).GetAwaiter().GetResult() as string))
        {
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(_componentContext.Config.GetSecret(GetCode(), OBROVIKConfiguration.Get().Plugin().SESEmail().AccessKey).ConfigureAwait(false).GetAwaiter().GetResult() as string))
        {
            isValid = false;
        }

        Status = isValid
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }
    /// <summary>
    /// Checks the values passed in, not the stored ones; nothing is read from or written to the
    /// stores. The first missing field is reported in the order region, access key, secret key, and
    /// only then are the credentials tried against the service.
    /// </summary>
    public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
    {
        try
        {
            if (configs == null) configs = new();

            string regionConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().Region;
            string accessKeyConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().AccessKey;
            string secretKeyConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().SecretKey;

            var region = configs.GetValueOrDefault(regionConfigurationKey)?.ToString();
            var accessKey = configs.GetValueOrDefault(accessKeyConfigurationKey)?.ToString();
            var secretKey = configs.GetValueOrDefault(secretKeyConfigurationKey)?.ToString();

            // All three blank counts as success. Example: an empty dictionary returns
            // CONFIGURATION_VALIDATION_SUCCESS, while a dictionary holding only a region returns
            // "AccessKey missing".
            if (string.IsNullOrWhiteSpace(region) && string.IsNullOrWhiteSpace(accessKey) && string.IsNullOrWhiteSpace(secretKey))
            {
                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }

            if (string.IsNullOrWhiteSpace(region))
            {
                return ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult("Region missing");
            }

            if (string.IsNullOrWhiteSpace(accessKey))
            {
                return ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult("AccessKey missing");
            }

            if (string.IsNullOrWhiteSpace(secretKey))
            {
                return ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult("SecretKey missing");
            }

            // GetSendQuotaAsync only reads account data, so a successful call shows the region and
            // keys are accepted without sending any mail. The using block disposes the client on
            // every path.
            try
            {
                // Create AWS credentials
                var credentials = new Amazon.Runtime.BasicAWSCredentials(accessKey, secretKey);

                // Create SES client
                using (var client = new Amazon.SimpleEmail.AmazonSimpleEmailServiceClient(credentials, Amazon.RegionEndpoint.GetBySystemName(region)))
                {
                    // Try to get send quota as a test
                    await client.GetSendQuotaAsync();
                    return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
                }
            }
            catch (Amazon.SimpleEmail.AmazonSimpleEmailServiceException ex)
            {
                // A service rejection, such as unknown keys, is logged to the console and reported
                // with a fixed message. The exception text is not returned to the caller.
                Console.WriteLine($"[Error] {ex.ToString()}");
                // AWS SES specific error handling
                return ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult("SES AWS error");
            }
        }
        catch (Exception ex)
        {
            // Any other exception, for example one raised while building the client, is reported
            // as INVALID_CONFIGURATION.
            Console.WriteLine($"[Error] {ex.ToString()}");
            return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult();
        }
    }
    /// <summary>
    /// Each value is written only when it is non-blank. A missing or blank key leaves the stored
    /// value unchanged, so a setting cannot be cleared through this method. Values are stored via
    /// ToString, so a boolean true for the sandbox flag becomes "True". Nothing is validated before
    /// writing.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        if (configs == null) configs = new();

        string regionConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().Region;
        var region = configs.GetValueOrDefault(regionConfigurationKey)?.ToString();

        if (!string.IsNullOrWhiteSpace(region))
        {
            // Nothing in this method catches exceptions, so a failing store write throws to the
            // caller and leaves any later settings unwritten.
            _componentContext.Config.SetConfig(GetCode(), regionConfigurationKey, region).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        // Secret Access Key
        string secretKeyConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().SecretKey;
        var secretKey = configs.GetValueOrDefault(secretKeyConfigurationKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(secretKey))
        {
            // Both keys go to the secret store, while region, sandbox, identity and sender
            // settings go to the config store. Reads elsewhere must use the matching store.
            _componentContext.Config.SetSecret(GetCode(), secretKeyConfigurationKey, secretKey).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        // Access Key
        string accessKeyConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().AccessKey;
        var accessKey = configs.GetValueOrDefault(accessKeyConfigurationKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(accessKey))
        {
            _componentContext.Config.SetSecret(GetCode(), accessKeyConfigurationKey, accessKey).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        string isSesSandboxConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().Sandbox;
        var isSesSandbox = configs.GetValueOrDefault(isSesSandboxConfigurationKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(isSesSandbox))
        {
            _componentContext.Config.SetConfig(GetCode(), isSesSandboxConfigurationKey, isSesSandbox).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        string isSesVerifiesIdentitiesConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().VerifiesIdentities;
        var isSesVerifiesIdentities = configs.GetValueOrDefault(isSesVerifiesIdentitiesConfigurationKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(isSesVerifiesIdentities))
        {
            _componentContext.Config.SetConfig(GetCode(), isSesVerifiesIdentitiesConfigurationKey, isSesVerifiesIdentities).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        string fromNameConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().FromName;
        var fromName = configs.GetValueOrDefault(fromNameConfigurationKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(fromName))
        {
            _componentContext.Config.SetConfig(GetCode(), fromNameConfigurationKey, fromName).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        string fromEmailConfigurationKey = OBROVIKConfiguration.Get().Plugin().SESEmail().FromEmail;
        var fromEmail = configs.GetValueOrDefault(fromEmailConfigurationKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(fromEmail))
        {
            _componentContext.Config.SetConfig(GetCode(), fromEmailConfigurationKey, fromEmail).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }
    /// <summary>
    /// Performs no setup in any phase and ignores the context and user passed in. It returns
    /// COMPONENT_INSTALLED unless building that result throws.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }

    }

    /// <summary>
    /// Removes nothing: stored settings and secrets under this component's code stay in place after
    /// uninstall.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
        }
    }
}
