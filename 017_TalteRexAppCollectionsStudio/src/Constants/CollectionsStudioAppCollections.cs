/*
 * Compile-time string constants, inlined into callers at build time, naming collection
 * information, internationalization, connection strings and the ShowAllRwCollections setting.
 */
namespace TalteRex.App.Collections.Studio.Constants
{
    public class CollectionsStudioAppCollections
    {
        public const string CollectionInformation = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION";
        public const string I18n = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N";
        public const string ShowAllRwCollections = "OBROVIK_APP_COLLECTIONS_STUDIO_SHOW_ALL_RW_COLLECTIONS";
        public const string ConnectionStrings = "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS";
    }
}
