/*
 * Flattens a package's dependency groups into single sequences and looks up version ranges by
 * code. Both enumerators are lazy iterators that yield mandatory references before optional ones,
 * treating a null dependencies object or a null group as empty. The Find methods walk those
 * sequences, so a mandatory entry's range wins over an optional entry with the same code.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Helpers;

internal static class TalteRexComponentDependencyGroupExtensions
{
    public static IEnumerable<TalteRexComponentDependencyReference> EnumerateProviders(
        this TalteRexComponentDependencies? dependencies)
    {
        if (dependencies == null)
        {
            yield break;
        }

        foreach (var reference in dependencies.Mandatory?.Providers ?? Enumerable.Empty<TalteRexComponentDependencyReference>())
        {
            yield return reference;
        }

        foreach (var reference in dependencies.Optional?.Providers ?? Enumerable.Empty<TalteRexComponentDependencyReference>())
        {
            yield return reference;
        }
    }

    public static IEnumerable<TalteRexComponentDependencyReference> EnumeratePlugins(
        this TalteRexComponentDependencies? dependencies)
    {
        if (dependencies == null)
        {
            yield break;
        }

        foreach (var reference in dependencies.Mandatory?.Plugins ?? Enumerable.Empty<TalteRexComponentDependencyReference>())
        {
            yield return reference;
        }

        foreach (var reference in dependencies.Optional?.Plugins ?? Enumerable.Empty<TalteRexComponentDependencyReference>())
        {
            yield return reference;
        }
    }

    public static string? FindProviderVersionRange(
        this TalteRexComponentDependencies? dependencies,
        string providerCode)
    {
        foreach (var reference in dependencies.EnumerateProviders())
        {
            // Codes compare case-insensitively, and an entry with a blank range is skipped so a
            // later entry with the same code can still supply one. The returned range is trimmed.
            // Example: mandatory "Pay" with "" and optional "pay" with " >=1.0 " returns ">=1.0".
            if (reference.Code.Equals(providerCode, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(reference.VersionRange))
            {
                return reference.VersionRange!.Trim();
            }
        }

        return null;
    }

    public static string? FindPluginVersionRange(
        this TalteRexComponentDependencies? dependencies,
        string pluginCode)
    {
        foreach (var reference in dependencies.EnumeratePlugins())
        {
            if (reference.Code.Equals(pluginCode, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(reference.VersionRange))
            {
                return reference.VersionRange!.Trim();
            }
        }

        return null;
    }
}
