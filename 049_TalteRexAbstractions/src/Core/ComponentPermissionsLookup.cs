/*
 * Answers queries for component permissions and implemented provider names through two delegates
 * kept in static fields. Startup code installs them with Initialize and
 * InitializeImplementedProvider; each rejects null, and a later call replaces the earlier
 * delegate.
 */
namespace TalteRex.Abstractions.Core;

/// <summary>
/// Static access to a component's permissions through a resolver that is set once at startup.
/// </summary>
public static class ComponentPermissionsLookup
{
    private static Func<string, TalteRexComponentPermissions?>? _resolver;
    private static Func<string, string?>? _providerResolver;

    public static void Initialize(Func<string, TalteRexComponentPermissions?> resolver)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public static TalteRexComponentPermissions? Get(string componentCode)
    {
        // A blank code and an uninstalled resolver both return null, the same as a resolver that
        // finds nothing, so a null result alone does not show the cause.
        if (string.IsNullOrWhiteSpace(componentCode) || _resolver is null) return null;
        return _resolver(componentCode);
    }

    // Resolves a component code to the name of the provider it implements.
    public static void InitializeImplementedProvider(Func<string, string?> resolver)
    {
        _providerResolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public static string? GetImplementedProvider(string componentCode)
    {
        if (string.IsNullOrWhiteSpace(componentCode) || _providerResolver is null) return null;
        return _providerResolver(componentCode);
    }
}
