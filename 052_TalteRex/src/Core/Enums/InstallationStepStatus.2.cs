namespace TalteRex.Core.Enums;

/// <summary>
/// Status of a single per-component installation step.
/// </summary>
public enum InstallationStepStatus
{
    /// <summary>
    /// A step normally moves from Pending through Running to Success, Failed or Skipped.
    /// </summary>
    Pending,
    Running,
    Success,
    Failed,
    Skipped,
}
