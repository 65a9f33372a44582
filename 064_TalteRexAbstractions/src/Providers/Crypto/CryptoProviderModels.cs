/*
 * Defines the request bodies for encrypting, decrypting, creating keys, hashing and validating
 * hashes. It also defines a payload type that pairs a string map with a type tag and a creation
 * time.
 */
namespace TalteRex.Abstractions.Providers.Crypto;

public class EncryptRequestModel
{
    public string? Plugin { get; set; }
    public string Text { get; set; } = "";
    public string KeyName { get; set; } = "";
    /// <summary>
    /// Nullable but defaulting to false, so it is null only when a caller sets it to null
    /// explicitly.
    /// </summary>
    public bool? CreateIfNotExist { get; set; } = false;
    public Dictionary<string, object?> Options { get; set; } = new Dictionary<string, object?>();
}

public class DecryptRequestModel
{
    public string? Plugin { get; set; }
    public string EncryptedText { get; set; } = "";
    public string KeyName { get; set; } = "";
}

public class CreateKeyRequestModel
{
    public string KeyName { get; set; } = "";
}

public class HashRequestModel
{
    public string? Plugin { get; set; }
    public string Text { get; set; } = "";
    public Dictionary<string, object?> Options { get; set; } = new Dictionary<string, object?>();
}

public class HashValidateRequestModel
{
    public string? Plugin { get; set; }
    /// <summary>
    /// Unlike Options on EncryptRequestModel and HashRequestModel, this one has no initializer and
    /// stays null unless set.
    /// </summary>
    public Dictionary<string, object?>? Options { get; set; }
    public string Text { get; set; } = "";
    public string Hash { get; set; } = "";
}

public class CryptoPayload
{
    public Dictionary<string, string> Data { get; set; } = new();
    public string Type { get; set; } = "";
    /// <summary>
    /// Stamped with the UTC clock once, when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
