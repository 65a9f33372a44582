/*
 * Blocks registry access when standalone mode is active. BaseUrl passes the base URL through and
 * EnsureAllowed only checks. Both throw an exception built by Blocked, which first logs the
 * blocked call site.
 */
using System.Runtime.CompilerServices;

namespace TalteRex.Core.Installation;

/// <summary>
/// Provider-offline-rule enforcement: every install path that would contact the
/// registry goes through <see cref="RegistryEndpoint"/>, so a standalone instance
/// fails with an explicit error instead of reaching the network.
/// </summary>
public static class RegistryEndpoint
{
    /// <summary>The API base URL — or, in standalone, a <see cref="StandaloneRegistryCallException"/> naming the caller.</summary>
    public static string BaseUrl(string apiBaseUrl, [CallerMemberName] string caller = "", [CallerFilePath] string file = "")
    {
        // The mode is read on every call, not cached.
        if (StandaloneMode.IsActive)
        {
            // Blocked returns the exception rather than throwing it, so the throw and its stack
            // trace start here.
            throw Blocked(caller, file);
        }

        return apiBaseUrl;
    }

    /// <summary>Guard for the places that have no base URL to return.</summary>
    public static void EnsureAllowed([CallerMemberName] string caller = "", [CallerFilePath] string file = "")
    {
        if (StandaloneMode.IsActive)
        {
            throw Blocked(caller, file);
        }
    }

    internal static StandaloneRegistryCallException Blocked(string caller, string file)
    {
        // Caller-info attributes fill caller and file from the call site; in DownloadAsync the
        // BuildDownloadUrl argument is evaluated first, so the site reads "BuildDownloadUrl
        // (InstanceBundleClient.cs)".
        var site = $"{caller} ({Path.GetFileName(file)})";
        Console.WriteLine($"[Standalone] registry call blocked: {site}");
        return new StandaloneRegistryCallException(site);
    }
}

/// <summary>The provider-offline rule fired: a standalone instance tried to contact the registry.</summary>
public sealed class StandaloneRegistryCallException : InvalidOperationException
{
    /// <summary>
    /// The message names the blocked site and points to zip installation as the offline route.
    /// </summary>
    public StandaloneRegistryCallException(string where) : base(
        $"Standalone workspace: registry call blocked in {where}. Install packages from a zip instead.")
    {
    }
}
