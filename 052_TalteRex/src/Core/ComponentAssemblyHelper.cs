/*
 * Loads component DLLs from the core, plugin, app and provider folders and caches each one by full
 * path. A component named in the isolated setting is loaded in its own ComponentLoadContext; any
 * other component is loaded from bytes into the default context, and its folder is remembered so
 * that an AssemblyResolve handler can later supply its dependencies from there. The handler is
 * registered in the static constructor, before any of these methods runs. The type helpers then
 * take types out of a loaded assembly even when some of them fail to load.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Mvc;

namespace TalteRex.Core;

public static class ComponentAssemblyHelper
{
    /// <summary>
    /// First match wins, in the order core, plugins, apps, providers.
    /// </summary>
    private static readonly string[] DirectoriesToCheck =
    [
        TalteRexPaths.GetCorePath(),
        TalteRexPaths.GetPluginsPath(),
        TalteRexPaths.GetAppsPath(),
        TalteRexPaths.GetProvidersPath()
    ];

    /// <summary>
    /// Keyed by full DLL path, case-insensitively, and shared by the loader and the resolve handler
    /// so a path is loaded at most once through them.
    /// </summary>
    private static readonly Dictionary<string, Assembly> _loadedAssemblies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only folders of non-isolated components are added; an isolated component resolves through
    /// its own context instead.
    /// </summary>
    private static readonly HashSet<string> _resolvePaths = [];
    private static readonly Dictionary<string, ComponentLoadContext> _isolatedContexts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _sync = new();

    static ComponentAssemblyHelper()
    {
        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssemblyFromKnownFolders;
    }

    private static Assembly? ResolveAssemblyFromKnownFolders(object? sender, ResolveEventArgs args)
    {
        var requestedName = new AssemblyName(args.Name).Name + ".dll";

        // The set has no defined order, so if several folders hold the same file name, any one of
        // them may supply it.
        string[] resolvePaths;
        lock (_sync) resolvePaths = _resolvePaths.ToArray();
        foreach (var resolvePath in resolvePaths)
        {
            var candidatePath = Path.Combine(resolvePath, requestedName);
            if (File.Exists(candidatePath))
            {
                lock (_sync)
                {
                    if (_loadedAssemblies.TryGetValue(candidatePath, out var cached))
                    {
                        return cached;
                    }
                }

                try
                {
                    var stream = File.ReadAllBytes(candidatePath);
                    var loaded = AssemblyLoadContext.Default.LoadFromStream(new MemoryStream(stream));
                    lock (_sync) _loadedAssemblies[candidatePath] = loaded;
                    return loaded;
                }
                catch
                {
                    // Only the first folder holding the file is tried; a failed load returns null
                    // instead of trying further folders.
                    return null;
                }
            }
        }

        return null;
    }

    private static string? FindAssemblyPath(string path, string code)
    {
        foreach (var directoryToCheck in DirectoriesToCheck)
        {
            if (Directory.Exists(directoryToCheck))
            {
                var assemblyPath = Path.Combine(directoryToCheck, code, "bin", path);
                if (File.Exists(assemblyPath))
                {
                    return assemblyPath;
                }
            }
        }

        return null;
    }

    public static Assembly? GetComponentAssemblyByFullPath(string fullAssemblyPath)
    {
        lock (_sync)
        {
            if (_loadedAssemblies.TryGetValue(fullAssemblyPath, out var cached))
            {
                return cached;
            }
        }

        // The core component is this host assembly itself: loading it again would give its
        // types a second identity, so the running one is handed back.
        var hostAssembly = typeof(ComponentAssemblyHelper).Assembly;
        if (AssemblyName.GetAssemblyName(fullAssemblyPath).Name == hostAssembly.GetName().Name)
        {
            lock (_sync) _loadedAssemblies[fullAssemblyPath] = hostAssembly;
            return hostAssembly;
        }

        var code = ComponentLoadContext.GetComponentCodeFromPath(fullAssemblyPath);
        if (code is not null && ComponentLoadContext.IsIsolated(code))
        {
            // An isolated component gets one load context of its own, created the first time it is loaded.
            ComponentLoadContext? context;
            lock (_sync)
            {
                if (!_isolatedContexts.TryGetValue(code, out context))
                {
                    context = new ComponentLoadContext(code, fullAssemblyPath);
                    _isolatedContexts[code] = context;
                    Console.WriteLine("[ISOLATED] " + code + " loads its private dependencies in its own load context");
                }
            }

            var isolated = context.LoadComponentAssembly(fullAssemblyPath);
            lock (_sync) _loadedAssemblies[fullAssemblyPath] = isolated;
            return isolated;
        }

        var dir = Path.GetDirectoryName(fullAssemblyPath)!;
        // The folder is recorded before loading so dependencies asked for later, when types are
        // resolved, are found by the handler.
        lock (_sync) _resolvePaths.Add(dir);

        var stream = File.ReadAllBytes(fullAssemblyPath);
        var ms = new MemoryStream(stream);
        var assembly = AssemblyLoadContext.Default.LoadFromStream(ms);
        lock (_sync) _loadedAssemblies[fullAssemblyPath] = assembly;
        return assembly;
    }

    public static Assembly? GetComponentAssembly(string path, string code)
    {
        var assemblyPath = FindAssemblyPath(path, code);
        // The first argument is a file name relative to "{directory}/{code}/bin".
        return assemblyPath is null ? null : GetComponentAssemblyByFullPath(assemblyPath);
    }

    public static Type? GetComponentTypeFromAssembly(string path, string mainfile, string code)
    {
        var assembly = GetComponentAssembly(path, code);
        // The lookup is case-sensitive and returns null instead of throwing when the type is
        // missing.
        return assembly?.GetType(mainfile, false, false);
    }

    public static bool AssemblyHasControllers(Assembly assembly)
    {
        var types = GetLoadableTypes(assembly);
        // Compares against the host's ControllerBase, so it matches only types whose base resolves
        // to that same type.
        return types.Any(type =>
            typeof(ControllerBase).IsAssignableFrom(type) &&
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
            // Types that failed to load appear as null entries and are dropped, so the array holds
            // only the loadable ones.
            return ex.Types.OfType<Type>().ToArray();
        }
    }
}
