namespace TalteRex.Abstractions.Models;

public class SetConfigurationModel
{
    public Dictionary<string, object>? Values { get; set; }
}
