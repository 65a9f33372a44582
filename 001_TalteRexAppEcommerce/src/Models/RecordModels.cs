/*
 * Generic record requests are addressed by an entity name string. They list records with filters
 * and select settings, get one record by id, save a dictionary of JSON field values with an
 * optional id, and delete records by a list of ids. IdModel and IdsModel serve calls that need
 * nothing but identifiers.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce.Models;

public class RecordFilter
{
    public string Name { get; set; } = "";
    public string Condition { get; set; }
    /// <summary>
    /// Value is a nullable JsonElement, so a filter's operand can be any JSON kind, such as a
    /// string, number, array or object, or it can be absent.
    /// </summary>
    public JsonElement? Value { get; set; }
}

public class ListRecordsModel
{
    public string Entity { get; set; } = "";
    public List<RecordFilter> Filters { get; set; }
    public SelectSettings SelectSettings { get; set; }
}

public class GetRecordModel
{
    public string Entity { get; set; } = "";
    public Guid Id { get; set; }
}

public class SaveRecordModel
{
    public string Entity { get; set; } = "";
    public Guid? Id { get; set; }
    public Dictionary<string, JsonElement> Data { get; set; }
}

public class DeleteRecordsModel
{
    public string Entity { get; set; } = "";
    public List<Guid> Ids { get; set; }
}

public class IdModel
{
    public Guid Id { get; set; }
}

public class IdsModel
{
    public List<Guid> Ids { get; set; }
}
