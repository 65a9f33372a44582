/*
 * Names the app's storage collections and fixes two orders over them: the order in which their
 * definition files are installed, and the reverse order in which the collections are removed. Each
 * name serves both as the collection name and, with ".json" added, as the name of its definition
 * file.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.AdsManager.Constants;

/// <summary>
/// App Database collection names. Each maps to a file under AppData/Definitions/Collections.
/// </summary>
public static class AdsManagerCollections
{
    /// <summary>
    /// Projects is first in DefinitionFiles and last in UninstallOrder, so it exists before every
    /// other collection is installed and outlives all of them on removal.
    /// </summary>
    public const string Projects = "OBROVIK_APP_ADS_MANAGER_PROJECTS";
    public const string ProjectUsers = "OBROVIK_APP_ADS_MANAGER_PROJECT_USERS";
    public const string Members = ProjectUsers;
    public const string ProjectInvites = "OBROVIK_APP_ADS_MANAGER_PROJECT_INVITES";
    public const string AdAccounts = "OBROVIK_APP_ADS_MANAGER_AD_ACCOUNTS";
    public const string Assets = "OBROVIK_APP_ADS_MANAGER_ASSETS";
    public const string Campaigns = "OBROVIK_APP_ADS_MANAGER_CAMPAIGNS";
    public const string AdSets = "OBROVIK_APP_ADS_MANAGER_AD_SETS";
    public const string Ads = "OBROVIK_APP_ADS_MANAGER_ADS";
    public const string Approvals = "OBROVIK_APP_ADS_MANAGER_APPROVALS";
    public const string Insights = "OBROVIK_APP_ADS_MANAGER_INSIGHTS";
    public const string Reports = "OBROVIK_APP_ADS_MANAGER_REPORTS";
    public const string AlertRules = "OBROVIK_APP_ADS_MANAGER_ALERT_RULES";
    public const string AuditLog = "OBROVIK_APP_ADS_MANAGER_AUDIT_LOG";
    public const string Posts = "OBROVIK_APP_ADS_MANAGER_POSTS";
    /// <summary>
    /// Although declared after Posts, PostMedia is installed before Posts and removed after it; any
    /// new collection must be added to both lists, mirrored.
    /// </summary>
    public const string PostMedia = "OBROVIK_APP_ADS_MANAGER_POST_MEDIA";

    /// <summary>
    /// All definition file names, in dependency order. The processor models
    /// required files by type-name, and must not hit
    /// "Collection definition model not found" for files that are merely
    /// referenced by a key.
    /// </summary>
    public static readonly IReadOnlyList<string> DefinitionFiles = new[]
        {
            Projects,
            ProjectUsers,
            ProjectInvites,
            AdAccounts,
            Assets,
            Campaigns,
            AdSets,
            Ads,
            Approvals,
            Insights,
            Reports,
            AlertRules,
            AuditLog,
            PostMedia,
            Posts,
        }
        .Select(name => name + ".json")
        .ToList();

    /// <summary>Reverse dependency order so references are removed cleanly.</summary>
    public static readonly IReadOnlyList<string> UninstallOrder = new[]
    {
        Posts,
        PostMedia,
        AuditLog,
        AlertRules,
        Reports,
        Insights,
        Approvals,
        Ads,
        AdSets,
        Campaigns,
        Assets,
        AdAccounts,
        ProjectInvites,
        ProjectUsers,
        Projects,
    };

}
