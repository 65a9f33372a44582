/*
 * Holds the ids, app secret, token and Graph API version a call needs. It reports which named
 * settings are blank and normalizes ad account ids to the act_ form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.AdsManager.Meta
{
    /// <summary>
    /// The credentials a Graph API call needs.
    /// </summary>
    public sealed class MetaCredentials
    {
        public string AppId { get; init; } = "";
        public string AppSecret { get; init; } = "";
        public string Token { get; init; } = "";
        public string AdAccountId { get; init; } = "";
        public string PageId { get; init; } = "";
        public string IgAccountId { get; init; } = "";
        public string PixelId { get; init; } = "";
        public string Version { get; init; } = "v26.0";

        /// <summary>
        /// Looks up each requested name and keeps those whose value is null or blank. The name
        /// SystemUserToken maps to Token. Any unknown name maps to a non-blank placeholder, so it
        /// is never reported as missing.
        /// </summary>
        public List<string> Missing(IEnumerable<string> keys)
        {
            return keys.Where(key => string.IsNullOrWhiteSpace(key switch
            {
                "AppId" => AppId,
                "AppSecret" => AppSecret,
                "SystemUserToken" => Token,
                "AdAccountId" => AdAccountId,
                "PageId" => PageId,
                "IgAccountId" => IgAccountId,
                "PixelId" => PixelId,
                _ => "set",
            })).ToList();
        }

        /// <summary>One place that enforces the act_ prefix rule.</summary>
        public static string NormalizeAdAccountId(string? value)
        {
            // For example, " ACT_123 " is trimmed and becomes act_123, and 123 also becomes
            // act_123. A null or blank value gives an empty string, not a bare prefix.
            var trimmed = (value ?? "").Trim();
            if (trimmed.Length == 0) return "";
            return trimmed.StartsWith("act_", StringComparison.OrdinalIgnoreCase)
                ? "act_" + trimmed.Substring(4)
                : "act_" + trimmed;
        }
    }
}
