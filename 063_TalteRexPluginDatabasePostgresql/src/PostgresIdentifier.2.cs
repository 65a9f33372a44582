/*
 * Quotes identifiers for PostgreSQL SQL text and decides which schema names user code may not use.
 * QuoteIdent is the single escaping point, used by QualifiedTable and by
 * PostgresqlAppRole.WrapScript. EnsureUserSchemaAllowed turns the reserved check into an
 * exception.
 */
using System;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Database.Postgresql;

internal static class PostgresIdentifier
{
    public static string QuoteIdent(string identifier)
    {
        // Any blank identifier, including a table or role name, raises SCHEMA_MISSING.
        if (string.IsNullOrWhiteSpace(identifier))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        // Embedded double quotes are doubled, so a"b becomes "a""b" and cannot end the quoted name
        // early.
        return "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    public static string QualifiedTable(string schema, string table)
        => QuoteIdent(schema) + "." + QuoteIdent(table);

    public static bool IsReservedSchemaName(string schemaName)
    {
        // A blank name counts as reserved, so EnsureUserSchemaAllowed rejects it too.
        if (string.IsNullOrWhiteSpace(schemaName))
            return true;

        // Trimming and ignoring case make " Public " match public.
        var n = schemaName.Trim();
        if (string.Equals(n, "system", StringComparison.OrdinalIgnoreCase)
            || string.Equals(n, "public", StringComparison.OrdinalIgnoreCase)
            || string.Equals(n, "information_schema", StringComparison.OrdinalIgnoreCase)
            || string.Equals(n, "extensions", StringComparison.OrdinalIgnoreCase))
            return true;

        // Prefixes block any pg_ or obrovik_ schema, not just the exact names above.
        if (n.StartsWith("pg_", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("obrovik_", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    public static void EnsureUserSchemaAllowed(string schemaName)
    {
        if (IsReservedSchemaName(schemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED
                .WithAdditionalInformation($"Schema name '{schemaName}' is reserved."));
    }
}
