/*
 * Gives an opted-in component its own assembly load context, while the shared framework and host
 * assemblies still resolve in the default context so both sides see the same types. Private
 * dependencies are found through the component's deps.json resolver or beside its main DLL, and
 * are read into memory before loading. Which components are isolated comes from a comma-separated
 * environment setting. The component code is read from the folder layout around a DLL path.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace TalteRex.Core;

/// <summary>
/// The load context an opted-in component loads its private dependencies in.
/// </summary>
public class ComponentLoadContext : AssemblyLoadContext
{
    public const string IsolatedComponentsVariable = "OBROVIK_ISOLATED_COMPONENTS";

    // The trusted platform assemblies are what the host provides, so they resolve in the default context.
    private static readonly HashSet<string> HostAssemblies = ReadHostAssemblies();

    /// <summary>
    /// Directory of the main DLL, used as the fallback place to look for dependencies.
    /// </summary>
    private readonly string _componentDirectory;
    /// <summary>
    /// Null when the main DLL has no deps.json beside it, leaving only the beside-the-DLL lookup
    /// for managed dependencies.
    /// </summary>
    private readonly AssemblyDependencyResolver? _resolver;

    public string ComponentCode { get; }

    /// <summary>
    /// Creates a context that loads this component's private dependencies apart from the host's.
    /// </summary>
    public ComponentLoadContext(string componentCode, string mainAssemblyPath)
        : base("OBROVIK component " + componentCode)
    {
        ComponentCode = componentCode;
        _componentDirectory = Path.GetDirectoryName(mainAssemblyPath)!;

        var depsPath = Path.ChangeExtension(mainAssemblyPath, ".deps.json");
        _resolver = File.Exists(depsPath) ? new AssemblyDependencyResolver(mainAssemblyPath) : null;
    }

    /// <summary>
    /// Is this component named in the isolated-components setting?
    /// </summary>
    public static bool IsIsolated(string componentCode) =>
        IsIsolated(componentCode, Environment.GetEnvironmentVariable(IsolatedComponentsVariable));

    public static bool IsIsolated(string componentCode, string? setting)
    {
        // "OBROVIK_CORE" is never isolated, even when the setting is "*".
        if (string.IsNullOrWhiteSpace(setting) || string.IsNullOrWhiteSpace(componentCode) || string.Equals(componentCode, "OBROVIK_CORE", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Entries are trimmed and compared case-insensitively. Example: setting " foo ,bar"
        // isolates "FOO"; "*" isolates every other code.
        return setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(code => code == "*" || string.Equals(code, componentCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Read the component code out of a layout:
    ///     {base}/{code}/bin/{assembly}.dll
    /// </summary>
    public static string? GetComponentCodeFromPath(string assemblyPath)
    {
        // Example: "/x/plugins/Foo/bin/Foo.dll" gives "Foo", while "/x/Foo/Foo.dll" gives null
        // because the parent folder is not "bin".
        var binDirectory = Path.GetDirectoryName(assemblyPath);
        if (binDirectory is null || !string.Equals(Path.GetFileName(binDirectory), "bin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var componentDirectory = Path.GetDirectoryName(binDirectory);
        return componentDirectory is null ? null : Path.GetFileName(componentDirectory);
    }

    /// <summary>
    /// Load the component's own DLL into this context and anything that dependency pulls in that is not the host's.
    /// </summary>
    public Assembly LoadComponentAssembly(string assemblyPath) =>
        LoadFromAssemblyName(AssemblyName.GetAssemblyName(assemblyPath));

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // A nameless request is also left to the default context.
        if (assemblyName.Name is null || HostAssemblies.Contains(assemblyName.Name))
        {
            // The shared framework and the host's own assemblies resolve in the default context,
            // so a component and the host agree on their types.
            return null;
        }

        var path = _resolver?.ResolveAssemblyToPath(assemblyName);
        if (path is null)
        {
            // A dependency the resolver does not know, but one dropped beside the component's own DLL all the same.
            var beside = Path.Combine(_componentDirectory, assemblyName.Name + ".dll");
            path = File.Exists(beside) ? beside : null;
        }

        // This component's own dependencies live beneath its own directory,
        // so they are found here rather than through the default AppDomain.AssemblyResolve fallback.
        return path is null ? null : LoadFromBytes(path);
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver?.ResolveUnmanagedDllToPath(unmanagedDllName);
        // Returning zero lets the runtime fall back to its default native library probing.
        return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }

    private Assembly LoadFromBytes(string path)
    {
        // Loading from a byte copy leaves no handle on the file, so the component folder can still
        // be renamed or deleted.
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        return LoadFromStream(stream);
    }

    /// <summary>
    /// Collects simple file names, without extension, of the runtime's platform assembly list; the
    /// set is empty if that data is missing.
    /// </summary>
    private static HashSet<string> ReadHostAssemblies()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string trustedPaths)
        {
            foreach (var path in trustedPaths.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                names.Add(Path.GetFileNameWithoutExtension(path));
            }
        }

        return names;
    }
}
