/*
 * Carries a plugin code, a LinkMode flag, and the password and code that the plugin's Link method
 * takes.
 */
namespace TalteRex.Abstractions.Providers.External.Auth;

public class ExternalAuthLoginModel
{
    public string PluginCode { get; set; } = "";
    public bool LinkMode { get; set; }
    public string? Password { get; set; }
    public string? Code { get; set; }
}
