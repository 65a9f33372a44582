/*
 * Defines the fixed set of success results that database operations report, each a SuccessCode
 * with a code, a message key and the type "Database". DatabaseSuccessCodes holds them as instance
 * fields, and the Database extension on SuccessCodes is how callers reach them, as in
 * sc.Database().RECORDS_INSERTED. Every call to that extension builds a new holder, so the codes
 * need no shared state or setup.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Database;

/// <summary>
/// Each field is initialised when an instance is constructed, so every DatabaseSuccessCodes object
/// carries its own SuccessCode objects, and readonly only stops the field from being pointed at
/// another object.
/// </summary>
public class DatabaseSuccessCodes
{
    /// <summary>
    /// The same shape holds throughout: Message is the Code string with OBROVIK_PROVIDER_DATABASE_ in
    /// front of it, and Type is always "Database".
    /// </summary>
    public readonly SuccessCode FOREIGN_KEYS_RETERIVED = new() { Code = "FOREIGN_KEYS_RETERIVED", Message = "OBROVIK_PROVIDER_DATABASE_FOREIGN_KEYS_RETERIVED", Type = "Database" };
    public readonly SuccessCode ATTRIBUTE_ADDED = new() { Code = "ATTRIBUTES_ADDED", Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTES_ADDED", Type = "Database" };
    public readonly SuccessCode ATTRIBUTES_RETERIVED = new() { Code = "COLLECTION_ATTRIBUTE_RETERIVED", Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_ATTRIBUTE_RETERIVED", Type = "Database" };
    /// <summary>
    /// The record-level codes (inserted, fetched, count fetched, deleted, updated) sit beside the
    /// schema and collection codes, so one holder covers both data and structure operations.
    /// </summary>
    public readonly SuccessCode RECORDS_INSERTED = new() { Code = "RECORDS_INSERTED", Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_INSERTED", Type = "Database" };
    public readonly SuccessCode RECORDS_FETCHED = new() { Code = "RECORDS_FETCHED", Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_FETCHED", Type = "Database" };
    public readonly SuccessCode RECORDS_COUNT_FETCHED = new() { Code = "RECORDS_COUNT_FETCHED", Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_COUNT_FETCHED", Type = "Database" };
    public readonly SuccessCode COLLECTION_LIST_RETERIVED = new() { Code = "COLLECTION_LIST_RETERIVED", Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_LIST_RETERIVED", Type = "Database" };
    /// <summary>
    /// Disabling and enabling insertion triggers have separate codes, so each step of a bulk load
    /// that switches triggers off and back on can be reported on its own.
    /// </summary>
    public readonly SuccessCode DISABLE_INSERTION_TRIGGERS = new() { Code = "DISABLE_INSERTION_TRIGGERS", Message = "OBROVIK_PROVIDER_DATABASE_DISABLE_INSERTION_TRIGGERS", Type = "Database" };
    public readonly SuccessCode ENABLE_INSERTION_TRIGGERS = new() { Code = "ENABLE_INSERTION_TRIGGERS", Message = "OBROVIK_PROVIDER_DATABASE_ENABLE_INSERTION_TRIGGERS", Type = "Database" };
    public readonly SuccessCode SEQUENCE_VALUE_SET = new() { Code = "SEQUENCE_VALUE_SET", Message = "OBROVIK_PROVIDER_DATABASE_SEQUENCE_VALUE_SET", Type = "Database" };
    /// <summary>
    /// Schema, collection, index and attribute creation and deletion each get their own code, so a
    /// caller can tell which structural step succeeded.
    /// </summary>
    public readonly SuccessCode SCHEMA_CREATED = new() { Code = "SCHEMA_CREATED", Message = "OBROVIK_PROVIDER_DATABASE_SCHEMA_CREATED", Type = "Database" };
    public readonly SuccessCode SCHEMA_LOADED = new() { Code = "SCHEMA_LOADED", Message = "OBROVIK_PROVIDER_DATABASE_SCHEMA_LOADED", Type = "Database" };
    public readonly SuccessCode COLLECTION_CREATED = new() { Code = "COLLECTION_CREATED", Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_CREATED", Type = "Database" };
    public readonly SuccessCode INDEXES_CREATED = new() { Code = "INDEXES_CREATED", Message = "OBROVIK_PROVIDER_DATABASE_INDEXES_CREATED", Type = "Database" };
    public readonly SuccessCode SCHEMA_DELETED = new() { Code = "SCHEMA_DELETED", Message = "OBROVIK_PROVIDER_DATABASE_SCHEMA_DELETED", Type = "Database" };
    public readonly SuccessCode COLLECTION_DELETED = new() { Code = "COLLECTION_DELETED", Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_DELETED", Type = "Database" };
    public readonly SuccessCode ATTRIBUTE_DELETED = new() { Code = "ATTRIBUTE_DELETED", Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_DELETED", Type = "Database" };
    public readonly SuccessCode RECORDS_DELETED = new() { Code = "RECORDS_DELETED", Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_DELETED", Type = "Database" };
    public readonly SuccessCode RECORDS_UPDATED = new() { Code = "RECORDS_UPDATED", Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_UPDATED", Type = "Database" };
    /// <summary>
    /// The audit attribute code has its own entry beside the other retrieval codes.
    /// </summary>
    public readonly SuccessCode AUDIT_ATTRIBUTES_FECTHED = new() { Code = "AUDIT_ATTRIBUTES_FECTHED", Message = "OBROVIK_PROVIDER_DATABASE_AUDIT_ATTRIBUTES_FECTHED", Type = "Database" };
    public readonly SuccessCode OBROVIK_IS_INITIALIZED = new() { Code = "OBROVIK_IS_INITIALIZED", Message = "OBROVIK_PROVIDER_DATABASE_OBROVIK_IS_INITIALIZED", Type = "Database" };
    public readonly SuccessCode USER_CLASSIFICATION_LOADED = new() { Code = "USER_CLASSIFICATION_LOADED", Message = "OBROVIK_PROVIDER_DATABASE_USER_CLASSIFICATION_LOADED", Type = "Database" };
    public readonly SuccessCode COLLECTION_DEFINITION_RETRIEVED = new() { Code = "COLLECTION_DEFINITION_RETRIEVED", Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_DEFINITION_RETRIEVED", Type = "Database" };
    public readonly SuccessCode DATA_LOADED = new() { Code = "DATA_LOADED", Message = "OBROVIK_PROVIDER_DATABASE_DATA_LOADED", Type = "Database" };
    /// <summary>
    /// The binding codes cover loading, creating and deleting bindings.
    /// </summary>
    public readonly SuccessCode BINDINGS_LOADED = new() { Code = "BINDINGS_LOADED", Message = "OBROVIK_PROVIDER_DATABASE_BINDINGS_LOADED", Type = "Database" };
    public readonly SuccessCode BINDING_CREATED = new() { Code = "BINDING_CREATED", Message = "OBROVIK_PROVIDER_DATABASE_BINDING_CREATED", Type = "Database" };
    public readonly SuccessCode BINDING_DELETED = new() { Code = "BINDING_DELETED", Message = "OBROVIK_PROVIDER_DATABASE_BINDING_DELETED", Type = "Database" };
}

/// <summary>
/// Hangs the database codes off SuccessCodes, so provider code reaches them through the shared
/// success-code entry point.
/// </summary>
public static class DatabaseSuccessCodeExtension
{
    /// <summary>
    /// Returns a newly constructed holder on every call and reads nothing from the receiver, so
    /// calling it repeatedly is harmless.
    /// </summary>
    public static DatabaseSuccessCodes Database(this SuccessCodes sc) => new();
}
