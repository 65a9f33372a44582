/*
 * Reads the OBROVIK_* environment variables once and freezes them, together with the host's
 * production flag, into an immutable snapshot. TalteRexEnvironmentLoader.Load does the reading.
 * TalteRexEnvironmentSnapshot stores the values and normalises the API base URL. Values change
 * only by loading a new snapshot.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace TalteRex.Core;

internal static class TalteRexEnvironmentLoader
{
    public static TalteRexEnvironmentSnapshot Load(IWebHostEnvironment webEnv)
    {
        // An unset variable becomes an empty string, so InstanceId is never null.
        var instanceId = Environment.GetEnvironmentVariable("OBROVIK_INSTANCE_ID")
            ?? "";

        var accessCode = Environment.GetEnvironmentVariable("OBROVIK_INSTANCE_ACCESS_CODE");

        var channelOverride = Environment.GetEnvironmentVariable("OBROVIK_HUB_CHANNEL_OVERRIDE");

        // Only the value "true", in any letter case, enables managed mode. An unset variable or
        // any other text gives false.
        var isManaged = string.Equals(
            Environment.GetEnvironmentVariable("OBROVIK_MANAGED"), "true", StringComparison.OrdinalIgnoreCase);

        var instanceJwt = Environment.GetEnvironmentVariable("OBROVIK_INSTANCE_JWT");

        var platformConnectionString = Environment.GetEnvironmentVariable("OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING");

        var apiBaseUrl = Environment.GetEnvironmentVariable("OBROVIK_API_BASE_URL");

        // Arguments are positional, so their order must match the constructor's parameter order.
        return new TalteRexEnvironmentSnapshot(
            instanceId,
            accessCode,
            webEnv.IsProduction(),
            channelOverride,
            isManaged,
            instanceJwt,
            platformConnectionString,
            apiBaseUrl);
    }
}

/// <summary>
/// Every property is get-only and set once in the constructor. Only ApiBaseUrl is altered on the
/// way in.
/// </summary>
public sealed class TalteRexEnvironmentSnapshot
{
    public string InstanceId { get; }
    public string? AccessCode { get; }
    public bool IsProduction { get; }
    public string? ChannelOverride { get; }
    public bool IsManaged { get; }
    public string? InstanceJwt { get; }
    public string? PlatformConnectionString { get; }
    public string ApiBaseUrl { get; }

    public TalteRexEnvironmentSnapshot(
        string instanceId,
        string? accessCode,
        bool isProduction,
        string? channelOverride,
        bool isManaged = false,
        string? instanceJwt = null,
        string? platformConnectionString = null,
        string? apiBaseUrl = null)
    {
        InstanceId = instanceId;
        AccessCode = accessCode;
        IsProduction = isProduction;
        ChannelOverride = channelOverride;
        IsManaged = isManaged;
        InstanceJwt = instanceJwt;
        PlatformConnectionString = platformConnectionString;
        // A blank or missing value uses the built-in default. Otherwise surrounding whitespace and
        // every trailing slash are removed, so " host// " becomes "host" and callers can append
        // paths that start with a slash.
        ApiBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl)
            ? "https://api.dorravel.com"
            : apiBaseUrl!.Trim().TrimEnd('/');
    }
}
