using System.Reflection;
using System.Runtime.Loader;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core;

public static class ComponentAssemblyHelper
{
    /// <summary>
    /// Search order for FindAssemblyPath: the first folder holding code/bin/path wins, so core
    /// shadows plugins, apps and providers.
    /// </summary>
    private static readonly string[] DirectoriesToCheck = [
        TalteRexPaths.GetCorePath(),
        TalteRexPaths.GetPluginsPath(),
        TalteRexPaths.GetAppsPath(),
        TalteRexPaths.GetProvidersPath()
    ];

    /// <summary>
    /// Caches loaded assemblies keyed by assembly file path.
    /// Assemblies are loaded from a byte copy into the default load context,
    /// so the files on disk are not locked.
    /// </summary>
    private static readonly Dictionary<string, Assembly> _loadedAssemblies
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Known component DLL folders, consulted by the AssemblyResolve handler
    /// below when an assembly load fails.
    /// </summary>
    private static readonly HashSet<string> _resolvePaths = new();

    private static readonly object _sync = new();

    static ComponentAssemblyHelper()
    {
        // Registered once for the process so dependencies of byte-loaded component assemblies can
        // be found in their own bin folders.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssemblyFromKnownFolders;
    }

    private static Assembly? ResolveAssemblyFromKnownFolders(object? sender, ResolveEventArgs args)
    {
        // Only the simple name is used; version, culture and key in the request are ignored when
        // picking a file.
        var requested = new AssemblyName(args.Name).Name + ".dll";

        // Folders are tried in set order, and the first one that has the file decides the result,
        // including null if loading it throws.
        string[] dirs;
        lock (_sync) dirs = _resolvePaths.ToArray();
        foreach (var dir in dirs)
        {
            var candidate = Path.Combine(dir, requested);
            if (!File.Exists(candidate)) continue;

            // Returns the cached instance so the same file is not loaded twice into the default
            // context.
            lock (_sync)
            {
                if (_loadedAssemblies.TryGetValue(candidate, out var existing))
                    return existing;
            }

            try
            {
                var bytes = File.ReadAllBytes(candidate);
                // Loading from a byte copy leaves the file unlocked on disk, so folder swaps can
                // replace it while the server runs.
                var asm = AssemblyLoadContext.Default.LoadFromStream(new MemoryStream(bytes));
                lock (_sync) _loadedAssemblies[candidate] = asm;
                return asm;
            }
            catch
            {
                return null;
            }
        }

        return null;
    }
    private static string? FindAssemblyPath(string path, string code)
    {
        foreach (var directory in DirectoriesToCheck)
        {
            if (Directory.Exists(directory))
            {
                var fullAssemblyPath = Path.Combine(directory, code, "bin", path);
                if (File.Exists(fullAssemblyPath))
                    return fullAssemblyPath;
            }
        }

        return null;
    }

    /// <summary>
    /// Loads and caches an assembly at the given full file path. The assembly is read
    /// into memory and loaded into the default AssemblyLoadContext; its folder is
    /// registered so that its dependencies can be resolved from there.
    /// </summary>
    public static Assembly? GetComponentAssemblyByFullPath(string fullAssemblyPath)
    {
        // The cache is keyed by path, ignoring case; two different paths to the same file give two
        // separate loads.
        lock (_sync)
        {
            if (_loadedAssemblies.TryGetValue(fullAssemblyPath, out var cached))
                return cached;
        }

        var componentDir = Path.GetDirectoryName(fullAssemblyPath)!;
        // Must be registered before loading so dependency lookups triggered by this assembly can
        // search its folder.
        lock (_sync) _resolvePaths.Add(componentDir);

        var bytes = File.ReadAllBytes(fullAssemblyPath);
        // A read or a bad-image error propagates; nothing is cached in that case.
        var asm = AssemblyLoadContext.Default.LoadFromStream(new MemoryStream(bytes));
        lock (_sync) _loadedAssemblies[fullAssemblyPath] = asm;
        return asm;
    }

    public static Assembly? GetComponentAssembly(string path, string code)
    {
        var fullAssemblyPath = FindAssemblyPath(path, code);
        return fullAssemblyPath is null ? null : GetComponentAssemblyByFullPath(fullAssemblyPath);
    }

    public static Type? GetComponentTypeFromAssembly(string path, string mainfile, string code)
    {
        var assembly = GetComponentAssembly(path, code);
        if (assembly is null) return null;
        
        return assembly.GetType(mainfile);
    }

    /// <summary>
    /// A type counts only when it derives from ControllerBase, is concrete and its name ends in
    /// "Controller" in any case.
    /// </summary>
    public static bool AssemblyHasControllers(Assembly assembly)
    {
        var types = GetLoadableTypes(assembly);
        return types.Any(type =>
            typeof(Microsoft.AspNetCore.Mvc.ControllerBase).IsAssignableFrom(type) &&
            !type.IsAbstract &&
            type.Name.EndsWith("Controller", StringComparison.OrdinalIgnoreCase));
    }

    public static Type[] GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load come back as null entries and are dropped, so the types
            // that did load are still usable.
            return ex.Types.OfType<Type>().ToArray();
        }
    }
}
