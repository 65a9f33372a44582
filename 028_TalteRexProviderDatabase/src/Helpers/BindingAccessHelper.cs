/*
 * Turns a caller context into binding access flags, decides whether the caller must name a
 * binding, and resolves a binding name into a connection, binding and schema target.
 * ResolveTargetAsync runs these steps in order. It first applies the explicit-binding rule. It
 * then either picks a default target or looks the named binding up through the supplied delegate
 * and checks its connection. Last, it refuses the system schema to callers without system rights.
 * Each check returns null to continue or an APIResult error, and the first error ends the path.
 */
using System;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Provider.Database.Helpers;

internal static class BindingAccessHelper
{
    internal static BindingAccessFlags ResolveCallerFlags(ActionCallerContext caller)
    {
        // A null caller counts as an internal platform call, and its rights are whatever
        // ForInternalPlatformCall sets.
        if (caller is null)
        {
            return BindingAccessFlags.ForInternalPlatformCall();
        }

        // Direct user API callers get neither right, so later checks let them through only with a
        // named binding whose schema is not "system".
        if (caller.Type == CallerType.User)
        {
            return new BindingAccessFlags(
                IsDirectUserCaller: true,
                CanAccessSystemBinding: false,
                CanAccessUserBindings: false);
        }

        // When no entry exists for the component code, the null-conditional fallbacks leave both
        // rights false.
        var permissions = ComponentPermissionsLookup.Get(caller.ComponentCode);

        return new BindingAccessFlags(
            IsDirectUserCaller: false,
            CanAccessSystemBinding: permissions?.CAN_ACCESS_SYSTEM_BINDING ?? false,
            CanAccessUserBindings: permissions?.CAN_ACCESS_USER_BINDINGS ?? false);
    }

    internal static APIResult? ValidateExplicitBindingRequired(BindingAccessFlags flags, string? binding, string? connection)
    {
        var hasBinding = !string.IsNullOrWhiteSpace(binding);
        var hasConnection = !string.IsNullOrWhiteSpace(connection);

        if (flags.IsDirectUserCaller)
        {
            return hasBinding
                ? null
                : ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Binding is required for direct API access.");
        }

        // If the caller can access exactly one target type, do not require explicit binding.
        if (flags.CanAccessSystemBinding && !flags.CanAccessUserBindings)
        {
            return null;
        }

        // A caller with only user-binding rights must name a binding.
        if (!flags.CanAccessSystemBinding && flags.CanAccessUserBindings)
        {
            return hasBinding
                ? null
                : ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Binding must be explicit.");
        }

        // If the caller can access both targets, require an explicit binding.
        if (flags.CanAccessSystemBinding && flags.CanAccessUserBindings)
        {
            return hasBinding
                ? null
                : ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Binding must be explicit when both binding access flags are set.");
        }

        // A caller with neither right always gets an error, whether or not a binding was named.
        return hasBinding
            ? ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Caller is not allowed to access database bindings.")
            : ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Caller is not allowed to access database bindings.");
    }

    internal static BindingTarget ResolveOmittedTarget(BindingAccessFlags flags)
    {
        // Through ResolveTargetAsync, an omitted binding reaches this point only if
        // ValidateExplicitBindingRequired let it pass. System-only callers go to the system
        // binding, and every other case falls back to the platform default binding.
        if (flags.CanAccessSystemBinding && !flags.CanAccessUserBindings)
        {
            return new BindingTarget("platform", "system", "system");
        }

        return new BindingTarget("platform", "default", "default");
    }

    internal static APIResult? DenyIfSystemSchema(BindingAccessFlags flags, string schemaName)
    {
        // The comparison ignores case, so "System" and "SYSTEM" are refused too.
        if (string.Equals(schemaName, "system", System.StringComparison.OrdinalIgnoreCase) &&
            !flags.CanAccessSystemBinding)
        {
            return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Access to the system schema is denied.");
        }

        return null;
    }

    internal static async Task<(BindingTarget? Target, APIResult? Error)> ResolveTargetAsync(
        BindingAccessFlags flags,
        string? connection,
        string? binding,
        Func<string, Task<DatabaseBindingRecord?>> lookupBindingAsync)
    {
        var mismatch = ValidateExplicitBindingRequired(flags, binding, connection);
        if (mismatch is not null)
        {
            return (null, mismatch);
        }

        BindingTarget target;

        if (string.IsNullOrWhiteSpace(binding))
        {
            target = ResolveOmittedTarget(flags);
        }
        else
        {
            var bindingName = binding.Trim();
            // The lookup receives the trimmed name, so " sales " and "sales" find the same record.
            var record = await lookupBindingAsync(bindingName);

            if (record is null)
            {
                return (null, ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult($"Binding '{bindingName}' was not found."));
            }

            // An omitted connection falls back to the record's own connection name before
            // DatabaseConnectionNames.Resolve runs. The resolved name must then equal the record's
            // connection, ignoring case. For example, binding "sales" stored under "reporting" but
            // requested with connection "platform" returns the mismatch error.
            var resolvedConnection = DatabaseConnectionNames.Resolve(
                string.IsNullOrWhiteSpace(connection) ? record.ConnectionName : connection);

            if (!string.Equals(resolvedConnection, record.ConnectionName, System.StringComparison.OrdinalIgnoreCase))
            {
                return (null, ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult(
                    $"Binding '{bindingName}' does not belong to connection '{resolvedConnection}'."));
            }

            target = new BindingTarget(resolvedConnection, record.Name, record.SchemaName);
        }

        // This check runs for both omitted and named targets, so a named binding whose schema is
        // "system" is still refused without system rights.
        var schemaDenied = DenyIfSystemSchema(flags, target.SchemaName);
        if (schemaDenied is not null)
        {
            return (null, schemaDenied);
        }

        return (target, null);
    }
}
