/*
 * Implements the plugin's PostgreSQL work: creating and dropping schemas, tables, columns and
 * indexes, reading and writing records, tying audit columns to OBROVIK_CORE_ACTORS with foreign keys,
 * and turning per-table organization row level security on and off. Most methods follow one path:
 * check the collection name, describe the work in a QueryDesigner, turn it into script and
 * parameters with the query builder, run it through the query executor, and map the outcome to an
 * APIResult success or error code. Record methods first load the column list with
 * GetCollectionAttributes and use it to drop unknown keys and convert values to each column's
 * type. The audit, index and isolation methods write their own SQL and run it as RAW_QUERY
 * scripts. No mutable state is shared between calls; the four collaborators are set once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using static TalteRex.Abstractions.Providers.Database.Attributes;
using TalteRex.Plugin.Database.Postgresql.Constants;
using TalteRex.Provider.Database;

namespace TalteRex.Plugin.Database.Postgresql
{
  /// <summary>
  /// Public methods that return APIResult let no exception escape. The platform's own exception
  /// type keeps the result it carries, and any other exception becomes the method's failure code,
  /// mostly after being written to the console.
  /// </summary>
  public class PostgresqlDatabaseStatements : IDatabaseStatements
  {
    // PostgreSQL identifiers are limited to 63 bytes (NAMEDATALEN - 1)
    private const int MaxIdentifierLength = 63;

    // Row level security policy and the column it filters on
    internal const string IsolationPolicyName = "obrovik_organization_isolation";
    /// <summary>
    /// One column name with three uses that must agree: the isolation predicate, the supporting
    /// index and the count of rows without an organization. The catalog queries in
    /// GetOrganizationIsolation and GetIsolationOverview test the literal 'Organization'
    /// themselves, so a rename here has to be repeated there.
    /// </summary>
    private const string OrganizationColumn = "Organization";

    /// <summary>
    /// Supplies the system and default schema names that GetCollectionsList scans when the caller
    /// passes no schemas.
    /// </summary>
    private readonly PostgresqlDatabaseConstants _databaseConstants;
    /// <summary>
    /// Turns a QueryDesigner into script plus parameters; the methods that write their own SQL then
    /// overwrite Parameters on its output.
    /// </summary>
    private readonly PostgresqlQueryBuilder _queryBuilder;
    /// <summary>
    /// Its DataType member maps catalog type names to attribute datatypes and converts incoming
    /// values to a column's type before they are bound.
    /// </summary>
    private readonly PostgresqlQueryHelper _queryHelper;
    /// <summary>
    /// Runs built scripts: ExecuteAsync answers with a bool that picks success or failure, and the
    /// Query methods return typed values, dictionaries, dynamic rows or instances of a generated
    /// type.
    /// </summary>
    private readonly PostgresqlQueryExecutor _queryExecutor;

    // Audit columns that get a foreign key to the actors table.
    private static readonly string[] AuditColumns = { "CreatedBy", "LastUpdatedBy", "DeletedBy" };

    // Gives every audit column a foreign key to OBROVIK_CORE_ACTORS (ON DELETE SET NULL), so deleting
    // an actor frees whoever it created/updated/deleted instead of leaving a dead reference. Any
    // other foreign key on such a column is dropped and replaced.
    //
    // The keys are added NOT VALID first (attached immediately, existing rows not re-checked) and
    // then validated - validation only takes a SHARE UPDATE EXCLUSIVE lock, so reads and writes
    // keep flowing while it walks the table. When checkOnly is true nothing is changed and the
    // audit columns found are reported instead.
    public async Task<APIResult> EnsureAuditForeignKeys(IEnumerable<string> schemas, bool checkOnly = false)
    {
      // Every failure ends in an APIResult: the platform's exception keeps its own result, and any
      // other exception becomes a generic error that carries the exception message.
      try
      {
        // A null sequence counts as empty, blank names are dropped and duplicates removed with
        // ordinal, case-sensitive comparison, so "App" and "app" are both scanned.
        string[] resolvedSchemas = (schemas ?? Array.Empty<string>())
          .Where(s => !String.IsNullOrWhiteSpace(s))
          .Distinct()
          .ToArray();

        // The schema that holds OBROVIK_CORE_ACTORS; all keys point at that one table.
        string actorsSchema = DatabaseSchemaNames.Resolve("OBROVIK_CORE_ACTORS");
        // Quoted, schema-qualified name used in the REFERENCES clause of every key this method
        // creates.
        string actorsTable = PostgresIdentifier.QualifiedTable(actorsSchema, "OBROVIK_CORE_ACTORS");

        // With no schema left there is nothing to scan, so an empty list is returned without a
        // round trip; this also keeps resolvedSchemas[0] below in range.
        if (resolvedSchemas.Length == 0)
        {
          return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(new List<Dictionary<string, object?>>());
        }

        // Audit columns in the monitored schemas: whether the actor key already points at the
        // actors table with ON DELETE SET NULL, and any other key covering the column.
        string auditScript = @"WITH target AS (SELECT to_regclass(@Actors) AS oid)
SELECT n.nspname AS ""Schema"", c.relname AS ""Collection"", a.attname AS ""Column"",
       (SELECT oid FROM target) IS NOT NULL AS ""ActorsExist"",
       COALESCE((SELECT bool_or(k.convalidated) FROM pg_constraint k WHERE k.conrelid = c.oid AND k.contype = 'f'
                 AND k.conkey = ARRAY[a.attnum] AND k.confrelid = (SELECT oid FROM target) AND k.confdeltype = 'n'), false) AS ""Validated"",
       EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conrelid = c.oid AND k.contype = 'f'
               AND k.conkey = ARRAY[a.attnum] AND k.confrelid = (SELECT oid FROM target) AND k.confdeltype = 'n') AS ""HasActorKey"",
       COALESCE((SELECT string_agg(k.conname, E'\n') FROM pg_constraint k WHERE k.conrelid = c.oid AND k.contype = 'f'
                 AND k.conkey = ARRAY[a.attnum] AND NOT (k.confrelid IS NOT DISTINCT FROM (SELECT oid FROM target) AND k.confdeltype = 'n')), '') AS ""OtherKeys""
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_attribute a ON a.attrelid = c.oid
WHERE c.relkind = 'r' AND n.nspname = ANY(@Schemas) AND a.attnum > 0 AND NOT a.attisdropped
  AND a.attname = ANY(@Columns) AND a.atttypid = 'uuid'::regtype
ORDER BY 1, 2, 3";

        // The script finds every uuid column named CreatedBy, LastUpdatedBy or DeletedBy on
        // ordinary tables (relkind 'r') of the given schemas. to_regclass yields NULL when the
        // actors table is missing, and ActorsExist reports that. A key counts as the actor key
        // only if it is a single-column foreign key (conkey = ARRAY[attnum]) to that table with
        // confdeltype 'n', PostgreSQL's code for ON DELETE SET NULL. Every other foreign key on
        // the column goes into OtherKeys, one name per line, and IS NOT DISTINCT FROM keeps that
        // test right when the target is NULL.
        QueryDesigner auditQuery = QueryDesigner.CreateDesigner(resolvedSchemas[0], DatabaseQueryAction.CustomQuery, null, auditScript);
        // The first schema serves only as the designer's context; the query itself covers every
        // schema through @Schemas.
        DatabaseQueryBuilderOutput auditOutput = _queryBuilder.Build(auditQuery);
        // The builder's parameters are replaced wholesale. Schemas and Columns are bound as arrays
        // for the ANY tests, and Actors is the text that to_regclass resolves.
        auditOutput.Parameters = new Dictionary<string, object?>
        {
          ["Actors"] = $"{actorsSchema}.\"OBROVIK_CORE_ACTORS\"",
          ["Schemas"] = resolvedSchemas,
          ["Columns"] = AuditColumns
        };

        // One row per audit column found, ordered by schema, table and column, whether or not the
        // column already has a key.
        List<Dictionary<string, object?>> rows = (await _queryExecutor.QueryDictionaryAsync(auditOutput)).ToList();

        // Without the actors table there is nothing to attach yet.
        if (checkOnly || rows.Count == 0 || rows[0].GetValueOrDefault("ActorsExist") is not true)
        {
          // The raw rows double as the report. In check mode, or when there is nothing to act on,
          // the caller sees each column's ActorsExist, HasActorKey, Validated and OtherKeys
          // values. ActorsExist is the same on every row, so the first row decides for all of
          // them.
          return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(rows);
        }

        // These counters and the offender list feed the log line and the returned summary.
        // replaced counts dropped keys, not columns, so one column with two stray keys adds 2.
        int added = 0;
        int replaced = 0;
        int validated = 0;
        List<string> notValid = new List<string>();

        // Each column is handled on its own. Its drop and add statements run as one script and its
        // validation runs separately, so a validation failure on one column is recorded and the
        // loop moves on. A failure in a drop/add script instead ends the whole method with a
        // generic error, and the changes already made for earlier columns stay in place.
        foreach (Dictionary<string, object?> row in rows)
        {
          string schema = row["Schema"]!.ToString()!;
          string collection = row["Collection"]!.ToString()!;
          string column = row["Column"]!.ToString()!;
          // Used in every statement for this column, including inside the validation literals
          // below, where its single quotes are doubled.
          string table = PostgresIdentifier.QualifiedTable(schema, collection);

          // The pattern match treats a missing or NULL flag as false, which leads to a key being
          // added for the column.
          bool hasKey = row["HasActorKey"] is true;
          // OtherKeys comes from string_agg with a newline separator. A NULL or empty value gives
          // no entries, and two names joined by a newline give two DROP statements.
          string[] otherKeys = (row["OtherKeys"]?.ToString() ?? String.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries);

          StringBuilder script = new StringBuilder();

          // Stray keys are dropped before the actor key is added. A stray key that already holds
          // the name AuditKeyName returns is therefore gone before that name is reused in the same
          // script.
          foreach (string otherKey in otherKeys)
          {
            script.Append($"ALTER TABLE {table} DROP CONSTRAINT IF EXISTS {PostgresIdentifier.QuoteIdent(otherKey)};\n");
            replaced++;
          }

          // The name is deterministic per table and column, so every run looks for and creates the
          // same constraint name.
          string keyName = AuditKeyName(collection, column);

          // A key is added only when no SET NULL key to the actors table exists. An existing one,
          // validated or not, is kept as it is and at most revalidated below.
          if (!hasKey)
          {
            // Without row checks the ALTER only attaches the key; inserts and updates are checked
            // against the actors table from then on.
            string addKey =
              $"ALTER TABLE {table} ADD CONSTRAINT {PostgresIdentifier.QuoteIdent(keyName)} FOREIGN KEY ({PostgresIdentifier.QuoteIdent(column)}) " +
              $"REFERENCES {actorsTable}(\"Id\") ON DELETE SET NULL NOT VALID";

            // The ALTER runs through EXECUTE inside a DO block so that a duplicate_object error,
            // raised when a constraint of that name already exists, is swallowed instead of
            // failing the script. The statement becomes a single-quoted literal there, which is
            // why its single quotes are doubled first.
            script.Append($"DO $$ BEGIN EXECUTE '{addKey.Replace("'", "''")}'; EXCEPTION WHEN duplicate_object THEN NULL; END $$;\n");
            added++;
          }

          // A column that already has exactly the actor key and no stray keys produces an empty
          // script and skips the round trip.
          if (script.Length > 0)
          {
            await RunScriptAsync(schema, script.ToString());
          }

          // Values written before an actor existed reference ids that no actor row carries -
          // those keys stay NOT VALID on purpose; report the offenders rather than failing.
          if (row["Validated"] is not true || !hasKey)
          {
            try
            {
              await RunScriptAsync(schema, @"DO $$ DECLARE k text; BEGIN FOR k IN SELECT conname FROM pg_constraint WHERE conrelid = '" + table.Replace("'", "''") + @"'::regclass AND contype = 'f' AND NOT convalidated AND confdeltype = 'n' " +
                $"AND conkey = ARRAY[(SELECT attnum FROM pg_attribute WHERE attrelid = '{table.Replace("'", "''")}'::regclass AND attname = '{column}')] " +
                "LOOP EXECUTE format('ALTER TABLE " + table.Replace("'", "''") + " VALIDATE CONSTRAINT %I', k); END LOOP; END $$;");
              // Counted once per column when the block completes, including when it found no NOT
              // VALID key to validate.
              validated++;
            }
            catch (Exception ex)
            {
              // An exception here, such as a failed validation, is recorded as schema.table.column
              // plus the message. The key stays NOT VALID and the loop goes on to the next column.
              notValid.Add($"{schema}.{collection}.{column}: {ex.Message}");
            }
          }
        }

        // Progress goes to standard output: the counts first, then at most 20 offenders. The full
        // offender list is returned in the summary.
        Console.WriteLine($"[PostgresqlPlugin] Audit keys to actors: {added} added, {replaced} replaced, {validated} validated, {notValid.Count} not valid");
        foreach (string offender in notValid.Take(20))
        {
          Console.WriteLine("[PostgresqlPlugin] Audit key NOT VALID (values with no actor): " + offender);
        }

        // Columns is the number of audit columns found, not the number changed. Example: column A
        // has no key, B has a validated actor key, C has a validated actor key plus one stray key.
        // The result is Added 1, Replaced 1, Validated 1 (A only, since B and C are skipped) and
        // NotValid empty if A's key validates.
        return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
          ["Columns"] = rows.Count,
          ["Added"] = added,
          ["Replaced"] = replaced,
          ["Validated"] = validated,
          ["NotValid"] = notValid
        });
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
      }
    }

    // Stable constraint name per column, shortened (hash-suffixed) to the identifier limit
    private static string AuditKeyName(string collection, string column)
    {
      // Example: collection Orders and column CreatedBy give fk_Orders_CreatedBy_actor, 25 bytes,
      // which is returned unchanged. The check counts UTF-8 bytes because the 63 limit is in
      // bytes, so non-ASCII names reach it sooner than their character count suggests.
      string name = $"fk_{collection}_{column}_actor";
      if (Encoding.UTF8.GetByteCount(name) <= MaxIdentifierLength)
        return name;
      // The hash covers collection and column together, so two long collections that share their
      // first 30 characters are told apart by the suffix. Eight hex characters are taken from the
      // SHA-256 digest and lower-cased.
      string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(collection + "." + column))).Substring(0, 8).ToLowerInvariant();
      // Example: a 50-character ASCII collection with CreatedBy gives 3 + 30 + 1 + 9 + 1 + 8 = 52
      // bytes. The column is kept whole and the _actor ending is not used in this form.
      return $"fk_{collection.Substring(0, Math.Min(collection.Length, 30))}_{column}_{hash}";
    }


    /// <summary>
    /// The collaborators are injected once and kept for the object's lifetime; no method replaces
    /// them.
    /// </summary>
    public PostgresqlDatabaseStatements(PostgresqlDatabaseConstants DatabaseConstants, PostgresqlQueryBuilder QueryBuilder, PostgresqlQueryHelper QueryHelper, PostgresqlQueryExecutor QueryExecutor)
    {
      _databaseConstants = DatabaseConstants;
      _queryBuilder = QueryBuilder;
      _queryHelper = QueryHelper;
      _queryExecutor = QueryExecutor;
    }

    /// <summary>
    /// Runs the builder's ENABLE_INSERTION_TRIGGERS script for the whole schema. A false from the
    /// executor and an unexpected exception both end in ENABLE_INSERTION_TRIGGERS_FAILED, the
    /// exception after being logged.
    /// </summary>
    public async Task<APIResult> EnableInsertionTriggers(string schema)
    {
      try
      {
        QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.EnableInsertionTriggers);
        DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
        return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
          SuccessCodes.Get().Database().ENABLE_INSERTION_TRIGGERS.GetAPIResult() :
          ErrorCodes.Get().Database().ENABLE_INSERTION_TRIGGERS_FAILED.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().ENABLE_INSERTION_TRIGGERS_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Counterpart of EnableInsertionTriggers with the same flow and its own DISABLE success and
    /// failure codes.
    /// </summary>
    public async Task<APIResult> DisableInsertionTriggers(string schema)
    {
      try
      {
        QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.DisableInsertionTriggers);
        DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
        return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
          SuccessCodes.Get().Database().DISABLE_INSERTION_TRIGGERS.GetAPIResult() :
          ErrorCodes.Get().Database().DISABLE_INSERTION_TRIGGERS_FAILED.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().DISABLE_INSERTION_TRIGGERS_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// A blank collection returns COLLECTION_MISSING without a query. Otherwise the builder's
    /// SET_SEQUENCE_TO_MAX_INDEX script for that table runs, and the executor's bool picks the
    /// result code.
    /// </summary>
    public async Task<APIResult> SetSequenceToMaxIndex(string schema, string collection)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.SetSequenceToMaxIndex, collection);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
            SuccessCodes.Get().Database().SEQUENCE_VALUE_SET.GetAPIResult() :
            ErrorCodes.Get().Database().FAILED_TO_SET_SEQUENCE_VALUE.GetAPIResult();
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception)
      {
        return ErrorCodes.Get().Database().ENABLE_INSERTION_TRIGGERS_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Passing null scans the system and default schemas. Passing any list uses only its non-blank
    /// entries, so a list that is empty or holds only blanks returns an empty result.
    /// </summary>
    public async Task<APIResult> GetCollectionsList(IEnumerable<string>? schemas = null)
    {
      try
      {
        List<string> collections = new List<string> { };
        IEnumerable<string> collectionSchemas = schemas?.Where(s => !String.IsNullOrWhiteSpace(s)).ToList()
          ?? new List<string> { this._databaseConstants.GetSystemSchema(), this._databaseConstants.GetDefaultSchema() };

        foreach (string collectionSchema in collectionSchemas)
        {
          // One information_schema.tables query per schema, reading table_name under the alias
          // TableName and mapping it to string. That view lists views as well as base tables.
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner("information_schema", DatabaseQueryAction.GetMultipleRecords, "tables")
            .AddOutputAttributeWithAlias("table_name", "TableName")
            .WhereEquals("table_schema", collectionSchema);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          IEnumerable<string> results = await _queryExecutor.QueryAsync<string>(queryBuilderOutput);
          collections.AddRange(results);
        }

        // Names from all schemas are merged and deduplicated ignoring case, keeping the first
        // spelling seen. Orders found in two schemas, or Orders beside ORDERS, appear once.
        return SuccessCodes.Get().Database().COLLECTION_LIST_RETERIVED.GetAPIResult(collections.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().FAILED_TO_GET_COLLECTION_LIST.GetAPIResult();
      }
    }

    /// <summary>
    /// A blank name short-circuits to SCHEMA_MISSING; otherwise the builder's CREATE_SCHEMA script
    /// runs and the executor's bool picks success or failure.
    /// </summary>
    public async Task<APIResult> CreateSchema(string schema)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(schema))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.CreateSchema);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
            SuccessCodes.Get().Database().SCHEMA_CREATED.GetAPIResult() :
            ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().SCHEMA_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Both names go through QuoteIdent, so they are used with their exact spelling. IF NOT EXISTS
    /// lets the call be repeated, and an extension that is already installed is left where it is
    /// rather than moved to the given schema.
    /// </summary>
    public async Task<APIResult> CreateExtension(string extensionName, string schema)
    {
      try
      {
        if (String.IsNullOrWhiteSpace(extensionName) || String.IsNullOrWhiteSpace(schema))
        {
          return ErrorCodes.Get().Database().SCHEMA_MISSING.GetAPIResult();
        }

        string script = $"CREATE EXTENSION IF NOT EXISTS {PostgresIdentifier.QuoteIdent(extensionName)} SCHEMA {PostgresIdentifier.QuoteIdent(schema)};";
        QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.CustomQuery, null, script);
        DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
        return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
          SuccessCodes.Get().Database().SCHEMA_CREATED.GetAPIResult() :
          ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// removeDependants is handed to the designer unchanged; the builder decides from it what else
    /// is dropped along with the schema.
    /// </summary>
    public async Task<APIResult> DeleteSchema(string schema, bool removeDependants)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(schema))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.DeleteSchema)
            .SetRemoveDependants(removeDependants);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
            SuccessCodes.Get().Database().SCHEMA_DELETED.GetAPIResult() :
            ErrorCodes.Get().Database().SCHMEA_DELETION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().SCHEMA_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().SCHMEA_DELETION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Runs the builder's SELECT_SCHEMA action for a non-blank schema and maps the executor's bool
    /// to the schema-creation result codes.
    /// </summary>
    public async Task<APIResult> SelectSchema(string schema)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(schema))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.SelectSchema);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
            SuccessCodes.Get().Database().SCHEMA_CREATED.GetAPIResult() :
            ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().SCHEMA_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// A null or empty attribute list is allowed. The table then gets only the default attributes,
    /// or no attributes at all for OBROVIK_PROVIDER_AUTHENTICATION_USERS.
    /// </summary>
    public async Task<APIResult> CreateCollection(string schema, string collection, List<AttributeInfo> attributes)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          List<AttributeInfo> customAttributes = new List<AttributeInfo> { };
          if ((attributes?.Count ?? 0) > 0)
          {
            // ToArray().ToList() yields a new list, so the AddRange below grows this copy and
            // never the caller's list.
            customAttributes = attributes!.ToArray().ToList();
          }

          if (collection != "OBROVIK_PROVIDER_AUTHENTICATION_USERS")
          {
            // Only the name of the first default is tested, with exact-case comparison. If the
            // caller already lists that name, none of the defaults are appended, even ones the
            // caller left out.
            if (!customAttributes.Any(x => DefaultAttributes.Attributes[0].Name == x.Name))
            {
              customAttributes.AddRange(DefaultAttributes.Attributes);
            }
          }

          // The complete list, defaults included, is the column set handed to the builder's
          // CREATE_COLLECTION action.
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.CreateCollection, collection)
            .AddAttributeDefinitions(customAttributes);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
            SuccessCodes.Get().Database().COLLECTION_CREATED.GetAPIResult() :
            ErrorCodes.Get().Database().COLLECTION_CREATION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().COLLECTION_CREATION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Every index definition is checked and turned into SQL before anything runs. The script runs
    /// only if all of them are valid, so one invalid entry leaves the database untouched even when
    /// the earlier entries were fine.
    /// </summary>
    public async Task<APIResult> CreateIndexes(string schema, string collection, List<CollectionIndex> indexes)
    {
      try
      {
        if (String.IsNullOrWhiteSpace(collection))
        {
          return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
        }

        List<string> statements = new List<string>();
        foreach (CollectionIndex index in indexes ?? new List<CollectionIndex>())
        {
          // Blank names are dropped and the rest trimmed, so "Customer", " CreatedAt " and ""
          // become Customer and CreatedAt. The order is kept because it becomes the index's column
          // order.
          List<string> columns = (index.Attributes ?? new List<string>()).Where(a => !String.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToList();
          // Descending names are trimmed too and compared ordinally, so their case must match the
          // column entry exactly.
          HashSet<string> descending = new HashSet<string>((index.Descending ?? new List<string>()).Select(a => a.Trim()), StringComparer.Ordinal);

          // An index needs columns, and every descending column must be one of them
          if (columns.Count == 0 || descending.Any(d => !columns.Contains(d, StringComparer.Ordinal)))
          {
            // Validation stops at the first bad index; the error carries the index's name when it
            // has one, otherwise the collection name.
            return ErrorCodes.Get().Database().INVALID_INDEX_DEFINITION.GetAPIResult(index.Name ?? collection);
          }

          // A given name is used after trimming; otherwise a name is derived. Example: a unique
          // index on Email in Users becomes ux_users_email.
          string name = String.IsNullOrWhiteSpace(index.Name) ? BuildIndexName(collection, columns, index.IsUnique) : index.Name!.Trim();
          // Example: columns Customer and CreatedAt with CreatedAt descending give "Customer",
          // "CreatedAt" DESC.
          string columnList = String.Join(", ", columns.Select(c => PostgresIdentifier.QuoteIdent(c) + (descending.Contains(c) ? " DESC" : "")));
          // IF NOT EXISTS tests only the name: an existing index or other relation with that name
          // is left as it is, with no error, even if its columns differ.
          statements.Add($"CREATE {(index.IsUnique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {PostgresIdentifier.QuoteIdent(name)} " +
                         $"ON {PostgresIdentifier.QualifiedTable(schema, collection)} ({columnList});");
        }

        // A null or empty index list ends here with success and no round trip.
        if (statements.Count == 0)
        {
          return SuccessCodes.Get().Database().INDEXES_CREATED.GetAPIResult();
        }

        // No designer goes through the builder here: the script is assembled in this method and
        // wrapped directly, with an empty parameter set because every value is a quoted
        // identifier. ApplyAppRole is therefore set explicitly from ShouldApplyAppRole for the
        // schema.
        DatabaseQueryBuilderOutput queryBuilderOutput = new DatabaseQueryBuilderOutput
        {
          Script = String.Join("\n", statements),
          Parameters = new Dictionary<string, object?>(),
          ApplyAppRole = PostgresqlQueryBuilder.ShouldApplyAppRole(schema)
        };

        // All statements go to the executor in one script; the failure code carries the collection
        // name.
        return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
          SuccessCodes.Get().Database().INDEXES_CREATED.GetAPIResult() :
          ErrorCodes.Get().Database().INDEX_CREATION_FAILED.GetAPIResult(collection);
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().INDEX_CREATION_FAILED.GetAPIResult();
      }
    }

    // ux/ix_<collection>_<columns...> in lower case, shortened with a hash suffix
    // to the identifier limit
    private static string BuildIndexName(string collection, List<string> columns, bool isUnique)
    {
      // Built from the trimmed column names and lower-cased as a whole. Example: Orders with
      // Customer and CreatedAt, not unique, gives ix_orders_customer_createdat, 28 characters,
      // which is kept unchanged. This length test counts characters, not bytes.
      string name = $"{(isUnique ? "ux" : "ix")}_{collection}_{String.Join("_", columns)}".ToLowerInvariant();
      if (name.Length <= MaxIdentifierLength)
        return name;
      // The first four digest bytes become 8 lowercase hex characters. The hash covers the full
      // lowered name, so long names that share their first 54 characters still end differently.
      string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name)), 0, 4).ToLowerInvariant();
      // The prefix is cut to 63 - 8 - 1 = 54 characters, so the result is 54 + 1 + 8 = 63
      // characters.
      return name.Substring(0, MaxIdentifierLength - hash.Length - 1) + "_" + hash;
    }

    /// <summary>
    /// A blank collection short-circuits to COLLECTION_MISSING; otherwise the builder's
    /// DELETE_COLLECTION script runs and its bool picks the code.
    /// </summary>
    public async Task<APIResult> DeleteCollection(string schema, string collection)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.DeleteCollection, collection);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
            SuccessCodes.Get().Database().COLLECTION_DELETED.GetAPIResult() :
            ErrorCodes.Get().Database().COLLECTION_DELETION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().COLLECTION_DELETION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Rows are mapped to DatabaseForeignKeyInfo. Their ChildAttribute, ParentCollection and
    /// ParentAttribute feed GetCollectionAttributes, which reads this method's Data as a list of
    /// them.
    /// </summary>
    public async Task<APIResult> GetForeignKeysList(string schema, string collection)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.GetForeignKeysList, collection);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          IEnumerable<DatabaseForeignKeyInfo> result = await _queryExecutor.QueryAsync<DatabaseForeignKeyInfo>(queryBuilderOutput);
          return SuccessCodes.Get().Database().FOREIGN_KEYS_RETERIVED.GetAPIResult(result.ToList());
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
    }

    /// <summary>
    /// Only the collection name is checked here; the whole AttributeInfo goes to the builder, which
    /// turns it into the column definition.
    /// </summary>
    public async Task<APIResult> AddAttribute(string schema, string collection, AttributeInfo attribute)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.AddAttribute, collection).SetAttributeDefinition(attribute);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
            SuccessCodes.Get().Database().ATTRIBUTE_ADDED.GetAPIResult() :
            ErrorCodes.Get().Database().ATTRIBUTE_CREATION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().ATTRIBUTE_CREATION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// The column is passed by name, and removeDependants is forwarded unchanged for the builder to
    /// use.
    /// </summary>
    public async Task<APIResult> DeleteAttribute(string schema, string collection, string attribute, bool removeDependants)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.DeleteAttribute, collection)
            .SetAttribute(attribute)
            .SetRemoveDependants(removeDependants);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          return await _queryExecutor.ExecuteAsync(queryBuilderOutput) ?
            SuccessCodes.Get().Database().ATTRIBUTE_DELETED.GetAPIResult() :
            ErrorCodes.Get().Database().ATTRIBUTE_DELETION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().ATTRIBUTE_DELETION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Reads a table's column list and merges in its foreign keys. Every record method below starts
    /// here, and the resulting List&lt;AttributeInfo&gt; drives key filtering, value conversion
    /// and, for reads, the generated row type.
    /// </summary>
    public async Task<APIResult> GetCollectionAttributes(string schema, string collection)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.GetCollectionAttributes, collection);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          // Rows are read as dynamic so each can be viewed as a dictionary of the script's
          // aliases: Name, Datatype, IsRequired and Constraint.
          IEnumerable<dynamic> data = await _queryExecutor.QueryDynamicAsync(queryBuilderOutput);

          // A second round trip per call; its Data is read as a List<DatabaseForeignKeyInfo>.
          APIResult foreignKeysResult = await GetForeignKeysList(schema, collection);
          List<DatabaseForeignKeyInfo>? foreignKeyInfos = foreignKeysResult.Data as List<DatabaseForeignKeyInfo>;

          List<AttributeInfo> attributes = data
              .Select(x => ((IDictionary<string, object?>)x).ToDictionary(kvp => kvp.Key, kvp => kvp.Value))
              .Select(x =>
              {
                // IsRequired is parsed from its text. Boolean.TryParse accepts True or False in
                // any case, and anything else leaves required false.
                Boolean.TryParse(x["IsRequired"]!.ToString(), out bool required);

                // The Id column is always marked unique; other columns only when Constraint reads
                // u in either case.
                AttributeInfo attributeInfo = new AttributeInfo
                {
                  Name = x["Name"]!.ToString()!,
                  Datatype = _queryHelper.DataType.GetDataType(x["Datatype"]!.ToString()!),
                  IsRequired = required,
                  IsUnique = x["Name"]!.ToString() == "Id" || x["Constraint"]?.ToString()?.ToLower()?.Equals("u") == true
                };

                // Foreign keys are matched on the exact column name; when several start from one
                // column, the first one returned wins.
                List<DatabaseForeignKeyInfo> foreignKeyInfo = foreignKeyInfos!.Where(a => a.ChildAttribute.Equals(attributeInfo.Name)).ToList();
                if (foreignKeyInfo != null && foreignKeyInfo.Count > 0)
                {
                  attributeInfo.ForeignCollection = foreignKeyInfo[0].ParentCollection;
                  attributeInfo.ForeignName = foreignKeyInfo[0].ParentAttribute;
                  attributeInfo.IsForeignKey = true;
                }

                return attributeInfo;
              })
              .ToList();

          return SuccessCodes.Get().Database().ATTRIBUTES_RETERIVED.GetAPIResult(attributes);
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().FAILED_TO_GET_ATTRIBUTES.GetAPIResult();
      }
    }

    /// <summary>
    /// Dispatcher for a generic DatabaseQuery. SELECT_MULTIPLE takes the conditional path only when
    /// conditions are present, INSERT_MULTIPLE passes every record, UPDATE_MULTIPLE uses only the
    /// first record as the values to set, and DELETE_MULTIPLE uses the conditions. Any other action
    /// returns null, so null means the action is not handled here.
    /// </summary>
    public async Task<dynamic?> RunQuery(DatabaseQuery query)
    {
      if (query.Action == DatabaseQueryAction.GetMultipleRecords)
      {
        if ((query.Conditions?.Count ?? 0) > 0)
        {
          return await GetMultipleRecordsByConditions(query.SchemaName, query.CollectionName, query.Conditions!, query.AddForeignCollections);
        }

        return await GetMultipleRecords(query.SchemaName, query.CollectionName, query.AddForeignCollections);
      }
      else if (query.Action == DatabaseQueryAction.InsertMultipleRecords)
      {
        // The cast requires Records to be a List<Dictionary<string, object?>>; it runs outside the
        // called method's try block, so a cast failure is not turned into an APIResult.
        return await InsertMultipleRecords(query.SchemaName, query.CollectionName, (List<Dictionary<string, object?>>)query.Records!);
      }
      else if (query.Action == DatabaseQueryAction.UpdateMultipleRecords)
      {
        return await UpdateMultipleRecords(query.SchemaName, query.CollectionName, ((List<Dictionary<string, object?>>)query.Records!)?[0], query.Conditions);
      }
      else if (query.Action == DatabaseQueryAction.DeleteMultipleRecords)
      {
        return await DeleteMultipleRecords(query.SchemaName, query.CollectionName, query.Conditions);
      }

      return null;
    }

    /// <summary>
    /// attributes may be passed in to save the catalog lookup. When null they are loaded, and a
    /// failed or empty lookup returns ATTRIBUTES_MISSING before any data is touched.
    /// </summary>
    public async Task<APIResult> InsertSingleRecord(string schema, string collection, Dictionary<string, object?> data, List<AttributeInfo>? attributes = null)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          if (attributes == null)
          {
            APIResult resultAttributes = await GetCollectionAttributes(schema, collection);
            attributes = resultAttributes.Data as List<AttributeInfo>;
          }

          if ((attributes?.Count ?? 0) < 1)
          {
            return ErrorCodes.Get().Database().ATTRIBUTES_MISSING.GetAPIResult();
          }

          // Keys that do not exactly equal a column name are dropped. Each kept value is converted
          // with the datatype of its column, which is found ignoring case.
          List<string> attributeName = attributes!.Select(x => x.Name).ToList();
          data = data.Where(x => attributeName.Contains(x.Key)).ToDictionary(x => x.Key, x => _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(x.Key.ToString().ToLower()))!.Datatype, x.Value));

          // Keys whose spelling differs from a column name only by case are moved to the column's
          // spelling. The keys are copied to a list first because the dictionary changes inside
          // the loop.
          attributeName.ForEach(attribute =>
          {
            data.Keys.ToList().ForEach(key =>
                    {
                      if (attribute.ToLower().Equals(key.ToLower()) && !attribute.Equals(key))
                      {
                        object? value = data[key];
                        data.Remove(key);
                        data.Add(attribute, value);
                      }
                    });
          });

          // The record and the full attribute list both go to the builder; the rows the insert
          // returns are read as Guid values.
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.InsertSingleRecord, collection)
                 .AddRecord(data)
                 .AddAttributeDefinitions(attributes!);

          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          IEnumerable<Guid> result = await _queryExecutor.QueryAsync<Guid>(queryBuilderOutput);
          return SuccessCodes.Get().Database().RECORDS_INSERTED.GetAPIResult(result.ToList());
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().RECORDS_CREATION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Applies InsertSingleRecord's preparation to each record in place, so afterwards the caller's
    /// list holds the filtered, converted dictionaries. The attributes are always loaded from the
    /// catalog here.
    /// </summary>
    public async Task<APIResult> InsertMultipleRecords(string schema, string collection, List<Dictionary<string, object?>> data)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          APIResult resultAttributes = await GetCollectionAttributes(schema, collection);
          List<AttributeInfo>? attributes = resultAttributes.Data as List<AttributeInfo>;

          if ((attributes?.Count ?? 0) < 1)
          {
            return ErrorCodes.Get().Database().ATTRIBUTES_MISSING.GetAPIResult();
          }

          List<string> attributeNames = attributes!.Select(x => x.Name).ToList();
          for (int i = 0; i < data.Count; i++)
          {
            data[i] = data[i].Where(x => attributeNames.Contains(x.Key))
              .ToDictionary(x => x.Key, x => _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(x.Key.ToString().ToLower()))!.Datatype, x.Value));
            attributeNames.ForEach(attribute =>
            {
              data[i].Keys.ToList().ForEach(key =>
              {
                if (attribute.ToLower().Equals(key.ToLower()) && !attribute.Equals(key))
                {
                  object? value = data[i][key];
                  data[i].Remove(key);
                  data[i].Add(attribute, value);
                }
              });
            });
          }

          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.InsertMultipleRecords, collection)
                 .SetRecords(data)
                 .AddAttributeDefinitions(attributes!);

          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          IEnumerable<Guid> result = await _queryExecutor.QueryAsync<Guid>(queryBuilderOutput);
          return SuccessCodes.Get().Database().RECORDS_INSERTED.GetAPIResult(result.ToList());
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().RECORDS_CREATION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Reads every row of a table, ordered by Id. A type is generated at run time from the
    /// attribute list, the rows are mapped into it, and AsDictionaryList turns them back into
    /// dictionaries for the result.
    /// </summary>
    public async Task<APIResult> GetMultipleRecords(string schema, string collection, List<AddForeignCollections>? AddForeignCollections = null)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          APIResult resultAttributes = await GetCollectionAttributes(schema, collection);
          List<AttributeInfo>? attributes = resultAttributes.Data as List<AttributeInfo>;

          if ((attributes?.Count ?? 0) < 1)
          {
            return ErrorCodes.Get().Database().ATTRIBUTES_MISSING.GetAPIResult();
          }

          // AddForeignCollections is passed to the designer as given, null included.
          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.GetMultipleRecords, collection)
                 .AddAttributeDefinitions(attributes!)
                 .AddForeignCollections(AddForeignCollections)
                 .OrderBy("Id");

          // The type is generated from the same attribute list that defined the query, and both
          // QueryModelAsync and AsDictionaryList work with it.
          Type collectionClass = RoslynDatabaseHelper.CreateClass(_queryHelper.DataType, collection, attributes!);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          List<dynamic> result = (await _queryExecutor.QueryModelAsync(collectionClass, queryBuilderOutput)).ToList();
          List<Dictionary<string, object?>> returnResult = result.AsDictionaryList(collectionClass);
          return SuccessCodes.Get().Database().RECORDS_FETCHED.GetAPIResult(returnResult.ToList());
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().RECORDS_FETCHING_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Same as GetMultipleRecords with a filter built from the conditions. Each condition value is
    /// first converted to its column's datatype, with names matched ignoring case. A condition
    /// naming no column fails the lookup and ends in RECORDS_FETCHING_FAILED.
    /// </summary>
    public async Task<APIResult> GetMultipleRecordsByConditions(string schema, string collection, List<DatabaseQuerySearchItem> conditions, List<AddForeignCollections>? AddForeignCollections = null)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          APIResult resultAttributes = await GetCollectionAttributes(schema, collection);
          List<AttributeInfo>? attributes = resultAttributes.Data as List<AttributeInfo>;

          if ((attributes?.Count ?? 0) < 1)
          {
            return ErrorCodes.Get().Database().ATTRIBUTES_MISSING.GetAPIResult();
          }

          // Convert condition parameters to match the respective column type's data type.
          conditions = conditions.Select(parameter =>
          {
            parameter.Value = _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(parameter.Name.ToString().ToLower()))!.Datatype, parameter.Value);
            return parameter;
          }).ToList();


          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.GetMultipleRecords, collection)
                 .AddAttributeDefinitions(attributes!)
                 .SetConditions(conditions!)
                 .AddForeignCollections(AddForeignCollections)
                 .OrderBy("Id");

          Type collectionClass = RoslynDatabaseHelper.CreateClass(_queryHelper.DataType, collection, attributes!);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          List<dynamic> result = (await _queryExecutor.QueryModelAsync(collectionClass, queryBuilderOutput)).ToList();
          List<Dictionary<string, object?>> returnResult = result.AsDictionaryList(collectionClass);
          return SuccessCodes.Get().Database().RECORDS_FETCHED.GetAPIResult(returnResult.ToList());
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().RECORDS_FETCHING_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Counts matching rows with the SELECT_COUNT action. Conditions are converted as for reads,
    /// and the rows come back as plain dictionaries whose keys come from the builder's script.
    /// </summary>
    public async Task<APIResult> SelectRecordsCountByConditions(string schema, string collection, List<DatabaseQuerySearchItem> conditions)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          APIResult resultAttributes = await GetCollectionAttributes(schema, collection);
          List<AttributeInfo>? attributes = resultAttributes.Data as List<AttributeInfo>;

          if ((attributes?.Count ?? 0) < 1)
          {
            return ErrorCodes.Get().Database().ATTRIBUTES_MISSING.GetAPIResult();
          }

          // Convert condition parameters to match the respective column type's data type.
          conditions = conditions.Select(parameter =>
          {
            parameter.Value = _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(parameter.Name.ToString().ToLower()))!.Datatype, parameter.Value);
            return parameter;
          }).ToList();

          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.SelectRecordsCount, collection)
                 .AddAttributeDefinitions(attributes!)
                 .SetConditions(conditions!);

          Type collectionClass = RoslynDatabaseHelper.CreateClass(_queryHelper.DataType, collection, attributes!);
          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          IEnumerable<Dictionary<string, object?>> result = await _queryExecutor.QueryDictionaryAsync(queryBuilderOutput);

          return SuccessCodes.Get().Database().RECORDS_FETCHED.GetAPIResult(result.ToList());
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().FAILED_TO_FETCH_COUNT.GetAPIResult();
      }
    }

    /// <summary>
    /// Applies one set of values to every row matching the conditions. Every condition must name a
    /// column, compared ignoring case, or SEARCH_PARAMERTERS_INVALID is returned before anything
    /// else is prepared. The values are then filtered and converted as for an insert, and each
    /// condition value is converted to its column's type.
    /// </summary>
    public async Task<APIResult> UpdateMultipleRecords(string schema, string collection, Dictionary<string, object?> data, List<DatabaseQuerySearchItem>? conditions)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          APIResult resultAttributes = await GetCollectionAttributes(schema, collection);
          List<AttributeInfo>? attributes = resultAttributes.Data as List<AttributeInfo>;

          if ((attributes?.Count ?? 0) < 1)
          {
            return ErrorCodes.Get().Database().ATTRIBUTES_MISSING.GetAPIResult();
          }

          List<String> attributeNames = attributes!.Select(x => x.Name).ToList();

          // Validate incoming data against collection's columns/attributes.
          foreach (var item in conditions!)
          {
            if (!attributes!.Any(x => x.Name.ToLower().Equals(item.Name.ToLower())))
            {
              return ErrorCodes.Get().Database().SEARCH_PARAMERTERS_INVALID.GetAPIResult();
            }
          }

          data = data.Where(x => attributeNames.Contains(x.Key))
              .ToDictionary(x => x.Key, x => _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(x.Key.ToString().ToLower()))!.Datatype, x.Value));


          // Convert condition parameters to match the respective column type's data type.
          if ((conditions?.Count ?? 0) > 0)
          {
            for (int i = 0; i < conditions!.Count; i++)
            {
              conditions![i].Value = _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(conditions[i].Name.ToString().ToLower()))!.Datatype, conditions[i].Value);
            }
          }


          attributeNames.ForEach(attribute =>
          {
            data.Keys.ToList().ForEach(key =>
            {
              if (attribute.ToLower().Equals(key.ToLower()) && !attribute.Equals(key))
              {
                object? value = data[key];
                data.Remove(key);
                data.Add(attribute, value);
              }
            });
          });

          conditions = conditions!.Select(parameter =>
          {
            parameter.Value = _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(parameter.Name.ToString().ToLower()))!.Datatype, parameter.Value);
            return parameter;
          }).ToList();

          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.UpdateMultipleRecords, collection)
                .AddRecord(data)
                .AddAttributeDefinitions(attributes!)
                .SetConditions(conditions);


          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          // The script is read as bool values. Success needs at least one result whose first value
          // is true, so an empty result counts as failure.
          List<bool> result = (await _queryExecutor.QueryBoolAsync(queryBuilderOutput)).ToList();
          if (result.Count > 0 && result[0])
          {
            return SuccessCodes.Get().Database().RECORDS_UPDATED.GetAPIResult();
          }
          return ErrorCodes.Get().Database().RECORDS_UPDATION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().RECORDS_UPDATION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Deletes rows matching the conditions after the same name check and value conversion as
    /// UpdateMultipleRecords; the executor's bool picks the result code.
    /// </summary>
    public async Task<APIResult> DeleteMultipleRecords(string schema, string collection, List<DatabaseQuerySearchItem>? conditions)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          APIResult resultAttributes = await GetCollectionAttributes(schema, collection);
          List<AttributeInfo>? attributes = resultAttributes.Data as List<AttributeInfo>;

          if ((attributes?.Count ?? 0) < 1)
          {
            return ErrorCodes.Get().Database().ATTRIBUTES_MISSING.GetAPIResult();
          }

          // Validate incoming data against collection's columns/attributes.
          foreach (var item in conditions!)
          {
            if (!attributes!.Any(x => x.Name.ToLower().Equals(item.Name.ToLower())))
            {
              return ErrorCodes.Get().Database().SEARCH_PARAMERTERS_INVALID.GetAPIResult();
            }
          }

          // Convert condition parameters to match the respective column type's data type.
          conditions = conditions.Select(parameter =>
          {
            parameter.Value = _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(parameter.Name.ToString().ToLower()))!.Datatype, parameter.Value);
            return parameter;
          }).ToList();

          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.DeleteMultipleRecords, collection)
                 .AddAttributeDefinitions(attributes!)
                 .SetConditions(conditions!);


          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.Build(queryDesigner);
          if (await _queryExecutor.ExecuteAsync(queryBuilderOutput))
          {
            return SuccessCodes.Get().Database().RECORDS_DELETED.GetAPIResult();
          }
          return ErrorCodes.Get().Database().RECORDS_DELETION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().RECORDS_DELETION_FAILED.GetAPIResult();
      }
    }

    /// <summary>
    /// Wraps the ids in a single Id IN condition converted through Id's datatype. The delete script
    /// itself comes from BuildDeleteMultipleRecordsByIds, which also receives the raw id list.
    /// </summary>
    public async Task<APIResult> DeleteMultipleRecordsByIds(string schema, string collection, List<Guid> ids)
    {
      try
      {
        if (!String.IsNullOrWhiteSpace(collection))
        {
          APIResult resultAttributes = await GetCollectionAttributes(schema, collection);
          List<AttributeInfo>? attributes = resultAttributes.Data as List<AttributeInfo>;

          if ((attributes?.Count ?? 0) < 1)
          {
            return ErrorCodes.Get().Database().ATTRIBUTES_MISSING.GetAPIResult();
          }

          List<DatabaseQuerySearchItem> searchParameters = new List<DatabaseQuerySearchItem> {
            new DatabaseQuerySearchItem{Name="Id", CaseSensitive=false, Condition=AttributeCondition.Includes, Value=ids}
          };

          // Convert condition parameters to match the respective column type's data type.
          searchParameters = searchParameters.Select(parameter =>
          {
            parameter.Value = _queryHelper.DataType.DeserializeValue(attributes.Find(c => c.Name.ToLower().Equals(parameter.Name.ToString().ToLower()))!.Datatype, parameter.Value);
            return parameter;
          }).ToList();

          QueryDesigner queryDesigner = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.DeleteMultipleRecordsByIds, collection)
                 .AddAttributeDefinitions(attributes!)
                 .SetConditions(searchParameters);

          DatabaseQueryBuilderOutput queryBuilderOutput = _queryBuilder.BuildDeleteMultipleRecordsByIds(queryDesigner, ids);
          if (await _queryExecutor.ExecuteAsync(queryBuilderOutput))
          {
            return SuccessCodes.Get().Database().RECORDS_DELETED.GetAPIResult();
          }
          return ErrorCodes.Get().Database().RECORDS_DELETION_FAILED.GetAPIResult();
        }
        return ErrorCodes.Get().Database().COLLECTION_MISSING.GetAPIResult();
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Error] {ex}");
        return ErrorCodes.Get().Database().RECORDS_DELETION_FAILED.GetAPIResult();
      }
    }

    public void CreateDBIfNotExist()
    {

    }

    // ----------------------------------------------------------------------
    // Organization isolation (row level security per collection)
    // ----------------------------------------------------------------------

    // A row passes for callers with system permission; otherwise only when its Organization
    // equals the current organization. An unset organization matches no row.
    private static string IsolationPredicate =>
      $"current_setting('app.has_system_permission', true) = 'true' OR {PostgresIdentifier.QuoteIdent(OrganizationColumn)} = NULLIF(current_setting('app.current_organization_id', true), '')::uuid";

    // Isolating a collection needs an Organization column, no rows without an organization
    // and the request context turned on.
    public async Task<APIResult> EnableOrganizationIsolation(string schema, string collection)
    {
      // Reads the current state first: a missing table or a failed lookup is returned as is, and
      // the summary feeds the checks below. The checks run in the order column, rows without an
      // organization, request context, so the first unmet one is reported.
      try
      {
        APIResult state = await GetOrganizationIsolation(schema, collection);
        if (!state.Success) return state;
        // Data is the dictionary built in GetOrganizationIsolation, so the keys read here must
        // match the ones written there.
        Dictionary<string, object?> summary = (Dictionary<string, object?>)state.Data!;

        if ((bool)summary["HasOrganizationColumn"]! == false)
        {
          return ErrorCodes.Get().Database().ATTRIBUTE_NOT_FOUND.GetAPIResult($"{collection} has no Organization column");
        }

        // NULL Organization rows would drop out of every user's view under the policy
        long withoutOrg = Convert.ToInt64(summary["RowsWithoutOrganization"]);
        // Example: 3 rows with NULL Organization return DATA_NOT_VALID naming 3; isolation can be
        // enabled only once the count is 0.
        if (withoutOrg > 0)
        {
          return ErrorCodes.Get().Database().DATA_NOT_VALID.GetAPIResult($"{collection} has {withoutOrg} row(s) without an organization; give them one before isolating the collection");
        }

        // The policy relies on the organization set by the request context
        if (!PostgresqlRequestContext.IsEnabled)
        {
          return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Turn on OBROVIK_PLUGIN_DATABASE_POSTGRESQL_REQUEST_CONTEXT first: organization isolation needs the request context");
        }

        // ENABLE turns policies on, FORCE applies them to the table owner as well, the index
        // serves the Organization comparison in the predicate, and dropping before creating lets a
        // rerun replace an older predicate. USING decides which rows are seen, updated or deleted;
        // WITH CHECK rejects inserted or updated rows that fail the same test.
        string qualified = PostgresIdentifier.QualifiedTable(schema, collection);
        string script =
          $"ALTER TABLE {qualified} ENABLE ROW LEVEL SECURITY;\n" +
          $"ALTER TABLE {qualified} FORCE ROW LEVEL SECURITY;\n" +
          $"CREATE INDEX IF NOT EXISTS {PostgresIdentifier.QuoteIdent(IndexName(collection))} ON {qualified} ({PostgresIdentifier.QuoteIdent(OrganizationColumn)});\n" +
          $"DROP POLICY IF EXISTS {IsolationPolicyName} ON {qualified};\n" +
          $"CREATE POLICY {IsolationPolicyName} ON {qualified} AS PERMISSIVE FOR ALL TO PUBLIC\n" +
          $"    USING ({IsolationPredicate})\n" +
          $"    WITH CHECK ({IsolationPredicate});";

        // The statements run as one script. The method then returns the fresh state rather than a
        // fixed success code, so the caller sees Enabled, Forced and Policy as they are now.
        await RunScriptAsync(schema, script);

        Console.WriteLine("[PostgresqlPlugin] Organization isolation enabled on " + schema + "." + collection);
        return await GetOrganizationIsolation(schema, collection);
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
      }
    }

    /// <summary>
    /// Undoes the isolation in reverse: drops the policy, then turns off FORCE and row level
    /// security. No preconditions are checked, IF EXISTS keeps a rerun harmless, and the
    /// Organization index is left in place.
    /// </summary>
    public async Task<APIResult> DisableOrganizationIsolation(string schema, string collection)
    {
      try
      {
        string qualified = PostgresIdentifier.QualifiedTable(schema, collection);
        string script =
          $"DROP POLICY IF EXISTS {IsolationPolicyName} ON {qualified};\n" +
          $"ALTER TABLE {qualified} NO FORCE ROW LEVEL SECURITY;\n" +
          $"ALTER TABLE {qualified} DISABLE ROW LEVEL SECURITY;";

        await RunScriptAsync(schema, script);

        Console.WriteLine("[PostgresqlPlugin] Organization isolation disabled on " + schema + "." + collection);
        return await GetOrganizationIsolation(schema, collection);
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
      }
    }

    /// <summary>
    /// Builds the summary that EnableOrganizationIsolation checks and that both isolation toggles
    /// return after running.
    /// </summary>
    public async Task<APIResult> GetOrganizationIsolation(string schema, string collection)
    {
      try
      {
        Dictionary<string, object?> parameters = new Dictionary<string, object?>
        {
          ["Schema"] = schema,
          ["Collection"] = collection,
          ["Policy"] = IsolationPolicyName
        };

        // Enabled and Forced come from pg_class, Policy from pg_policies by name, and
        // HasOrganizationColumn from information_schema by exact column name. A table absent from
        // the schema yields no row.
        const string stateScript =
          "SELECT c.relrowsecurity AS \"Enabled\", c.relforcerowsecurity AS \"Forced\",\n" +
          "       EXISTS (SELECT 1 FROM pg_policies p WHERE p.schemaname = @Schema AND p.tablename = @Collection AND p.policyname = @Policy) AS \"Policy\",\n" +
          "       EXISTS (SELECT 1 FROM information_schema.columns x WHERE x.table_schema = @Schema AND x.table_name = @Collection AND x.column_name = 'Organization') AS \"HasOrganizationColumn\"\n" +
          "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace\n" +
          "WHERE n.nspname = @Schema AND c.relname = @Collection";

        QueryDesigner designer = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.CustomQuery, null, stateScript);
        DatabaseQueryBuilderOutput output = _queryBuilder.Build(designer);
        // Replaces whatever parameters the builder produced; schema, collection and policy name
        // are bound as values, not spliced into the SQL.
        output.Parameters = parameters;
        Dictionary<string, object?>? state = (await _queryExecutor.QueryDictionaryAsync(output)).FirstOrDefault();

        if (state == null)
        {
          return ErrorCodes.Get().Database().COLLECTION_NOT_FOUND.GetAPIResult(collection);
        }

        // Stays 0 when the column is missing, so HasOrganizationColumn is what tells "no column"
        // apart from "every row assigned".
        long withoutOrg = 0;
        if (state["HasOrganizationColumn"] is true)
        {
          // The identifiers become part of the SQL text, so they are quoted; the Count alias is
          // read back by name below.
          string countScript = $"SELECT COUNT(*) AS \"Count\" FROM {PostgresIdentifier.QualifiedTable(schema, collection)} WHERE {PostgresIdentifier.QuoteIdent(OrganizationColumn)} IS NULL";
          DatabaseQueryBuilderOutput countQuery = _queryBuilder.Build(QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.CustomQuery, null, countScript));
          // An empty result or a NULL count falls back to 0; Convert.ToInt64 accepts the bigint
          // that COUNT returns.
          withoutOrg = Convert.ToInt64((await _queryExecutor.QueryDictionaryAsync(countQuery)).FirstOrDefault()?["Count"] ?? 0);
        }

        return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
          ["Collection"] = collection,
          ["Enabled"] = state["Enabled"],
          ["Forced"] = state["Forced"],
          ["Policy"] = state["Policy"],
          ["HasOrganizationColumn"] = state["HasOrganizationColumn"],
          ["RowsWithoutOrganization"] = withoutOrg
        });
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
      }
    }

    /// <summary>
    /// Lists every ordinary table in the given schemas with its isolation flags in one query,
    /// without counting rows that lack an organization. Blank and duplicate schema names are
    /// removed, and an empty list comes back when none are left.
    /// </summary>
    public async Task<APIResult> GetIsolationOverview(IEnumerable<string> schemas)
    {
      try
      {
        string[] monitored = (schemas ?? Array.Empty<string>()).Where(s => !String.IsNullOrWhiteSpace(s)).Distinct().ToArray();
        if (monitored.Length == 0)
        {
          return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(new List<Dictionary<string, object?>>());
        }

        // The policy name is a constant and is placed into the text; the schemas are bound as an
        // array for ANY. Rows come sorted by schema, then table.
        const string script =
          "SELECT n.nspname AS \"Schema\", c.relname AS \"Collection\",\n" +
          "       EXISTS (SELECT 1 FROM information_schema.columns x WHERE x.table_schema = n.nspname AND x.table_name = c.relname AND x.column_name = 'Organization') AS \"HasOrganizationColumn\",\n" +
          "       c.relrowsecurity AS \"Enabled\", c.relforcerowsecurity AS \"Forced\",\n" +
          $"       EXISTS (SELECT 1 FROM pg_policies p WHERE p.schemaname = n.nspname AND p.tablename = c.relname AND p.policyname = '{IsolationPolicyName}') AS \"Policy\"\n" +
          "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace\n" +
          "WHERE c.relkind = 'r' AND n.nspname = ANY(@Schemas)\n" +
          "ORDER BY 1, 2";

        // The first schema serves only as the designer's context; the query covers every schema
        // through @Schemas.
        QueryDesigner designer = QueryDesigner.CreateDesigner(monitored[0], DatabaseQueryAction.CustomQuery, null, script);
        DatabaseQueryBuilderOutput output = _queryBuilder.Build(designer);
        output.Parameters = new Dictionary<string, object?> { ["Schemas"] = monitored };

        List<Dictionary<string, object?>> result = (await _queryExecutor.QueryDictionaryAsync(output)).ToList();
        return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(result);
      }
      catch (TalteRexException ex)
      {
        return ex.GetAPIResult();
      }
      catch (Exception ex)
      {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
      }
    }

    // Runs a raw script through the query executor
    private async Task RunScriptAsync(string schema, string script)
    {
      // Callers learn of failures through exceptions, which they turn into APIResult values or, in
      // the audit validation loop, into offender entries.
      DatabaseQueryBuilderOutput output = _queryBuilder.Build(QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.CustomQuery, null, script));
      await _queryExecutor.ExecuteAsync(output);
    }

    private static string IndexName(string collection)
    {
      // Example: Orders gives ix_Orders_Organization, 22 bytes, which is kept. The fixed parts add
      // 16 bytes, so collections of up to 47 bytes fit unchanged.
      string name = "ix_" + collection + "_" + OrganizationColumn;
      if (Encoding.UTF8.GetByteCount(name) <= MaxIdentifierLength) return name;
      // The hash covers only the collection, since the column part of the name never changes.
      string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(collection))).Substring(0, 8).ToLowerInvariant();
      // Example: a 60-byte ASCII collection becomes 3 + 40 + 1 + 8 + 4 = 56 bytes. This form ends
      // in _org rather than _Organization.
      return $"ix_{collection.Substring(0, Math.Min(collection.Length, 40))}_{hash}_org";
    }
  }
}
