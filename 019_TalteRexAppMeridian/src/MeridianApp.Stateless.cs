namespace TalteRex.App.Meridian;

public partial class MeridianApp
{
    // Trigger types a reminder can be armed with.
    private static readonly HashSet<string> TriggerTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "time",
        "tag-open",
        "task-resume"
    };
}
