/*
 * Maintains the runtime login's privileges through a connection opened as the owner, and sorts
 * scripts by their first keyword. EnsureGrants runs Grant at most once per runtime user name per
 * process, and after a failure it holds off for a minute; both facts live in static fields behind
 * GrantLock. Grant warns when the login could bypass row-level security, grants on each reachable
 * schema, sets default privileges and reports how many tables stay unusable.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Dapper;

namespace TalteRex.Plugin.Database.Postgresql
{
    /// <summary>
    /// Keeps the runtime login's grants current.
    /// </summary>
    internal static class PostgresqlRuntimeLogin
    {
        public const string EnvironmentVariableName = "OBROVIK_INSTANCE_PLATFORM_RUNTIME_CONNECTION_STRING";

        public const string ManagedPasswordKey = "OBROVIK_INSTANCE_PLATFORM_RUNTIME_PASSWORD";

        public const string ManagedUsernameField = "runtime_username";

        /// <summary>
        /// Leading whitespace, comments and BEGIN; are skipped before the keyword test.
        /// </summary>
        private static readonly Regex LeadingNoise = new(@"^(\s+|--[^\n]*\n?|/\*.*?\*/|BEGIN\s*;)+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// The \b keeps longer words such as DOMAIN or DROPPED from matching.
        /// </summary>
        private static readonly Regex SchemaKeyword = new(@"^(CREATE|ALTER|DROP|DO|GRANT|REVOKE|COMMENT|TRUNCATE|REINDEX)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly object GrantLock = new();
        /// <summary>
        /// Holds the runtime user last granted successfully; a different name starts a new grant.
        /// </summary>
        private static string? _grantedFor;
        private static DateTime _retryAfter = DateTime.MinValue;

        /// <summary>
        /// Strips the leading noise once and then tests the first keyword, so only the first
        /// statement counts. BEGIN; followed by a comment and create table t matches, while SELECT
        /// 1; DROP TABLE t does not. A null or blank script returns false.
        /// </summary>
        public static bool IsSchemaChange(string script)
            => !string.IsNullOrWhiteSpace(script) && SchemaKeyword.IsMatch(LeadingNoise.Replace(script, "", 1));

        /// <summary>
        /// Grants USAGE on every existing schema, plus table and sequence privileges,
        /// to the runtime login. Returns 0 when already granted or waiting to retry,
        /// and -1 when granting failed.
        /// </summary>
        public static int EnsureGrants(Func<DbConnection> openOwner, string runtimeUser)
        {
            // The lock covers this check and Grant, so concurrent callers grant once. A successful grant that
            // leaves every table usable also returns 0.
            lock (GrantLock)
            {
                if (_grantedFor == runtimeUser || DateTime.UtcNow < _retryAfter) return 0;

                try
                {
                    return Grant(openOwner, runtimeUser);
                }
                catch (Exception e)
                {
                    // A failure retries after a minute, through whatever entry point happens next.
                    Console.WriteLine($"[PostgresqlPlugin] Runtime login grants failed (retried in a minute): {e.Message}");
                    // Only failures that escape Grant arm the back-off, because per-schema failures
                    // are caught inside it. _grantedFor stays unchanged, so the first call after a
                    // minute grants again.
                    lock (GrantLock) _retryAfter = DateTime.UtcNow.AddMinutes(1);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Grants, and returns the number of tables the login cannot use afterwards.
        /// </summary>
        private static int Grant(Func<DbConnection> openOwner, string runtimeUser)
        {
            using DbConnection conn = openOwner();
            // The factory must hand back a closed connection, since it is opened here and disposed
            // on return.
            conn.Open();

            // A runtime user with no role row yields the default tuple, all false, so no warning
            // is printed. Membership is checked against both the database owner and the connecting
            // role.
            var (super, bypassRls, member) = conn.QueryFirstOrDefault<(bool, bool, bool)>(
                """
                SELECT r.rolsuper, r.rolbypassrls,
                       pg_has_role(r.oid, (SELECT d.datdba FROM pg_database d WHERE d.datname = current_database()), 'MEMBER')
                           OR pg_has_role(r.oid, current_user, 'MEMBER')
                FROM pg_roles r WHERE r.rolname = @Role
                """,
                new { Role = runtimeUser });
            if (super || bypassRls || member)
                Console.WriteLine(
                    $"[PostgresqlPlugin] WARNING: runtime login {runtimeUser} can bypass row-level security " +
                    $"(superuser={super}, bypassrls={bypassRls}, member of the owner={member}); " +
                    "it should be NOSUPERUSER NOBYPASSRLS and not a member of the owner role");

            var quoteRole = PostgresIdentifier.QuoteIdent(runtimeUser);
            // Leaves out pg_ schemas (the backslash makes the underscore literal) and
            // information_schema. It keeps schemas whose owner, or the owner of any relation in
            // them, is a role whose privileges the connecting login can use. ORDER BY gives a
            // stable grant order.
            var schemas = conn.Query<string>(
                """
                SELECT DISTINCT n.nspname FROM pg_namespace n
                WHERE n.nspname NOT LIKE 'pg\_%' AND n.nspname <> 'information_schema'
                  AND (pg_has_role(current_user, n.nspowner, 'USAGE')
                       OR EXISTS (SELECT 1 FROM pg_class c WHERE c.relnamespace = n.oid AND pg_has_role(current_user, c.relowner, 'USAGE')))
                ORDER BY 1
                """).ToList();

            int granted = 0;
            foreach (var schema in schemas)
            {
                var quoted = PostgresIdentifier.QuoteIdent(schema);
                try
                {
                    conn.Execute(
                        $"GRANT USAGE ON SCHEMA {quoted} TO {quoteRole};\n" +
                        $"GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA {quoted} TO {quoteRole};\n" +
                        $"GRANT USAGE, SELECT, UPDATE ON ALL SEQUENCES IN SCHEMA {quoted} TO {quoteRole};");
                    // Counts only the schemas whose whole three-statement batch went through.
                    granted++;
                }
                catch (Exception e)
                {
                    // One unreadable schema must not leave the others ungranted.
                    Console.WriteLine($"[PostgresqlPlugin] Runtime login grants on schema {schema} failed: {e.Message}");
                }
            }

            // Objects the owner creates later.
            conn.Execute(
                $"ALTER DEFAULT PRIVILEGES GRANT USAGE ON SCHEMAS TO {quoteRole};\n" +
                $"ALTER DEFAULT PRIVILEGES GRANT SELECT, INSERT, UPDATE, DELETE ON TABLES TO {quoteRole};\n" +
                $"ALTER DEFAULT PRIVILEGES GRANT USAGE, SELECT, UPDATE ON SEQUENCES TO {quoteRole};");

            // Tables the login still cannot read or, other than views, write.
            var uncoverable = conn.ExecuteScalar<int>(
                """
                SELECT count(*)::int FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
                WHERE c.relkind IN ('r', 'p', 'v') AND n.nspname = ANY(@Schemas)
                  AND NOT (has_table_privilege(@Role, c.oid, 'SELECT') AND (c.relkind = 'v' OR (has_table_privilege(@Role, c.oid, 'INSERT') AND has_table_privilege(@Role, c.oid, 'UPDATE') AND has_table_privilege(@Role, c.oid, 'DELETE'))))
                """, new { Schemas = schemas.ToArray(), Role = runtimeUser });
            // With no schemas found the count is 0, since ANY over an empty array matches nothing.
            Console.WriteLine($"[PostgresqlPlugin] Runtime login {runtimeUser}: grants on {granted} schema(s); tables it cannot use: {uncoverable}");
            if (uncoverable > 0)
                Console.WriteLine($"[PostgresqlPlugin] WARNING: {uncoverable} table(s) are not usable by the runtime login {runtimeUser}");

            // Marked done even when tables remain unusable, so they are not checked again until
            // another user name is passed or the process restarts.
            lock (GrantLock) _grantedFor = runtimeUser;
            return uncoverable;
        }
    }
}
