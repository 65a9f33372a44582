/*
 * Lists this app's action identifiers as string fields and exposes them through an extension on
 * AppActions, so a caller can write actions.CollectionsStudio().CreateCollection. Each call builds
 * a fresh instance, so the receiver is never read and the values are always the field
 * initializers. The fifteen field names match the ICollectionsStudioApp method names one for one.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Collections.Studio.Extensions
{
    public class CollectionsStudioAppActions
    {
        /// <summary>
        /// These are instance fields, not constants, so a value changed on one instance does not
        /// carry over to the instances later calls return.
        /// </summary>
        public string GetCollectionsInformation = "OBROVIK_APP_COLLECTIONS_STUDIO_GET_COLLECTIONS_INFORMATION";
        public string GetCollectionAttributes = "OBROVIK_APP_COLLECTIONS_STUDIO_GET_COLLECTION_ATTRIBUTES";
        public string CreateCollection = "OBROVIK_APP_COLLECTIONS_STUDIO_CREATE_COLLECTION";
        public string GetCollectionDefinition = "OBROVIK_APP_COLLECTIONS_STUDIO_GET_COLLECTION_DEFINITION";
        public string CreateCollectionUsingDefinitionFile = "OBROVIK_APP_COLLECTIONS_STUDIO_CREATE_COLLECTION_USING_DEFINITION_FILE";
        public string AddAttribute = "OBROVIK_APP_COLLECTIONS_STUDIO_ADD_ATTRIBUTE";
        public string DeleteAttribute = "OBROVIK_APP_COLLECTIONS_STUDIO_DELETE_ATTRIBUTE";
        public string DeleteCollection = "OBROVIK_APP_COLLECTIONS_STUDIO_DELETE_COLLECTION";
        public string ModifyCollection = "OBROVIK_APP_COLLECTIONS_STUDIO_MODIFY_COLLECTION";
        public string GetForeignCollections = "OBROVIK_APP_COLLECTIONS_STUDIO_GET_FOREIGN_COLLECTIONS";
        public string GetI18n = "OBROVIK_APP_COLLECTIONS_STUDIO_GET_I18N";
        public string ListBindings = "OBROVIK_APP_COLLECTIONS_STUDIO_LIST_BINDINGS";
        public string CreateBinding = "OBROVIK_APP_COLLECTIONS_STUDIO_CREATE_BINDING";
        public string ListConnectionStrings = "OBROVIK_APP_COLLECTIONS_STUDIO_LIST_CONNECTION_STRINGS";
        public string CreateConnectionString = "OBROVIK_APP_COLLECTIONS_STUDIO_CREATE_CONNECTION_STRING";
    }

    public static class CollectionsStudioAppActionsExtension
    {
        public static CollectionsStudioAppActions CollectionsStudio(this AppActions ev) => new();
    }
}
