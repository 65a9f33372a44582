using TalteRex.Abstractions.Core;
using TalteRex.Plugin.Email.SES.Extensions;
using Amazon;
using Amazon.Runtime;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;

namespace TalteRex.Plugin.Email.SES.Helpers;

public static class SESEmailPluginHelper
{
    /// <summary>
    /// An address counts as approved unless the account is in the SES sandbox or identity checks
    /// are switched on; then it, or its domain, must be a verified identity in the stored region.
    /// </summary>
    public static bool CheckEmailVerificationStatus(string email, IComponentContext componentContext)
    {
        const string code = "OBROVIK_PLUGIN_EMAIL_SES";
        var keys = OBROVIKConfiguration.Get().Plugin().SESEmail();

        bool IsOn(string key) => bool.TryParse(componentContext.Config.GetConfig(code, key).ConfigureAwait(false).GetAwaiter().GetResult()?.ToString(), out bool on) && on;
        if (!IsOn(keys.Sandbox) && !IsOn(keys.VerifiesIdentities)) return true;

        string region = componentContext.Config.GetConfig(code, keys.Region).ConfigureAwait(false).GetAwaiter().GetResult() as string;
        string accessKey = componentContext.Config.GetSecret(code, keys.AccessKey).ConfigureAwait(false).GetAwaiter().GetResult();
        string secretKey = componentContext.Config.GetSecret(code, keys.SecretKey).ConfigureAwait(false).GetAwaiter().GetResult();

        using var client = new AmazonSimpleEmailServiceClient(new BasicAWSCredentials(accessKey, secretKey), RegionEndpoint.GetBySystemName(region));
        var response = client.GetIdentityVerificationAttributesAsync(new GetIdentityVerificationAttributesRequest
        {
            Identities = [email, email[(email.LastIndexOf('@') + 1)..]]
        }).ConfigureAwait(false).GetAwaiter().GetResult();

        return response.VerificationAttributes.Values.Any(a => a.VerificationStatus == VerificationStatus.Success);
    }
}
