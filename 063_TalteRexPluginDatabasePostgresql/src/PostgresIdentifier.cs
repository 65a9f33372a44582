/*
 * Builds PostgreSQL identifier text for SQL strings by wrapping names in double quotes. It also
 * decides whether a schema name is reserved. QualifiedTable relies on QuoteIdent for both parts,
 * and EnsureUserSchemaAllowed wraps the reserved-name test in the platform's exception.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Database.Postgresql;

/// <summary>
/// Quotes PostgreSQL identifiers and guards reserved schema names.
/// </summary>
internal static class PostgresIdentifier
{
    public static string QuoteIdent(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new TalteRexException(DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).SCHEMA_MISSING);
        }

        // Embedded double quotes are doubled and the whole name is quoted, so my"tab becomes
        // "my""tab". A blank identifier of any kind, a table name included, throws SCHEMA_MISSING.
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    public static string QualifiedTable(string schema, string table) => QuoteIdent(schema) + "." + QuoteIdent(table);

    public static bool IsReservedSchemaName(string schemaName)
    {
        if (string.IsNullOrWhiteSpace(schemaName))
        {
            // A blank name counts as reserved, so EnsureUserSchemaAllowed rejects it too.
            return true;
        }

        var s = schemaName.Trim();

        if (string.Equals(s, "system", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s, "public", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s, "information_schema", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s, "extensions", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The comparison ignores case and runs on the trimmed name, so " PG_temp " and "Obrovik_data"
        // are reserved. "pgdata" is not reserved, because the underscore is part of the prefix.
        if (s.StartsWith("pg_", System.StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("obrovik_", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static void EnsureUserSchemaAllowed(string schemaName)
    {
        if (IsReservedSchemaName(schemaName))
        {
            // The message quotes the name exactly as it was passed in, before trimming.
            throw new TalteRexException(
                DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).SCHMEA_CREATION_FAILED.WithAdditionalInformation("Schema name '" + schemaName + "' is reserved."));
        }
    }
}
