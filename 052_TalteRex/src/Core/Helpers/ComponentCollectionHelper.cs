using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Helpers;

/// <summary>
/// Helper class for handling TalteRex.Core collection operations
/// </summary>
public static class ComponentCollectionHelper
{

    /// <summary>
    /// Gets all components from Plugins, Providers, Apps, and Core (flattened list for validation)
    /// </summary>
    /// <returns>List of all components in TalteRexComponentPackage format</returns>
    public static List<TalteRexComponentPackage> GetAllComponents()
    {
        // A null collection gives an empty list, not null.
        var components = TalteRexComponentsHelper.GetComponentsCollection();
        var allComponents = new List<TalteRexComponentPackage>();
        if (components != null)
        {
            // Core comes last here, unlike ComponentStore, which puts it first.
            allComponents.AddRange(components.Plugins ?? new List<TalteRexComponentPackage>());
            allComponents.AddRange(components.Providers ?? new List<TalteRexComponentPackage>());
            allComponents.AddRange(components.Apps ?? new List<TalteRexComponentPackage>());
            if (components.Core != null)
            {
                allComponents.Add(components.Core);
            }
        }
        return allComponents;
    }
}
