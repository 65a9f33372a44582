/*
 * Time-based one-time passwords (RFC 6238: SHA-1, six digits, 30-second steps) for two-factor
 * sign-in. The secret travels as Base32 text; the code arithmetic is Otp.NET's.
 */
namespace TalteRex.Plugin.Authentication.Identity.Helpers;

public static class Totp
{
    /// <summary>A fresh 160-bit secret.</summary>
    public static byte[] GenerateSecret() => OtpNet.KeyGeneration.GenerateRandomKey(20);

    public static string Base32Encode(byte[] secret) => OtpNet.Base32Encoding.ToString(secret);

    public static byte[] Base32Decode(string secret) => OtpNet.Base32Encoding.ToBytes(secret.Trim().Replace(" ", ""));

    /// <summary>
    /// True when the code matches the current step or one of the window steps before and after
    /// it, which absorbs clock drift between server and authenticator.
    /// </summary>
    public static bool ValidateCode(byte[] secret, string code, int window = 1)
    {
        string digits = (code ?? "").Replace(" ", "").Trim();
        if (digits.Length != 6 || !digits.All(char.IsDigit))
        {
            return false;
        }
        return new OtpNet.Totp(secret).VerifyTotp(digits, out _, new OtpNet.VerificationWindow(window, window));
    }

    /// <summary>The otpauth:// link an authenticator app reads from a QR code.</summary>
    public static string BuildOtpAuthUri(string issuer, string account, byte[] secret)
    {
        string label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account ?? "");
        return $"otpauth://totp/{label}?secret={Base32Encode(secret)}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits=6&period=30";
    }
}
