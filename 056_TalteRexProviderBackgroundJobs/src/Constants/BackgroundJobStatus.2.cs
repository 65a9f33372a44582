/*
 * Three string constants naming the status values a background job can carry.
 */
namespace TalteRex.Provider.Background.Jobs.Constants;

public class BackgroundJobStatus
{
    public const string Scheduled = "Scheduled";
    public const string Cancelled = "Cancelled";
    public const string Completed = "Completed";
}
