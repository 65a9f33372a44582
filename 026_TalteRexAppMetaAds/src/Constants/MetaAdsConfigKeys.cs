/*
 * Constants name the settings an advertising add-on reads, all sharing one prefix, and three
 * collections are built from them: a case-sensitive set of secrets, the ordered list of every key,
 * and the subset needed to connect to the ad platform. Nothing links the collections to the
 * constants, so a new key must be added to the full list by hand, and also to the secret set if
 * its value is sensitive.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.App.MetaAds.Constants;

public static class MetaAdsConfigKeys
{
    // ── Section keys (OBROVIK_APP_{APP_ID}_ENTRY) ──────────────────────────
    public const string MetaAppId = "OBROVIK_APP_META_ADS_META_APP_ID";
    /// <summary>
    /// Both a secret and required for the ad platform, as is the system user token below.
    /// </summary>
    public const string MetaAppSecret = "OBROVIK_APP_META_ADS_META_APP_SECRET";
    public const string MetaSystemUserToken = "OBROVIK_APP_META_ADS_META_SYSTEM_USER_TOKEN";
    public const string MetaAdAccountId = "OBROVIK_APP_META_ADS_META_AD_ACCOUNT_ID";
    public const string MetaPageId = "OBROVIK_APP_META_ADS_META_PAGE_ID";
    public const string MetaIgAccountId = "OBROVIK_APP_META_ADS_META_IG_ACCOUNT_ID";
    public const string MetaPixelId = "OBROVIK_APP_META_ADS_META_PIXEL_ID";
    /// <summary>
    /// A secret, but not in the set required for the ad platform.
    /// </summary>
    public const string AnthropicApiKey = "OBROVIK_APP_META_ADS_ANTHROPIC_API_KEY";
    public const string TokenEncryptionKey = "OBROVIK_APP_META_ADS_TOKEN_ENCRYPTION_KEY";
    public const string GraphApiVersion = "OBROVIK_APP_META_ADS_GRAPH_API_VERSION";
    public const string ClaudeModel = "OBROVIK_APP_META_ADS_CLAUDE_MODEL";
    public const string ReportRecipients = "OBROVIK_APP_META_ADS_REPORT_RECIPIENTS";

    // ── Secret keys ─────────────────────────────────────────────────────
    /// <summary>
    /// Keys stored as secrets — values must never appear in log lines or API responses.
    /// </summary>
    public static readonly HashSet<string> Secrets = new(StringComparer.Ordinal)
    {
        MetaAppSecret,
        MetaSystemUserToken,
        AnthropicApiKey,
        TokenEncryptionKey
    };

    // ── All known keys ──────────────────────────────────────────────────
    public static readonly IReadOnlyList<string> All = new[]
    {
        MetaAppId, MetaAppSecret, MetaSystemUserToken, MetaAdAccountId,
        MetaPageId, MetaIgAccountId, MetaPixelId, AnthropicApiKey,
        TokenEncryptionKey, GraphApiVersion, ClaudeModel, ReportRecipients
    };

    // ── Required sets ───────────────────────────────────────────────────
    public static readonly IReadOnlyList<string> RequiredForMeta = new[]
    {
        MetaAppId, MetaAppSecret, MetaSystemUserToken, MetaAdAccountId
    };
}
