/*
 * Groups policy components by the name of their attribute type, so callers can fetch them by that
 * name without rescanning raw lists. BuildIndexes reads PolicyStore's attribute types, component
 * types and components, resolves each component's attribute type ID to a name, and stores an
 * indexed entry with the component's own conditions, those predefined by its component type, and
 * both combined. GetComponentsByType looks up by name ignoring case, and ClearIndexes empties the
 * map. The index reflects PolicyStore only as of the last build.
 */
using System.Text.Json;
using TalteRex.Plugin.Authorization.AccessManager.Models;

namespace TalteRex.Plugin.Authorization.AccessManager.Stores;

public static class PolicyIndexStore
{
    // Dictionary: PolicyAttributeType Name -> List of PolicyComponentIndexed
    private static readonly Dictionary<string, List<PolicyComponentIndexed>> _policyAttributeTypeIndex 
        = new(StringComparer.OrdinalIgnoreCase);

    public static void BuildIndexes()
    {
        // Each rebuild starts empty, so components removed from PolicyStore since the last build
        // do not linger.
        _policyAttributeTypeIndex.Clear();
        
        // Build lookup dictionaries for PolicyAttributeType and PolicyComponentType by ID
        var policyAttributeTypesById = PolicyStore.PolicyAttributeTypes
            .Where(t => t.ContainsKey("Id") && t.ContainsKey("Name"))
            .ToDictionary(
                t => t["Id"].ToString(),
                t => t["Name"].ToString(),
                StringComparer.OrdinalIgnoreCase
            );
            
        // Component types need only an Id; the whole record is kept so its PredefinedAttributes
        // field can be read later.
        var policyComponentTypesById = PolicyStore.PolicyComponentTypes
            .Where(t => t.ContainsKey("Id"))
            .ToDictionary(
                t => t["Id"].ToString(),
                t => t,
                StringComparer.OrdinalIgnoreCase
            );

        // Extract unique PolicyAttributeType names
        foreach (var attrType in policyAttributeTypesById)
        {
            // Every known type name gets an entry, so GetComponentsByType returns an empty list
            // for a type with no components; two type IDs with the same name share one list.
            _policyAttributeTypeIndex[attrType.Value] = new List<PolicyComponentIndexed>();
        }

        // Iterate through PolicyComponents and index them
        foreach (var component in PolicyStore.PolicyComponents)
        {
            // A component with no attribute type, or one not found among the types, is left out of
            // the index.
            if (!component.TryGetValue("PolicyAttributeType", out var attrTypeIdObj) || attrTypeIdObj == null)
                continue;

            var attrTypeId = attrTypeIdObj.ToString();
            
            // Get the name of the PolicyAttributeType
            if (!policyAttributeTypesById.TryGetValue(attrTypeId, out var attrTypeName))
                continue;

            // Create indexed component with additional fields
            var indexedComponent = new PolicyComponentIndexed
            {
                ComponentData = component,
                DynamicAttributes = DeserializeValues(component, "Values")
            };

            // Get PolicyComponentType values if PolicyComponentType exists
            indexedComponent.PredefinedAttributes = new List<PolicyComponentValue>();
            if (component.TryGetValue("PolicyComponentType", out var componentTypeIdObj) && componentTypeIdObj != null)
            {
                var componentTypeId = componentTypeIdObj.ToString();
                // A component type that is referenced but not found leaves PredefinedAttributes
                // empty.
                if (policyComponentTypesById.TryGetValue(componentTypeId, out var componentType))
                {
                    indexedComponent.PredefinedAttributes= DeserializeValues(componentType, "PredefinedAttributes");
                }
            }
            
            // Predefined conditions come first, then the component's own; e.g. two predefined and
            // one dynamic give three, in that order.
            indexedComponent.AllAttributes=indexedComponent.PredefinedAttributes.Concat(indexedComponent.DynamicAttributes).ToList();

            // Add to index
            _policyAttributeTypeIndex[attrTypeName].Add(indexedComponent);
        }
    }

    /// <summary>
    /// Reads a JSON array of attribute, operator and value objects from one field; a missing, null,
    /// malformed or JSON-null value yields an empty list instead of an exception.
    /// </summary>
    private static List<PolicyComponentValue> DeserializeValues(Dictionary<string, object> source, string key)
    {
        if (!source.TryGetValue(key, out var raw) || raw == null)
            return new List<PolicyComponentValue>();

        try
        {
            // Strings are taken as JSON text, JsonElement values keep their raw text, and any
            // other object is serialized first so it can be read back as the list.
            var json = raw switch
            {
                string s      => s,
                JsonElement j => j.GetRawText(),
                _             => JsonSerializer.Serialize(raw)
            };
            return JsonSerializer.Deserialize<List<PolicyComponentValue>>(json)
                   ?? new List<PolicyComponentValue>();
        }
        catch
        {
            return new List<PolicyComponentValue>();
        }
    }

    // Method to get components indexed by PolicyAttributeType name
    public static List<PolicyComponentIndexed> GetComponentsByType(string typeName)
    {
        // Returns the stored list itself, so changes made by the caller alter the index.
        return _policyAttributeTypeIndex.TryGetValue(typeName, out var components) 
            ? components 
            : new List<PolicyComponentIndexed>();
    }

    // Method to clear index
    public static void ClearIndexes()
    {
        _policyAttributeTypeIndex.Clear();
    }
}
