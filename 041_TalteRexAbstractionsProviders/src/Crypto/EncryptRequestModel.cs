/*
 * Request to encrypt text under a named key.
 */
namespace TalteRex.Abstractions.Providers.Crypto;

public class EncryptRequestModel
{
    public string? Plugin { get; set; }
    public string Text { get; set; } = "";
    public string KeyName { get; set; } = "";
    /// <summary>
    /// May be null, so the value must be resolved to true or false before it reaches the plugin's
    /// bool parameter.
    /// </summary>
    public bool? CreateIfNotExist { get; set; } = false;
    public Dictionary<string, object> Options { get; set; } = new Dictionary<string, object>();
}
