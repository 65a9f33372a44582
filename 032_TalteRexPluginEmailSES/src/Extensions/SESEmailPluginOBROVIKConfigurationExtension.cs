/*
 * Holds the eight setting names of the SES email plugin and hands them out through a SESEmail()
 * extension on PluginOBROVIKConfiguration. SESEmailPluginHelper reads its keys that way before
 * looking them up.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Email.SES.Extensions;

public class SESEmailPluginOBROVIKConfiguration
{
    // Region and sender settings go to the config store, both keys to the secret store.
    public string Region = "OBROVIK_PLUGIN_EMAIL_SES_REGION";
    public string AccessKey = "OBROVIK_PLUGIN_EMAIL_SES_ACCESS_KEY";
    public string SecretKey = "OBROVIK_PLUGIN_EMAIL_SES_SECRET_KEY";
    public string FromEmail = "OBROVIK_PLUGIN_EMAIL_SES_FROM_EMAIL";
    public string FromName = "OBROVIK_PLUGIN_EMAIL_SES_FROM_NAME";
    public string ConfigurationSet = "OBROVIK_PLUGIN_EMAIL_SES_CONFIGURATION_SET";
    public string Sandbox = "OBROVIK_PLUGIN_EMAIL_SES_SANDBOX";
    public string VerifiesIdentities = "OBROVIK_PLUGIN_EMAIL_SES_VERIFIES_IDENTITIES";
}

public static class SESEmailPluginOBROVIKConfigurationExtension
{
    /// <summary>
    /// The receiver is discarded; every call yields a new instance holding the same key strings.
    /// </summary>
    public static SESEmailPluginOBROVIKConfiguration SESEmail(this PluginOBROVIKConfiguration _)
    {
        return new SESEmailPluginOBROVIKConfiguration();
    }
}
