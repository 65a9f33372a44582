/*
 * Reads an optional role name from the environment, checks that the database login may assume it,
 * and wraps SQL scripts to run under it. ConfiguredRole caches the variable on first read.
 * EnsureMembershipAsync records a passed check in a static flag shared by all later calls.
 * WrapScript only quotes and inserts the role and does not check membership.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;

namespace TalteRex.Plugin.Database.Postgresql;

/// <summary>
/// Optional least-privilege app role, read from the <c>OBROVIK_INSTANCE_DB_APP_ROLE</c> environment variable.
/// </summary>
internal static class PostgresqlAppRole
{
    public const string EnvironmentVariableName = "OBROVIK_INSTANCE_DB_APP_ROLE";

    private static readonly object VerifyLock = new();

    private static string? _configuredRole;
    private static bool _membershipVerified;

    public static string? ConfiguredRole
    {
        get
        {
            if (_configuredRole == null)
            {
                var value = Environment.GetEnvironmentVariable(EnvironmentVariableName);
                // An unset variable is cached as an empty string rather than null, so the
                // environment is read once; the getter maps it back to null.
                _configuredRole = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            }
            return string.IsNullOrWhiteSpace(_configuredRole) ? null : _configuredRole;
        }
    }

    public static async Task EnsureMembershipAsync(DbConnection connection)
    {
        var role = ConfiguredRole;
        if (string.IsNullOrWhiteSpace(role))
            return;

        if (_membershipVerified)
            return;

        lock (VerifyLock)
        {
            if (_membershipVerified)
                return;
        }

        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        // The login passes if it is a member of the role or has usage on it.
        var hasRole = await connection.ExecuteScalarAsync<bool>(
            "SELECT pg_has_role(current_user, @Role, 'member') OR pg_has_role(current_user, @Role, 'usage')",
            new { Role = role });

        if (!hasRole)
            throw new InvalidOperationException(
                $"CRITICAL: {EnvironmentVariableName} is set to '{role}' but the database login cannot SET ROLE to it. " +
                "Grant membership or unset the variable.");

        // The flag is set only after a passed check, so a failing check repeats on every call.
        lock (VerifyLock)
            _membershipVerified = true;
    }

    /// <summary>Wraps a script in a transaction with <c>SET LOCAL ROLE</c> when the app role is configured.</summary>
    public static string WrapScript(string script, bool useAppRole)
    {
        if (!useAppRole)
            return script;

        var role = ConfiguredRole;
        if (string.IsNullOrWhiteSpace(role))
            return script;

        // Trailing whitespace and semicolons are stripped before one is added, so "SELECT 1;; "
        // becomes "SELECT 1;". SET LOCAL lasts only until COMMIT, so the role ends with the
        // transaction.
        return $"BEGIN;\nSET LOCAL ROLE {PostgresIdentifier.QuoteIdent(role)};\n{script.TrimEnd().TrimEnd(';')};\nCOMMIT;";
    }
}
