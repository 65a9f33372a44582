/*
 * Carries one caller's identity, entitlement and role IDs, scopes, and root and verified flags,
 * all set only at construction.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public sealed class AuthorizationContext
{
    public Guid UserId { get; init; }
    public string Email { get; init; } = "";
    public string Fullname { get; init; } = "";
    public string Username { get; init; } = "";

    /// <summary>
    /// Each collection defaults to an empty read-only list, so an unset one is never null.
    /// </summary>
    public IReadOnlyList<Guid> Entitlements { get; init; }
        = new List<Guid>().AsReadOnly();

    public IReadOnlyList<Guid> RoleIds { get; init; }
        = new List<Guid>().AsReadOnly();

    public IReadOnlyList<string> Scopes { get; init; }
        = new List<string>().AsReadOnly();

    public bool IsRoot { get; init; }
    public bool IsVerified { get; init; }
}
