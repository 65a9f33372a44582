namespace TalteRex.Tests.Email;

/// <summary>
/// The host for the Dorravel email plugin, which reaches the hosted email service only at
/// OBROVIK_API_BASE_URL: the email parts, with the Dorravel plugin as the only email plugin.
/// </summary>
public sealed class HostedEmailFixture : InstanceApiHostFixture
{
    protected override string DatabaseName => "talterex_tests_email";

    protected override string[] Components =>
        ["apps/OBROVIK_APP_EMAIL_STUDIO", "providers/OBROVIK_PROVIDER_EMAIL", "plugins/OBROVIK_PLUGIN_EMAIL_DORRAVEL"];

    protected override Dictionary<string, object> Configs(string stubUrl) =>
        new(HostFixture.SetupConfigs) { ["OBROVIK_PROVIDER_EMAIL_DEFAULT_PLUGIN"] = "OBROVIK_PLUGIN_EMAIL_DORRAVEL" };
}
