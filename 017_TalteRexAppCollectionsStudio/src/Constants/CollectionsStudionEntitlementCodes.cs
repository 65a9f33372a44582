/*
 * Holds one compile-time constant, the entitlement code DatabaseMaxCollection.
 */
namespace TalteRex.App.Collections.Studio.Constants
{
    public class CollectionsStudionEntitlementCodes
    {
        public const string DatabaseMaxCollection = "OBROVIK_DATABASE_MAX_COLLECTIONS";
    }
}
