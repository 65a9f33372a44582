/*
 * Exposes workspace facts to one component and gates its environment-variable reads. The
 * properties and IsRoot pass straight through to the workspace context. GetEnv checks the name
 * against the component's ALLOWED_ENV_KEYS, answers the platform connection-string key from the
 * workspace context, and reads any other allowed name from the process environment.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Internal;

internal sealed class ComponentEnvironmentContext : IComponentEnvironmentContext
{
    private const string PlatformConnectionStringKey = "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING";
    private readonly string _componentCode;
    private readonly ITalteRexContext _workspaceContext;
    private readonly TalteRexComponentPermissions _permissions;

    public ComponentEnvironmentContext(
        string componentCode,
        ITalteRexContext workspaceContext,
        TalteRexComponentPermissions permissions
    )
    {
        _componentCode = componentCode;
        _workspaceContext = workspaceContext;
        _permissions = permissions;
    }

    public string InstanceId => _workspaceContext.InstanceId;
    public bool IsProduction => _workspaceContext.IsProduction;
    public bool IsManaged => _workspaceContext.IsManaged;
    public string ChannelOverride => _workspaceContext.ChannelOverride;
    public string ApiBaseUrl => _workspaceContext.ApiBaseUrl;

    public bool IsRoot(Guid userId)
    {
        return _workspaceContext.IsRoot(userId);
    }

    public string? GetEnv(string name)
    {
        // A blank name throws the same UnauthorizedAccessException as a name the allow-list
        // rejects.
        if (string.IsNullOrWhiteSpace(name) || !IsEnvKeyAllowed(name))
            throw new UnauthorizedAccessException(
                $"Component '{_componentCode}' cannot access environment variable '{name}'"
            );

        // Even when allowed, this key is answered from the workspace context, so a process
        // variable of the same name is never read.
        if (string.Equals(name, PlatformConnectionStringKey, StringComparison.OrdinalIgnoreCase))
            return _workspaceContext.PlatformConnectionString;

        // Returns null when the variable is not set.
        return Environment.GetEnvironmentVariable(name);
    }

    /// <summary>
    /// An empty or null allow-list denies everything. Entries match case-insensitively: "*" allows
    /// all, "OBROVIK_*" allows any name starting with "OBROVIK_", and anything else must match exactly.
    /// </summary>
    private bool IsEnvKeyAllowed(string name)
    {
        var allowedEntries = _permissions.ALLOWED_ENV_KEYS;
        if (allowedEntries == null || allowedEntries.Count == 0)
            return false;

        // Every entry ending in '*' acts as a prefix pattern, not just "OBROVIK_*". For example,
        // entry "A*" yields prefix "A" via entry[..^1], so the name "ab" passes. A lone "*" is
        // caught by the first, ordinal test.
        return allowedEntries.Any(entry =>
            entry == "*"
            || string.Equals(entry, name, StringComparison.OrdinalIgnoreCase)
            || (
                entry.EndsWith("*", StringComparison.Ordinal)
                && name.StartsWith(
                    entry[..^1],
                    StringComparison.OrdinalIgnoreCase
                )
            )
        );
    }
}
