/*
 * One-time recovery codes handed out when two-factor sign-in is set up, for use when the
 * authenticator is lost. Only their hashes are stored.
 */
using System.Security.Cryptography;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

public static class RecoveryCodes
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Ten codes of the form XXXXX-XXXXX, without easily confused characters.</summary>
    public static List<string> Generate(int count = 10)
    {
        var codes = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            var chars = Enumerable.Range(0, 10).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray();
            codes.Add(new string(chars, 0, 5) + "-" + new string(chars, 5, 5));
        }
        return codes;
    }
}
