/*
 * Names the storage collections the app uses, one const string each, all sharing the same prefix.
 * Because the values are const, the text is copied into every assembly that reads them at compile
 * time. Changing one therefore needs those assemblies rebuilt. A changed value also points callers
 * at a different collection name, and each name must stay distinct.
 */
namespace TalteRex.App.Hourglass.Constants;

public class HourglassAppCollections
{
    public const string Projects = "OBROVIK_APP_HOURGLASS_PROJECTS";
    public const string UserProjects = "OBROVIK_APP_HOURGLASS_USER_PROJECTS";
    public const string WorkItems = "OBROVIK_APP_HOURGLASS_WORK_ITEMS";
    public const string Sprints = "OBROVIK_APP_HOURGLASS_SPRINTS";
    public const string WorkItemStatus = "OBROVIK_APP_HOURGLASS_WORK_ITEM_STATUS";
    public const string WorkItemPriorities = "OBROVIK_APP_HOURGLASS_WORK_ITEM_PRIORITIES";
    public const string WorkItemCategories = "OBROVIK_APP_HOURGLASS_WORK_ITEM_CATEGORIES";
    public const string WorkItemTypes = "OBROVIK_APP_HOURGLASS_WORK_ITEM_TYPES";
    public const string Comments = "OBROVIK_APP_HOURGLASS_COMMENTS";
    public const string WorkItemHistory = "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY";
    public const string WorkItemAttachments = "OBROVIK_APP_HOURGLASS_WORK_ITEM_ATTACHMENTS";
    public const string Timesheets = "OBROVIK_APP_HOURGLASS_TIMESHEETS";
    public const string WorkItemIndex = "OBROVIK_APP_HOURGLASS_WORK_ITEM_INDEX";
    public const string WorkItemLinkTypes = "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINK_TYPES";
    public const string WorkItemLinks = "OBROVIK_APP_HOURGLASS_WORK_ITEM_LINKS";
    public const string ProjectRepositories = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES";
}
