/*
 * Keeps the least-privilege role named by the environment and applies it by rewriting SQL text.
 * ConfiguredRole reads and caches the variable. EnsureMembershipAsync checks once per process that
 * the login may take that role. WrapScript puts a statement inside a transaction that switches to
 * the role and optionally adds settings. Callers are expected to run the membership check before
 * relying on wrapped scripts. The cached role and the verified flag are static state shared by
 * every caller in the process.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;

namespace TalteRex.Plugin.Database.Postgresql;

/// <summary>
/// Privilege demotion for statements run against the database: a wrapped
/// statement runs inside a short transaction that <c>SET LOCAL ROLE</c>s to
/// the instance's least-privilege role. The connection itself is not
/// switched; only the role that executes the statement changes.
///
/// <para>Once the instance names a role, every wrapped statement switches to
/// it, and the role is set locally before the statement body runs. The
/// environment variable names a ROLE, never a credential.</para>
/// </summary>
internal static class PostgresqlAppRole
{
    /// <summary>
    /// The instance's least-privilege runtime role. Unset ⇒
    /// <see cref="ConfiguredRole"/> is null ⇒ <see cref="WrapScript(string, bool)"/>
    /// returns the script unchanged.
    /// </summary>
    public const string EnvironmentVariableName = "OBROVIK_INSTANCE_DB_APP_ROLE";

    private static readonly object VerifyLock = new();
    /// <summary>
    /// Null means the variable has not been read yet. An empty string means it was read and found
    /// unset, so an unset variable is also read only once.
    /// </summary>
    private static string? _configuredRole;
    private static bool _membershipVerified;

    /// <summary>
    /// The configured runtime role, or <c>null</c> when the variable is unset
    /// or empty. Read once per process.
    /// </summary>
    public static string? ConfiguredRole
    {
        get
        {
            if (_configuredRole is null)
            {
                var raw = Environment.GetEnvironmentVariable(EnvironmentVariableName);
                _configuredRole = string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim();
            }

            // Both unset and whitespace-only values come out as null here, so callers only need a
            // single null check.
            return string.IsNullOrWhiteSpace(_configuredRole) ? null : _configuredRole;
        }
    }

    /// <summary>
    /// Fail-fast membership check, run once per process. If
    /// <see cref="ConfiguredRole"/> is set but the login cannot
    /// <c>SET ROLE</c> to it, this throws a CRITICAL message instead of letting
    /// every wrapped call fail with an opaque Postgres error.
    /// </summary>
    public static async Task EnsureMembershipAsync(DbConnection connection)
    {
        // When no role is configured there is nothing to verify, and the method returns without
        // touching the connection.
        var role = ConfiguredRole;
        if (string.IsNullOrWhiteSpace(role))
        {
            return;
        }

        if (_membershipVerified)
        {
            return;
        }

        // The lock is released before any await.
        lock (VerifyLock)
        {
            if (_membershipVerified)
            {
                return;
            }
        }

        // The connection is opened only when needed and is never closed here, so it is left open
        // for the caller.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        // Accept either 'member' or 'usage' membership of the role.
        var isMember = await connection.ExecuteScalarAsync<bool>(
            "SELECT pg_has_role(current_user, @Role, 'member') OR pg_has_role(current_user, @Role, 'usage')",
            new { Role = role });

        // A failed check throws before the flag is set, so the next call runs the check again.
        if (!isMember)
        {
            throw new InvalidOperationException(
                $"CRITICAL: {EnvironmentVariableName} is set to '{role}' but the database login cannot SET ROLE to it. " +
                "Grant membership or unset the variable.");
        }

        lock (VerifyLock)
        {
            // Once set, the flag stays true for the life of the process, and later calls return
            // before using the connection.
            _membershipVerified = true;
        }
    }

    /// <summary>
    /// Returns <paramref name="script"/> unchanged unless
    /// <paramref name="useAppRole"/> is set and a role is configured, in which
    /// case the statement runs inside:
    ///
    /// <code>
    /// BEGIN;
    /// SET LOCAL ROLE "&lt;configured&gt;";
    /// &lt;script&gt;
    /// COMMIT;
    /// </code>
    /// </summary>
    public static string WrapScript(string script, bool useAppRole)
    {
        return WrapScript(script, useAppRole, "");
    }

    /// <summary>
    /// As <see cref="WrapScript(string, bool)"/>, with
    /// <paramref name="contextSettings"/> placed after the role switch and
    /// before the script inside the same transaction. An empty string adds
    /// nothing; with no role and no settings the script is returned unchanged.
    /// </summary>
    public static string WrapScript(string script, bool useAppRole, string contextSettings)
    {
        // When useAppRole is false, the configured role is ignored even if the variable is set.
        var configuredRole = useAppRole ? ConfiguredRole : null;
        var roleSet = !string.IsNullOrWhiteSpace(configuredRole);

        // With neither a role nor settings, no transaction is added and the caller's text is
        // returned exactly as given.
        if (!roleSet && string.IsNullOrEmpty(contextSettings))
        {
            return script;
        }

        // The role name is quoted like any identifier, so embedded double quotes are escaped.
        // Because SET LOCAL lasts only until COMMIT, the session's role is the same again after
        // the script.
        var header = roleSet ? $"SET LOCAL ROLE {PostgresIdentifier.QuoteIdent(configuredRole!)};\n" : "";

        // All trailing semicolons and whitespace are stripped and one semicolon is added back. For
        // example, "DELETE FROM t;;  " with role app_rw becomes BEGIN; SET LOCAL ROLE "app_rw";
        // DELETE FROM t; COMMIT; on separate lines. contextSettings are inserted verbatim, so they
        // must carry their own terminators and line breaks.
        return "BEGIN;\n" + header + contextSettings + script.TrimEnd().TrimEnd(';') + ";\nCOMMIT;";
    }
}
