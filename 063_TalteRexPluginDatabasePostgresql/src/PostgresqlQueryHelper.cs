/*
 * Shared pieces of the PostgreSQL query builder: indentation, quoted identifiers, the comparison
 * operator for each search condition, foreign key references, and the data-type handler.
 */
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Database.Postgresql;

public class PostgresqlQueryHelper : IQueryHelper
{
    private static readonly string[] AuditColumns = { "CreatedBy", "LastUpdatedBy", "DeletedBy" };

    public IDatabaseDataHandler DataType { get; } = new PostgresqlDataHandler();

    public string GetTabsByLevel(int level) => new('\t', Math.Max(level, 0));

    protected static string QIdent(string identifier) => PostgresIdentifier.QuoteIdent(identifier);

    protected static string QTable(string? schema, string? collection) => PostgresIdentifier.QualifiedTable(schema!, collection!);

    /// <summary>Audit columns get their key to the actors table from EnsureAuditForeignKeys, not from the column DDL.</summary>
    protected static bool IsAuditColumn(string? name) => AuditColumns.Contains(name, StringComparer.OrdinalIgnoreCase);

    protected static string ResolveForeignCollectionSchema(string? foreignCollection) => DatabaseSchemaNames.Resolve(foreignCollection);

    protected static string FormatForeignKeyReference(string? foreignCollection, string? foreignName) =>
        " REFERENCES " + QTable(ResolveForeignCollectionSchema(foreignCollection), foreignCollection) + " (" + QIdent(string.IsNullOrWhiteSpace(foreignName) ? "Id" : foreignName) + ")";

    /// <summary>
    /// The operator placed between a column and its parameter. Text compares without case unless
    /// asked; Includes matches any item of a list parameter.
    /// </summary>
    protected static string GetConditionString(AttributeCondition condition, bool isNumber = false, bool caseSensitive = true, bool isGuid = false, bool isBool = false, bool isDateTime = false)
    {
        bool isText = !isNumber && !isGuid && !isBool && !isDateTime;
        bool insensitive = isText && !caseSensitive;
        return condition switch
        {
            AttributeCondition.LessThan => "<",
            AttributeCondition.GreaterThan => ">",
            AttributeCondition.Includes => insensitive ? "ILIKE ANY" : "= ANY",
            _ => insensitive ? "ILIKE" : "="
        };
    }

    /// <summary>One condition of a DELETE, bound to the parameter named after the attribute.</summary>
    protected static string ApplyAttributeCondition(AttributeDataType datatype, DatabaseQuerySearchItem item)
    {
        if (item.Value is null)
            return QIdent(item.Name) + " IS NULL";

        bool isNumber = datatype is AttributeDataType.Integer or AttributeDataType.Decimal or AttributeDataType.Float or AttributeDataType.Money;
        return $"{QIdent(item.Name)} {GetConditionString(item.Condition, isNumber, item.CaseSensitive, datatype == AttributeDataType.UniqueIdentifier, datatype == AttributeDataType.Boolean, datatype == AttributeDataType.DateTime)} (@{item.Name})";
    }
}
