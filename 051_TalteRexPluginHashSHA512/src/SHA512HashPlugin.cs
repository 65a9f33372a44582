/*
 * Hashes text with PBKDF2-SHA256 and a fresh random salt, and checks text against either that
 * salted format or an older unsalted SHA-512 Base64 hash. Hash writes a self-describing string
 * holding the prefix, iteration count, salt and key. Validate chooses its path by that prefix, so
 * each check reads its parameters from the stored string rather than from the constants. Both
 * methods report outcomes as platform results instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Hash.SHA512.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Hash.SHA512;

/// <summary>
/// Represents the SHA512 Hash Plugin for Dorravel Workspace.
/// </summary>
public class SHA512HashPlugin : TalteRexPluginBase, IHashProviderPlugin
{
    /// <summary>
    /// Validate compares this marker ordinally and case-sensitively, so any other string goes to
    /// the legacy SHA-512 path.
    /// </summary>
    private const string Pbkdf2Prefix = "$pbkdf2-sha256$";
    /// <summary>
    /// The count is written into each hash, so changing it affects only new hashes; existing ones
    /// still verify with their stored count.
    /// </summary>
    private const int Pbkdf2Iterations = 210000;
    /// <summary>
    /// 16 salt bytes encode to 24 Base64 characters and 32 key bytes to 44, so a new hash is the
    /// prefix, 210000, a dollar sign, 24 characters, a dollar sign and 44 characters.
    /// </summary>
    private const int SaltSize = 16;
    private const int KeySize = 32;
    
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<SHA512HashPlugin> _logger;
    private readonly IComponentContext _componentContext;
    
    /// <inheritdoc />
    public override string GetCode()
    {
        return "OBROVIK_PLUGIN_HASH_SHA512";
    }

    /// <inheritdoc />
    public override string GetProvider()
    {
        return "OBROVIK_PROVIDER_HASH";
    }

    /// <inheritdoc />
    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <inheritdoc />
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <inheritdoc />
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <inheritdoc />
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
        }
    }    
    
    /// <summary>
    /// Instantiates a new instance of the <see cref="SHA512HashPlugin"/> class.
    /// </summary>
    /// <param name="componentContext">The component context provided by Dorravel Workspace. Required via factory method.</param>
    /// <param name="httpContextAccessor">Service that provides access to the current HTTP context. This is used to obtain information about the current request.</param>
    /// <param name="logger">Logger for this plugin. This is used to log messages related to the plugin's operation.</param>
    public SHA512HashPlugin(IComponentContext componentContext,
        IHttpContextAccessor httpContextAccessor, 
        ILogger<SHA512HashPlugin> logger)
    {
        _logger = logger;
        // A missing context fails construction at once; the other two dependencies are stored as
        // given.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SHA512HashPlugin");

        _httpContextAccessor = httpContextAccessor;
    }
    
    /// <summary>
    /// Generates a PBKDF2-SHA256 hash of the provided text with a securely generated random salt.
    /// </summary>
    /// <param name="text">The text to be hashed.</param>
    /// <param name="options">Optional parameters for hashing. Not used by this implementation.</param>
    /// <returns>An APIResult containing the salted hash on success, or an error code if hashing fails.</returns>
    public APIResult Hash(string text, Dictionary<string, object>? options = null)
    {
        try
        {
            // A new salt per call makes two hashes of the same text differ, so Validate must
            // re-derive the key instead of comparing strings.
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var hash = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(text ?? string.Empty),
                salt,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA256,
                KeySize);

            // Base64 never contains a dollar sign, so ValidatePbkdf2 can split this back into
            // exactly three fields.
            var encoded = string.Concat(Pbkdf2Prefix, Pbkdf2Iterations.ToString(), "$", Convert.ToBase64String(salt), "$", Convert.ToBase64String(hash));
            return SuccessCodes.Get().Hash().HASH_CREATED.GetAPIResult(data: encoded);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
    
    /// <summary>
    /// Validates a text against its hash generated by this plugin.
    /// </summary>
    /// <param name="text">The original text to check.</param>
    /// <param name="hash">The hash to validate against.</param>
    /// <param name="options">Optional parameters for validation. Not used by this implementation.</param>
    /// <returns>An APIResult indicating whether the text and hash match. Returns an error code if there's an issue with input parameters or the validation process.</returns>
    public APIResult Validate(string text, string hash, Dictionary<string, object>? options = null)
    {
        try
        {
            // Null, empty or whitespace-only hashes get the same result and message as a mismatch.
            if (string.IsNullOrWhiteSpace(hash))
            {
                return ErrorCodes.Get().Hash().INVALID_HASH.GetAPIResult("Hash validation failed. The provided text does not match the hash.");
            }

            var result = hash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal)
                ? ValidatePbkdf2(text ?? string.Empty, hash)
                : ValidateLegacySha512(text ?? string.Empty, hash);

            return result
                ? SuccessCodes.Get().Hash().HASH_VALIDATED.GetAPIResult(data:$"Hash validation succeeded. The provided text matches the hash.")
                : ErrorCodes.Get().Hash().INVALID_HASH.GetAPIResult("Hash validation failed. The provided text does not match the hash.");
        }
        catch (Exception ex)
        {
            // Any exception, such as malformed Base64 in a prefixed hash, becomes INVALID_HASH
            // instead of being rethrown.
            Console.WriteLine($"[Error] {ex}");
            return ErrorCodes.Get().Hash().INVALID_HASH.GetAPIResult("Error occurred while validating hash");
        }
    }

    private static bool ValidatePbkdf2(string text, string encoded)
    {
        // For example, $pbkdf2-sha256$210000$salt$key splits into 210000, salt and key; a missing
        // or extra field, or a count that is not a positive integer, fails the check.
        var parts = encoded[Pbkdf2Prefix.Length..].Split('$');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations <= 0)
        {
            return false;
        }

        // Invalid Base64 throws FormatException here, which Validate reports as INVALID_HASH.
        var salt = Convert.FromBase64String(parts[1]);
        var expected = Convert.FromBase64String(parts[2]);
        // The stored count and key length are used, so hashes made with other counts or key sizes
        // still verify.
        var actual = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(text),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            expected.Length);

        // Timing does not depend on where the first differing byte is; arrays of different lengths
        // compare unequal.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static bool ValidateLegacySha512(string text, string hash)
    {
        // Backward compatibility: preserve support for legacy unsalted SHA-512 hashes.
        var hashInBytes = System.Security.Cryptography.SHA512.HashData(Encoding.UTF8.GetBytes(text));
        var hashInString = Convert.ToBase64String(hashInBytes);

        try
        {
            // A stored value that is valid Base64 is compared as bytes, so anything that does not
            // decode to the 64-byte digest gives false.
            var decodedProvidedHash = Convert.FromBase64String(hash);
            return CryptographicOperations.FixedTimeEquals(hashInBytes, decodedProvidedHash);
        }
        catch (FormatException)
        {
            // A stored value that is not valid Base64 is compared with the computed Base64 text,
            // ignoring letter case.
            return string.Equals(hashInString, hash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
