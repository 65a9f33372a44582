/*
 * Carries a plugin code plus the nullable code, ID token and state that match the plugin's
 * Authenticate parameters.
 */
namespace TalteRex.Abstractions.Providers.External.Auth;

public class ExternalAuthAuthenticateModel
{
    public string PluginCode { get; set; } = "";
    public string? Code { get; set; }
    public string? IdToken { get; set; }
    public string? State { get; set; }
}
