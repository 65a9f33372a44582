/*
 * Defines job states as strings equal to their member names, so Scheduled holds "Scheduled".
 */
namespace TalteRex.Provider.Background.Jobs.Constants;

public class BackgroundJobStatus
{
    public const string Scheduled = nameof(Scheduled);
    public const string Cancelled = nameof(Cancelled);
    public const string Completed = nameof(Completed);
}
