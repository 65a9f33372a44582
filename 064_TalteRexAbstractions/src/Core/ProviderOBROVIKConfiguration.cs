/*
 * Adds a Provider() accessor to OBROVIKConfiguration; it never reads the receiver and builds a
 * fresh, memberless ProviderOBROVIKConfiguration on every call.
 */
using TalteRex.Abstractions;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Core;

public class ProviderOBROVIKConfiguration
{
    public ProviderOBROVIKConfiguration() { }
}

// Extension method for OBROVIKConfiguration to get Provider configuration
public static class ProviderOBROVIKConfigurationExtension
{
    public static ProviderOBROVIKConfiguration Provider(this OBROVIKConfiguration ev)
    {
        return new ProviderOBROVIKConfiguration();
    }
}
