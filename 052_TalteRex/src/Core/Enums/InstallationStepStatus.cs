/*
 * Lists the states an installation step can report, from Pending to its outcome.
 */
namespace TalteRex.Core.Enums;

public enum InstallationStepStatus
{
    Pending,
    Running,
    Success,
    Failed,
    Skipped
}
