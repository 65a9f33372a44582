/*
 * Holds one string per operating system; GetValue returns the entry for the running platform, or
 * null if that entry is unset.
 */
namespace TalteRex.Abstractions.Core;

using System.Runtime.InteropServices;

public class OSBasedValue
{
    public string? Windows { get; set; }
    public string? Linux { get; set; }
    public string? OSX { get; set; }
    public string? Other { get; set; }

    public string? GetValue()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return Windows;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return Linux;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return OSX;
        // Used when none of the three platform checks match.
        return Other;
    }
}
