using TalteRex.Abstractions.Core;

namespace TalteRex.App.Collections.Studio.Extensions
{
    /// <summary>
    /// The key matches CollectionsStudioAppCollections.ShowAllRwCollections; keep the two strings
    /// equal if one changes.
    /// </summary>
    public class CollectionsStudioAppOBROVIKConfiguration
    {
        public string CollectionsStudioShowAllRwCollections = "OBROVIK_APP_COLLECTIONS_STUDIO_SHOW_ALL_RW_COLLECTIONS";
    }

    /// <summary>
    /// The AppOBROVIKConfiguration receiver is unused; a new instance is made on every call.
    /// </summary>
    public static class CollectionsStudioAppOBROVIKConfigurationExtension
    {
        public static CollectionsStudioAppOBROVIKConfiguration CollectionsStudio(this AppOBROVIKConfiguration ev) => new();
    }
}
