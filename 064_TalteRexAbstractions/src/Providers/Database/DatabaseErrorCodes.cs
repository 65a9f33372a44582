/*
 * Builds a catalogue of database-provider error descriptors and hands it out through an extension
 * method on ErrorCodes. DatabaseErrorCodes holds one readonly ErrorCode field per failure case.
 * Each field is filled by an object initializer that sets Code, Message,
 * AdditionalErrorInformation and Type. Every entry has Type "Database", a null
 * AdditionalErrorInformation, and a Message made of "OBROVIK_PROVIDER_DATABASE_" plus the field's
 * own name. The Code strings follow no single scheme, so treat them as opaque text, not numbers to
 * parse. DatabaseErrorCodesExtension.Database() builds a new catalogue on every call, so all field
 * initializers run again and no entry is shared between two calls.
 */
using System;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers;
using TalteRex.Abstractions.Providers.Database;


namespace TalteRex.Abstractions.Providers.Database
{

    #region DATABASE PROVIDER ERROR CODES =========================================================
        /// <summary>
        /// The class has no constructor logic; all of its state comes from field initializers, so
        /// `new DatabaseErrorCodes()` is the whole setup. The fields are instance fields, not
        /// static, so a caller needs an instance, usually from the Database() extension, before
        /// reading any code. Fields are not declared in code order: DB724 and DB725 sit between
        /// DB180 and DB190. Scan the whole class before you pick a number for a new entry.
        /// </summary>
        public class DatabaseErrorCodes 
        {
            /// <summary>
            /// Unlike every other entry, Code here is the field name itself, not a short prefixed
            /// code, so logic that parses Code by prefix or digits must handle this entry on its
            /// own. The Message is a string literal, not taken from the field name at run time, so
            /// renaming the field would leave the key unchanged. It is a separate entry from
            /// RECORDS_CREATION_FAILED (DB541), which has its own code and key.
            /// </summary>
            public readonly ErrorCode RECORD_INSERTION_FAILED = new ErrorCode{
                Code = "RECORD_INSERTION_FAILED", 
                Message = "OBROVIK_PROVIDER_DATABASE_RECORD_INSERTION_FAILED",
                AdditionalErrorInformation = null,
                Type="Database"
            };
                
			/// <summary>
			/// "EN002" is the only code with the EN prefix. The Message has the word DATABASE twice
			/// because it is the common prefix followed by this field's name, which itself begins
			/// with DATABASE.
			/// </summary>
			public readonly ErrorCode DATABASE_OBROVIK_CONFIGURATION_MISSING = new ErrorCode{
                Code = "EN002",
                Message = "OBROVIK_PROVIDER_DATABASE_DATABASE_OBROVIK_CONFIGURATION_MISSING",
                AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// Opens the DB001 to DB005 run, the lowest DB-numbered codes in the catalogue,
			/// covering authorization, connection and timeout entries.
			/// </summary>
			public readonly ErrorCode NOT_AUTHORIZED = new ErrorCode{
                Code = "DB001",
                Message = "OBROVIK_PROVIDER_DATABASE_NOT_AUTHORIZED", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// DB002 is separate from CONNECTION_ERROR (DB004), so a handler can branch on Code
			/// instead of matching Message text.
			/// </summary>
			public readonly ErrorCode NOT_CONNECTED = new ErrorCode{
                Code = "DB002",
                Message = "OBROVIK_PROVIDER_DATABASE_NOT_CONNECTED", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// DB003, separate from REQUEST_TIMEOUT (DB005). Comparing Code is how a handler tells
			/// these two timeout entries apart.
			/// </summary>
			public readonly ErrorCode CONNECTION_TIMEOUT = new ErrorCode{
                Code = "DB003",
                Message = "OBROVIK_PROVIDER_DATABASE_CONNECTION_TIMEOUT", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// DB004, the third of the three connection codes in this run, after NOT_CONNECTED
			/// (DB002) and CONNECTION_TIMEOUT (DB003).
			/// </summary>
			public readonly ErrorCode CONNECTION_ERROR = new ErrorCode{
                Code = "DB004",
                Message = "OBROVIK_PROVIDER_DATABASE_CONNECTION_ERROR", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// DB005 closes the opening run. The next code declared jumps to DB100, so DB006 to
			/// DB099 are not used anywhere in this class.
			/// </summary>
			public readonly ErrorCode REQUEST_TIMEOUT = new ErrorCode{
                Code = "DB005",
                Message = "OBROVIK_PROVIDER_DATABASE_REQUEST_TIMEOUT", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// DB100 is one of three separate "nothing returned" entries, along with
			/// NO_COLLECTIONS_FOUND (DB711) and NO_DATA_FOUND (DB712). A check for an empty outcome
			/// must name the exact entry it expects, because their codes and keys all differ.
			/// </summary>
			public readonly ErrorCode NO_RESULT = new ErrorCode{
                Code = "DB100",
                Message = "OBROVIK_PROVIDER_DATABASE_NO_RESULT", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// DB110, the only entry between DB100 and DB150.
			/// </summary>
			public readonly ErrorCode INVALID_COLLECTION_CONFIGURATION = new ErrorCode{
                Code = "DB110",
                Message = "OBROVIK_PROVIDER_DATABASE_INVALID_COLLECTION_CONFIGURATION", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// DB150. The next two entries, with their own summaries, take DB170 and DB180, leaving
			/// gaps of ten between these collection-level codes.
			/// </summary>
			public readonly ErrorCode FAILED_TO_GET_FOREIGN_KEYS = new ErrorCode{
                Code = "DB150",
                Message = "OBROVIK_PROVIDER_DATABASE_FAILED_TO_GET_FOREIGN_KEYS", AdditionalErrorInformation = null,Type="Database"};
            
            
            /// <summary>
            /// Collection deletion failed.
            /// </summary>
            public readonly ErrorCode COLLECTION_DELETION_FAILED = new ErrorCode{
                Code = "DB170",
                Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_DELETION_FAILED", AdditionalErrorInformation = null, Type="Database"};
            
            /// <summary>
            /// Cannot create collection.
            /// </summary>
            public readonly ErrorCode COLLECTION_CREATION_FAILED = new ErrorCode{
                Code = "DB180",
                Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_CREATION_FAILED", AdditionalErrorInformation = null, Type="Database"};
            

			/// <summary>
			/// DB724 and DB725 on the next line are the highest DB7xx codes in the catalogue, yet
			/// they are declared here between the DB180 and DB190 entries. A new DB7xx code would
			/// therefore start at DB726, not after the last field in the file.
			/// </summary>
			public readonly ErrorCode INDEX_CREATION_FAILED = new ErrorCode{Code = "DB724",Message = "OBROVIK_PROVIDER_DATABASE_INDEX_CREATION_FAILED", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// DB725, paired with INDEX_CREATION_FAILED (DB724) and written on a single line in the
			/// same form.
			/// </summary>
			public readonly ErrorCode INVALID_INDEX_DEFINITION = new ErrorCode{Code = "DB725",Message = "OBROVIK_PROVIDER_DATABASE_INVALID_INDEX_DEFINITION", AdditionalErrorInformation = null,Type="Database"};
            /// <summary>
            /// Schema deletion failed.
            /// </summary>
            public readonly ErrorCode SCHMEA_DELETION_FAILED = new ErrorCode{
                Code = "DB190",
                Message = "OBROVIK_PROVIDER_DATABASE_SCHMEA_DELETION_FAILED", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Schema creation failed.
            /// </summary>
            public readonly ErrorCode SCHMEA_CREATION_FAILED = new ErrorCode{
                Code = "DB200",
                Message = "OBROVIK_PROVIDER_DATABASE_SCHMEA_CREATION_FAILED", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// DB201 and DB202 follow straight on from SCHMEA_CREATION_FAILED (DB200). The key uses
            /// SCHEMA as written in this field's name.
            /// </summary>
            public readonly ErrorCode SCHEMA_MISSING = new ErrorCode{
                Code = "DB201",
                Message = "OBROVIK_PROVIDER_DATABASE_SCHEMA_MISSING", AdditionalErrorInformation = null,Type="Database"};
            /// <summary>
            /// DB202 is separate from COLLECTION_NOT_FOUND (DBC02) and
            /// COLLECTION_CANNOT_BE_NULL_OR_EMPTY (DBC01). Those use the DBC prefix and their own
            /// keys, so matching on one will not catch the other.
            /// </summary>
            public readonly ErrorCode COLLECTION_MISSING = new ErrorCode{
                Code = "DB202",
                Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_MISSING", AdditionalErrorInformation = null,Type="Database"};
			/// <summary>
			/// "42830" is made only of digits and has no DB prefix, unlike its neighbours. It is
			/// still a string, so comparisons must use the exact text "42830", not a numeric value.
			/// </summary>
			public readonly ErrorCode UNIQUE_FOREIGN_CONSTRAINT = new ErrorCode{
                Code = "42830",
                Message = "OBROVIK_PROVIDER_DATABASE_UNIQUE_FOREIGN_CONSTRAINT", AdditionalErrorInformation = null,Type="Database"};
            /// <summary>
            /// ATTRIBUTES_MISSING, ATTRIBUTE_CREATION_FAILED, ATTRIBUTE_DELETION_FAILED and
            /// FAILED_TO_GET_ATTRIBUTES all carry Code "DB210". Code alone cannot tell these four
            /// apart; a handler that needs the specific case has to compare Message, which differs
            /// for each of them.
            /// </summary>
            public readonly ErrorCode ATTRIBUTES_MISSING = new ErrorCode{
                Code = "DB210",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTES_MISSING", AdditionalErrorInformation = null,Type="Database"};
            /// <summary>
            /// Attribute creation failed.
            /// </summary>
            public readonly ErrorCode ATTRIBUTE_CREATION_FAILED = new ErrorCode{
                Code = "DB210",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_CREATION_FAILED", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Attribute deletion failed.
            /// </summary>
            public readonly ErrorCode ATTRIBUTE_DELETION_FAILED = new ErrorCode{
                Code = "DB210",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_DELETION_FAILED", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Failed to fetch attributes.
            /// </summary>
            public readonly ErrorCode FAILED_TO_GET_ATTRIBUTES = new ErrorCode{
                Code = "DB210",
                Message = "OBROVIK_PROVIDER_DATABASE_FAILED_TO_GET_ATTRIBUTES", AdditionalErrorInformation = null,Type="Database"};
            /// <summary>
            /// DB250 is the only code in the DB2xx range outside DB200 to DB210.
            /// </summary>
            public readonly ErrorCode QUERY_BUILDER_OUTPUT_NULL = new ErrorCode{
                Code = "DB250",
                Message = "OBROVIK_PROVIDER_DATABASE_QUERY_BUILDER_OUTPUT_NULL", AdditionalErrorInformation = null,Type="Database"};
            /// <summary>
            /// Disable insertion triggers failed.
            /// </summary>
            public readonly ErrorCode DISABLE_INSERTION_TRIGGERS_FAILED = new ErrorCode{
                Code = "DB310",
                Message = "OBROVIK_PROVIDER_DATABASE_DISABLE_INSERTION_TRIGGERS_FAILED", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Enable insertion triggers failed.
            /// </summary>
            public readonly ErrorCode ENABLE_INSERTION_TRIGGERS_FAILED = new ErrorCode{
                Code = "DB311",
                Message = "OBROVIK_PROVIDER_DATABASE_ENABLE_INSERTION_TRIGGERS_FAILED", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Failed to set sequence value.
            /// </summary>
            public readonly ErrorCode FAILED_TO_SET_SEQUENCE_VALUE = new ErrorCode{
                Code = "DB312",
                Message = "OBROVIK_PROVIDER_DATABASE_FAILED_TO_SET_SEQUENCE_VALUE", AdditionalErrorInformation = null,Type="Database"};

			/// <summary>
			/// DB313 continues the DB310 to DB312 run of trigger and sequence entries.
			/// ERROR_GETTING_COLLECTION_LIST (DB702) is a separate entry with another code and key,
			/// so a handler for either must name the one it expects.
			/// </summary>
			public readonly ErrorCode FAILED_TO_GET_COLLECTION_LIST = new ErrorCode{
                Code = "DB313",
                Message = "OBROVIK_PROVIDER_DATABASE_FAILED_TO_GET_COLLECTION_LIST", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Attribute value cannot be null.
            /// </summary>
            public readonly ErrorCode ATTRIBUTE_CANNOT_BE_NULL = new ErrorCode{
                Code = "DB530",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_CANNOT_BE_NULL", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Violates unique constraints.
            /// </summary>
           public readonly ErrorCode ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES = new ErrorCode{
                Code = "DB531",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Foreign key constraints cases errors.
            /// </summary>
            public readonly ErrorCode VIOLATES_FOREIGN_KEY_CONSTRAINTS = new ErrorCode{
                Code = "DB532",
                Message = "OBROVIK_PROVIDER_DATABASE_VIOLATES_FOREIGN_KEY_CONSTRAINTS", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// DB540 to DB543 form the record block, with one code each for fetching, creating,
            /// updating and deleting records, in that order.
            /// </summary>
            public readonly ErrorCode RECORDS_FETCHING_FAILED = new ErrorCode{
                Code = "DB540",
                Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_FETCHING_FAILED", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// DB541 is separate from RECORD_INSERTION_FAILED, whose Code is its own field name.
            /// Code-based handling for record creation has to list both if it should cover both.
            /// </summary>
            public readonly ErrorCode RECORDS_CREATION_FAILED = new ErrorCode{
                Code = "DB541",
                Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_CREATION_FAILED",AdditionalErrorInformation = null, Type="Database"};

            /// <summary>
            /// DB542. The key is the common prefix plus this field's name, character for character,
            /// so any translation table must use that exact text.
            /// </summary>
            public readonly ErrorCode RECORDS_UPDATION_FAILED = new ErrorCode{
                Code = "DB542",
                Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_UPDATION_FAILED", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// DB543 ends the record block. The entries after it switch to the DBP and DBC prefixes
            /// before returning to plain DB numbers at DB690.
            /// </summary>
            public readonly ErrorCode RECORDS_DELETION_FAILED = new ErrorCode{
                Code = "DB543",
                Message = "OBROVIK_PROVIDER_DATABASE_RECORDS_DELETION_FAILED", AdditionalErrorInformation = null,Type="Database"};

    

            /// <summary>
            /// Cannot delete the collection because it is referenced by another collection.
            /// </summary>
            public readonly ErrorCode CANNOT_DROP_COLLECTION_IN_USE = new ErrorCode{
                Code = "DBP01",
                Message = "OBROVIK_PROVIDER_DATABASE_CANNOT_DROP_COLLECTION_IN_USE", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Collection can not be null or empty.
            /// </summary>
            public readonly ErrorCode COLLECTION_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode{
                Code = "DBC01",
                Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_CANNOT_BE_NULL_OR_EMPTY", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Collection not found.
            /// </summary>
            public readonly ErrorCode COLLECTION_NOT_FOUND = new ErrorCode{
                Code = "DBC02",
                Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_NOT_FOUND", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Cannot add default attribute.
            /// </summary>
            public readonly ErrorCode CANNOT_ADD_DEFAULT_ATTRIBUTE = new ErrorCode{
                Code = "DBC03",
                Message = "OBROVIK_PROVIDER_DATABASE_CANNOT_ADD_DEFAULT_ATTRIBUTE", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Attribute already exists.
            /// </summary>
            public readonly ErrorCode ATTRIBUTE_ALREADY_EXISTS = new ErrorCode{
                Code = "DB690",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_ALREADY_EXISTS", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Attribute name cannot be empty or null.
            /// </summary>
            public readonly ErrorCode ATTRIBUTE_NAME_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode{
                Code = "DB691",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_NAME_CANNOT_BE_NULL_OR_EMPTY", AdditionalErrorInformation = null,Type="Database"};
            /// <summary>
            /// Datatype is not valid.
            /// </summary>
            public readonly ErrorCode ATTRIBUTE_DATATYPE_NOT_VALID = new ErrorCode{
                Code = "DB700",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_DATATYPE_NOT_VALID", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Foreign collection cannot be empty or null.
            /// </summary>
            public readonly ErrorCode FOREIGN_COLLECTION_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode{
                Code = "DB701",
                Message = "OBROVIK_PROVIDER_DATABASE_FOREIGN_COLLECTION_CANNOT_BE_NULL_OR_EMPTY", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Error getting the collections list.
            /// </summary>
            public readonly ErrorCode ERROR_GETTING_COLLECTION_LIST = new ErrorCode{
                Code = "DB702",
                Message = "OBROVIK_PROVIDER_DATABASE_ERROR_GETTING_COLLECTION_LIST", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Foreign collection does not exist.
            /// </summary>
            public readonly ErrorCode FOREIGN_COLLECTION_DOES_NOT_EXIST = new ErrorCode{
                Code = "DB703",
                Message = "OBROVIK_PROVIDER_DATABASE_FOREIGN_COLLECTION_DOES_NOT_EXIST", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Foreign collection attribute name cannot be null or empty.
            /// </summary>
            public readonly ErrorCode FOREIGN_ATTRIBUTE_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode{
                Code = "DB704",
                Message = "OBROVIK_PROVIDER_DATABASE_FOREIGN_ATTRIBUTE_CANNOT_BE_NULL_OR_EMPTY", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Foreign collection attribute does not exist.
            /// </summary>
            public readonly ErrorCode FOREIGN_ATTRIBUTE_DOES_NOT_EXIST = new ErrorCode{
                Code = "DB705",
                Message = "OBROVIK_PROVIDER_DATABASE_FOREIGN_ATTRIBUTE_DOES_NOT_EXIST", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Foreign collection datatype mismatching with collection attribute datatype.
            /// </summary>
            public readonly ErrorCode FOREIGN_ATTRIBUTE_DATATYPE_MISMATCH = new ErrorCode{
                Code = "DB706",
                Message = "OBROVIK_PROVIDER_DATABASE_FOREIGN_ATTRIBUTE_DATATYPE_MISMATCH", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Cannot delete default attributes.
            /// </summary>
            public readonly ErrorCode CANNOT_DELETE_DEFAULT_ATTRIBUTE = new ErrorCode{
                Code = "DB707",
                Message = "OBROVIK_PROVIDER_DATABASE_CANNOT_DELETE_DEFAULT_ATTRIBUTE", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Tags cannot be empty or null.
            /// </summary>
            public readonly ErrorCode TAGS_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode{
                Code = "DB708",
                Message = "OBROVIK_PROVIDER_DATABASE_TAGS_CANNOT_BE_NULL_OR_EMPTY", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Collection already exists.
            /// </summary>
            public readonly ErrorCode COLLECTION_ALREADY_EXISTS = new ErrorCode{
                Code = "DB709",
                Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_ALREADY_EXISTS", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Audit attributes are being used as attribute.
            /// </summary>
            public readonly ErrorCode USING_AUDIT_ATTRIBUTES = new ErrorCode{
                Code = "DB710",
                Message = "OBROVIK_PROVIDER_DATABASE_USING_AUDIT_ATTRIBUTES", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// No collections found.
            /// </summary>
            public readonly ErrorCode NO_COLLECTIONS_FOUND = new ErrorCode{
                Code = "DB711",
                Message = "OBROVIK_PROVIDER_DATABASE_NO_COLLECTIONS_FOUND", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// No data found.
            /// </summary>
            public readonly ErrorCode NO_DATA_FOUND = new ErrorCode{
                Code = "DB712",
                Message = "OBROVIK_PROVIDER_DATABASE_NO_DATA_FOUND", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Collection definition not valid.
            /// </summary>
            public readonly ErrorCode COLLECTION_DEFINITION_NOT_VALID = new ErrorCode{
                Code = "DB713",
                Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_DEFINITION_NOT_VALID", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Error while creating collection
            /// </summary>
            public readonly ErrorCode ERROR_WHILE_CREATING_COLLECTION = new ErrorCode{
                Code = "DB714",
                Message = "OBROVIK_PROVIDER_DATABASE_ERROR_WHILE_CREATING_COLLECTION", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// DB715 sits in the DB709 to DB725 run, between ERROR_WHILE_CREATING_COLLECTION
            /// (DB714) and COLLECTION_NOT_VALID (DB716).
            /// </summary>
            public readonly ErrorCode DATA_NOT_VALID = new ErrorCode{
                Code = "DB715",
                Message = "OBROVIK_PROVIDER_DATABASE_DATA_NOT_VALID", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Collection is not valid.
            /// </summary>
            public readonly ErrorCode COLLECTION_NOT_VALID = new ErrorCode{
                Code = "DB716",
                Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_NOT_VALID", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// Attribute not found.
            /// </summary>
            public readonly ErrorCode ATTRIBUTE_NOT_FOUND = new ErrorCode{
                Code = "DB717",
                Message = "OBROVIK_PROVIDER_DATABASE_ATTRIBUTE_NOT_FOUND", AdditionalErrorInformation = null,Type="Database"};

            /// <summary>
            /// One or more attributes of collection doesnt exist
            /// </summary>
            public readonly ErrorCode DATA_MISSING_ATTRIBUTES = new ErrorCode{
                Code = "DB718",
                Message = "OBROVIK_PROVIDER_DATABASE_DATA_MISSING_ATTRIBUTES", AdditionalErrorInformation = null,Type="Database"};      

            /// <summary>
            /// No definition file passed for the collection, cannot save collection information in obrovik-information
            /// </summary>
            public readonly ErrorCode NO_DEFINITION_FILE_FOR_COLLECTION = new ErrorCode{
                Code = "DB719",
                Message = "OBROVIK_PROVIDER_DATABASE_NO_DEFINITION_FILE_FOR_COLLECTION", AdditionalErrorInformation = null,Type="Database"};       

            /// <summary>
            /// DB720. Its key is the common prefix plus the field name exactly as declared, so
            /// references to this entry must use that spelling in both places.
            /// </summary>
            public readonly ErrorCode SEARCH_PARAMERTERS_INVALID= new ErrorCode{
                Code = "DB720",
                Message = "OBROVIK_PROVIDER_DATABASE_SEARCH_PARAMERTERS_INVALID", AdditionalErrorInformation = null,Type="Database"};  
            
            /// <summary>
            /// DB721, the only entry here whose name refers to a count result.
            /// </summary>
            public readonly ErrorCode FAILED_TO_FETCH_COUNT= new ErrorCode{
                Code = "DB721",
                Message = "OBROVIK_PROVIDER_DATABASE_FAILED_TO_FETCH_COUNT", AdditionalErrorInformation = null,Type="Database"};         

            /// <summary>
            /// DB722. It uses the same initializer as the rest but is spread over separate lines,
            /// one per property.
            /// </summary>
            public readonly ErrorCode DEFAULT_VALUE_TYPE_MISMATCH = new ErrorCode{
                Code = "DB722",
                Message = "OBROVIK_PROVIDER_DATABASE_DEFAULT_VALUE_TYPE_MISMATCH", 
                AdditionalErrorInformation = null,
                Type="Database"};   
            /// <summary>
            /// DB723 is the last field declared, but it is not the highest number. DB724 and DB725
            /// are declared earlier in the class.
            /// </summary>
            public readonly ErrorCode COLLECTION_DEFINITION_RETRIEVE_FAILED = new ErrorCode{
                Code = "DB723",Message = "OBROVIK_PROVIDER_DATABASE_COLLECTION_DEFINITION_RETRIEVE_FAILED", 
                AdditionalErrorInformation = null,Type="Database"};
            

        }


        
		/// <summary>
        /// This extension helps to access the methods more conveniently
        /// </summary>
        public static class DatabaseErrorCodesExtension
        {
            /// <summary>
            /// Extension entry point on ErrorCodes, so calling code can write
            /// ec.Database().CONNECTION_TIMEOUT. Keeping the returned catalogue in a variable
            /// avoids rebuilding every entry for each lookup.
            /// </summary>
            public static DatabaseErrorCodes Database(this ErrorCodes ec)
            {
                // Builds a fresh instance on each call, so every field initializer runs again. Two
                // calls return separate catalogues, and nothing set on one is seen through the
                // other.
                return new DatabaseErrorCodes();
            }
        }
        #endregion
}
