/*
 * Supplies the database provider's action identifiers as string fields on DatabaseProviderActions,
 * reached through a Database() extension on ProviderActions. Each value is
 * "OBROVIK_PROVIDER_DATABASE_ACTION_" followed by the field name in upper snake case. The
 * extension returns a new instance on every call.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Abstractions.Providers.Database;

/// <summary>
/// The fields are public, mutable instance strings, not const or readonly. A reassignment therefore
/// changes only the instance it was made on.
/// </summary>
public class DatabaseProviderActions
{
	/// <summary>
	/// Values are string literals, not taken from field names at run time. Renaming a field leaves
	/// its identifier text unchanged unless the literal is edited too.
	/// </summary>
	public string CreateSchema = "OBROVIK_PROVIDER_DATABASE_ACTION_CREATE_SCHEMA";
	public string CreateCollections = "OBROVIK_PROVIDER_DATABASE_ACTION_CREATE_COLLECTIONS";
	public string InsertRecords = "OBROVIK_PROVIDER_DATABASE_ACTION_INSERT_RECORDS";
	/// <summary>
	/// InsertRecord and InsertRecords differ only by a trailing S in both name and value, and
	/// InsertMultipleRecords is a third, separate identifier.
	/// </summary>
	public string InsertRecord = "OBROVIK_PROVIDER_DATABASE_ACTION_INSERT_RECORD";
	public string GetRecords = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_RECORDS";
	public string GetCollectionAttributes = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_COLLECTION_ATTRIBUTES";
	public string GetCollectionsList = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_COLLECTIONS_LIST";
	public string GetUserClassification = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_USER_CLASSIFICATION";
	public string AddAttribute = "OBROVIK_PROVIDER_DATABASE_ACTION_ADD_ATTRIBUTE";
	public string GetUserRecords = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_USER_RECORDS";
	public string GetUserRecordById = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_USER_RECORD_BY_ID";
	public string SetCollectionUserAccess = "OBROVIK_PROVIDER_DATABASE_ACTION_SET_COLLECTION_USER_ACCESS";
	public string CreateCollectionUsingDefinitionFileObject = "OBROVIK_PROVIDER_DATABASE_ACTION_CREATE_COLLECTION_USING_DEFINITION_FILE_OBJECT";
	public string CreateCollectionUsingDefinitionFile = "OBROVIK_PROVIDER_DATABASE_ACTION_CREATE_COLLECTION_USING_DEFINITION_FILE";
	public string DeleteAttribute = "OBROVIK_PROVIDER_DATABASE_ACTION_DELETE_ATTRIBUTE";
	public string DeleteCollection = "OBROVIK_PROVIDER_DATABASE_ACTION_DELETE_COLLECTION";
	public string UpdateRecordById = "OBROVIK_PROVIDER_DATABASE_ACTION_UPDATE_RECORD_BY_ID";
	public string GetCollectionDefinition = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_COLLECTION_DEFINITION";
	/// <summary>
	/// CreateCollection, CreateCollections and the two definition-file variants are four distinct
	/// identifiers, so each one must be matched separately.
	/// </summary>
	public string CreateCollection = "OBROVIK_PROVIDER_DATABASE_ACTION_CREATE_COLLECTION";
	public string ApplySettings = "OBROVIK_PROVIDER_DATABASE_ACTION_APPLY_SETTINGS";
	public string DeleteRecordById = "OBROVIK_PROVIDER_DATABASE_ACTION_DELETE_RECORD_BY_ID";
	public string GetRecordById = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_RECORD_BY_ID";
	public string DeleteRecordsByConditions = "OBROVIK_PROVIDER_DATABASE_ACTION_DELETE_RECORDS_BY_CONDITIONS";
	public string GetCountByConditions = "OBROVIK_PROVIDER_DATABASE_ACTION_GET_COUNT_BY_CONDITIONS";
	public string UpdateRecordsByConditions = "OBROVIK_PROVIDER_DATABASE_ACTION_UPDATE_RECORDS_BY_CONDITIONS";
	public string DeleteRecordsByIds = "OBROVIK_PROVIDER_DATABASE_ACTION_DELETE_RECORDS_BY_IDS";
	public string InsertMultipleRecords = "OBROVIK_PROVIDER_DATABASE_ACTION_INSERT_MULTIPLE_RECORDS";
	public string InsertCollectionInformation = "OBROVIK_PROVIDER_DATABASE_ACTION_INSERT_COLLECTION_INFORMATION";
	public string DeleteCollectionInformation = "OBROVIK_PROVIDER_DATABASE_ACTION_DELETE_COLLECTION_INFORMATION";
	public string ListBindings = "OBROVIK_PROVIDER_DATABASE_ACTION_LIST_BINDINGS";
	public string CreateBinding = "OBROVIK_PROVIDER_DATABASE_ACTION_CREATE_BINDING";
	public string DeleteBinding = "OBROVIK_PROVIDER_DATABASE_ACTION_DELETE_BINDING";
}

public static class DatabaseProviderActionsExtension
{
    /// <summary>
    /// Extension entry point, so code holding a ProviderActions value can write
    /// .Database().GetRecords. The receiver type is written fully qualified.
    /// </summary>
    public static DatabaseProviderActions Database(this TalteRex.Abstractions.Core.ProviderActions ev)
    {
        // Returns a new instance per call, so a change made to a field on one returned object does
        // not reach later calls.
        return new DatabaseProviderActions();
    }
}
