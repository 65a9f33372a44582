/*
 * Checks whether a component was built against versions of the shared contracts that this core can
 * run, and finds and describes the exceptions that explain a failed component load. Each
 * built-against version comes from the component assembly's metadata attributes. The matching host
 * version comes from the host's own copy of that contract assembly, loaded by name and cached per
 * name. Every declared version is checked in key order, and the first mismatch becomes the reason
 * text that EnsureCompatible puts into an IncompatibleComponentException.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace TalteRex.Core;

public static class AbstractionsCompatibility
{
    /// <summary>
    /// Metadata key a component carries for the base contract version; a key with a suffix after a
    /// dot, such as this key plus ".Core", names the contract assembly with the same suffix after
    /// the prefix.
    /// </summary>
    public const string VersionMetadataKey = "ObrovikAbstractionsVersion";

    /// <summary>
    /// Caches null as well as found versions, so a contract assembly that fails to load is tried
    /// only once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Version?> HostVersions =
        new(StringComparer.Ordinal);

    private const string AssemblyPrefix = "TalteRex.Abstractions";

    /// <summary>
    /// Falls back to 1.0.0 when the base contract assembly cannot be loaded or carries no parseable
    /// version.
    /// </summary>
    public static Version HostVersion => GetHostVersion(AssemblyPrefix) ?? new Version(1, 0, 0);

    public static string? GetIncompatibilityReason(Assembly componentAssembly) =>
        GetIncompatibilityReason(ReadBuiltAgainstVersions(componentAssembly), GetHostVersion);

    public static string? GetIncompatibilityReason(IEnumerable<KeyValuePair<string, Version?>> builtAgainst, Func<string, Version?> hostVersionOf)
    {
        // Ordinal key order makes the reported reason the same on every run; the bare key sorts
        // before any suffixed key, so the base contract is checked first.
        foreach (var (key, builtAgainstVersion) in builtAgainst.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            // Example: key "ObrovikAbstractionsVersion.Core" leaves ".Core", giving assembly
            // "TalteRex.Abstractions.Core" and package "Abstractions.Core"; the bare key
            // gives the prefix itself and package "Abstractions".
            var assemblyName = AssemblyPrefix + key[VersionMetadataKey.Length..];
            var package = assemblyName["TalteRex.".Length..];
            var host = hostVersionOf(assemblyName);
            var reason = host is null
                ? $"built against {package} {builtAgainstVersion}, which this core does not ship: update core"
                : GetIncompatibilityReason(builtAgainstVersion, host, package);
            if (reason is not null)
            {
                return reason;
            }
        }

        return null;
    }

    /// <summary>
    /// Majors must match and the component's minor must not exceed the host's; build and revision
    /// are ignored. Example: built 2.3 on host 2.1 fails with update core to 2.3, built 2.1 on host
    /// 2.3 passes, and built 1.5 on host 2.0 asks for a rebuild against 2.x.
    /// </summary>
    public static string? GetIncompatibilityReason(Version? builtAgainst, Version host, string package = "Abstractions")
    {
        // No declared version counts as compatible.
        if (builtAgainst is null)
        {
            return null;
        }

        if (builtAgainst.Major != host.Major)
        {
            return $"built against {package} {builtAgainst}, host has {host}: different major version, rebuild the component against {host.Major}.x";
        }

        if (builtAgainst.Minor > host.Minor)
        {
            return $"built against {package} {builtAgainst}, host has {host}: update core to {builtAgainst.Major}.{builtAgainst.Minor} or newer";
        }

        return null;
    }

    public static void EnsureCompatible(TalteRex.Abstractions.Core.TalteRexComponentPackage component, Assembly? componentAssembly)
    {
        // With no assembly to read, the component is let through unchecked.
        if (componentAssembly is null)
        {
            return;
        }

        var reason = GetIncompatibilityReason(componentAssembly);
        if (reason is not null)
        {
            throw new IncompatibleComponentException(component.Code, reason);
        }
    }

    /// <summary>
    /// Finds the exception that says why a component could not be loaded: a failed
    /// compatibility gate, a missing or changed type, a missing member, or a
    /// dependency that could not be loaded.
    /// </summary>
    public static Exception? FindLoadFailure(Exception exception)
    {
        // Walks from the outer exception inward and returns the first match, so a
        // TypeLoadException wrapped in another exception is the one returned.
        for (Exception? failure = exception; failure is not null; failure = failure.InnerException)
        {
            if (failure is IncompatibleComponentException or TypeLoadException or MissingMemberException or ReflectionTypeLoadException or FileLoadException or FileNotFoundException)
            {
                return failure;
            }
        }

        return null;
    }

    /// <summary>
    /// The failure message, with the unloadable type's own reason appended for a
    /// ReflectionTypeLoadException.
    /// </summary>
    public static string DescribeLoadFailure(Exception failure)
    {
        if (failure is ReflectionTypeLoadException typeLoadFailure)
        {
            // LoaderExceptions can hold null entries, so only the first non-null reason is
            // appended.
            var reason = typeLoadFailure.LoaderExceptions.FirstOrDefault(e => e is not null)?.Message;
            return reason is null
                ? failure.Message
                : failure.Message + " First error: " + reason;
        }

        return failure.Message;
    }

    /// <summary>
    /// Yields lazily; a value that does not parse is dropped, so the component is treated as not
    /// declaring that contract.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, Version?>> ReadBuiltAgainstVersions(Assembly assembly)
    {
        foreach (var attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (attribute.Key != VersionMetadataKey && !attribute.Key.StartsWith(VersionMetadataKey + ".", StringComparison.Ordinal))
            {
                continue;
            }

            var version = ParseVersion(attribute.Value);
            if (version is not null)
            {
                yield return new KeyValuePair<string, Version?>(attribute.Key, version);
            }
        }
    }

    /// <summary>
    /// Under concurrent first calls the factory may run more than once for a name, but only one
    /// result is kept.
    /// </summary>
    public static Version? GetHostVersion(string assemblyName) =>
        HostVersions.GetOrAdd(assemblyName, static name =>
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.Load(new AssemblyName(name));
            }
            catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
                // Null here is what the caller reports as a contract this core does not ship.
                return null;
            }

            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // The informational version is preferred because it can carry prerelease or build text
            // that ParseVersion strips; otherwise the assembly's own version is used.
            return ParseVersion(informational) ?? assembly.GetName().Version;
        });

    private static Version? ParseVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Example: "2.3.1-beta+abc" keeps "2.3.1". A single number such as "2" does not parse as a
        // Version and yields null.
        var core = value.Split('+', '-')[0];
        return Version.TryParse(core, out var parsed) ? parsed : null;
    }
}

public class IncompatibleComponentException : Exception
{
    /// <summary>
    /// Lets callers tell which component failed without parsing the message.
    /// </summary>
    public string ComponentCode { get; }

    public IncompatibleComponentException(string componentCode, string reason)
        : base($"Component {componentCode} cannot run on this core: {reason}")
    {
        ComponentCode = componentCode;
    }
}
