/*
 * String codes naming the delivery states a post can carry, written as upper-case literals.
 */
namespace TalteRex.App.MetaAds;

public static class DeliveryStatus
{
    public const string Pending = "PENDING";
    public const string Container = "CONTAINER";
    public const string Submitting = "SUBMITTING";
    public const string Published = "PUBLISHED";
    public const string Deleted = "DELETED";
}
