/*
 * Keeps an organization, system flag, component code and reason in an AsyncLocal so that code
 * later in the same async flow can read them through Current. ClaimAuthority must run before
 * Enter, because Enter accepts only the claimed object; disposing the returned handle restores the
 * previous scope, so nested using blocks unwind in order.
 */
namespace TalteRex.Abstractions.Core;

/// <summary>
/// Ambient data access scope (organization, system flag, component and reason) that only the
/// claimed authority can enter.
/// </summary>
public sealed class DataAccessScope
{
    private static readonly AsyncLocal<DataAccessScope?> CurrentScope = new();
    private static Object? _authority;

    public Guid? OrganizationId { get; }
    public bool IsSystem { get; }
    public string ComponentCode { get; }
    public string Reason { get; }

    public static DataAccessScope? Current => CurrentScope.Value;

    private DataAccessScope(Guid? organizationId, bool isSystem, string componentCode, string reason)
    {
        OrganizationId = organizationId; IsSystem = isSystem; ComponentCode = componentCode; Reason = reason;
    }

    /// <summary>
    /// Only the first claim stores its object and returns true; later claims return false and leave
    /// it unchanged, and null throws before any swap.
    /// </summary>
    public static bool ClaimAuthority(Object authority)
        => Interlocked.CompareExchange(ref _authority, authority ?? throw new ArgumentNullException(nameof(authority)), null) == null;

    public static IDisposable Enter(Object authority, Guid? organizationId, bool isSystem, string componentCode, string reason)
    {
        // This is a reference check: before any claim the stored value is null, so every Enter
        // throws.
        if (authority is null || authority != Volatile.Read(ref _authority))
            throw new UnauthorizedAccessException("Only core can enter a data access scope.");
        var previous = CurrentScope.Value;
        CurrentScope.Value = new DataAccessScope(organizationId, isSystem, componentCode ?? "", reason ?? "");
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly DataAccessScope? _previous; private bool _disposed;
        public Restore(DataAccessScope? previous) => _previous = previous;
        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing after the first restore.
            if (_disposed) return; _disposed = true; CurrentScope.Value = _previous;
        }
    }
}
