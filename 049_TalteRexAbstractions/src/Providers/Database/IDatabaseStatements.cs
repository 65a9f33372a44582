/*
 * Declares the contract every database provider implements: schema, extension and trigger control,
 * collection and attribute definition, index creation, foreign key listing, and record insert,
 * select, count, update and delete. Each member is asynchronous and, apart from RunQuery, reports
 * its outcome as an APIResult. Record operations address a collection by schema plus collection
 * name and filter with lists of DatabaseQuerySearchItem conditions. The members with bodies are
 * default interface methods, so a provider compiles without them, and callers must check the
 * returned result before relying on isolation or audit foreign keys.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Database;

/// <summary>
/// SQL/schema operations exposed by a database provider.
/// </summary>
public interface IDatabaseStatements
{
    Task<APIResult> EnableInsertionTriggers(string schema);
    Task<APIResult> DisableInsertionTriggers(string schema);
    Task<APIResult> SetSequenceToMaxIndex(string schema, string collection);

    Task<APIResult> GetCollectionsList(IEnumerable<string>? schemas = null);
    Task<APIResult> CreateSchema(string schema);
    Task<APIResult> CreateExtension(string extensionName, string schema);
    /// <summary>
    /// The contract fixes no default for removeDependants, so every caller chooses it explicitly
    /// and the provider receives it unchanged.
    /// </summary>
    Task<APIResult> DeleteSchema(string schema, bool removeDependants);
    Task<APIResult> SelectSchema(string schema);
    Task<APIResult> CreateCollection(string schema, string collection, List<AttributeInfo> attributes);
    Task<APIResult> CreateIndexes(string schema, string collection, List<CollectionIndex> indexes);
    Task<APIResult> DeleteCollection(string schema, string collection);
    Task<APIResult> GetForeignKeysList(string schema, string collection);
    Task<APIResult> AddAttribute(string schema, string collection, AttributeInfo attribute);
    Task<APIResult> DeleteAttribute(string schema, string collection, string attribute, bool removeDependants);
    Task<APIResult> GetCollectionAttributes(string schema, string collection);
    /// <summary>
    /// This is the only member that returns a bare object instead of an APIResult, so callers must
    /// inspect or cast what comes back.
    /// </summary>
    Task<object> RunQuery(DatabaseQuery query);

    Task<APIResult> InsertSingleRecord(string schema, string collection, Dictionary<string, object?> data, List<AttributeInfo>? attributes = null);
    Task<APIResult> InsertMultipleRecords(string schema, string collection, List<Dictionary<string, object?>> data);
    /// <summary>
    /// The parameter name starts with a capital letter, so callers passing it as a named argument
    /// must write AddForeignCollections exactly.
    /// </summary>
    Task<APIResult> GetMultipleRecords(string schema, string collection, List<AddForeignCollections>? AddForeignCollections = null);
    Task<APIResult> GetMultipleRecordsByConditions(string schema, string collection, List<DatabaseQuerySearchItem> conditions, List<AddForeignCollections>? AddForeignCollections = null);
    Task<APIResult> SelectRecordsCountByConditions(string schema, string collection, List<DatabaseQuerySearchItem> conditions);
    Task<APIResult> UpdateMultipleRecords(string schema, string collection, Dictionary<string, object?> data, List<DatabaseQuerySearchItem> conditions);
    Task<APIResult> DeleteMultipleRecords(string schema, string collection, List<DatabaseQuerySearchItem> conditions);
    /// <summary>
    /// Selects rows by a list of Guid ids instead of search conditions.
    /// </summary>
    Task<APIResult> DeleteMultipleRecordsByIds(string schema, string collection, List<Guid> ids);

    // Optional features: providers that do not override these return a generic error result.
    Task<APIResult> EnableOrganizationIsolation(string schema, string collection) =>
        Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("This database plugin does not support organization isolation"));

    Task<APIResult> DisableOrganizationIsolation(string schema, string collection) =>
        Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("This database plugin does not support organization isolation"));

    Task<APIResult> GetOrganizationIsolation(string schema, string collection) =>
        Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("This database plugin does not support organization isolation"));

    Task<APIResult> GetIsolationOverview(IEnumerable<string> schemas) =>
        Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("This database plugin does not support organization isolation"));

    /// <summary>
    /// The default body ignores checkOnly and returns the same error whether it is true or false.
    /// </summary>
    Task<APIResult> EnsureAuditForeignKeys(IEnumerable<string> schemas, bool checkOnly = false) =>
        Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("This database plugin does not support audit foreign keys"));
}
