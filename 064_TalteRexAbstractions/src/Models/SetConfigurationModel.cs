/*
 * Carries configuration values as a name-to-object map, or null when none are given.
 */
namespace TalteRex.Abstractions.Core;

public class SetConfigurationModel
{
    public Dictionary<string, object>? Values { get; set; }
}
