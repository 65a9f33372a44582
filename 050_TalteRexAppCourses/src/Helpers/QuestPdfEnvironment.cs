/*
 * Prepares QuestPDF for use. On first call it installs a resolver that loads QuestPDF's native
 * library from the workspace's component folders and the app's own folders. On every call it sets
 * the licence type and adds a bundled font folder to font discovery. The lock makes the
 * check-and-set of the resolver flag atomic across threads, since the runtime accepts only one
 * import resolver per assembly. Native and font lookup share the same ordered search roots, and
 * candidate paths are produced lazily, so probing stops at the first library that loads.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using QuestPDF.Infrastructure;

namespace TalteRex.App.Courses.Helpers;

/// <summary>Registers the native QuestPDF resolver once for the whole process, however many
/// generators are running, and sets the licence and font folder. Done in each generator's static
/// constructor instead, it would be a second setter call against the first one's resolver.</summary>
internal static class QuestPdfEnvironment
{
    private static readonly object Lock = new();
    private static bool _resolverRegistered;

    internal static void Initialize(string componentCode)
    {
        lock (Lock)
        {
            if (!_resolverRegistered)
            {
                // The flag is set before registering, so the attempt is made at most once per
                // process, even if it throws.
                _resolverRegistered = true;
                RegisterNativeResolver(componentCode);
            }

            // The licence and font folder are applied on every call; the font step passes over a
            // folder already registered.
            QuestPDF.Settings.License = LicenseType.Professional;
            RegisterFontFolder(componentCode);
        }
    }

    /// <summary>Adds the first bundled LatoFont folder found to QuestPDF's font discovery paths.</summary>
    private static void RegisterFontFolder(string componentCode)
    {
        foreach (var root in GetSearchRoots(componentCode))
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            var latoFolder = Path.Combine(root, "LatoFont");
            // A folder already in the discovery paths is passed over and the search moves to the
            // next root; the first new folder found is added and ends the search.
            if (Directory.Exists(latoFolder) && !QuestPDF.Settings.FontDiscoveryPaths.Contains(latoFolder))
            {
                QuestPDF.Settings.FontDiscoveryPaths.Add(latoFolder);
                return;
            }
        }
    }

    private static void RegisterNativeResolver(string componentCode)
    {
        NativeLibrary.SetDllImportResolver(typeof(QuestPDF.Settings).Assembly, (name, _, _) =>
        {
            foreach (var candidate in GetCandidatePaths(name, componentCode))
            {
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
                {
                    return handle;
                }
            }

            // Returning zero leaves the runtime to its default probing for that library.
            return nint.Zero;
        });
    }

    private static IEnumerable<string> GetCandidatePaths(string name, string componentCode)
    {
        // Builds the platform's file name, e.g. "foo" gives foo.dll, libfoo.dylib or libfoo.so.
        var fileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? name + ".dll"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? "lib" + name + ".dylib"
                : "lib" + name + ".so";

        foreach (var root in GetSearchRoots(componentCode))
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            // Each root is tried flat first, then under runtimes/<rid>/native for each runtime
            // identifier.
            yield return Path.Combine(root, fileName);

            foreach (var architecture in GetRuntimeIdentifiers())
            {
                yield return Path.Combine(root, "runtimes", architecture, "native", fileName);
            }
        }

        // The resolver consumes this iterator lazily, so the components search runs only after
        // every root candidate failed to load.
        foreach (var candidate in SearchComponentsFolder(fileName))
        {
            yield return candidate;
        }
    }

    /// <summary>Falls back to any copy of the native library in the workspace's components folder.</summary>
    private static IEnumerable<string> SearchComponentsFolder(string fileName)
    {
        var components = Path.Combine(GetWorkspaceRootPath(), "components");
        try
        {
            // Walks the whole components tree; an I/O or access error yields no candidates instead
            // of failing the load.
            return Directory.Exists(components)
                ? Directory.GetFiles(components, fileName, SearchOption.AllDirectories)
                : Array.Empty<string>();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> GetSearchRoots(string componentCode)
    {
        var root = GetWorkspaceRootPath();

        foreach (var kind in new[] { "apps", "plugins", "providers" })
        {
            yield return Path.Combine(root, "components", kind, componentCode, "bin");
        }

        yield return AppContext.BaseDirectory;

        // The guard skips an empty location, which an assembly not loaded from a file reports.
        var loadedFrom = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (!string.IsNullOrWhiteSpace(loadedFrom))
        {
            yield return loadedFrom;
        }
    }

    private static string GetWorkspaceRootPath()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorravel Workspace");
        }

        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Dorravel Workspace");
        }

        return "/var/lib/obrovik";
    }

    private static IEnumerable<string> GetRuntimeIdentifiers()
    {
        // An unlisted architecture falls back to x64 names.
        var architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => "x64",
        };

        if (OperatingSystem.IsWindows())
        {
            yield return $"win-{architecture}";
            yield break;
        }

        if (OperatingSystem.IsMacOS())
        {
            yield return $"osx-{architecture}";
            yield break;
        }

        // On Alpine the musl identifier is tried first; other Linux systems try the glibc one,
        // then musl.
        if (File.Exists("/etc/alpine-release"))
        {
            yield return $"linux-musl-{architecture}";
        }

        yield return $"linux-{architecture}";
        yield return $"linux-musl-{architecture}";
    }
}
