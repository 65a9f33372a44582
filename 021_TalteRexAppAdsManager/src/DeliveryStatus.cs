/*
 * Delivery codes for each publish channel of a post. They sit in the AdsManager namespace, not
 * Constants, so callers reach them without a Constants import.
 */
namespace TalteRex.App.AdsManager;

/// <summary>
/// How one publish channel delivered a post. The values are stored verbatim in the Delivery
/// column, so renaming one would orphan every row already written.
/// </summary>
public static class DeliveryStatus
{
    public const string Pending = "PENDING";
    public const string Container = "CONTAINER";
    public const string Submitting = "SUBMITTING";
    public const string Published = "PUBLISHED";
    public const string Deleted = "DELETED";
    public const string Cancelled = "CANCELLED";
    public const string NotSent = "NOT_SENT";
}
