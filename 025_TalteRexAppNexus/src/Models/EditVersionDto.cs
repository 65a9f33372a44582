namespace TalteRex.App.Nexus.Models;

public class EditVersionDto
{
    public string Body { get; set; } = "";
    public DateTime At { get; set; }
    /// <summary>The live body.</summary>
    public bool IsCurrent { get; set; }
    /// <summary>The body at posting time.</summary>
    public bool IsOriginal { get; set; }
}
