/*
 * Checks the hash, encryption, key store and secrets providers on the shared host by calling their
 * actions as root and comparing codes or the text in Data. Key names and component codes carry a
 * random Guid, so each run works on its own entries. Two tests look beyond the action results: the
 * legacy hash is computed locally with SHA-512, and the secrets table is read directly from
 * PostgreSQL to see what is actually stored.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.Security;

[Collection(HostCollection.Name)]
public class SecurityProviderTests(HostFixture host)
{
    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    /// <summary>
    /// Data as a string, which is the hash, cipher text, decrypted text or secret value depending
    /// on the action.
    /// </summary>
    private static string Text(JsonElement result) => result.GetProperty("Data").GetString();

    [Fact]
    public async Task Hash_validates_the_right_text_refuses_a_wrong_one_and_still_reads_old_sha512_hashes()
    {
        // New hashes begin with $pbkdf2-sha256$, which names their scheme.
        var hashed = await host.RunAsRoot("OBROVIK_PROVIDER_HASH_HASH", new { Text = "pass-word" });
        Assert.StartsWith("$pbkdf2-sha256$", Text(hashed));

        var right = await host.RunAsRoot("OBROVIK_PROVIDER_HASH_VALIDATE", new { Text = "pass-word", Hash = Text(hashed) });
        var wrong = await host.RunAsRoot("OBROVIK_PROVIDER_HASH_VALIDATE", new { Text = "pass-wort", Hash = Text(hashed) });
        // A legacy hash is the base64 of SHA-512 over the UTF-8 bytes, with no prefix; validation
        // still accepts it for the right text.
        string legacy = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes("pass-word")));
        var old = await host.RunAsRoot("OBROVIK_PROVIDER_HASH_VALIDATE", new { Text = "pass-word", Hash = legacy });

        Assert.Equal("HASH_VALIDATED", Code(right));
        // A text one letter off is refused.
        Assert.Equal("INVALID_HASH", Code(wrong));
        Assert.Equal("HASH_VALIDATED", Code(old));
    }

    [Fact]
    public async Task Encrypt_creates_its_key_and_decrypt_gives_the_text_back_but_not_under_a_missing_key()
    {
        string key = "test-" + Guid.NewGuid().ToString("N");
        // CreateIfNotExist lets the first encryption create the named key, and the cipher text
        // differs from the plain text.
        var encrypted = await host.RunAsRoot("OBROVIK_PROVIDER_ENCRYPTION_ENCRYPT", new { Text = "plain text", KeyName = key, CreateIfNotExist = true });
        Assert.Equal("DATA_ENCRYPTED", Code(encrypted));
        Assert.NotEqual("plain text", Text(encrypted));

        var decrypted = await host.RunAsRoot("OBROVIK_PROVIDER_ENCRYPTION_DECRYPT", new { EncryptedText = Text(encrypted), KeyName = key });
        // Decrypting under a key name that was never created is refused with KEY_NOT_FOUND.
        var missing = await host.RunAsRoot("OBROVIK_PROVIDER_ENCRYPTION_DECRYPT", new { EncryptedText = Text(encrypted), KeyName = key + "-none" });

        Assert.Equal("plain text", Text(decrypted));
        Assert.Equal("KEY_NOT_FOUND", Code(missing));
    }

    [Fact]
    public async Task Rotate_key_keeps_a_new_key_under_the_name_that_round_trips_but_not_for_an_unknown_name()
    {
        string key = "test-" + Guid.NewGuid().ToString("N");
        // Encrypting once with CreateIfNotExist creates the key, so there is a payload to compare
        // before rotation.
        await host.RunAsRoot("OBROVIK_PROVIDER_ENCRYPTION_ENCRYPT", new { Text = "first", KeyName = key, CreateIfNotExist = true });
        // Reads the key's stored payload through the key store, by the same name the encryption
        // provider uses.
        async Task<string> Payload() => (await host.RunAsRoot("OBROVIK_PROVIDER_KEY_STORE_GET_KEY", new { Name = key })).GetProperty("Data").GetProperty("Payload").GetString();
        string before = await Payload();

        // Rotation answers KEY_CREATED and leaves a different payload under the same name, and
        // text encrypted afterwards still round-trips.
        Assert.Equal("KEY_CREATED", Code(await host.RunAsRoot("OBROVIK_PROVIDER_ENCRYPTION_ROTATE_KEY", new { KeyName = key })));
        Assert.NotEqual(before, await Payload());
        var encrypted = await host.RunAsRoot("OBROVIK_PROVIDER_ENCRYPTION_ENCRYPT", new { Text = "rotated", KeyName = key });
        Assert.Equal("rotated", Text(await host.RunAsRoot("OBROVIK_PROVIDER_ENCRYPTION_DECRYPT", new { EncryptedText = Text(encrypted), KeyName = key })));

        // Rotating a name with no key is refused instead of creating one.
        Assert.Equal("KEY_NOT_FOUND", Code(await host.RunAsRoot("OBROVIK_PROVIDER_ENCRYPTION_ROTATE_KEY", new { KeyName = key + "-none" })));
    }

    [Fact]
    public async Task Key_store_saves_gets_lists_and_deletes_a_key()
    {
        string name = "test-" + Guid.NewGuid().ToString("N");
        Assert.Equal("KEY_SAVED", Code(await host.RunAsRoot("OBROVIK_PROVIDER_KEY_STORE_SAVE_KEY", new { Name = name, Type = "T", Payload = "first" })));
        // A second save under the same name replaces the payload, so the read-back gives second.
        Assert.Equal("KEY_SAVED", Code(await host.RunAsRoot("OBROVIK_PROVIDER_KEY_STORE_SAVE_KEY", new { Name = name, Type = "T", Payload = "second" })));

        var got = await host.RunAsRoot("OBROVIK_PROVIDER_KEY_STORE_GET_KEY", new { Name = name });
        Assert.Equal("second", got.GetProperty("Data").GetProperty("Payload").GetString());

        var listed = (await host.RunAsRoot("OBROVIK_PROVIDER_KEY_STORE_LIST_KEYS", new { })).GetProperty("Data").EnumerateArray()
            .Where(k => k.GetProperty("Name").GetString() == name).ToList();
        // After two saves the name is listed once, and the listed entry has no Payload property.
        Assert.Single(listed);
        Assert.False(listed[0].TryGetProperty("Payload", out _));

        Assert.Equal("KEY_DELETED", Code(await host.RunAsRoot("OBROVIK_PROVIDER_KEY_STORE_DELETE_KEY", new { Name = name })));
        // After deletion the key can no longer be read.
        Assert.Equal("KEY_NOT_FOUND", Code(await host.RunAsRoot("OBROVIK_PROVIDER_KEY_STORE_GET_KEY", new { Name = name })));
    }

    [Fact]
    public async Task Secrets_are_set_read_by_key_and_by_code_and_deleted()
    {
        // A random component code keeps these secrets apart from any others on the host.
        string code = "OBROVIK_APP_TEST_" + Guid.NewGuid().ToString("N");
        Assert.True((await host.RunAsRoot("OBROVIK_PROVIDER_SECRETS_SET_SECRET", new { ComponentCode = code, Key = "API_KEY", Value = "v1" })).GetProperty("Success").GetBoolean());
        Assert.True((await host.RunAsRoot("OBROVIK_PROVIDER_SECRETS_SET_SECRET", new { ComponentCode = code, Key = "OTHER", Value = "v2" })).GetProperty("Success").GetBoolean());

        Assert.Equal("v1", Text(await host.RunAsRoot("OBROVIK_PROVIDER_SECRETS_GET_SECRET", new { ComponentCode = code, Key = "API_KEY" })));
        var byCode = (await host.RunAsRoot("OBROVIK_PROVIDER_SECRETS_GET_SECRETS_BY_CODE", new { ComponentCode = code })).GetProperty("Data");
        // Reading by code returns one object keyed by secret key.
        Assert.Equal("v2", byCode.GetProperty("OTHER").GetString());

        await using (var connection = new NpgsqlConnection(host.ConnectionString))
        {
            await connection.OpenAsync();
            // Reads the raw value from the database plugin's table; it differs from v2, so the
            // value is not stored as it was given.
            await using var stored = new NpgsqlCommand("SELECT \"Value\" FROM system.\"OBROVIK_PLUGIN_SECRETS_DATABASE_SECRETS\" WHERE \"ComponentCode\" = @code AND \"Key\" = 'OTHER'", connection);
            stored.Parameters.AddWithValue("code", code);
            Assert.NotEqual("v2", (string)await stored.ExecuteScalarAsync());
        }

        Assert.True((await host.RunAsRoot("OBROVIK_PROVIDER_SECRETS_DELETE_SECRET", new { ComponentCode = code, Key = "API_KEY" })).GetProperty("Success").GetBoolean());
        // Once deleted, the secret can no longer be read.
        Assert.False((await host.RunAsRoot("OBROVIK_PROVIDER_SECRETS_GET_SECRET", new { ComponentCode = code, Key = "API_KEY" })).GetProperty("Success").GetBoolean());
    }
}
