/*
 * Names the key to create; it has the same type name as the Encryption namespace's model.
 */
namespace TalteRex.Abstractions.Providers.Crypto;

public class CreateKeyRequestModel
{
    public string KeyName { get; set; } = "";
}
