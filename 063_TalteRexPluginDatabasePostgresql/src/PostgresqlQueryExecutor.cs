/*
 * Runs SQL through Dapper on PostgreSQL and turns any failure into a TalteRexException.
 * Each public method checks its input, then hands a work delegate to ExecuteWithAuthRetryAsync.
 * That delegate opens a connection, confirms app-role membership, wraps the script and sends it
 * with or without parameters. EnsureReady runs before any connection is opened because it starts
 * the owner-side setup and throws on a missing connection or builder output. When a first failure
 * is a password error and the recovery callback succeeds, the whole delegate runs again on a new
 * connection.
 */
using Dapper;
using Npgsql;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Database.Postgresql;

public class PostgresqlQueryExecutor : IQueryExecutor
{
    public IDatabaseConnection? Connection { get; set; }
    public IDatabaseErrorHandler? ErrorHandler { get; set; }
    /// <summary>
    /// When a query fails with a Postgres authentication error (28P01), this
    /// is invoked to attempt to re-sync the role password; returning true makes
    /// the caller retry once. Returning false surfaces the original auth error.
    /// </summary>
    public System.Func<bool>? TryRecoverAuthFailure { get; set; }

    public PostgresqlQueryExecutor()
    {
        // Open and OpenOwner need this concrete type for owner and runtime-login handling; if
        // Connection is replaced with another IDatabaseConnection, both fall back to
        // OpenDatabaseConnection.
        Connection = new PostgresqlDatabaseConnection { Name = "platform" };
        ErrorHandler = new PostgresqlDatabaseErrorHandler();
    }

    private void EnsureReady(DatabaseQueryBuilderOutput queryBuilderOutput)
    {
        if (Connection != null)
        {
            // Runs the one-time platform database check over an owner connection.
            PostgresqlCreatedVia.EnsureOnce(() =>
            {
                var c = OpenOwner();
                try
                {
                    PostgresqlAppRole.EnsureMembershipAsync(c).GetAwaiter().GetResult();
                }
                catch
                {
                    c.Dispose();
                    throw;
                }
                return c;
            });
        }
        // This check comes after the setup block, so setup is skipped whenever Connection is null
        // and this throw is reached instead.
        if (Connection == null)
        {
            throw new TalteRexException(ErrorCodes.Get().Database().NOT_CONNECTED);
        }
        if (queryBuilderOutput == null)
        {
            throw new TalteRexException(ErrorCodes.Get().Database().QUERY_BUILDER_OUTPUT_NULL);
        }
    }

    /// <summary>
    /// Picks the connection for one script. With a runtime login, a schema-change script gets the
    /// owner connection straight away and skips EnsureGrants. Any other script first calls
    /// EnsureGrants and then uses the normal connection. Without a runtime login, every script uses
    /// OpenDatabaseConnection.
    /// </summary>
    private DbConnection Open(DatabaseQueryBuilderOutput output)
    {
        var pg = Connection as PostgresqlDatabaseConnection;
        if (pg != null && pg.HasRuntimeLogin)
        {
            // Schema-change scripts run on the owner connection; everything
            // else uses the least-privilege login once its grants are ensured.
            if (PostgresqlRuntimeLogin.IsSchemaChange(output.Script))
            {
                return pg.OpenOwnerConnection();
            }
            // OpenOwnerConnection is passed as a method group, not as an already opened
            // connection.
            PostgresqlRuntimeLogin.EnsureGrants(pg.OpenOwnerConnection, pg.RuntimeUser);
        }
        return Connection!.OpenDatabaseConnection();
    }

    private DbConnection OpenOwner()
    {
        var pg = Connection as PostgresqlDatabaseConnection;
        return pg != null ? pg.OpenOwnerConnection() : Connection!.OpenDatabaseConnection();
    }

    /// <summary>
    /// Runs a query; on a Postgres authentication failure (28P01) it attempts
    /// one password re-sync and retries once. Other errors are handled by
    /// HandleException.
    /// </summary>
    private async Task<T> ExecuteWithAuthRetryAsync<T>(System.Func<Task<T>> work)
    {
        // The counter allows only one recovery, so a second password failure goes to
        // HandleException.
        int attempt = 0;
        while (true)
        {
            try
            {
                return await work().ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                // When TryRecoverAuthFailure is null, the ?.Invoke yields null rather than true,
                // so no retry happens and the error is mapped as usual.
                if (attempt == 0 && IsAuthFailure(e) && TryRecoverAuthFailure?.Invoke() == true)
                {
                    attempt++;
                    // Looping calls work() again, so the retry opens a new connection and resolves
                    // the script afresh.
                    continue; // retry once with the re-synced password
                }
                HandleException(e);
                // This is never reached in practice, because every branch of HandleException
                // throws.
                return default!;
            }
        }
    }

    private static bool IsAuthFailure(System.Exception e)
    {
        // Walks the InnerException chain, so a PostgreSQL password error wrapped inside another
        // exception is still found; the first match returns true.
        for (System.Exception? cur = e; cur != null; cur = cur.InnerException)
        {
            if (cur is NpgsqlException npg && npg.SqlState == Npgsql.PostgresErrorCodes.InvalidPassword)
            {
                return true;
            }
            // Message-based fallback (28P01).
            if (cur.Message.Contains("28P01"))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// This is called inside each work delegate, so a retry rebuilds the request prefix.
    /// </summary>
    private static string ResolveScript(DatabaseQueryBuilderOutput output)
    {
        // Wraps the script with the app role and the request-scoped prefix.
        return PostgresqlAppRole.WrapScript(
            output.Script,
            output.ApplyAppRole,
            PostgresqlRequestContext.Prefix()
        );
    }

    public async Task<IEnumerable<T>> QueryAsync<T>(DatabaseQueryBuilderOutput queryBuilderOutput)
    {
        EnsureReady(queryBuilderOutput);
        return await ExecuteWithAuthRetryAsync(async () =>
        {
            using DbConnection connection = Open(queryBuilderOutput);
            await PostgresqlAppRole.EnsureMembershipAsync(connection);
            string script = ResolveScript(queryBuilderOutput);
            // A null or empty Parameters collection counts as zero and takes the call without
            // parameters.
            return (queryBuilderOutput.Parameters?.Count ?? 0) > 0
                ? await connection.QueryAsync<T>(script, queryBuilderOutput.Parameters)
                : await connection.QueryAsync<T>(script);
        }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<bool>> QueryBoolAsync(DatabaseQueryBuilderOutput queryBuilderOutput)
    {
        EnsureReady(queryBuilderOutput);
        return await ExecuteWithAuthRetryAsync(async () =>
        {
            using DbConnection connection = Open(queryBuilderOutput);
            await PostgresqlAppRole.EnsureMembershipAsync(connection);
            string script = ResolveScript(queryBuilderOutput);
            int rowsAffected = (queryBuilderOutput.Parameters?.Count ?? 0) > 0
                ? await connection.ExecuteAsync(script, queryBuilderOutput.Parameters)
                : await connection.ExecuteAsync(script);
            // Returns a single-element list: an UPDATE that touches 3 rows gives [true], one that
            // touches 0 rows gives [false].
            return (IEnumerable<bool>)new List<bool> { rowsAffected > 0 };
        }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<Dictionary<string, object>>> QueryDictionaryAsync(DatabaseQueryBuilderOutput queryBuilderOutput)
    {
        EnsureReady(queryBuilderOutput);
        return await ExecuteWithAuthRetryAsync(async () =>
        {
            using DbConnection connection = Open(queryBuilderOutput);
            await PostgresqlAppRole.EnsureMembershipAsync(connection);
            string script = ResolveScript(queryBuilderOutput);
            var result = (queryBuilderOutput.Parameters?.Count ?? 0) > 0
                ? await connection.QueryAsync<object>(script, queryBuilderOutput.Parameters)
                : await connection.QueryAsync<object>(script);
            // Dapper returns its row objects here, and DapperRows.ToDictionaries turns them into
            // dictionaries.
            return DapperRows.ToDictionaries(result);
        }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<object>> QueryModelAsync(System.Type type, DatabaseQueryBuilderOutput queryBuilderOutput)
    {
        // Calls EnsureReady like the other methods, then checks Connection before the work starts.
        EnsureReady(queryBuilderOutput);
        if (Connection == null)
        {
            throw new TalteRexException(ErrorCodes.Get().Database().NOT_CONNECTED);
        }
        return await ExecuteWithAuthRetryAsync(async () =>
        {
            using DbConnection connection = Open(queryBuilderOutput);
            await PostgresqlAppRole.EnsureMembershipAsync(connection);
            string script = ResolveScript(queryBuilderOutput);
            var result = (queryBuilderOutput.Parameters?.Count ?? 0) > 0
                ? await connection.QueryAsync(type, script, queryBuilderOutput.Parameters)
                : await connection.QueryAsync(type, script, queryBuilderOutput.Parameters);
            return result;
        }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> QueryDynamicAsync(DatabaseQueryBuilderOutput queryBuilderOutput)
    {
        EnsureReady(queryBuilderOutput);
        return await ExecuteWithAuthRetryAsync(async () =>
        {
            using DbConnection connection = Open(queryBuilderOutput);
            await PostgresqlAppRole.EnsureMembershipAsync(connection);
            string script = ResolveScript(queryBuilderOutput);
            return (queryBuilderOutput.Parameters?.Count ?? 0) > 0
                ? await connection.QueryAsync(script, queryBuilderOutput.Parameters)
                : await connection.QueryAsync(script);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The result is always true when the script runs; a failure throws through HandleException and
    /// never returns false.
    /// </summary>
    public async Task<bool> ExecuteAsync(DatabaseQueryBuilderOutput queryBuilderOutput)
    {
        EnsureReady(queryBuilderOutput);
        return await ExecuteWithAuthRetryAsync(async () =>
        {
            using DbConnection connection = Open(queryBuilderOutput);
            await PostgresqlAppRole.EnsureMembershipAsync(connection);
            string script = ResolveScript(queryBuilderOutput);
            if ((queryBuilderOutput.Parameters?.Count ?? 0) > 0)
            {
                await connection.ExecuteAsync(script, queryBuilderOutput.Parameters);
            }
            else
            {
                await connection.ExecuteAsync(script);
            }
            return true;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps the exception message to a platform error code through ErrorHandler, then always
    /// throws. Some codes get extra detail taken from the first double-quoted name in the message.
    /// </summary>
    void HandleException(System.Exception e)
    {
        ErrorCode errorCode = ErrorHandler!.GetErrorCode(e.Message);

        switch (errorCode.Code)
        {
            case "DB510":
            case "DB521":
            case "DB530":
                // Attaches the text between the first pair of double quotes as extra detail, for
                // example "users" from a message quoting that name.
                throw new TalteRexException(errorCode.WithAdditionalInformation(e.Message.Split('"')[1]));
            case "DB531":
            case "DB532":
            case "DBP01":
                {
                    // The quoted constraint name is split on underscores. A trailing "key" part is
                    // dropped and the part before it is used: "users_email_key" gives "email", and
                    // a bare "key" gives an empty string. "orders_pkey" ends in "pkey", not "key",
                    // so its last part "pkey" is used and reported as "Identity".
                    var splittedMessageParts = e.Message.Split('"')[1].Split("_");
                    var key = splittedMessageParts[splittedMessageParts.Length - 1] == "key"
                        ? (splittedMessageParts.Length > 1 ? splittedMessageParts[splittedMessageParts.Length - 2] : string.Empty)
                        : splittedMessageParts[splittedMessageParts.Length - 1];
                    if (key.Contains("pkey"))
                    {
                        throw new TalteRexException(errorCode.WithAdditionalInformation("Identity"));
                    }
                    else
                    {
                        throw new TalteRexException(errorCode.WithAdditionalInformation(key));
                    }
                }
            default:
                throw new TalteRexException(errorCode);
        }
    }
}
