using System;

namespace TalteRex.Abstractions.Core;

/// <summary>
/// Thin static access point for <see cref="TalteRexComponentPermissions"/> of a
/// component, resolved by its component code through a registered resolver.
///
/// Intentionally holds no computed permission state — it only delegates to the resolvers.
/// </summary>
public static class ComponentPermissionsLookup
{
    public static void Initialize(Func<string, TalteRexComponentPermissions?> resolver)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public static TalteRexComponentPermissions? Get(string? componentCode)
    {
        if (string.IsNullOrWhiteSpace(componentCode) || _resolver is null) return null;
        return _resolver(componentCode);
    }

    public static void InitializeImplementedProvider(Func<string, string?> resolver)
    {
        _providerResolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public static string? GetImplementedProvider(string? componentCode)
    {
        if (string.IsNullOrWhiteSpace(componentCode) || _providerResolver is null) return null;
        return _providerResolver(componentCode);
    }

    private static Func<string, TalteRexComponentPermissions?>? _resolver;
    private static Func<string, string?>? _providerResolver;
}
