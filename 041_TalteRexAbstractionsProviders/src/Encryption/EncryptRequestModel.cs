/*
 * Request to encrypt text under a named key.
 */
namespace TalteRex.Abstractions.Providers.Encryption;

public class EncryptRequestModel
{
    public string? Plugin { get; set; }
    public string Text { get; set; } = "";
    public string KeyName { get; set; } = "";
    /// <summary>
    /// Nullable though it defaults to false, so a null must be resolved before passing it to the
    /// plugin's bool parameter.
    /// </summary>
    public bool? CreateIfNotExist { get; set; } = false;
    public Dictionary<string, object> Options { get; set; } = new Dictionary<string, object>();
}
