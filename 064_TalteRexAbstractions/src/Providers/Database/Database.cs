/*
 * Declares the database contracts in layers. IDatabaseProvider takes mostly untyped object
 * arguments and answers with APIResult. IDatabaseStatements addresses work by explicit schema and
 * collection names. IQueryBuilder turns a QueryDesigner into a DatabaseQueryBuilderOutput, and
 * IQueryExecutor runs such an output through its Connection. IDatabaseProviderPlugin bundles one
 * builder, executor, statements set, constants object and helper. Its BuildAndQuery methods take
 * the designer the builder takes and return the same result types the executor returns. Failures
 * are classified as ErrorCode values by IDatabaseErrorHandler, which the executor holds as a
 * settable property.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;
namespace TalteRex.Abstractions.Providers.Database;

/// <summary>
/// Every member returns APIResult, and most take an untyped object. The typed exceptions are
/// GetCollectionAttributes, CheckAttributeInfo, GetUserCollections, PerformPostCreateCollection,
/// GetRecords, InsertRecords and ApplyConditions.
/// </summary>
public interface IDatabaseProvider
{
    /// <summary>
    /// GetDefaultAttributes, ApplySettings and ApplyConditions are synchronous, unlike the other
    /// members.
    /// </summary>
    APIResult GetDefaultAttributes();
    Task<APIResult> GetCollectionAttributes(GetCollectionAttributesModel obj);
    Task<APIResult> AddAttribute(object obj);
    Task<APIResult> CheckAttributeInfo(AttributeInfo attributeInfo);
    Task<APIResult> DeleteAttribute(object obj);
    Task<APIResult> CreateCollection(object obj);
    Task<APIResult> GetCollectionsList(object obj);
    /// <summary>
    /// GetUserCollections is the only member here that receives the HttpContext directly, alongside
    /// the list of collection names.
    /// </summary>
    Task<APIResult> GetUserCollections(List<string> collections, HttpContext context);
    Task<APIResult> DeleteCollection(object obj);
    Task<APIResult> GetCollectionDefinition(object obj);
    Task<APIResult> CreateCollectionUsingDefinitionFile(object obj);
    /// <summary>
    /// Receives a typed CollectionDefinition and a user Guid rather than an untyped object.
    /// </summary>
    Task<APIResult> PerformPostCreateCollection(CollectionDefinition collectionDefinition, Guid userId);
    Task<APIResult> GetRecordById(object obj);
    Task<APIResult> GetRecords(GetRecordsModel obj);
    APIResult ApplySettings(object obj);
    Task<APIResult> InsertRecord(object obj);
    /// <summary>
    /// Each row is a dictionary from column name to value, and the collection is named by a plain
    /// string.
    /// </summary>
    Task<APIResult> InsertRecords(string collection, List<Dictionary<string, object>> data);
    Task<APIResult> InsertMultipleRecords(object obj);
    Task<APIResult> DeleteRecordById(object obj);
    Task<APIResult> DeleteRecordsByConditions(object obj);
    Task<APIResult> DeleteRecordsByIds(object obj);
    Task<APIResult> UpdateRecordById(object obj);
    Task<APIResult> UpdateRecordsByConditions(object obj);
    /// <summary>
    /// ApplyConditions takes an existing APIResult together with a list of DatabaseQuerySearchItem
    /// and returns an APIResult.
    /// </summary>
    APIResult ApplyConditions(APIResult result, List<DatabaseQuerySearchItem> parameters);
    Task<APIResult> GetCountByConditions(object obj);

}

#if false // repeat: the build takes IDatabaseStatements from 049_TalteRexAbstractions/src/Providers/Database/IDatabaseStatements.cs
/// <summary>
/// Almost every operation names its schema explicitly and most also name a collection.
/// GetCollectionsList is the exception: its schema set is nullable and defaults to null.
/// </summary>
public interface IDatabaseStatements
{
    public Task<APIResult> EnableInsertionTriggers(string schema);
    public Task<APIResult> DisableInsertionTriggers(string schema);
    public Task<APIResult> SetSequenceToMaxIndex(string schema, string collection);
    public Task<APIResult> GetCollectionsList(IEnumerable<string>? schemas = null);
    public Task<APIResult> CreateSchema(string schema);
    public Task<APIResult> CreateExtension(string extensionName, string schema);
    /// <summary>
    /// removeDependants has no default here or on DeleteAttribute, so every caller must choose it
    /// explicitly.
    /// </summary>
    public Task<APIResult> DeleteSchema(string schema, bool removeDependants);
    public Task<APIResult> SelectSchema(string schema);
    public Task<APIResult> CreateCollection(string schema, string collection, List<AttributeInfo> attributes);
    public Task<APIResult> CreateIndexes(string schema, string collection, List<CollectionIndex> indexes);
    public Task<APIResult> DeleteCollection(string schema, string collection);
    public Task<APIResult> GetForeignKeysList(string schema, string collection);
    public Task<APIResult> AddAttribute(string schema, string collection, AttributeInfo attribute);
    public Task<APIResult> DeleteAttribute(string schema, string collection, string attribute, bool removeDependants);
    public Task<APIResult> GetCollectionAttributes(string schema, string collection);
    /// <summary>
    /// RunQuery is the only member returning Task of object instead of APIResult.
    /// </summary>
    public Task<object> RunQuery(DatabaseQuery query);
    /// <summary>
    /// attributes defaults to null, so a caller may insert a record without supplying the
    /// collection's AttributeInfo list.
    /// </summary>
    public Task<APIResult> InsertSingleRecord(string schema, string collection, Dictionary<string, object> data, List<AttributeInfo>? attributes = null);
    public Task<APIResult> InsertMultipleRecords(string schema, string collection, List<Dictionary<string, object>> data);
    /// <summary>
    /// The AddForeignCollections list is optional on both record reads. Conditions are the same
    /// DatabaseQuerySearchItem list used by the count, update and delete methods.
    /// </summary>
    public Task<APIResult> GetMultipleRecords(string schema, string collection, List<AddForeignCollections>? AddForeignCollections = null);
    public Task<APIResult> GetMultipleRecordsByConditions(string schema, string collection, List<DatabaseQuerySearchItem> conditions, List<AddForeignCollections>? AddForeignCollections = null);
    public Task<APIResult> SelectRecordsCountByConditions(string schema, string collection, List<DatabaseQuerySearchItem> conditions);
    public Task<APIResult> UpdateMultipleRecords(string schema, string collection, Dictionary<string, object> data, List<DatabaseQuerySearchItem> conditions);
    public Task<APIResult> DeleteMultipleRecords(string schema, string collection, List<DatabaseQuerySearchItem> conditions);
    /// <summary>
    /// Deletion by ids takes a Guid list instead of search items.
    /// </summary>
    public Task<APIResult> DeleteMultipleRecordsByIds(string schema, string collection, List<Guid> ids);
}
#endif

/// <summary>
/// Maps either a raw error message or a TalteRexException to an ErrorCode, so a failure
/// can be classified from either form.
/// </summary>
public interface IDatabaseErrorHandler
{
    public ErrorCode GetErrorCode(string errorMessage);
    public ErrorCode GetErrorCode(TalteRexException errorException);
}

/// <summary>
/// Each Build method maps a QueryDesigner to a DatabaseQueryBuilderOutput. level defaults to 0
/// everywhere and is the same int that GetTabsByLevel turns into a string.
/// </summary>
public interface IQueryBuilder
{
    string GetTabsByLevel(int level);
    DatabaseQueryBuilderOutput BuildDisableInsertionTriggers(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildEnableInsertionTriggers(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildSetSequenceToMaxIndex(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildCreateSchema(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildDeleteSchema(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildSelectSchema(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildCreateCollection(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildDeleteCollection(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildGetForeignKeysList(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildAddAttribute(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildDeleteAttribute(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildGetCollectionAttributes(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildInsertSingleRecord(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildInsertMultipleRecords(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildGetMultipleRecords(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildSelectRecordsCount(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildUpdateMultipleRecords(QueryDesigner designer, int level = 0);
    DatabaseQueryBuilderOutput BuildDeleteMultipleRecords(QueryDesigner designer, int level = 0);
    /// <summary>
    /// This is the only builder that takes input beyond the designer and level, namely the Guid
    /// list.
    /// </summary>
    DatabaseQueryBuilderOutput BuildDeleteMultipleRecordsByIds(QueryDesigner designer, List<Guid> ids, int level = 0);
    DatabaseQueryBuilderOutput Build(QueryDesigner designer, int level = 0);
}

/// <summary>
/// Connection and ErrorHandler are settable, so an executor's connection and error handler can be
/// replaced after construction.
/// </summary>
public interface IQueryExecutor
{
    public IDatabaseConnection Connection { get; set; }
    public IDatabaseErrorHandler ErrorHandler { get; set; }
    /// <summary>
    /// The query methods differ only in how rows come back: as T, bool, column dictionaries,
    /// instances of a runtime Type, or dynamic objects. ExecuteAsync returns a single bool.
    /// </summary>
    public Task<IEnumerable<T>> QueryAsync<T>(DatabaseQueryBuilderOutput queryBuilderOutput);
    public Task<IEnumerable<bool>> QueryBoolAsync(DatabaseQueryBuilderOutput queryBuilderOutput);
    public Task<IEnumerable<Dictionary<string, object>>> QueryDictionaryAsync(DatabaseQueryBuilderOutput queryBuilderOutput);
    public Task<IEnumerable<object>> QueryModelAsync(Type type, DatabaseQueryBuilderOutput queryBuilderOutput);
    public Task<IEnumerable<object>> QueryDynamicAsync(DatabaseQueryBuilderOutput queryBuilderOutput);
    public Task<bool> ExecuteAsync(DatabaseQueryBuilderOutput queryBuilderOutput);
}

/// <summary>
/// The BuildAndQuery methods mirror the executor's query methods one to one, each taking a
/// QueryDesigner and level as IQueryBuilder does.
/// </summary>
public interface IDatabaseProviderPlugin
{
    IDatabaseConstants DatabaseConstants { get; }
    IDatabaseStatements DatabaseStatements { get; }
    IQueryBuilder QueryBuilder { get; }
    IQueryExecutor QueryExecutor { get; }
    IQueryHelper QueryHelper { get; }

    Task<IEnumerable<T>> BuildAndQueryAsync<T>(QueryDesigner designer, int level = 0);
    Task<IEnumerable<bool>> BuildAndQueryBoolAsync(QueryDesigner designer, int level = 0);
    Task<IEnumerable<Dictionary<string, object>>> BuildAndQueryDictionaryAsync(QueryDesigner designer, int level = 0);
    /// <summary>
    /// The designer comes before the Type here, whereas QueryModelAsync takes the Type first.
    /// </summary>
    Task<IEnumerable<object>> BuildAndQueryModelAsync(QueryDesigner designer, Type type, int level = 0);
    Task<IEnumerable<object>> BuildAndQueryDynamicAsync(QueryDesigner designer, int level = 0);
    Task<bool> BuildAndExecuteAsync(QueryDesigner designer, int level = 0);
}
