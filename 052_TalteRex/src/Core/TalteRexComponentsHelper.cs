/*
 * Finds component packages in the core, provider, plugin and app folders and builds one cached
 * collection of them. For each folder it reads the package.obrovik JSON, and when the package
 * names an assembly, it checks that the file exists under bin and contains the main type. Every
 * load failure goes through HandleComponentLoadFailure: codes that ComponentsCode marks as fatal
 * throw, and all others are stored in a shared bag that GetComponentLoadErrors reads.
 * GetComponentsCollection builds the collection once under a lock, and
 * InvalidateComponentsCollectionCache makes the next call rebuild it. The manifest helpers turn a
 * package's backend sections into dictionaries keyed by name.
 */
using System.Collections.Concurrent;
using System.Reflection;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Constants;
using Newtonsoft.Json;

namespace TalteRex.Core;

public class TalteRexComponentsHelper
{
    /// <summary>
    /// Shared by every loader call, including direct calls to GetPluginsList and the other list
    /// methods. It is emptied only when GetComponentsCollection rebuilds, so it holds the errors of
    /// the latest build plus any errors from later direct calls.
    /// </summary>
    private static readonly ConcurrentBag<ComponentLoadError> ComponentLoadErrors = new();
    private static readonly object _collectionCacheLock = new();
    /// <summary>
    /// Null means the collection must be rebuilt. GetComponentsCollection reads this field without
    /// the lock as a fast path and writes it only inside the lock.
    /// </summary>
    private static TalteRexComponentCollection? _cachedCollection;

    /// <summary>
    /// The next GetComponentsCollection call scans the disk again. An assembly that
    /// ComponentAssemblyHelper already loaded from the same path is returned from its cache rather
    /// than read again.
    /// </summary>
    public static void InvalidateComponentsCollectionCache()
    {
        lock (_collectionCacheLock)
        {
            _cachedCollection = null;
        }
    }

    /// <summary>
    /// Returns a snapshot array, so errors recorded after this call do not show up in the returned
    /// collection.
    /// </summary>
    public static IReadOnlyCollection<ComponentLoadError> GetComponentLoadErrors()
    {
        return ComponentLoadErrors.ToArray();
    }

    /// <summary>
    /// Empties the bag by calling TryTake until it is empty. An Add from another thread during this
    /// loop may be removed or may survive.
    /// </summary>
    private static void ClearComponentLoadErrors()
    {
        while (!ComponentLoadErrors.IsEmpty)
        {
            ComponentLoadErrors.TryTake(out _);
        }
    }

    private static void RecordComponentLoadError(string code, ErrorCode errorCode, string directory)
    {
        ComponentLoadErrors.Add(new ComponentLoadError(
            code,
            errorCode.Code,
            errorCode.Message,
            errorCode.AdditionalErrorInformation ?? string.Empty,
            directory));
    }

    /// <summary>
    /// If code is blank, the component is named after its folder, so a failure in ".../plugins/Foo"
    /// with no code is recorded as "Foo". A fatal code throws TalteRexException, which the loaders
    /// rethrow, so the whole build stops. Any other code is recorded and logged, and the caller
    /// skips that component.
    /// </summary>
    private static void HandleComponentLoadFailure(string code, ErrorCode errorCode, string directory)
    {
        var componentCode = string.IsNullOrWhiteSpace(code) ? Path.GetFileName(directory) : code;
        if (ComponentsCode.IsFatalOnLoadFailure(componentCode))
        {
            throw new TalteRexException(errorCode);
        }

        RecordComponentLoadError(componentCode, errorCode, directory);
        Console.WriteLine($"[Components] Failed loading component from: {directory}");
        Console.WriteLine(errorCode.Message);
    }

    public record ComponentLoadError(string Code, string ErrorCode, string Message, string Details, string Directory);

    /// <summary>
    /// Uses double-checked locking, so only one thread builds the collection and later calls return
    /// it without taking the lock. If a fatal exception escapes the build, _cachedCollection stays
    /// null and the next call tries again.
    /// </summary>
    public static TalteRexComponentCollection GetComponentsCollection()
    {
        var cached = _cachedCollection;
        if (cached is not null) return cached;

        lock (_collectionCacheLock)
        {
            if (_cachedCollection is not null) return _cachedCollection;

            // Queued packages are unpacked and pending staging folders are swapped in before any
            // folder is scanned, so the collection reflects the committed folders and not the
            // older live ones.
            if (StandaloneMode.IsActive) Internal.ManageWorkspace.UnpackQueuedPackages();
            ComponentFolderHelper.ApplyPendingSwaps();
            // Errors are cleared inside the lock, just before loading, so the recorded errors
            // match the collection that is about to be cached.
            ClearComponentLoadErrors();
            _cachedCollection = new TalteRexComponentCollection
            {
                Core = GetCore(),
                Providers = GetProvidersList(),
                Plugins = GetPluginsList(),
                Apps = GetAppsList()
            };
            return _cachedCollection;
        }
    }

    public static List<TalteRexComponentPackage> GetPluginsList()
    {
        var directory = TalteRexPaths.GetPluginsPath();
        return LoadComponentsFromDirectory(directory);
    }

    public static List<TalteRexComponentPackage> GetProvidersList()
    {
        var directory = TalteRexPaths.GetProvidersPath();
        return LoadComponentsFromDirectory(directory);
    }

    public static List<TalteRexComponentPackage> GetAppsList()
    {
        var directory = TalteRexPaths.GetAppsPath();
        return LoadComponentsFromDirectory(directory);
    }

    public static List<TalteRexComponentPackage> GetThemesList()
    {
        var directory = TalteRexPaths.GetThemesPath();
        return LoadComponentsFromDirectory(directory);
    }

    /// <summary>
    /// Reads the fixed folder OBROVIK_CORE under the core path and returns null after each
    /// non-fatal failure. Failures before the package is parsed are reported under the code
    /// "OBROVIK_CORE"; failures after parsing use package.Code.
    /// </summary>
    public static TalteRexComponentPackage? GetCore()
    {
        // Default to core dir
        var componentDirs = Path.Combine(TalteRexPaths.GetCorePath(), "OBROVIK_CORE");
        try
        {
            if (!Directory.Exists(componentDirs))
            {
                var errorCode = ErrorCodes.Get().Core().CORE_DIRECTORY_NOT_FOUND;
                errorCode.AdditionalErrorInformation = componentDirs;
                HandleComponentLoadFailure("OBROVIK_CORE", errorCode, componentDirs);
                return null;
            }

            var packageFile = Path.Combine(componentDirs, "package.obrovik");
            if (!File.Exists(packageFile))
            {
                var errorCode = ErrorCodes.Get().Core().COMPONENT_NOT_FOUND;
                errorCode.AdditionalErrorInformation = packageFile;
                HandleComponentLoadFailure("OBROVIK_CORE", errorCode, componentDirs);
                return null;
            }

            var packageFileData = File.ReadAllText(packageFile);
            var package = JsonConvert.DeserializeObject<TalteRexComponentPackage>(packageFileData);
            if (package is null)
            {
                var errorCode = ErrorCodes.Get().Core().COMPONENT_NOT_FOUND;
                errorCode.AdditionalErrorInformation = packageFile;
                HandleComponentLoadFailure("OBROVIK_CORE", errorCode, componentDirs);
                return null;
            }

            // Core component might be standalone with no backend
            if (string.IsNullOrWhiteSpace(package.AssemblyName))
            {
                // A blank AssemblyName means the package has no backend, so it is returned without
                // loading any assembly.
                return package;
            }

            var assemblyPath = Path.Combine(componentDirs, "bin", package.AssemblyName);
            if (!File.Exists(assemblyPath))
            {
                Console.WriteLine($"[GetCore] Assembly not found. Component: {package.Code}, Path: {assemblyPath}");
                var errorCode = ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND;
                errorCode.AdditionalErrorInformation = assemblyPath;
                HandleComponentLoadFailure(package.Code, errorCode, componentDirs);
                return null;
            }

            // The assembly is loaded from a copy of its bytes into the default context, and its
            // bin folder is registered so that its dependencies can be resolved from there.
            var assembly = ComponentAssemblyHelper.GetComponentAssemblyByFullPath(assemblyPath);
            var type = assembly.GetType(package.MainFile);
            if (type is null)
            {
                Console.WriteLine($"[GetCore] Invalid component type. Component: {package.Code}, MainFile: {package.MainFile}");
                var errorCode = ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE;
                errorCode.AdditionalErrorInformation = package.MainFile;
                HandleComponentLoadFailure(package.Code, errorCode, componentDirs);
                return null;
            }

            return package;
        }
        catch (TalteRexException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[GetCore] Unexpected exception in component directory Core");
            Console.WriteLine(ex);
            var errorCode = ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE;
            errorCode.AdditionalErrorInformation = componentDirs;
            HandleComponentLoadFailure("OBROVIK_CORE", errorCode, componentDirs);
            return null;
        }
    }

    /// <summary>
    /// A missing base folder returns an empty list and records no error. Child folders without
    /// package.obrovik, and packages that deserialize to null (for example a file containing only
    /// the JSON literal null), are skipped and only logged, not recorded.
    /// </summary>
    private static List<TalteRexComponentPackage> LoadComponentsFromDirectory(string baseDirectory)
    {
        var result = new List<TalteRexComponentPackage>();

        if (!Directory.Exists(baseDirectory))
        {
            return result;
        }

        // Each child folder should be a component root with package.obrovik and bin/
        var componentDirectories = Directory.GetDirectories(baseDirectory, "*", SearchOption.TopDirectoryOnly);
        foreach (var componentDir in componentDirectories)
        {
            var packagePath = Path.Combine(componentDir, "package.obrovik");
            if (!File.Exists(packagePath))
            {
                continue;
            }

            try
            {
                var json = File.ReadAllText(packagePath);
                var package = JsonConvert.DeserializeObject<TalteRexComponentPackage>(json);
                if (package is null)
                {
                    Console.WriteLine($"[Components] Package deserialized to null: {packagePath}");
                    continue;
                }

                // Standalone components have no backend
                if (string.IsNullOrWhiteSpace(package.AssemblyName))
                {
                    result.Add(package);
                    continue;
                }

                // Validate assembly and custom type exist; skip component if not
                var assemblyPath = Path.Combine(componentDir, "bin", package.AssemblyName);
                if (!File.Exists(assemblyPath))
                {
                    Console.WriteLine($"[Components] Assembly not found. Component: {package.Code}, Path: {assemblyPath}");
                    var errorCode = ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND;
                    errorCode.AdditionalErrorInformation = $"Component: {package.Code}, Path: {assemblyPath}";
                    HandleComponentLoadFailure(package.Code, errorCode, componentDir);
                    continue;
                }

                // If the type check below fails, the assembly stays loaded and cached even though
                // the component is skipped.
                var assembly = ComponentAssemblyHelper.GetComponentAssemblyByFullPath(assemblyPath);
                var type = assembly.GetType(package.MainFile);
                if (type is null)
                {
                    Console.WriteLine($"[Components] Invalid component type. Component: {package.Code}, MainFile: {package.MainFile}");
                    var errorCode = ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE;
                    errorCode.AdditionalErrorInformation = $"Component: {package.Code}, MainFile: {package.MainFile}";
                    HandleComponentLoadFailure(package.Code, errorCode, componentDir);
                    continue;
                }

                result.Add(package);
            }
            catch (TalteRexException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Components] Error deserializing package file: {packagePath}");
                Console.WriteLine(ex.Message);
                var errorCode = ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE;
                errorCode.AdditionalErrorInformation = $"ComponentDir: {componentDir}, File: {packagePath}";
                // The folder name is used as the code because the package may not have been parsed
                // when the exception was thrown.
                HandleComponentLoadFailure(Path.GetFileName(componentDir), errorCode, componentDir);
            }
        }

        return result;
    }

    /// <summary>
    /// Each action with a non-blank name is changed in place: it gets the component's AssemblyName,
    /// and it gets the component's MainFile when its own is blank, so callers can find the action's
    /// type without the package. Actions with the same name overwrite earlier ones. If an exception
    /// occurs, it is logged and the actions collected so far are returned.
    /// </summary>
    public static Dictionary<string, TalteRexComponentAction> LoadActionsFromManifest(TalteRexComponentPackage component)
    {
        var actions = new Dictionary<string, TalteRexComponentAction>();

        try
        {
            if (component.Backend?.Actions is not null)
            {
                foreach (var action in component.Backend?.Actions ?? [])
                {
                    if (!string.IsNullOrWhiteSpace(action.Name))
                    {
                        action.AssemblyName = component.AssemblyName;
                        if (string.IsNullOrWhiteSpace(action.MainFile))
                        {
                            action.MainFile = component.MainFile!;
                        }
                        
                        action.AssemblyName = component.AssemblyName;
                        actions[action.Name] = action;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unexpected error loading actions for component {0}: {1}", component.Code, ex);
        }

        return actions;
    }

    /// <summary>
    /// Extensions are keyed by name and are not changed; a later extension with the same name
    /// replaces an earlier one. Extensions with blank names are dropped.
    /// </summary>
    public static Dictionary<string, TalteRexComponentExtension> LoadExtensionsFromManifest(TalteRexComponentPackage component)
    {
        var extensions = new Dictionary<string, TalteRexComponentExtension>();

        try
        {
            if (component.Backend?.Extensions is not null)
            {
                foreach (var extension in component.Backend?.Extensions ?? [])
                {
                    if (!string.IsNullOrWhiteSpace(extension.Name))
                    {
                        extensions[extension.Name] = extension;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unexpected error loading extensions for component {0}: {1}", component.Code, ex);
        }

        return extensions;
    }

    /// <summary>
    /// An entry is kept only if both its name and its action are non-blank. Its ComponentCode is
    /// set to the component's code, or "" if there is none. The key is built from code, name,
    /// action and order: "CRM", "OnSave", "Notify" and 2 give "CRM:OnSave:Notify:2". So the same
    /// name with a different action or order stays as a separate entry.
    /// </summary>
    public static Dictionary<string, TalteRexComponentWebhook> LoadWebhooksFromManifest(TalteRexComponentPackage component)
    {
        var webhooks = new Dictionary<string, TalteRexComponentWebhook>();

        try
        {
            if (component.Backend?.Webhooks is null) return webhooks;

            foreach (var webhook in component.Backend.Webhooks)
            {
                if (!string.IsNullOrWhiteSpace(webhook.Name) && !string.IsNullOrWhiteSpace(webhook.Action))
                {
                    webhook.ComponentCode = component.Code ?? "";
                    var key = $"{component.Code}:{webhook.Name}:{webhook.Action}:{webhook.ExecutionOrder}";
                    webhooks[key] = webhook;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unexpected error loading webhooks for component {0}: {1}", component.Code, ex);
        }

        return webhooks;
    }

    /// <summary>
    /// Returns the distinct plugin and provider codes that this component declares as dependencies.
    /// </summary>
    public static List<string> GetDependencyCodes(TalteRexComponentPackage component)
    {
        // Codes are collected in this order: mandatory plugins, mandatory providers, optional
        // plugins, optional providers. A null component or null Dependencies returns an empty
        // list.
        var codes = new List<string>();
        if (component?.Dependencies is null) return codes;

        if (component.Dependencies.Mandatory is not null)
        {
            if (component.Dependencies.Mandatory.Plugins is not null)
                codes.AddRange(component.Dependencies.Mandatory.Plugins.Select(p => p.Code));

            if (component.Dependencies.Mandatory.Providers is not null)
                codes.AddRange(component.Dependencies.Mandatory.Providers.Select(p => p.Code));
        }

        if (component.Dependencies.Optional is not null)
        {
            if (component.Dependencies.Optional.Plugins is not null)
                codes.AddRange(component.Dependencies.Optional.Plugins.Select(p => p.Code));

            if (component.Dependencies.Optional.Providers is not null)
                codes.AddRange(component.Dependencies.Optional.Providers.Select(p => p.Code));
        }

        // Distinct keeps the first occurrence, so a code listed as both mandatory and optional
        // appears once, in its mandatory position.
        return [.. codes.Distinct()];
    }
}
