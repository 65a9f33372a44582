/*
 * Names the key to create; a class of the same name exists in the Crypto namespace.
 */
namespace TalteRex.Abstractions.Providers.Encryption;

public class CreateKeyRequestModel
{
    public string KeyName { get; set; } = "";
}
