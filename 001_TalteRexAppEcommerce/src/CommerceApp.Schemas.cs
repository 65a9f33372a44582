/*
 * The JSON schemas of the store's open columns (product specifications per category, variant
 * options and the feature columns) and the checks a backup passes before it is imported.
 * SyncSchemas writes what BuildSchemaDefinitions derives as "Generated" rows, raising a row's
 * Version only when its schema changed, and removes generated rows that no longer apply; rows
 * saved through SaveSchema are "Custom" and left alone.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    /// <summary>
    /// SyncSchemas deletes only rows marked Generated, so rows marked Custom outlive changes to
    /// attributes and features.
    /// </summary>
    private const string GeneratedSource = "Generated";
    private const string CustomSource = "Custom";

    /// <summary>One schema by Name, a category's schemas by Category, or every schema.</summary>
    public Task<APIResult> GetSchema(object obj) => Run(nameof(GetSchema), async () =>
    {
        // Name takes precedence over Category. When neither is given, every stored schema is
        // returned.
        GetSchemaModel request = CommerceJson.Read<GetSchemaModel>(obj) ?? new GetSchemaModel();
        if (CommerceJson.ToText(request.Name) is { } name)
        {
            // An unknown name throws SCHEMA_NOT_FOUND rather than returning an empty result.
            Dictionary<string, object?> row = await FindSchema(name) ?? throw Fail(ErrorCodes.Get().CommerceApp().SCHEMA_NOT_FOUND, name);
            return App.SCHEMA_LOADED.GetAPIResult(DescribeSchema(row!, true));
        }

        List<Dictionary<string, object?>> rows = await Query(CommerceSchema.Schemas);
        if (CommerceJson.ToText(request.Category) is { } category)
        {
            // A Category that is not a Guid throws DATA_NOT_VALID. A valid Guid that matches no
            // row gives an empty list.
            Guid categoryId = CommerceJson.ToGuid(category) ?? throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, nameof(request.Category));
            rows = rows.Where(r => CommerceJson.ToGuid(CommerceRecords.Get(r, "Category")) == categoryId).ToList();
        }
        return App.SCHEMAS_LOADED.GetAPIResult(rows.Select(r => DescribeSchema(r!, true)).ToList());
    });

    public Task<APIResult> ListSchemas(object obj) => Run(nameof(ListSchemas), async () =>
    {
        ListSchemasModel request = CommerceJson.Read<ListSchemasModel>(obj) ?? new ListSchemasModel();
        string? entity = CommerceJson.ToText(request.Entity);
        string? column = CommerceJson.ToText(request.Column);
        // Entity and Column are optional filters, and both must match when both are given. The
        // result is sorted by Name ignoring case.
        List<Dictionary<string, object?>> rows = (await Query(CommerceSchema.Schemas))
            .Where(r => (entity is null || SameValue(CommerceRecords.Get(r, "Entity"), entity)) && (column is null || SameValue(CommerceRecords.Get(r, "Column"), column)))
            .OrderBy(r => CommerceJson.ToText(CommerceRecords.Get(r, "Name")), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // IncludeSchema is passed to DescribeSchema, whereas GetSchema always passes true.
        return App.SCHEMAS_LOADED.GetAPIResult(rows.Select(r => DescribeSchema(r!, request.IncludeSchema)).ToList());
    });

    /// <summary>Creates or replaces a custom schema; its TypeScript text is derived when not given.</summary>
    public Task<APIResult> SaveSchema(object obj) => Run(nameof(SaveSchema), async () =>
    {
        SaveSchemaModel request = CommerceJson.Read<SaveSchemaModel>(obj) ?? new SaveSchemaModel();
        string name = CommerceJson.ToText(request.Name) ?? throw Fail(ErrorCodes.Get().CommerceApp().REQUIRED_FIELD_MISSING, nameof(request.Name));
        if (!CommerceSchemaText.IsIdentifier(name))
        {
            throw Fail(ErrorCodes.Get().CommerceApp().SCHEMA_NOT_VALID, nameof(request.Name));
        }
        // The request's JSON is parsed again from its raw text into a JsonObject, which
        // WriteSchema stores and compares. Anything other than a JSON object is rejected.
        if (request.JsonSchema is not { ValueKind: JsonValueKind.Object } json || JsonNode.Parse(json.GetRawText()) is not JsonObject schema)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().SCHEMA_NOT_VALID, nameof(request.JsonSchema));
        }
        string? entity = CommerceJson.ToText(request.Entity);
        if (entity is not null && CommerceSchema.Find(entity) is null)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().ENTITY_NOT_SUPPORTED, entity);
        }

        // WriteSchema matches rows by name only. A custom schema saved under a name that
        // BuildSchemaDefinitions also produces is written back as Generated on the next
        // SyncSchemas.
        await WriteSchema(name, CommerceSchema.Find(entity ?? "")?.Key, CommerceJson.ToText(request.Column), request.Category,
            CommerceJson.ToText(request.Description), schema, CommerceJson.ToText(request.Schema), CustomSource);
        // The row is read again, so the response carries the Version that WriteSchema assigned.
        return App.SCHEMA_SAVED.GetAPIResult(DescribeSchema((await FindSchema(name))!, true));
    });

    public Task<APIResult> DeleteSchemas(object obj) => Run(nameof(DeleteSchemas), async () =>
    {
        DeleteSchemasModel request = CommerceJson.Read<DeleteSchemasModel>(obj) ?? new DeleteSchemasModel();
        // Blank or null names are dropped first, so a list of only blanks throws DATA_NOT_VALID.
        List<string> names = (request.Names ?? []).Select(CommerceJson.ToText).OfType<string>().ToList();
        if (names.Count == 0)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, nameof(request.Names));
        }
        List<Dictionary<string, object?>> rows = (await Query(CommerceSchema.Schemas))
            .Where(r => names.Any(n => SameValue(CommerceRecords.Get(r, "Name"), n))).ToList();
        await Delete(CommerceSchema.Schemas, rows.Select(CommerceRecords.Id).OfType<Guid>());
        // Names that match no row are ignored. The response lists only the names of the rows that
        // were found and deleted, whether Generated or Custom.
        return App.SCHEMAS_DELETED.GetAPIResult(rows.Select(r => CommerceRecords.Get(r, "Name")).ToList());
    });

    public Task<APIResult> RegenerateSchemas(object obj) => Run(nameof(RegenerateSchemas), async () =>
    {
        await SyncSchemas();
        // Only Generated rows are returned, without their schema bodies.
        return App.SCHEMAS_REGENERATED.GetAPIResult((await Query(CommerceSchema.Schemas))
            .Where(r => SameValue(CommerceRecords.Get(r, "Source"), GeneratedSource))
            .Select(r => DescribeSchema(r!, false)).ToList());
    });

    /// <summary>Brings the generated schemas in line with the store's attributes, options and features.</summary>
    private async Task SyncSchemas()
    {
        List<SchemaDefinition> definitions = await BuildSchemaDefinitions();
        foreach (SchemaDefinition definition in definitions)
        {
            await WriteSchema(definition.Name, definition.Entity, definition.Column, definition.Category, definition.Description,
                definition.JsonSchema, null, GeneratedSource);
        }
        // The query runs after all writes, so newly inserted definitions are present and kept.
        // Only Generated rows whose name matches no definition are deleted.
        await Delete(CommerceSchema.Schemas, (await Query(CommerceSchema.Schemas))
            .Where(r => SameValue(CommerceRecords.Get(r, "Source"), GeneratedSource)
                && !definitions.Any(d => SameValue(CommerceRecords.Get(r, "Name"), d.Name)))
            .Select(CommerceRecords.Id).OfType<Guid>());
    }

    /// <summary>
    /// Inserts or updates by name. The TypeScript text is derived from the JSON schema when none is
    /// given, and Source is overwritten on every write.
    /// </summary>
    private async Task WriteSchema(string name, string? entity, string? column, Guid? category, string? description,
        JsonObject schema, string? typeScript, string source)
    {
        Dictionary<string, object?>? row = await FindSchema(name);
        Dictionary<string, object?> values = new()
        {
            ["Name"] = name, ["Entity"] = entity, ["Column"] = column, ["Category"] = category, ["Description"] = description,
            ["Schema"] = typeScript ?? CommerceSchemaText.ToTypeScript(name, schema), ["JsonSchema"] = schema.ToJsonString(), ["Source"] = source,
        };
        if (row is null)
        {
            values["Version"] = 1;
            await Insert(CommerceSchema.Schemas, values);
            return;
        }
        // The stored value is turned into a node so that it and the new schema are compared in the
        // same canonical form.
        JsonNode? stored = JsonSerializer.SerializeToNode(CommerceRecords.Get(row, "JsonSchema"), CommerceJson.Options);
        bool changed = CommerceSchemaText.Canonical(stored) != CommerceSchemaText.Canonical(schema);
        // A missing Version counts as 1. For example, a stored Version 3 stays 3 when the schema
        // is unchanged and becomes 4 when it differs, even if only the description changed.
        values["Version"] = CommerceJson.ToInt(CommerceRecords.Get(row, "Version"), 1) + (changed ? 1 : 0);
        await Update(CommerceSchema.Schemas, CommerceRecords.Id(row)!.Value, values);
    }

    // ------------------------------------------------------------------ backup

    /// <summary>Every row of a backup must convert to its entity's columns and carry the required ones.</summary>
    private static void ValidateBackup(CommerceBackup backup)
    {
        // Each backup key is expected to name a known entity, since the result of Find is
        // dereferenced directly.
        foreach ((string key, List<Dictionary<string, JsonElement>> rows) in backup.Entities)
        {
            CommerceEntity entity = CommerceSchema.Find(key)!;
            foreach (Dictionary<string, JsonElement> row in rows ?? [])
            {
                List<string> errors = [];
                Dictionary<string, object?> columns = CommerceRecords.Coerce(entity, row, errors);
                // Coercion errors are combined with required fields whose text is null. The first
                // failing row throws, with the entity key, a dot, and the distinct failing field
                // names joined by commas.
                errors.AddRange(entity.Fields.Where(f => f.Required && CommerceJson.ToText(CommerceRecords.Get(columns, f.Name)) is null).Select(f => f.Name));
                if (errors.Count > 0)
                {
                    throw Fail(ErrorCodes.Get().CommerceApp().BACKUP_INVALID, entity.Key + "." + string.Join(',', errors.Distinct()));
                }
            }
        }
    }

    /// <summary>
    /// Points a row's reference columns (those with a ReferencesKey) at the new ids of rows already
    /// imported. A reference to an entity that is imported at or after this one is left empty and
    /// deferred; the import writes it once every row exists.
    /// </summary>
    private static void RemapImportedReferences(CommerceEntity entity, Dictionary<string, object?> columns,
        Dictionary<string, Dictionary<Guid, Guid>> ids, List<(CommerceEntity Entity, Guid Id, string Field, string TargetEntity, Guid OldTargetId)> deferred)
    {
        // An entity's position in CommerceSchema.All is its import order. The ids map must hold an
        // entry for every referenced entity key.
        int position = CommerceSchema.All.ToList().IndexOf(entity);
        foreach (CommerceField field in entity.Fields.Where(f => f.ReferencesKey is not null))
        {
            if (CommerceJson.ToGuid(CommerceRecords.Get(columns, field.Name)) is not Guid oldId)
            {
                continue;
            }
            CommerceEntity target = CommerceSchema.Find(field.ReferencesKey!)!;
            // A reference to a row that has already been imported is rewritten to that row's new
            // id.
            if (ids[target.Key].TryGetValue(oldId, out Guid newId))
            {
                columns[field.Name] = newId;
            }
            else if (CommerceSchema.All.ToList().IndexOf(target) >= position && !field.Required)
            {
                // A reference to an entity imported at this position or later is cleared when the
                // field is optional, and recorded with Guid.Empty as its Id. When the field is
                // required or the target was imported earlier, the old id is left in the column.
                columns[field.Name] = null;
                deferred.Add((entity, Guid.Empty, field.Name, target.Key, oldId));
            }
        }
    }
}
