/*
 * Defines this app's success codes as SuccessCode fields, reached through an extension on
 * SuccessCodes that returns a new instance per call and ignores its receiver. Each code is built
 * with four null constructor arguments, and then the initializer sets its properties, with Code
 * equal to Message and Type set to CollectionsStudio for every one.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Collections.Studio.Extensions
{
    public class CollectionsStudioAppSuccessCodes
    {
        /// <summary>
        /// Unlike the others, this code has no app-specific prefix, so its identifier is just
        /// DATA_LOADED.
        /// </summary>
        public readonly SuccessCode DATA_LOADED =
            new SuccessCode(null, null, null, null) { Code = "DATA_LOADED", Message = "DATA_LOADED", AdditionalSuccessInformation = null, Type = "CollectionsStudio" };

        public readonly SuccessCode OBROVIK_APP_COLLECTIONS_STUDIO_COLLECTION_INFOMATION_MODIFIED =
            new SuccessCode(null, null, null, null) { Code = "OBROVIK_APP_COLLECTIONS_STUDIO_COLLECTION_INFOMATION_MODIFIED", Message = "OBROVIK_APP_COLLECTIONS_STUDIO_COLLECTION_INFOMATION_MODIFIED", AdditionalSuccessInformation = null, Type = "CollectionsStudio" };

        public readonly SuccessCode OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRING_CREATED =
            new SuccessCode(null, null, null, null) { Code = "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRING_CREATED", Message = "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRING_CREATED", AdditionalSuccessInformation = null, Type = "CollectionsStudio" };

        public readonly SuccessCode OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS_LOADED =
            new SuccessCode(null, null, null, null) { Code = "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS_LOADED", Message = "OBROVIK_APP_COLLECTIONS_STUDIO_CONNECTION_STRINGS_LOADED", AdditionalSuccessInformation = null, Type = "CollectionsStudio" };
    }

    public static class CollectionsStudioAppSuccessCodeExtension
    {
        public static CollectionsStudioAppSuccessCodes CollectionsStudioApp(this SuccessCodes sc) => new();
    }
}
