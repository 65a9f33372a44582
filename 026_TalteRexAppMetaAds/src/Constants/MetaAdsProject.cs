/*
 * Names the collections of the app, the columns its rows are read and written by, the settings
 * fields of a project with the secret-store key they live under, the old deployment-wide keys
 * mapped onto those fields, and how long an invite stays valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.MetaAds.Constants;

/// <summary>Collection names; each has a definition file named after it with ".json" added.</summary>
public static class MetaAdsCollections
{
    /// <summary>
    /// Each name is both a table name and the base name of its definition file. The uninstall list
    /// below is the exact reverse of the definition list, so a new collection goes into both, at
    /// mirrored positions.
    /// </summary>
    public const string Projects = "OBROVIK_APP_META_ADS_PROJECTS";
    public const string ProjectUsers = "OBROVIK_APP_META_ADS_PROJECT_USERS";
    public const string ProjectInvites = "OBROVIK_APP_META_ADS_PROJECT_INVITES";
    public const string AdAccounts = "OBROVIK_APP_META_ADS_AD_ACCOUNTS";
    public const string Campaigns = "OBROVIK_APP_META_ADS_CAMPAIGNS";
    public const string Insights = "OBROVIK_APP_META_ADS_INSIGHTS";
    public const string Reports = "OBROVIK_APP_META_ADS_REPORTS";
    public const string Leads = "OBROVIK_APP_META_ADS_LEADS";
    public const string AuditLog = "OBROVIK_APP_META_ADS_AUDIT_LOG";
    public const string PostMedia = "OBROVIK_APP_META_ADS_POST_MEDIA";
    public const string Posts = "OBROVIK_APP_META_ADS_POSTS";

    /// <summary>In dependency order: projects first.</summary>
    public static readonly IReadOnlyList<string> DefinitionFiles = new[]
    {
        Projects, ProjectUsers, ProjectInvites, AdAccounts, Campaigns, Insights, Reports, Leads, AuditLog, PostMedia, Posts,
    }.Select(name => name + ".json").ToList();

    /// <summary>Reverse dependency order: projects last.</summary>
    public static readonly IReadOnlyList<string> UninstallOrder = new[]
    {
        Posts, PostMedia, AuditLog, Leads, Reports, Insights, Campaigns, AdAccounts, ProjectInvites, ProjectUsers, Projects,
    };
}

/// <summary>Columns of the rows mirrored from Meta: ad accounts, campaigns and insights.</summary>
public static class MetaAdsMirrorFields
{
    /// <summary>
    /// These strings are the stored column names; changing one changes which column existing rows
    /// are read from.
    /// </summary>
    public const string Project = "Project";
    public const string MetaAccountId = "MetaAccountId";
    public const string MetaCampaignId = "MetaCampaignId";
    public const string MetaAdId = "MetaAdId";
    public const string MetaId = "MetaId";
    public const string Name = "Name";
    public const string Currency = "Currency";
    public const string Timezone = "Timezone";
    public const string LastSyncedAt = "LastSyncedAt";
    public const string LastSyncError = "LastSyncError";
    public const string Objective = "Objective";
    public const string Status = "Status";
    public const string MetaStatus = "MetaStatus";
    public const string Origin = "Origin";
    public const string BudgetType = "BudgetType";
    public const string BudgetMinorUnits = "BudgetMinorUnits";
    public const string StartAt = "StartAt";
    public const string EndAt = "EndAt";
    public const string Day = "Day";
    public const string Spend = "Spend";
    public const string Impressions = "Impressions";
    public const string Reach = "Reach";
    public const string Clicks = "Clicks";
    public const string LinkClicks = "LinkClicks";
    public const string LandingPageViews = "LandingPageViews";
    public const string Leads = "Leads";
    public const string Registrations = "Registrations";
}

/// <summary>Project and member tables with the columns a project is saved by.</summary>
public static class MetaAdsAppConstants
{
    /// <summary>
    /// Aliases of the collection names, so both constants always name the same table.
    /// </summary>
    public const string TABLE_PROJECTS = MetaAdsCollections.Projects;
    public const string TABLE_MEMBERS = MetaAdsCollections.ProjectUsers;
    public const string MODEL_ID = "Id";
    public const string PROJECT_NAME = "Name";
    public const string PROJECT_DESCRIPTION = "Description";
    public const string PROJECT_IS_ACTIVE = "IsActive";
    /// <summary>
    /// Has the same value as MetaAdsMirrorFields.Project, so member rows and mirrored rows use one
    /// column name for the owning project.
    /// </summary>
    public const string MEMBER_PROJECT = "Project";
    public const string MEMBER_USER = "User";
    public const string MEMBER_MANAGER = "IsManager";
}

/// <summary>The settings fields of a project; the two secrets are never sent back.</summary>
public static class MetaAdsProjectFields
{
    public const string AppId = "AppId";
    public const string AppSecret = "AppSecret";
    public const string SystemUserToken = "SystemUserToken";
    public const string AdAccountId = "AdAccountId";
    public const string PageId = "PageId";
    public const string IgAccountId = "IgAccountId";
    public const string PixelId = "PixelId";
    public const string GraphApiVersion = "GraphApiVersion";
    public const string ReportRecipients = "ReportRecipients";
    public const string ApproverEmails = "ApproverEmails";
    public const string MaxPostsPerDay = "MaxPostsPerDay";
    public const string AllowedTargets = "AllowedTargets";
    public const string QuietHours = "QuietHours";
    public const string PostingTimezone = "PostingTimezone";
    public const string AllowSelfApproval = "AllowSelfApproval";

    /// <summary>
    /// Ordinal comparison is case-sensitive, so only the exact field names count as secrets.
    /// </summary>
    public static readonly HashSet<string> Secrets = new(StringComparer.Ordinal) { AppSecret, SystemUserToken };

    /// <summary>
    /// Lists all 15 settings fields, including the two secrets.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        AppId, AppSecret, SystemUserToken, AdAccountId, PageId, IgAccountId, PixelId, GraphApiVersion,
        ReportRecipients, ApproverEmails, MaxPostsPerDay, AllowedTargets, QuietHours, PostingTimezone, AllowSelfApproval,
    };

    /// <summary>
    /// The four fields a project needs before it can talk to Meta; both secrets are among them.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredForMeta = new[] { AppId, AppSecret, SystemUserToken, AdAccountId };
}

public static class MetaAdsProjectSecret
{
    public const string KeyPrefix = "OBROVIK_APP_META_ADS_PROJECT_";

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, uppercased. For example, id
    /// 0f8fad5b-d9cb-469f-a165-70867728950e gives the prefix followed by
    /// 0F8FAD5BD9CB469FA16570867728950E, so each project has its own key.
    /// </summary>
    public static string KeyFor(Guid projectId) => KeyPrefix + projectId.ToString("N").ToUpperInvariant();
}

/// <summary>The deployment-wide keys of the installation before projects, onto the project fields.</summary>
public static class MetaAdsLegacyKeys
{
    /// <summary>
    /// Nine legacy keys are mapped. ApproverEmails, MaxPostsPerDay, AllowedTargets, QuietHours,
    /// PostingTimezone and AllowSelfApproval have no legacy source.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ToField = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [MetaAdsConfigKeys.MetaAppId] = MetaAdsProjectFields.AppId,
        [MetaAdsConfigKeys.MetaAppSecret] = MetaAdsProjectFields.AppSecret,
        [MetaAdsConfigKeys.MetaSystemUserToken] = MetaAdsProjectFields.SystemUserToken,
        [MetaAdsConfigKeys.MetaAdAccountId] = MetaAdsProjectFields.AdAccountId,
        [MetaAdsConfigKeys.MetaPageId] = MetaAdsProjectFields.PageId,
        [MetaAdsConfigKeys.MetaIgAccountId] = MetaAdsProjectFields.IgAccountId,
        [MetaAdsConfigKeys.MetaPixelId] = MetaAdsProjectFields.PixelId,
        [MetaAdsConfigKeys.GraphApiVersion] = MetaAdsProjectFields.GraphApiVersion,
        [MetaAdsConfigKeys.ReportRecipients] = MetaAdsProjectFields.ReportRecipients,
    };

    /// <summary>
    /// The legacy keys whose target fields are in MetaAdsProjectFields.Secrets, matched by exact
    /// case.
    /// </summary>
    public static readonly HashSet<string> Secrets = new(StringComparer.Ordinal)
    {
        MetaAdsConfigKeys.MetaAppSecret,
        MetaAdsConfigKeys.MetaSystemUserToken,
    };
}

public static class MetaAdsInvites
{
    /// <summary>
    /// Invites older than seven days are past their lifetime.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
}
