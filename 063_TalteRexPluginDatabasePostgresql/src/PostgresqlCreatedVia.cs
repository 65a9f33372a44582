/*
 * Adds a CreatedVia column to tables and fills it on inserts. EnsureOnce runs the column setup at
 * most once successfully per process and fills an in-memory set of tables that have the column.
 * Created adds tables made later, and Has checks that set. Apply uses Has together with
 * CurrentValue to overwrite CreatedVia on create records, so only tables in the set are stamped.
 * Nothing is stamped until setup has succeeded or Created has registered the table.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Threading;
using Dapper;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Database.Postgresql;

/// <summary>
/// Provenance of platform-created rows. Every table that has a
/// <c>CreatedBy</c> column in the <c>system</c> and <c>default</c> schemas and
/// in each registered binding schema gets a <c>CreatedVia</c> column; creates
/// on those tables are stamped with the caller's component code (or null).
/// The set of tables carrying the column is read from the database once setup
/// succeeds; a failed setup is retried after a minute.
/// </summary>
internal static class PostgresqlCreatedVia
{
    public const string Column = "CreatedVia";

    // state: 0 = not attempted (or failed and retrying), 1 = setup in flight,
    // 2 = done.
    private static int _state;
    /// <summary>
    /// Earliest UTC time for the next setup attempt after a failure. DateTime.MinValue lets the
    /// first call through at once.
    /// </summary>
    private static DateTime _retryAfter = DateTime.MinValue;

    // "schema.table" keys. Written by successful setup and Created(); entries
    // are only added, never removed.
    private static readonly ConcurrentDictionary<string, byte> TablesWithColumn =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keys are the raw names joined by a dot and compared ordinally, so "System.Users" and
    /// "system.users" are different entries.
    /// </summary>
    private static string Key(string schema, string table) => schema + "." + table;

    /// <summary>
    /// Runs until it succeeds: an idempotent DO block adds <c>CreatedVia</c> to
    /// every base table with <c>CreatedBy</c> in <c>system</c>, <c>default</c>
    /// and each registered binding schema, then loads the set of tables that
    /// carry <c>CreatedVia</c> into memory.
    /// </summary>
    public static void EnsureOnce(Func<DbConnection> open)
    {
        // This check is the cheap fast path: finished setup, or a failure less than a minute ago,
        // returns without taking the state slot.
        if (Volatile.Read(ref _state) == 2 || DateTime.UtcNow < _retryAfter)
        {
            return;
        }

        // Only the caller that moves the state from 0 to 1 runs setup. Others, including callers
        // that arrive while setup is running, return at once without waiting, and may see Has
        // report false in the meantime.
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // The caller's factory supplies the connection, and it is disposed when setup ends,
            // whether setup succeeds or fails.
            using var connection = open();

            connection.Execute(PostgresqlAppRole.WrapScript(
                // Binding schemas are read from the registry table, so schemas
                // registered after process start are covered on the next run.
                @"
DO $obrovik_cv$
DECLARE targets text[]; target text;
BEGIN
  -- Collect first: an open loop over the registry would block ALTER on the registry table itself.
  SELECT coalesce(array_agg(format('%I.%I', c.table_schema, c.table_name)), '{}')
  INTO targets
    FROM information_schema.columns c
    JOIN information_schema.tables tb ON tb.table_schema = c.table_schema AND tb.table_name = c.table_name AND tb.table_type = 'BASE TABLE'
    WHERE c.column_name = 'CreatedBy'
      AND (c.table_schema IN ('system', 'default')
           OR c.table_schema IN (SELECT DISTINCT ""Binding"" FROM ""system"".""OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION"" WHERE coalesce(""Binding"", '') <> ''))
      AND NOT EXISTS (SELECT 1 FROM information_schema.columns x
                      WHERE x.table_schema = c.table_schema AND x.table_name = c.table_name AND x.column_name = 'CreatedVia');
  FOREACH target IN ARRAY targets LOOP
    EXECUTE 'ALTER TABLE ' || target || ' ADD COLUMN IF NOT EXISTS ""CreatedVia"" character varying(256) NULL';
  END LOOP;
END $obrovik_cv$;",
                useAppRole: true));

            // This load is not limited to the target schemas: every table in the database with a
            // CreatedVia column is added to the set.
            foreach (var row in connection.Query<(string SchemaName, string TableName)>(
                         "SELECT table_schema, table_name FROM information_schema.columns WHERE column_name = 'CreatedVia'"))
            {
                TablesWithColumn[Key(row.SchemaName, row.TableName)] = 0;
            }

            Console.WriteLine($"[PostgresqlPlugin] CreatedVia present on {TablesWithColumn.Count} tables");
            // The state moves to 2 only after the set is filled, so a caller that sees 2 also sees
            // the loaded tables.
            Interlocked.Exchange(ref _state, 2);
        }
        catch (Exception e)
        {
            Console.WriteLine("[PostgresqlPlugin] CreatedVia setup failed (retried in a minute): " + e.Message);
            // The retry time is set before the state returns to 0. A caller that sees state 0 then
            // normally also meets the one-minute wait.
            _retryAfter = DateTime.UtcNow.AddMinutes(1);
            Interlocked.Exchange(ref _state, 0);
        }
    }

    /// <summary>
    /// Records that the given table carries the column.
    /// </summary>
    public static void Created(string schema, string table)
    {
        // Adding a key twice is harmless, because the indexer only overwrites the byte value.
        TablesWithColumn[Key(schema, table)] = 0;
    }

    public static bool Has(string schema, string table)
    {
        return TablesWithColumn.ContainsKey(Key(schema, table));
    }

    /// <summary>
    /// Uppercase component code of the caller when it is a server caller with
    /// a component code, otherwise null.
    /// </summary>
    public static string? CurrentValue()
    {
        var caller = ActionCallerContextAccessor.CurrentContext;
        // Only a server caller with a non-blank component code gets a value. Clients, callers with
        // no context and callers without a code all get null.
        if (caller?.Type is not CallerType.Component || string.IsNullOrWhiteSpace(caller.ComponentCode))
        {
            return null;
        }

        // " crm " becomes "CRM".
        return caller.ComponentCode.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Stamps the effective creator string onto create records — unconditionally: a
    /// client-supplied value is overwritten, never trusted.
    /// </summary>
    public static void Apply(DatabaseQuery query)
    {
        if (query.Records is null || query.Records.Count == 0)
        {
            return;
        }

        // A table that is not in the set is left untouched, and any CreatedVia value supplied by
        // the client stays as given.
        if (!Has(query.SchemaName, query.CollectionName))
        {
            return;
        }

        var value = CurrentValue();
        foreach (var record in query.Records)
        {
            // The key is removed before it is assigned, so a client value is always replaced, with
            // null when CurrentValue returns null.
            record.Remove(Column);
            record[Column] = value;
        }
    }
}
