/*
 * Requests to fetch, list, save and delete schemas, which are addressed by Name; a listing can be
 * narrowed by Entity and Column and can optionally include each schema body.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalteRex.App.Ecommerce.Models;

public class GetSchemaModel
{
    public string Name { get; set; }
    public string Category { get; set; }
}

public class ListSchemasModel
{
    public string Entity { get; set; }
    public string Column { get; set; }
    public bool IncludeSchema { get; set; }
}

public class SaveSchemaModel
{
    public string Name { get; set; }
    /// <summary>
    /// A save can carry the schema as parsed JSON in JsonSchema or as text in Schema; both are
    /// optional here.
    /// </summary>
    public JsonElement? JsonSchema { get; set; }
    public string Schema { get; set; }
    public string Entity { get; set; }
    public string Column { get; set; }
    public Guid? Category { get; set; }
    public string Description { get; set; }
}

public class DeleteSchemasModel
{
    public List<string> Names { get; set; }
}

/// <summary>
/// A JSON schema the store derives for one entity column (optionally for one category), as it is
/// stored in the Schemas entity.
/// </summary>
public sealed record SchemaDefinition(
    string Name,
    string Entity,
    string Column,
    Guid? Category,
    string Description,
    System.Text.Json.Nodes.JsonObject JsonSchema);
