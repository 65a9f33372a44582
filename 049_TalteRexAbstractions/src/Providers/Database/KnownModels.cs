/*
 * Request and result models exchanged with the database plugin: attribute definitions, collection
 * create and delete requests, record insert, get, count, update and delete requests, binding
 * records, foreign key info and query builder output. Models that implement
 * IDatabaseConnectionBindingRequest carry optional Connection and Binding names next to the
 * collection they target. Most are plain property bags that the caller fills in;
 * DatabaseBindingRecord alone builds itself, from a loosely typed dictionary row. Non-nullable
 * properties initialized to null! stay null until set, so serializers or callers must supply them.
 */
using System.Text.Json.Serialization;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Providers.Database;

// ===== Database plugin request models =====

public class AddAttributeModel { public string? Collection { get; set; } public AttributeInfo AttributeInfo { get; set; } = null!; }
public class ApplySettingsModel { public APIResult? Result { get; set; } public SelectSettings? SelectSettings { get; set; } }
public class AttributeInfo
{
    public string Name { get; set; } = null!;
    /// <summary>
    /// The enum is written and read as its member name instead of its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AttributeDataType Datatype { get; set; }
    public bool IsRequired { get; set; }
    public bool IsUnique { get; set; }
    public bool IsForeignKey { get; set; }
    public string? ForeignCollection { get; set; }
    public string? ForeignName { get; set; }
    public object? DefaultValue { get; set; }
}
public class CreateBindingModel { public string Name { get; set; } = ""; public string? ConnectionName { get; set; } }
/// <summary>
/// UserId is a plain Guid, so an unset value is Guid.Empty.
/// </summary>
public class CreateCollectionModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string? Collection { get; set; }
    public string? Tags { get; set; }
    public Guid UserId { get; set; }
    public List<AttributeInfo>? Attributes { get; set; }
    public bool UsingDefaultAttributes { get; set; }
    public string? Binding { get; set; }
    public string? Connection { get; set; }
}
public class CreateCollectionUsingDefinitionFileModel { public CreateCollectionUsingDefinitionFileRequest? Request { get; set; } public Guid UserId { get; set; } }
public class CreateCollectionUsingDefinitionFileObjectModel { public CollectionDefinition CollectionDefinition { get; set; } = new(); }
public class CreateCollectionUsingDefinitionFileRequest
{
    public IFormFile? FormFile { get; set; }
    public string? Tags { get; set; }
    public CreateCollectionUsingDefinitionFileRequest() { FormFile = null; Tags = null; }
}
/// <summary>
/// Ties a name to a connection and a schema; ConnectionName falls back to platform both here and in
/// FromDictionary.
/// </summary>
public class DatabaseBindingRecord
{
    public string Name { get; set; } = "";
    public string ConnectionName { get; set; } = "platform";
    public string SchemaName { get; set; } = "";
    public bool IsSystem { get; set; }

    /// <summary>
    /// Reads each key through av, which turns any present value into its ToString text; a missing
    /// key or a null value gives null and the initializer then applies the same defaults as the
    /// properties, so an empty dictionary yields an empty Name, ConnectionName platform, an empty
    /// SchemaName and IsSystem false.
    /// </summary>
    public static DatabaseBindingRecord FromDictionary(Dictionary<string, object?> d)
    {
        // IsSystem accepts the text true in any case, or 1: a boxed bool true prints True and
        // matches, an int 1 prints 1 and matches, while yes or 2 give false.
        return new()
        {
            Name           = av("Name") ?? "",
            ConnectionName = av("ConnectionName") ?? "platform",
            SchemaName     = av("SchemaName") ?? "",
            IsSystem       = string.Equals(av("IsSystem"), "true", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(av("IsSystem"), "1",    StringComparison.OrdinalIgnoreCase),
        };
        // A local function may follow the return statement because it is in scope throughout its
        // enclosing block.
        string? av(string k) => d.TryGetValue(k, out var v) ? v?.ToString() : null;
    }
}
/// <summary>
/// Both sides of a foreign key, each as a collection plus an attribute, and its connection name;
/// every part is optional.
/// </summary>
public class DatabaseForeignKeyInfo
{
    public string? ParentCollection { get; set; }
    public string? ParentAttribute  { get; set; }
    public string? ChildCollection  { get; set; }
    public string? ChildAttribute   { get; set; }
    public string? ConnectionName   { get; set; }
}
/// <summary>
/// The only constructor requires Key, so every parameter has a name; Value may be null.
/// </summary>
public class DatabaseParameter
{
    public string Key { get; set; }
    public object? Value { get; set; }

    public DatabaseParameter(string key, object? value) { Key = key; Value = value; }
}
/// <summary>
/// One step of a bulk collection creation: an Order, a Name and a DefinitionFile string.
/// </summary>
public class CreateBulkCollectionsActionModel
{
    [JsonPropertyName("Order")] public int Order { get; set; }
    [JsonPropertyName("Name")] public string Name { get; set; } = null!;
    [JsonPropertyName("DefinitionFile")] public string DefinitionFile { get; set; } = null!;
}
/// <summary>
/// Output of a query builder: the script text, its named parameters and attribute definitions.
/// </summary>
public class DatabaseQueryBuilderOutput
{
    public string Script { get; set; }
    public Dictionary<string, object>? Parameters { get; set; }
    /// <summary>
    /// Neither constructor sets ApplyAppRole, so it stays true unless a caller turns it off after
    /// construction.
    /// </summary>
    public bool ApplyAppRole { get; set; } = true;
    public List<AttributeInfo>? AttributesDefinitions { get; set; }

    public DatabaseQueryBuilderOutput() {}
    /// <summary>
    /// Parameters and attribute definitions default to null, leaving the script with no bound
    /// values or attribute metadata.
    /// </summary>
    public DatabaseQueryBuilderOutput(string script, Dictionary<string, object>? parameters = null, List<AttributeInfo>? attributesDefinitions = null)
    { Script = script; Parameters = parameters; AttributesDefinitions = attributesDefinitions; }
}
/// <summary>
/// One filter condition: attribute Name, Value, comparison Condition, and CaseSensitive, which is
/// false unless set.
/// </summary>
public class DatabaseQuerySearchItem { public string Name { get; set; } = null!; public object? Value { get; set; } public AttributeCondition Condition { get; set; } public bool CaseSensitive { get; set; } }
public class DeleteAttributeModel { public string Collection { get; set; } = null!; public string Attribute { get; set; } = null!; }
public class DeleteBindingModel { public string Name { get; set; } = ""; }
public class DeleteCollectionInformationModel { public string CollectionName { get; set; } = ""; public string Code { get; set; } = ""; }
public class DeleteCollectionModel { public string? Collection { get; set; } }
/// <summary>
/// Deletes one record by its Guid Id; Id is Guid.Empty when not supplied.
/// </summary>
public class DeleteRecordByIdModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest { public string Collection { get; set; } = null!; public Guid Id { get; set; } public string? Connection { get; set; } public string? Binding { get; set; } }
public class DeleteRecordsByConditionsModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string Collection { get; set; } = null!;
    public List<DatabaseQuerySearchItem> Parameters { get; set; } = null!;
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
public class DeleteRecordsByIdsModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string Collection { get; set; } = null!;
    public List<Guid> Ids { get; set; } = null!;
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
public class GetCollectionAttributesModel { public string Collection { get; set; } = null!; }
public class GetCollectionDefinitionModel { public string Collection { get; set; } = null!; }
/// <summary>
/// Requests the collection list; besides connection and binding it can carry the current
/// HttpContext.
/// </summary>
public class GetCollectionsListModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public HttpContext? HttpContext { get; set; }
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
public class GetCountByConditionsModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string Collection { get; set; } = null!;
    public SelectSettings? SelectSettings { get; set; }
    public List<DatabaseQuerySearchItem>? Parameters { get; set; }
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
public class GetRecordByIdModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest { public string Collection { get; set; } = null!; public Guid Id { get; set; } public string? Connection { get; set; } public string? Binding { get; set; } }
public class GetRecordsModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string Collection { get; set; } = null!;
    public List<DatabaseQuerySearchItem>? Parameters { get; set; }
    public SelectSettings? SelectSettings { get; set; }
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
public class InsertCollectionInformationModel { public CollectionDefinition CollectionDefinition { get; set; } = new(); }
/// <summary>
/// UserId here is a non-nullable Guid, so an unset value arrives as Guid.Empty, whereas an unset
/// UserId on InsertRecordModel is null.
/// </summary>
public class InsertMutipleRecordsModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string Collection { get; set; } = null!;
    public List<Dictionary<string, object?>> Data { get; set; } = null!;
    public Guid UserId { get; set; }
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
public class InsertRecordModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string Collection { get; set; } = null!;
    public Dictionary<string, object?> Data { get; set; } = null!;
    public Guid? UserId { get; set; }
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
/// <summary>
/// UserAccess defaults to the string None and Collection to an empty string, so an unfilled request
/// still holds non-null values.
/// </summary>
public class SetCollectionUserAccessModel { public string Collection { get; set; } = string.Empty; public string UserAccess { get; set; } = "None"; }
public class UpdateRecordByIdModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string Collection { get; set; } = null!;
    public Guid Id { get; set; }
    public Dictionary<string, object?> Data { get; set; } = null!;
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
public class UpdateRecordsByConditionsModel : TalteRex.Abstractions.Providers.Database.IDatabaseConnectionBindingRequest
{
    public string Collection { get; set; } = null!;
    public Dictionary<string, object?> Data { get; set; } = null!;
    public List<DatabaseQuerySearchItem> Parameters { get; set; } = null!;
    public string? Connection { get; set; }
    public string? Binding { get; set; }
}
/// <summary>
/// Data has no initializer, so it is null until set even though its type is non-nullable.
/// </summary>
public class UpdateRequest { public Dictionary<string, object?> Data { get; set; } public List<DatabaseQuerySearchItem>? Parameters { get; set; } }
