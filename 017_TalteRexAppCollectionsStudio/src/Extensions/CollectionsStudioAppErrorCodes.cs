/*
 * Defines this app's error codes as ErrorCode fields, reached through an extension on ErrorCodes
 * that returns a new instance per call and does not read its receiver.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Collections.Studio.Extensions
{
    public class CollectionsStudioAppErrorCodes
    {
        /// <summary>
        /// Code and Message carry the same identifier; this code has Type "Service", while the
        /// other one has Type "CollectionsStudio".
        /// </summary>
        public readonly ErrorCode OBROVIK_APP_COLLECTIONS_STUDIO_ERROR_GETTING_COLLECTION_LIST =
            new ErrorCode(null, null, null, null) { Code = "OBROVIK_APP_COLLECTIONS_STUDIO_ERROR_GETTING_COLLECTION_LIST", Message = "OBROVIK_APP_COLLECTIONS_STUDIO_ERROR_GETTING_COLLECTION_LIST", AdditionalErrorInformation = null, Type = "Service" };

        public readonly ErrorCode OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION =
            new ErrorCode(null, null, null, null) { Code = "OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION", Message = "OBROVIK_APP_COLLECTIONS_STUDIO_FAILED_TO_MODIFY_COLLECTION", AdditionalErrorInformation = null, Type = "CollectionsStudio" };
    }

    public static class CollectionsStudioAppErrorCodeExtension
    {
        public static CollectionsStudioAppErrorCodes CollectionsStudioApp(this ErrorCodes ec) => new();
    }
}
