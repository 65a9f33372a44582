/*
 * Describes a listed provider by plugin code, name, logo URL and a default flag; its strings
 * default to empty.
 */
namespace TalteRex.Abstractions.Providers.External.Auth;

public class ExternalAuthProviderInfoModel
{
    public string PluginCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string LogoUrl { get; set; } = "";
    public bool IsDefault { get; set; }
}
