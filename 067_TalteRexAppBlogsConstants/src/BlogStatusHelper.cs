using System.Collections.Generic;

namespace TalteRex.App.Blogs.Constants;

public static class BlogStatusHelper
{
    /// <summary>
    /// All possible status values - single source of truth
    /// </summary>
    public static readonly List<string> AllStatuses = new()
    {
        "draft",
        "published",
        "archived",
        "scheduled",
        "under_review",
        "rejected",
        "private",
        "trash"
    };

    /// <summary>
    /// Statuses that are visible to the public
    /// </summary>
    public static readonly List<string> PublicStatuses = new()
    {
        "published"
    };

    /// <summary>
    /// Statuses that require edit permissions
    /// </summary>
    public static readonly List<string> EditableStatuses = new()
    {
        "draft",
        "under_review",
        "rejected",
        "scheduled"
    };

    /// <summary>
    /// Statuses that count as "active" blogs
    /// </summary>
    public static readonly List<string> ActiveStatuses = new()
    {
        "draft",
        "published",
        "scheduled",
        "under_review",
        "private"
    };

    /// <summary>
    /// Check if status is public
    /// </summary>
    public static bool IsPublic(string status) => PublicStatuses.Contains(status);

    /// <summary>
    /// Check if status requires edit permissions
    /// </summary>
    public static bool IsEditable(string status) => EditableStatuses.Contains(status);

    /// <summary>
    /// Check if status counts as active
    /// </summary>
    public static bool IsActive(string status) => ActiveStatuses.Contains(status);
}
