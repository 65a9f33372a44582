/*
 * Turns the DatabaseQuery held by a QueryDesigner into PostgreSQL SQL text and a named-parameter
 * dictionary, and returns both with the query's attribute definitions in a
 * DatabaseQueryBuilderOutput. Build reads the query's Action and hands off to one Build method per
 * action. Each of those reads the query through designer.GetQuery(), and most first reject a blank
 * SchemaName. They then assemble SQL with the prefix from GetTabsByLevel and the QIdent and QTable
 * helpers inherited from PostgresqlQueryHelper. The select, count and update builders write into
 * the shared query.Parameters, and the insert builders call PostgresqlCreatedVia.Apply on the
 * query, so building changes the query object itself. Build then sets ApplyAppRole from the schema
 * name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using static TalteRex.Abstractions.Providers.Database.DatabaseErrorCodesExtension;

namespace TalteRex.Plugin.Database.Postgresql;

/// <summary>
/// Implements IQueryBuilder for PostgreSQL and declares no fields, so each call depends only on the
/// designer passed in. The query that designer holds is changed by several of the builders.
/// </summary>
public class PostgresqlQueryBuilder : PostgresqlQueryHelper, IQueryBuilder
{
    // ----- System functions ----- //

    public DatabaseQueryBuilderOutput BuildDisableInsertionTriggers(QueryDesigner designer, int level = 0)
    {
        var tabLevel = GetTabsByLevel(level);
        var query = designer.GetQuery();
        // Setting session_replication_role to replica stops ordinary triggers from firing for the
        // current session, including the triggers PostgreSQL uses to enforce foreign keys. It must
        // run on the same connection as the inserts it is meant to cover.
        // BuildEnableInsertionTriggers is the counterpart that restores the default.
        var sql = $"{tabLevel}SET session_replication_role = replica;";

        // No parameters are returned, because the statement has no placeholders.
        return new(sql, null, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildEnableInsertionTriggers(QueryDesigner designer, int level = 0)
    {
        var tabLevel = GetTabsByLevel(level);
        var query = designer.GetQuery();
        // Puts the session back to DEFAULT, so triggers and foreign-key checks apply again on this
        // connection.
        var sql = $"{tabLevel}SET session_replication_role = DEFAULT;";

        return new(sql, null, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildSetSequenceToMaxIndex(QueryDesigner designer, int level = 0)
    {
        // The schema check runs before anything else, so a blank schema throws SCHEMA_MISSING and
        // no SQL is produced.
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var query = designer.GetQuery();
        // The sequence name follows PostgreSQL's default table_column_seq naming for an "Id"
        // column. For example, collection "Orders" gives "Orders_Id_seq".
        var sequenceName = query.CollectionName + "_Id_seq";

        // format('%I.%I') builds the qualified sequence name on the server from the bound @Schema
        // and @Seq values, and ::regclass resolves it. The table in the MAX subquery is written
        // into the text through QTable instead of being bound.
        var sql = tabLevel + $"SELECT setval(format('%I.%I', @Schema, @Seq)::regclass, (SELECT MAX({QIdent("Id")}) FROM {QTable(query.SchemaName, query.CollectionName)}));";
        var parameters = new Dictionary<string, object?>
        {
            { "Schema", query.SchemaName },
            { "Seq", sequenceName }
        };

        return new(sql, parameters, query.AttributeDefinitions);
    }

    // ----- Schema functions ----- //

    public DatabaseQueryBuilderOutput BuildCreateSchema(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var query = designer.GetQuery();

        // IF NOT EXISTS lets this run repeatedly without error when the schema is already there.
        var sql = tabLevel + "CREATE SCHEMA IF NOT EXISTS " + QIdent(query.SchemaName) + ";";

        return new(sql, null, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildDeleteSchema(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();
        // CASCADE is added only when RemoveDependants is true. Without it, PostgreSQL refuses to
        // drop a schema that still contains objects.
        var sql = tabLevel + "DROP SCHEMA " + QIdent(query.SchemaName) + (query.RemoveDependants ? " CASCADE;" : ";");
        var parameters = new Dictionary<string, object?>
        {
            { "Schema", query.SchemaName }
        };

        return new(sql, parameters, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildSelectSchema(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var query = designer.GetQuery();

        // Changes search_path for the session, so later unqualified table names on this connection
        // resolve in this schema.
        var sql = tabLevel + "SET search_path TO " + QIdent(query.SchemaName) + ";";
        var parameters = new Dictionary<string, object?>
        {
            { "Schema", query.SchemaName }
        };

        return new(sql, parameters, query.AttributeDefinitions);
    }

    // ----- Collection functions ----- //

    public DatabaseQueryBuilderOutput BuildCreateCollection (QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();

        // Each attribute definition becomes one column line, joined with a comma, a newline and
        // the next-level prefix. A line holds the column identifier and the type string from
        // DataType.GetDataTypeString, then " UNIQUE" when IsUnique. It always states either " NOT
        // NULL" or " NULL". It ends with the FormatForeignKeyReference text when IsForeignKey is
        // set and IsAuditColumn does not flag the name. A null or empty list gives an empty
        // string.
        string attributeDefinitions = (query.AttributeDefinitions?.Count ?? 0) > 0
            ? String.Join(",\n"+ prolevel, query.AttributeDefinitions!.Select(x =>
            QIdent(x.Name) + " " +
            DataType.GetDataTypeString(x.Datatype) +
            (x.IsUnique ? " UNIQUE" : "") + (x.IsRequired ? " NOT NULL" : " NULL") +
            (x.IsForeignKey && !IsAuditColumn(x.Name) ? FormatForeignKeyReference(x.ForeignCollection, x.ForeignName) : "")))
            : "";

        // When a "CreatedBy" column is defined but no "CreatedVia" column, a nullable varchar(256)
        // CreatedVia column is appended and PostgresqlCreatedVia.Created is told the schema and
        // collection. Both name checks are case-sensitive.
        if (query.AttributeDefinitions?.Any(a => a.Name == "CreatedBy") == true &&
            query.AttributeDefinitions!.All(a => a.Name != "CreatedVia"))
        {
            attributeDefinitions += ",\n" + prolevel + QIdent("CreatedVia") + " character varying(256) NULL";
            PostgresqlCreatedVia.Created(query.SchemaName, query.CollectionName);
        }

        // The table always starts with a UUID primary key "Id". The attribute text is inserted at
        // {0} only when it is non-empty, so a collection with no definitions gets just the Id
        // column. IF NOT EXISTS leaves an existing table untouched even if its columns differ.
        var sql = string.Format(tabLevel + "CREATE TABLE IF NOT EXISTS " + QTable(query.SchemaName, query.CollectionName) + " (\n" + prolevel +
            QIdent("Id") + " UUID PRIMARY KEY NOT NULL" + (attributeDefinitions.Length > 0 ? ", \n" + prolevel + "{0}" : "") + "\n" + tabLevel + "); ", attributeDefinitions);
        var parameters = new Dictionary<string, object?>
        {
            { "Schema", query.SchemaName },
            { "Collection", query.CollectionName }
        };

        return new(sql, parameters, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildDeleteCollection(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var query = designer.GetQuery();

        // There is no IF EXISTS and no CASCADE, so PostgreSQL raises an error when the table is
        // missing or other objects depend on it.
        var sql = tabLevel + "DROP TABLE " + QTable(query.SchemaName, query.CollectionName) + ";";

        return new(sql, null, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildGetForeignKeysList(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();

        // Joins information_schema.table_constraints to key_column_usage, which gives the
        // referencing column, and to constraint_column_usage, which gives the referenced schema,
        // table and column. The result is one row per foreign-key column of the table. The column
        // aliases are double-quoted so their mixed case reaches the reader unchanged. The filter
        // values arrive through @Schema and @Collection from the dictionary below.
        var sql = string.Format(tabLevel + "SELECT\n" + prolevel + "tc.table_schema AS \"ChildSchema\",\n" + prolevel +
            "tc.table_name AS \"ChildCollection\",\n" + prolevel +
            "kcu.column_name AS \"ChildAttribute\",\n" + prolevel +
            "ccu.table_schema AS \"ParentSchema\",\n" + prolevel +
            "ccu.table_name AS \"ParentCollection\",\n" + prolevel +
            "ccu.column_name AS \"ParentAttribute\",\n" + prolevel +
            "tc.constraint_name AS \"ConnectionName\"\n" + tabLevel + "FROM\n" + prolevel +
            "information_schema.table_constraints AS tc\n" + prolevel +
            "JOIN information_schema.key_column_usage AS kcu\n" + prolevel +
            "ON tc.constraint_name = kcu.constraint_name\n" + prolevel +
            "AND tc.table_schema = kcu.table_schema\n" + prolevel +
            "JOIN information_schema.constraint_column_usage AS ccu\n" + prolevel +
            "ON ccu.constraint_name = tc.constraint_name\n" + tabLevel + "WHERE\n" + prolevel +
            "tc.constraint_type = 'FOREIGN KEY' AND tc.table_schema = @Schema AND tc.table_name = @Collection; ");
        var parameters = new Dictionary<string, object?>
        {
            { "Schema", query.SchemaName },
            { "Collection", query.CollectionName }
        };

        return new(sql, parameters, query.AttributeDefinitions);
    }

    // ----- Attribute functions ----- //

    public DatabaseQueryBuilderOutput BuildAddAttribute(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();

        // A DEFAULT clause is added only when DefaultValue's text is non-blank. The value is first
        // converted with DataType.DeserializeValue for the column's datatype and then rendered
        // with DataType.FormatValue. The result is written into the SQL text as a literal, not
        // passed as a parameter.
        var defaultValue = !string.IsNullOrWhiteSpace(query.AttributeDefinition.DefaultValue?.ToString() ?? "")
            ? " DEFAULT " + DataType.FormatValue(query.AttributeDefinition.Datatype, DataType.DeserializeValue(query.AttributeDefinition.Datatype, query.AttributeDefinition.DefaultValue))?.ToString()
            : "";

        // Applies the same foreign-key rule as table creation: audit columns never get a reference
        // clause, even when flagged IsForeignKey.
        var foreignKeyConstraint = query.AttributeDefinition.IsForeignKey && !IsAuditColumn(query.AttributeDefinition.Name)
            ? FormatForeignKeyReference(query.AttributeDefinition.ForeignCollection, query.AttributeDefinition.ForeignName)
            : "";

        // The output looks like ALTER TABLE schema.table ADD "Col" type [UNIQUE] NOT NULL|NULL
        // [DEFAULT v] [reference];. PostgreSQL rejects a NOT NULL column with no default on a
        // table that already has rows.
        var sql = tabLevel + "ALTER TABLE " + QTable(query.SchemaName, query.CollectionName) + "\n" +
            prolevel + "ADD " + QIdent(query.AttributeDefinition.Name) + " " +
            DataType.GetDataTypeString(query.AttributeDefinition.Datatype) +
            (query.AttributeDefinition.IsUnique ? " UNIQUE" : "") + (query.AttributeDefinition.IsRequired ? " NOT NULL" : " NULL") + defaultValue + foreignKeyConstraint + ";";

        return new(sql, null, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildDeleteAttribute(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();

        // The column comes from query.AttributeName, not from AttributeDefinition. When
        // RemoveDependants is false, the {0} slot becomes an empty string and the statement ends
        // with a bare space before the semicolon.
        var sql = string.Format(tabLevel + "ALTER TABLE " + QTable(query.SchemaName, query.CollectionName) + "\n" +
            prolevel + "DROP COLUMN " + QIdent(query.AttributeName) + " {0};", query.RemoveDependants ? "CASCADE" : "");

        return new(sql, null, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildGetCollectionAttributes(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var prolevel2 = GetTabsByLevel(level + 2);
        var prolevel3 = GetTabsByLevel(level + 3);
        var query = designer.GetQuery();

        // Lists the table's live user columns from pg_attribute. The table's oid comes from the
        // subquery matching nspname to @Schema and relname to @Table. attnum > 0 drops system
        // columns and attisdropped drops removed ones. format_type returns the type with its
        // modifier, such as character varying(256). If no table matches, the subquery yields NULL
        // and no rows come back.
        var sql = tabLevel + "SELECT\n" + prolevel + "\"pg_attribute\".attname as \"Name\",\n" + prolevel +
            "pg_catalog.format_type(\"pg_attribute\".atttypid, \"pg_attribute\".atttypmod) as \"Datatype\",\n" + prolevel +
            "\"pg_attribute\".attnotnull AS \"IsRequired\",\n" + prolevel +
            "\"pg_constraint\".contype as \"Constraint\"\n" + tabLevel + "FROM\n" + prolevel +
            "pg_catalog.pg_attribute \"pg_attribute\"\n" + prolevel +
            "LEFT JOIN\n" + prolevel +
            "pg_constraint \"pg_constraint\" ON \"pg_constraint\".conname ILIKE @Table || '_' || \"pg_attribute\".attname || '_key'\n" + tabLevel + "WHERE\n" + prolevel +
            "\"pg_attribute\".attnum > 0\n" + prolevel +
            "AND NOT \"pg_attribute\".attisdropped\n" + prolevel +
            "AND \"pg_attribute\".attrelid = (\n" + prolevel2 + "SELECT \"pg_class\".oid\n" + prolevel2 +
            "FROM pg_catalog.pg_class \"pg_class\"\n" + prolevel3 +
            "LEFT JOIN pg_catalog.pg_namespace \"pg_namespace\" ON \"pg_namespace\".oid = \"pg_class\".relnamespace\n" + prolevel2 +
            "WHERE\n" + prolevel3 + "\"pg_namespace\".nspname = @Schema\n" + prolevel3 +
            "AND \"pg_class\".relname = @Table\n" + tabLevel + ");";
        var parameters = new Dictionary<string, object?>
        {
            { "Schema", query.SchemaName },
            { "Table", query.CollectionName }
        };

        return new(sql, parameters, query.AttributeDefinitions);
    }

    // ----- Record functions ----- //

    public DatabaseQueryBuilderOutput BuildInsertSingleRecord(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();
        // Apply runs before the records are read, so any change it makes to them is part of the
        // generated columns and values.
        PostgresqlCreatedVia.Apply(query);

        // Only the first record shapes the statement. Each key becomes @Key, wrapped in CAST(...
        // AS jsonb) or CAST(... AS jsonb[]) when a definition of that name has the Json or
        // JsonArray datatype. For example, {Name, Data(Json)} gives (@Name, CAST(@Data AS jsonb)).
        // First() throws when Records is empty.
        string values = "(" + string.Join(", ", query.Records.First().Select(x =>
            query.AttributeDefinitions?.Any(y => y.Name == x.Key && y.Datatype == AttributeDataType.Json) == true ? "CAST(@" + x.Key + " AS jsonb)"
            : query.AttributeDefinitions?.Any(y => y.Name == x.Key && y.Datatype == AttributeDataType.JsonArray) == true ? "CAST(@" + x.Key + " AS jsonb[])"
            : "@" + x.Key)) + ")";
        // The column list uses the same key order as the values list, so columns and placeholders
        // pair up by position. RETURNING gives back the new row's "Id".
        var sql = string.Format(tabLevel + "INSERT INTO " + QTable(query.SchemaName, query.CollectionName) +
            $" ({string.Join(", ", query.Records.First().Select(x => QIdent(x.Key)))}) VALUES \n {values} RETURNING {QIdent("Id")};");

        Dictionary<string, object> parameters = new();
        List<string> valuesList = new();

        // The loop merges every record's pairs into parameters under their unsuffixed keys.
        // ToDictionary throws on a repeated key, so more than one record with the same keys fails
        // here.
        for (int i = 0; i < query.Records.Count; i++)
        {
            var record = query.Records[i];
            string recordValues = string.Join(", ", record.Select(x =>
            {
                if (query.AttributeDefinitions?.Count > 0 && query.AttributeDefinitions.Any(y => y.Name == x.Key && y.Datatype == AttributeDataType.Json))
                    return string.Format("CAST(@{0} AS jsonb)", x.Key);
                if (query.AttributeDefinitions?.Count > 0 && query.AttributeDefinitions.Any(y => y.Name == x.Key && y.Datatype == AttributeDataType.JsonArray))
                    return string.Format("CAST(@{0} AS jsonb[])", x.Key);
                return string.Format("@{0}", x.Key);
            }));
            valuesList.Add(string.Format("({0})", recordValues));

            var recordToAdd = record.ToDictionary(x => x.Key, x => x.Value);
            // Concat followed by ToDictionary rebuilds the dictionary on each pass and throws
            // ArgumentException if a key is already present.
            parameters = parameters.Concat(recordToAdd).ToDictionary(x => x.Key, x => x.Value);
        }

        return new(sql, parameters, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildInsertMultipleRecords(QueryDesigner designer, int level = 0)
    {
        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        if (String.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();

        // At least one attribute definition and one record are required. If either is missing,
        // ATTRIBUTES_MISSING is thrown before Apply or any SQL building.
        if ((query.AttributeDefinitions?.Count ?? 0) < 1 || (query.Records?.Count ?? 0) < 1)
            throw new TalteRexException(ErrorCodes.Get().Database().ATTRIBUTES_MISSING);

        PostgresqlCreatedVia.Apply(query);
        // The column list comes from the first record only. Every record must have the same keys
        // in the same order, because its placeholders are matched to these columns by position.
        var sql = string.Format(tabLevel + "INSERT INTO " + QTable(query.SchemaName, query.CollectionName) +
            $" ({string.Join(", ", query.Records.First().Select(x => QIdent(x.Key)))})\nVALUES \n");

        Dictionary<string, object?> parameters = new();
        List<string> valuesList = new();

        // Placeholders get the record's 1-based index so rows do not share names. Key "Name"
        // becomes @Name1 in the first record and @Name2 in the second. Json and JsonArray columns
        // get the same casts as in the single insert.
        for (int i = 0; i < query.Records.Count; i++)
        {
            var record = query.Records[i];
            string values = string.Join(", ", record.Select(x =>
            {
                if (query.AttributeDefinitions?.Count > 0 && query.AttributeDefinitions.Any(y => y.Name == x.Key && y.Datatype == AttributeDataType.Json))
                    return string.Format("CAST(@{0} AS jsonb)", x.Key + (i + 1));
                if (query.AttributeDefinitions?.Count > 0 && query.AttributeDefinitions.Any(y => y.Name == x.Key && y.Datatype == AttributeDataType.JsonArray))
                    return string.Format("CAST(@{0} AS jsonb[])", x.Key + (i + 1));
                return string.Format("@{0}", x.Key + (i + 1));
            }));
            valuesList.Add(string.Format("({0})", values));

            // Parameter keys use the same Key + (i + 1) suffix as the placeholders, so each @Name2
            // finds its value.
            var recordToAdd = record.ToDictionary(x => x.Key + (i + 1), x => x.Value);
            parameters = parameters.Concat(recordToAdd).ToDictionary(x => x.Key, x => x.Value);
        }

        // The first row tuple gets the next-level prefix, and the later ones are separated by a
        // comma, a newline and a tab.
        sql += prolevel + string.Join(",\n\t", valuesList) + "\n";
        // RETURNING gives one "Id" row for each inserted record, in the VALUES list order.
        sql += "RETURNING \"Id\";";

        // Schema and Collection go into the same dictionary as the row values, so Add throws if a
        // suffixed record key already equals one of these names.
        parameters.Add("Schema", query.SchemaName);
        parameters.Add("Collection", query.CollectionName);

        return new(sql, parameters, query.AttributeDefinitions);
    }

    /// <summary>
    /// Finds a condition's attribute definition by name, ignoring case. A blank condition name
    /// throws ATTRIBUTE_NAME_CANNOT_BE_NULL_OR_EMPTY and no match throws ATTRIBUTE_NOT_FOUND.
    /// Callers reach it only when AttributeDefinitions is not null.
    /// </summary>
    static AttributeInfo FindConditionAttribute(DatabaseQuery query, DatabaseQuerySearchItem condition)
    {
        if (string.IsNullOrWhiteSpace(condition.Name))
            throw new TalteRexException(ErrorCodes.Get().Database().ATTRIBUTE_NAME_CANNOT_BE_NULL_OR_EMPTY);

        return query.AttributeDefinitions!.FirstOrDefault(c => string.Equals(c.Name, condition.Name, StringComparison.OrdinalIgnoreCase))
               ?? throw new TalteRexException(ErrorCodes.Get().Database().ATTRIBUTE_NOT_FOUND);
    }
    public DatabaseQueryBuilderOutput BuildGetMultipleRecords(QueryDesigner designer, int level = 0)
    {
        if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        string tabLevel = GetTabsByLevel(level);
        string prolevel = GetTabsByLevel(level + 1);
        // The main table is aliased as CollectionName + level, so "Orders" at level 0 becomes
        // "Orders0". Builds at different levels get different aliases, and every column reference
        // below uses this alias.
        DatabaseQuery query = designer.GetQuery();

        string sql = "";

        //SELECT
        sql = tabLevel + "SELECT";
        sql += "\n" + prolevel;

        //Select Output Attributes
        List<string> outputAttributes = new();

        // Each SelectedOutputAttributes entry maps a column to an output name. An AS clause is
        // added only when the two differ. With no entries, every column of the main table is
        // selected with alias.*.
        if ((query.SelectedOutputAttributes?.Count ?? 0) > 0)
        {
            outputAttributes.AddRange(query.SelectedOutputAttributes.Select(x =>
                x.Key == x.Value
                    ? $"{QIdent(query.CollectionName + level)}.{QIdent(x.Key)}"
                    : $"{QIdent(query.CollectionName + level)}.{QIdent(x.Key)} AS {QIdent(x.Value)}"
            ));
        }
        else
        {
            outputAttributes.Add($"{QIdent(query.CollectionName + level)}.*");
        }

        //Select Foreign Collection Attributes - START
        if ((query.AddForeignCollections?.Count ?? 0) > 0)
        {
            if ((query.AttributeDefinitions?.Count ?? 0) > 0)
            {
                // c counts only the foreign collections that are actually used, which gives each
                // join alias foreignCollection + level + c. For example, the first matched "Users"
                // at level 0 becomes "Users00". The join loop below applies the same skip rules,
                // and that keeps the select and join aliases in step. Both loops have to change
                // together.
                int c = 0;
                foreach (var foreignCollectioninfo in query.AddForeignCollections)
                {
                    if ((foreignCollectioninfo.ForeignAttributes?.Count ?? 0) < 1)
                        continue;

                    // The attribute whose name matches the foreign collection entry's Name,
                    // ignoring case, supplies the target collection and column. An entry with no
                    // matching attribute is skipped without error.
                    var attr = query.AttributeDefinitions
                        .Where(x => x.Name.ToLower().Equals(foreignCollectioninfo.Name.ToLower()))
                        .FirstOrDefault();

                    if (attr != null)
                    {
                        var foreignCollection = attr.ForeignCollection;
                        var foreignName = attr.ForeignName;
                        var alias = foreignCollection + level + c;

                        foreach (var foreignAttribute in foreignCollectioninfo.ForeignAttributes!)
                        {
                            outputAttributes.Add(string.IsNullOrWhiteSpace(foreignAttribute.OutputName)
                                ? $"{QIdent(alias)}.{QIdent(foreignAttribute.ForeignName)}"
                                : $"{QIdent(alias)}.{QIdent(foreignAttribute.ForeignName)} AS {QIdent(foreignAttribute.OutputName!)}");
                        }

                        c++;
                    }
                }
            }
            else
            {
                // Requesting foreign collections with no attribute definitions throws a plain
                // Exception rather than a TalteRexException.
                throw new Exception("Cannot add foreign collections because Attributes definitions were not provided!");
            }
        }
        //Select Foreign Collection Attributes - END

        sql += string.Join(",\n" + prolevel, outputAttributes);

        //FROM
        sql += "\n" + tabLevel + "FROM";
        // The FROM line uses the same alias as the select list, so alias.column references resolve
        // against the main table.
        sql += $"\n{prolevel}{QTable(query.SchemaName, query.CollectionName)} {QIdent(query.CollectionName + level)}";

        //Add Foreign Collection - START
        if ((query.AddForeignCollections?.Count ?? 0) > 0)
        {
            if ((query.AttributeDefinitions?.Count ?? 0) > 0)
            {
                int c = 0;
                foreach (var foreignCollectioninfo in query.AddForeignCollections)
                {
                    if ((foreignCollectioninfo.ForeignAttributes?.Count ?? 0) < 1)
                        continue;

                    var attr = query.AttributeDefinitions
                        .Where(x => x.Name.ToLower().Equals(foreignCollectioninfo.Name.ToLower())).FirstOrDefault();

                    if (attr != null)
                    {
                        var foreignCollection = attr.ForeignCollection;
                        var foreignName = attr.ForeignName;

                        // LEFT JOIN
                        sql += "\n" + tabLevel + "LEFT JOIN";
                        // The joined table's schema comes from ResolveForeignCollectionSchema, not
                        // from query.SchemaName.
                        string joinSchema = ResolveForeignCollectionSchema(foreignCollection);
                        sql += $"\n{prolevel}{QTable(joinSchema, foreignCollection)} {QIdent(foreignCollection + level + c)}";

                        // ON
                        sql += "\n" + tabLevel + "ON";
                        // Joins the foreign table's ForeignName column to the main table's
                        // attribute column. Being a LEFT JOIN, main rows with no match are kept,
                        // with the foreign columns as NULL.
                        sql += $"{"\n" + prolevel}{QIdent(foreignCollection + level + c)}.{QIdent(foreignName)} =  {QIdent(query.CollectionName + level)}.{QIdent(attr.Name)}";

                        c++;
                    }
                }
            }
            else
            {
                throw new Exception("Cannot add foreign collections because Attributes definitions were not provided!");
            }
        }
        //Add Foreign Collection - END

        //Conditions
        if ((query.Conditions?.Count ?? 0) > 0)
        {
            sql += "\n" + tabLevel + "WHERE";

            List<string> conditionAttributes = new();

            // Conditions are joined with AND. When definitions exist, the attribute's datatype
            // sets the flags GetConditionString uses to pick the operator text. Each placeholder
            // is the name plus that name's earlier-occurrence count. Two conditions on "Age"
            // become @Age0 and @Age1.
            sql += "\n" + prolevel + string.Join(" AND\n" + prolevel, query.Conditions.Select(x =>
            {
                bool isNumber = false;
                bool isBool = false;
                bool isDateTime = false;
                bool isGuid = false;

                if (query.AttributeDefinitions != null)
                {
                    var attr = FindConditionAttribute(query, x);

                    if (attr.Datatype == AttributeDataType.Integer || attr.Datatype == AttributeDataType.Decimal)
                        isNumber = true;

                    if (attr.Datatype == AttributeDataType.UniqueIdentifier)
                        isGuid = true;

                    if (attr.Datatype == AttributeDataType.Boolean)
                        isBool = true;

                    if (attr.Datatype == AttributeDataType.DateTime)
                        isDateTime = true;
                }

                int cond = 0;
                // Counts the earlier conditions on the same name. It must match the count used in
                // the parameter pass below.
                if (conditionAttributes.Count > 0 && conditionAttributes.Contains(x.Name))
                    cond = conditionAttributes.Where(c => c == x.Name).ToList().Count;

                conditionAttributes.Add(x.Name);

                if (x.Value != null)
                {
                    return
                        $"{QIdent(query.CollectionName + level)}.{QIdent(x.Name)} {GetConditionString(x.Condition, isNumber, x.CaseSensitive, isGuid, isBool, isDateTime)} (@{x.Name}{cond})";
                }
                else
                {
                    // A null value becomes IS NULL with no placeholder, although the parameter
                    // pass below still adds the name with a null value.
                    return $"{QIdent(query.CollectionName + level)}.{QIdent(x.Name)} IS NULL";
                }
            }));

            // The Select above is enumerated by string.Join before this point, which is why
            // conditionAttributes can be cleared and reused here. The occurrence numbers are
            // rebuilt the same way so each key equals its placeholder.
            query.Parameters ??= new();
            conditionAttributes.Clear();
            query.Conditions.ForEach(condition =>
            {
                int cond = conditionAttributes.Count(c => c == condition.Name);
                conditionAttributes.Add(condition.Name);

                // Values are added as given, without DeserializeValue. They go into
                // query.Parameters, so entries placed there earlier are returned too, and a key
                // that already exists makes Add fail.
                query.Parameters.Add(condition.Name + cond, condition.Value);
            });
        }

        //Order By
        if ((query.OrderBy?.Length ?? 0) > 0)
        {
            sql += "\n" + tabLevel + "ORDER BY";
            // OrderBy is a single column name passed through QIdent and is not qualified with the
            // table alias.
            sql += "\n" + prolevel + QIdent(query.OrderBy!);
            if (query.IsOrderDescending)
                sql += " DESC";
        }

        //Limit
        if (query.Limit > 0)
        {
            // A Limit of zero or below adds no LIMIT clause, so all matching rows are returned.
            sql += "\n" + tabLevel + "LIMIT" + "\n" + prolevel + query.Limit.ToString();
        }

        //Offset
        if (query.Offset > 0)
        {
            // Offset behaves the same way: zero or below adds no OFFSET.
            sql += "\n" + tabLevel + "OFFSET" + "\n" + prolevel + query.Offset.ToString();
        }

        // query.Parameters stays null when there were no conditions and nothing had set it before.
        return new(sql, query.Parameters, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildSelectRecordsCount(QueryDesigner designer, int level = 0)
    {
        if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();

        var sql = "";

        //SELECT
        sql = GetTabsByLevel(level) + "SELECT";

        //Select Output Attributes
        if ((query.SelectedOutputAttributes?.Count ?? 0) > 0)
        {
            // Each selected attribute becomes COUNT(alias.column), which counts that column's
            // non-null values, with an AS clause when the output name differs. With no selection,
            // COUNT(*) counts all matching rows.
            sql += "\n" + GetTabsByLevel(level + 1) + string.Join(",\n" + GetTabsByLevel(level + 1), query.SelectedOutputAttributes.Select(x => x.Key == x.Value ? $"COUNT({QIdent(query.CollectionName + level)}.{QIdent(x.Key)})" : $"COUNT({QIdent(query.CollectionName + level)}.{QIdent(x.Key)}) AS {QIdent(x.Value)}"));
        }
        else
        {
            sql += "\n" + GetTabsByLevel(level + 1) + "COUNT(*)";
        }

        //FROM
        sql += "\n" + GetTabsByLevel(level) + "FROM";
        sql += $"\n{GetTabsByLevel(level + 1)}{QTable(query.SchemaName, query.CollectionName)} {QIdent(query.CollectionName + level)}";

        //Conditions
        if ((query.Conditions?.Count ?? 0) > 0)
        {
            sql += "\n" + GetTabsByLevel(level) + "WHERE";

            List<string> conditionAttributes = new();

            sql += "\n" + GetTabsByLevel(level + 1) + string.Join(" AND\n" + GetTabsByLevel(level + 1), query.Conditions.Select(x =>
            {
                bool isNumber = false;
                bool isBool = false;
                bool isDateTime = false;
                bool isGuid = false;

                if (query.AttributeDefinitions != null)
                {
                    var attr = FindConditionAttribute(query, x);

                    if (attr.Datatype == AttributeDataType.Integer || attr.Datatype == AttributeDataType.Decimal)
                        isNumber = true;

                    if (attr.Datatype == AttributeDataType.UniqueIdentifier)
                        isGuid = true;

                    if (attr.Datatype == AttributeDataType.Boolean)
                        isBool = true;

                    if (attr.Datatype == AttributeDataType.DateTime)
                        isDateTime = true;
                }

                int cond = 0;
                if (conditionAttributes.Count > 0 && conditionAttributes.Contains(x.Name))
                    cond = conditionAttributes.Where(c => c == x.Name).ToList().Count;

                conditionAttributes.Add(x.Name);

                if (x.Value != null)
                {
                    // Unlike the record select, condition columns here are not prefixed with the
                    // table alias. Placeholder numbering and null handling are the same.
                    return $"{QIdent(x.Name)} {GetConditionString(x.Condition, isNumber, x.CaseSensitive, isGuid, isBool, isDateTime)} (@{x.Name}{cond})";
                }
                else
                {
                    return $"{QIdent(x.Name)} IS NULL";
                }
            }));

            // This builds the parameter entries with the same occurrence numbering as the
            // condition text above, and it relies on string.Join having already run that Select.
            query.Parameters ??= new();
            conditionAttributes.Clear();
            query.Conditions.ForEach(condition =>
            {
                int cond = conditionAttributes.Count(c => c == condition.Name);
                conditionAttributes.Add(condition.Name);
                query.Parameters.Add(condition.Name + cond, condition.Value);
            });
        }

        //Order By
        if ((query.OrderBy?.Length ?? 0) > 0)
        {
            sql += "\n" + GetTabsByLevel(level) + "ORDER BY";
            sql += "\n" + GetTabsByLevel(level + 1) + QIdent(query.OrderBy!);
            if (query.IsOrderDescending)
                sql += " DESC";
        }

        //Limit
        if (query.Limit > 0)
        {
            sql += "\n" + GetTabsByLevel(level) + "LIMIT" + "\n" + GetTabsByLevel(level + 1) + query.Limit.ToString();
        }

        //Offset
        if (query.Offset > 0)
        {
            sql += "\n" + GetTabsByLevel(level) + "OFFSET" + "\n" + GetTabsByLevel(level + 1) + query.Offset.ToString();
        }

        return new(sql, query.Parameters, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildUpdateMultipleRecords(QueryDesigner designer, int level = 0)
    {
        if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var tabLevel1 = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();

        string sql = "";

        // The SET list comes from the first record only, so every matching row receives those same
        // values. Each key becomes "Key" = @KeyValue, with jsonb or jsonb[] casts for Json and
        // JsonArray columns.
        List<string> columnValues = query.Records.First().Select(x =>
        {
            if (query.AttributeDefinitions?.Count > 0 && query.AttributeDefinitions.Any(y => y.Name == x.Key && y.Datatype == AttributeDataType.Json))
                return $"{tabLevel1}{QIdent(x.Key)} = CAST(@{x.Key}Value AS jsonb)";
            if (query.AttributeDefinitions?.Count > 0 && query.AttributeDefinitions.Any(y => y.Name == x.Key && y.Datatype == AttributeDataType.JsonArray))
                return $"{tabLevel1}{QIdent(x.Key)} = CAST(@{x.Key}Value AS jsonb[])";
            return $"{tabLevel1}{QIdent(x.Key)} = @{x.Key}Value";
        }).ToList();

        // The UPDATE line has no GetTabsByLevel prefix, and its lines are joined with \r\n.
        sql = string.Format("UPDATE " + QTable(query.SchemaName, query.CollectionName) + "\r\nSET\r\n{0}", string.Join(",\r\n", columnValues));

        if ((query.Conditions?.Count ?? 0) > 0)
        {
            sql += "\n" + tabLevel + "WHERE";
            // Here the condition placeholders are name plus level, not an occurrence count, so
            // "Status" at level 0 is @Status0. GetConditionString gets no datatype flags on this
            // path.
            sql += "\n" + tabLevel1 + string.Join(" AND\n" + tabLevel1, query.Conditions.Select(x =>
            {
                return x.Value == null
                    ? $"{QIdent(x.Name)} IS NULL"
                    : $"{QIdent(x.Name)} {GetConditionString(x.Condition)} (@{x.Name}{level})";
            }));

            query.Parameters ??= new();
            query.Conditions.ForEach(condition =>
            {
                query.Parameters.Add(condition.Name + level, condition.Value);
            });
        }

        query.Parameters ??= new();
        // The "Value" suffix keeps SET values apart from condition values. Setting Status where
        // Status matches uses both @StatusValue and @Status0.
        foreach (var key in query.Records.First().Keys)
        {
            query.Parameters.Add(key + "Value", query.Records.First()[key]);
        }

        // Schema and Collection are added to the same dictionary, so Add throws if a record key
        // plus "Value" or a condition key already used either name.
        query.Parameters.Add("Schema", query.SchemaName);
        query.Parameters.Add("Collection", query.CollectionName);
        return new(sql, query.Parameters, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildDeleteMultipleRecords(QueryDesigner designer, int level = 0)
    {
        if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var prolevel = GetTabsByLevel(level + 1);
        var query = designer.GetQuery();
        // With no conditions the statement becomes DELETE FROM table;, which removes every row in
        // the table.
        var sql = "DELETE FROM " + QTable(query.SchemaName, query.CollectionName);

        if ((query.Conditions?.Count ?? 0) > 0)
        {
            // Each condition's SQL comes from ApplyAttributeCondition, given the datatype of the
            // definition matched by name ignoring case. If a condition names an attribute that is
            // not defined, Find returns null and reading Datatype throws.
            sql += $"\r\nWHERE {string.Join(" AND ", query.Conditions.Select(x =>
            {
                return ApplyAttributeCondition(query.AttributeDefinitions!.Find(c => c.Name.ToLower().Equals(x.Name.ToLower()))!.Datatype, x);
            }))};";
        }
        else
        {
            sql += ";";
        }


        // Parameters are keyed by the plain condition name, and each value is converted with
        // DataType.DeserializeValue for its attribute's datatype. Two conditions on the same name
        // make ToDictionary throw. With Conditions null, the parameters are null.
        var parameters = query.Conditions?.ToDictionary(x => x.Name, x =>
        {
            return DataType.DeserializeValue(query.AttributeDefinitions!.Find(c => c.Name.ToLower().Equals(x.Name.ToString().ToLower()))!.Datatype, x.Value);
        });

        return new(sql, parameters, query.AttributeDefinitions);
    }
    public DatabaseQueryBuilderOutput BuildDeleteMultipleRecordsByIds(QueryDesigner designer, List<Guid> ids, int level = 0)
    {
        if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
            throw new TalteRexException(ErrorCodes.Get().Database().SCHEMA_MISSING);

        var tabLevel = GetTabsByLevel(level);
        var query = designer.GetQuery();

        // All ids travel as one array parameter cast to uuid[], and "= ANY" matches a row whose Id
        // is any element. An empty list deletes nothing.
        var sql = tabLevel + $"DELETE FROM {QTable(query.SchemaName, query.CollectionName)} WHERE {QIdent("Id")} = ANY(@Ids::uuid[]);";
        var parameters = new Dictionary<string, object?>
        {
            { "Ids", ids.ToArray() }
        };

        return new(sql, parameters, query.AttributeDefinitions);
    }

    public DatabaseQueryBuilderOutput BuildCustomQuery(QueryDesigner designer, int level = 0)
    {
        // Passes CustomQuery and Parameters through unchanged. There is no schema check and no
        // added level prefix.
        var query = designer.GetQuery();
        return new(query.CustomQuery!, query.Parameters, query.AttributeDefinitions);
    }

    public DatabaseQueryBuilderOutput? Build(QueryDesigner designer, int level = 0)
    {
        // Any action without a case here makes Build return null.
        var output = designer.GetQuery().Action switch
        {
            DatabaseQueryAction.DisableInsertionTriggers => BuildDisableInsertionTriggers(designer, level),
            DatabaseQueryAction.EnableInsertionTriggers => BuildEnableInsertionTriggers(designer, level),
            DatabaseQueryAction.SetSequenceToMaxIndex => BuildSetSequenceToMaxIndex(designer, level),
            DatabaseQueryAction.CreateSchema => BuildCreateSchema(designer, level),
            DatabaseQueryAction.DeleteSchema => BuildDeleteSchema(designer, level),
            DatabaseQueryAction.SelectSchema => BuildSelectSchema(designer, level),
            DatabaseQueryAction.CreateCollection => BuildCreateCollection(designer, level),
            DatabaseQueryAction.DeleteCollection => BuildDeleteCollection(designer, level),
            DatabaseQueryAction.GetForeignKeysList => BuildGetForeignKeysList(designer, level),
            DatabaseQueryAction.AddAttribute => BuildAddAttribute(designer, level),
            DatabaseQueryAction.DeleteAttribute => BuildDeleteAttribute(designer, level),
            DatabaseQueryAction.GetCollectionAttributes => BuildGetCollectionAttributes(designer, level),
            DatabaseQueryAction.InsertSingleRecord => BuildInsertSingleRecord(designer, level),
            DatabaseQueryAction.InsertMultipleRecords => BuildInsertMultipleRecords(designer, level),
            DatabaseQueryAction.GetMultipleRecords => BuildGetMultipleRecords(designer, level),
            DatabaseQueryAction.SelectRecordsCount => BuildSelectRecordsCount(designer, level),
            DatabaseQueryAction.UpdateMultipleRecords => BuildUpdateMultipleRecords(designer, level),
            DatabaseQueryAction.DeleteMultipleRecords => BuildDeleteMultipleRecords(designer, level),
            DatabaseQueryAction.CustomQuery => BuildCustomQuery(designer, level),
            _ => null
        };
        // ApplyAppRole is set only when an output was produced.
        if (output != null)
            output.ApplyAppRole = ShouldApplyAppRole(designer.GetQuery().SchemaName);
        return output;
    }

    /// <summary>
    /// Decides ApplyAppRole from the schema name, ignoring case. "system", "extensions" and
    /// "information_schema" give false, while a blank or null schema and every other name give
    /// true. For example, "SYSTEM" gives false and "public" gives true.
    /// </summary>
    internal static bool ShouldApplyAppRole(string? schema)
    {
        if (string.IsNullOrWhiteSpace(schema)) return true;
        if (string.Equals(schema, "system", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(schema, "extensions", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(schema, "information_schema", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
}
