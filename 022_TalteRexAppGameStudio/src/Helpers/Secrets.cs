/*
 * Creates random client keys and device tokens with fixed prefixes, hashes them and gives a short
 * prefix for display.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TalteRex.App.GameStudio.Helpers
{
    public static class Secrets
    {
        public const string ClientKeyPrefix = "gsk_";
        public const string DeviceTokenPrefix = "gsd_";

        public static string NewClientKey() => ClientKeyPrefix + Random32();
        public static string NewDeviceToken() => DeviceTokenPrefix + Random32();

        /// <summary>
        /// Input is trimmed first, so a key pasted with surrounding spaces hashes the same.
        /// </summary>
        public static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret.Trim()))).ToLowerInvariant();

        public static string DisplayPrefix(string secret) => secret.Length <= 12 ? secret : secret[..12];

        /// <summary>
        /// 32 bytes encode to 43 URL-safe Base64 characters once the padding is dropped.
        /// </summary>
        private static string Random32() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
