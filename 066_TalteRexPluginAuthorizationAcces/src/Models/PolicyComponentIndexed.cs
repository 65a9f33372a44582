/*
 * Shapes an indexed policy component: its raw record, the attribute conditions from its own
 * values, those predefined by its component type, and both combined. Each condition is an
 * attribute, operator and value triple whose JSON names are lowercase.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public class PolicyComponentIndexed
{
    public Dictionary<string, object> ComponentData { get; set; } = new Dictionary<string, object>();
    public List<PolicyComponentValue> DynamicAttributes { get; set; } = new List<PolicyComponentValue>();
    public List<PolicyComponentValue> PredefinedAttributes { get; set; } = new List<PolicyComponentValue>();
    public List<PolicyComponentValue> AllAttributes { get; set; } = new List<PolicyComponentValue>();
}

public class PolicyComponentValue
{
    [JsonPropertyName("attribute")]
    public string Attribute { get; set; } = string.Empty;
    
    [JsonPropertyName("operator")]
    public string Operator { get; set; } = string.Empty;
    
    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;
}
