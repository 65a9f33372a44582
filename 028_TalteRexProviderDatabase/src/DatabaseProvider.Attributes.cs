/*
 * Serves the data-store actions of the provider: it creates collections from definitions, reads
 * and adds attributes, sets and checks a collection's `UserAccess`, returns the caller's own
 * records, and guards writes to the collection registry and the actors collection. Every backend
 * statement goes through `CallPlugin`, which resolves a plugin by connection name, stores it in
 * `DatabaseProviderPlugin` and turns exceptions into `APIResult` values. Changes to a collection's
 * shape clear the schema metadata cache, and attribute changes also clear that collection's cached
 * records. The user-access setter raises the `_userAccessWriteAllowed` flag only for the length of
 * its registry update, and the registry guard runs the actors check before its own rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Provider.Database.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Database
{
    public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
    {
        public async Task<APIResult> CallPlugin(Func<IDatabaseProviderPlugin, Task<APIResult>> func)
        {
            // Calls without a connection name always go to the "platform" connection.
            return await CallPlugin("platform", func);
        }

        public async Task<APIResult> CallPlugin(
            string connectionName,
            Func<IDatabaseProviderPlugin, Task<APIResult>> func
        )
        {
            try
            {
                // `DatabaseProviderPlugin` is overwritten on every call, so it always holds the
                // plugin of the most recent call on this instance.
                var plugin = ResolvePlugin(connectionName);
                DatabaseProviderPlugin = plugin;
                return await func(plugin);
            }
            catch (TalteRexException e)
            {
                // Known workspace errors keep their own code and message.
                return e.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown inside `func` after a plugin was
                // found, is logged, written to the console and reported as `PLUGIN_NOT_FOUND` with
                // the text "Plugin call failed".
                _logger.LogError(ex, "Database plugin call failed");
                Console.WriteLine($"[Error] {ex}");
                return ErrorCodes
                    .Get()
                    .TalteRex()
                    .PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed");
            }
        }

        public async Task<APIResult> CreateCollectionUsingDefinitionFileObject(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<CreateCollectionUsingDefinitionFileObjectModel>(obj);
            // A missing model becomes an empty definition, so the checks below still run and
            // report their own errors.
            var collectionDefinition = model?.CollectionDefinition ?? new CollectionDefinition();

            // The isolation declaration and the declared owning component are both checked before
            // anything is created on the backend.
            var isolationError = ValidateIsolationDeclaration(collectionDefinition);
            if (isolationError is not null)
            {
                return isolationError;
            }

            var ownershipError = await CheckDeclaredOwnerAsync(
                collectionDefinition.Information?.Component,
                collectionDefinition.Name
            );
            if (ownershipError is not null)
            {
                return ownershipError;
            }

            var result = await CallPlugin(async plugin =>
            {
                // The schema comes from the collection name together with its binding, so the same
                // definition always resolves to the same schema here, for the index step and for
                // the isolation step below.
                var schema = plugin.DatabaseConstants.ResolveSchema(collectionDefinition.Name, collectionDefinition.Binding);
                return await plugin.DatabaseStatements.CreateCollection(
                    schema,
                    collectionDefinition.Name,
                    collectionDefinition.Attributes
                );
            });

            // The plugin's own failure message is dropped, and the caller gets
            // `COLLECTION_CREATION_FAILED` with an empty message.
            if (!result.Success)
            {
                return ErrorCodes
                    .Get()
                    .Database()
                    .COLLECTION_CREATION_FAILED.GetAPIResult("");
            }

            // Indexes are created only when the list holds at least one entry. A null list counts
            // as zero.
            if ((collectionDefinition.Indexes?.Count ?? 0) > 0)
            {
                var indexResult = await CallPlugin(async plugin =>
                {
                    var schema = plugin.DatabaseConstants.ResolveSchema(collectionDefinition.Name, collectionDefinition.Binding);
                    return await plugin.DatabaseStatements.CreateIndexes(
                        schema,
                        collectionDefinition.Name,
                        collectionDefinition.Indexes
                    );
                });
                if (!indexResult.Success)
                {
                    // An index failure is returned as the plugin reported it, and the collection
                    // created above is left in place.
                    return indexResult;
                }
            }

            // A collection created straight on the backing server is visible as of the next statement.
            await InvalidateSchemaMetaAsync();

            // The schema is resolved once more inside a plugin call so that the same connection
            // resolves it. If that call fails or its data is not a string, an empty schema name is
            // used.
            var isolationSchemaResult = await CallPlugin(plugin =>
                Task.FromResult(new APIResult
                {
                    Success = true,
                    Data = plugin.DatabaseConstants.ResolveSchema(collectionDefinition.Name, collectionDefinition.Binding)
                }));
            var isolationSchema = isolationSchemaResult?.Data as string ?? "";

            // Audit keys are ensured for that one schema before the isolation settings are applied
            // to the new collection.
            await EnsureAuditKeysAsync([isolationSchema]);
            await ApplyIsolationOnCreateAsync(collectionDefinition, isolationSchema);

            return SuccessCodes
                .Get()
                .Database()
                .COLLECTION_CREATED.GetAPIResult();
        }

        /// <summary>
        /// Returns the fixed set of default (audit) attributes that every collection carries.
        /// `AddAttribute` refuses to add any attribute with one of these names.
        /// </summary>
        public APIResult GetDefaultAttributes()
        {
            try
            {
                return SuccessCodes
                    .Get()
                    .Database()
                    .AUDIT_ATTRIBUTES_FECTHED.GetAPIResult(Attributes.DefaultAttributes);
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes
                    .Get()
                    .Generic()
                    .GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> GetCollectionAttributes(GetCollectionAttributesModel obj)
        {
            try
            {
                // The typed model is still passed through the deserializer, so callers may also
                // send a loosely typed object.
                var model = ActionHelper.DeserializeSingleValue<GetCollectionAttributesModel>(obj);
                var collection = model?.Collection ?? "";
                if (string.IsNullOrWhiteSpace(collection))
                {
                    return ErrorCodes
                        .Get()
                        .Database()
                        .COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Collection");
                }

                // The attribute list is cached under the "attrs" key for each collection. The
                // factory reads the schema, asks the plugin, and returns null when the call fails
                // or the list is empty.
                var attributes = await _collectionCache.GetOrCreateMetaAsync(
                    "attrs",
                    collection,
                    async () =>
                    {
                        var schema = await GetSchema(collection);
                        var response = await CallPlugin(async plugin =>
                        {
                            return await plugin.DatabaseStatements.GetCollectionAttributes(schema, collection);
                        });
                        if (!response.Success) return null;
                        var result = response.Data as List<AttributeInfo>;
                        return result is { Count: > 0 } ? result : null;
                    }
                );

                APIResult returnResult;
                // A null result from the cache, meaning a failed lookup or an empty attribute
                // list, is reported as `COLLECTION_NOT_FOUND`.
                if (attributes is null)
                {
                    returnResult = ErrorCodes
                        .Get()
                        .Database()
                        .COLLECTION_NOT_FOUND.GetAPIResult();
                }
                else
                {
                    returnResult = new()
                    {
                        Success = true,
                        Message = "Collection attributes loaded Successfully!",
                        Data = attributes
                    };
                }

                return returnResult;
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Unexpected errors are returned with the exception message and are not logged
                // here.
                return ErrorCodes
                    .Get()
                    .Generic()
                    .GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> AddAttribute(object obj)
        {
            try
            {
                var model = ActionHelper.DeserializeSingleValue<AddAttributeModel>(obj);
                // The model is dereferenced without a null check. A null model throws here, and
                // the generic catch below handles it.
                var collection = model.Collection;
                var attributeInfo = model.AttributeInfo;

                if (string.IsNullOrWhiteSpace(collection))
                {
                    return ErrorCodes
                        .Get()
                        .Database()
                        .COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Collection");
                }

                // Ownership is checked against the caller's flags before the collection's
                // existence is checked.
                var ownershipError = await CheckCollectionOwnershipAsync(collection, CurrentCallerFlags());
                if (ownershipError is not null)
                {
                    return ownershipError;
                }

                var collectionsResult = await GetCollectionsList();
                // The existence check runs only when the list call returns a `List<string>`. Any
                // other result skips it. Names are compared in lower case, so "Orders" matches
                // "orders".
                if (collectionsResult.Data is List<string> collectionsList)
                {
                    if (
                        !collectionsList
                            .Select(x => x.ToLower())
                            .Contains(collection.ToLower())
                    )
                    {
                        return ErrorCodes
                            .Get()
                            .Database()
                            .COLLECTION_NOT_FOUND.GetAPIResult();
                    }
                }

                // Default attribute names come from the "Name" key of each description and are
                // lower-cased for a case-insensitive match.
                var defaults = new List<string>(
                    Attributes
                        .DefaultAttributes.Descriptions.Select(x => x["Name"].ToLower())
                        .ToList()
                );

                if (
                    defaults.Contains(
                        attributeInfo.Name.ToLower()
                    )
                )
                {
                    return ErrorCodes
                        .Get()
                        .Database()
                        .CANNOT_ADD_DEFAULT_ATTRIBUTE.GetAPIResult();
                }

                var response = await GetCollectionAttributes(
                    new GetCollectionAttributesModel { Collection = collection }
                );
                // The duplicate check runs only when the attributes could be read. When that
                // lookup fails, for example with `COLLECTION_NOT_FOUND`, the check is skipped and
                // the add goes ahead.
                if (response.Success)
                {
                    if (response.Data is List<AttributeInfo> existingDescription)
                    {
                        if (existingDescription?.Count > 0)
                        {
                            if (
                                existingDescription
                                    .Select(attribute => attribute.Name.ToString().ToLower())
                                    .ToList()
                                    .Contains(attributeInfo.Name.ToLower())
                            )
                            {
                                return ErrorCodes
                                    .Get()
                                    .Database()
                                    .ATTRIBUTE_ALREADY_EXISTS.GetAPIResult("Name");
                            }
                        }
                    }
                }

                // Any default value sent by the caller is always cleared before validation, so an
                // added attribute never carries one.
                attributeInfo.DefaultValue = null;

                var validationResult = await CheckAttributeInfo(attributeInfo);
                if (validationResult is not null)
                {
                    return validationResult;
                }

                var schema = await GetSchema(collection);
                var apiResult = await CallPlugin(async plugin =>
                {
                    return await plugin.DatabaseStatements.AddAttribute(schema, collection, attributeInfo);
                });
                if (apiResult.Success)
                {
                    // On success, both the schema metadata and this collection's cached records
                    // are cleared, because their shape has changed.
                    await InvalidateSchemaMetaAsync();
                    await InvalidateCollectionRecordsAsync(collection);
                }

                return apiResult;
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes
                    .Get()
                    .Generic()
                    .GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>Changes the <c>UserAccess</c> of a whole collection.</summary>
        /// <remarks>
        /// The caller must hold the permission to set a collection's user access. The write goes through
        /// <see cref="UpdateRecordsByConditions"/> with <c>UserAccess</c> as its only data.
        /// </remarks>
        public async Task<APIResult> SetCollectionUserAccess(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<SetCollectionUserAccessModel>(obj);
                // The name is trimmed, so " Orders " is stored and matched as "Orders".
                var collection = request?.Collection?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(collection))
                {
                    return ErrorCodes
                        .Get()
                        .Database()
                        .COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Collection");
                }

                var callerId = GetCallerUserId();
                // An unknown caller (empty id) is refused before the permission lookup runs.
                if (callerId == Guid.Empty || !await InstanceAccess.HasAsync(_componentContext, callerId, "OBROVIK_PROVIDER_DATABASE_ACTION_SET_COLLECTION_USER_ACCESS", "OBROVIK_PROVIDER_DATABASE"))
                {
                    return ErrorCodes
                        .Get()
                        .Database()
                        .NOT_AUTHORIZED.GetAPIResult(UserAccessAttribute);
                }

                // The requested value is normalized first. Setting `IsolationNone` is always
                // allowed, even on protected collections, but any other value on a protected
                // collection is refused.
                var userAccess = CollectionUserAccess.Normalize(request?.UserAccess);
                if (userAccess != IsolationNone && CollectionUserAccess.IsProtected(collection))
                {
                    _logger.LogWarning("[UserAccess] Refused {UserAccess} on protected collection {Collection} (user {User})", userAccess, collection, callerId);
                    return ErrorCodes
                        .Get()
                        .Database()
                        .NOT_AUTHORIZED.GetAPIResult(collection + " must stay None");
                }

                // The current value is read before the write so the audit line can show old and
                // new values.
                var previous = await GetCollectionUserAccessAsync(collection);

                // This flag lets `UpdateRecordsByConditions` accept a write to the `UserAccess`
                // attribute. It is cleared in the finally block, so an exception cannot leave it
                // raised for later writes.
                _userAccessWriteAllowed.Value = true;
                APIResult result;
                try
                {
                    // The registry row is matched by collection name without regard to case, and
                    // `UserAccess` is the only column written.
                    result = await UpdateRecordsByConditions(new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                        Data = new Dictionary<string, object> { { UserAccessAttribute, userAccess } },
                        Parameters = [new DatabaseQuerySearchItem { Name = "Collection", Condition = AttributeCondition.Equal, Value = collection, CaseSensitive = false }]
                    });
                }
                finally
                {
                    _userAccessWriteAllowed.Value = false;
                }

                if (result.Success)
                {
                    // The registry rows are reloaded only after a successful write, so that later
                    // access checks see the new value.
                    await LoadCollectionInformationRowsAsync();
                    _logger.LogWarning("[UserAccess] AUDIT {Collection}: {Previous} -> {UserAccess} by root user {User}", collection, previous, userAccess, callerId);
                }
                return result;
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>Effective <c>UserAccess</c> of a collection.</summary>
        internal async Task<string> GetCollectionUserAccessAsync(string collection)
        {
            // The cached registry value is loaded through `LoadCollectionInformationRowsAsync`
            // when missing, then resolved together with the collection name into the effective
            // value.
            var registered = await _collectionCache.GetUserAccessAsync(collection, LoadCollectionInformationRowsAsync);
            return CollectionUserAccess.Resolve(collection, registered);
        }

        /// <summary>
        /// Reads the caller's own records of a collection. Gate: the collection's <c>UserAccess</c>.
        /// </summary>
        public async Task<APIResult> GetUserRecords(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetRecordsModel>(obj);
                var collection = request?.Collection ?? "";

                // The collection must allow at least "Read" before any record is fetched.
                var gateError = await RequireUserAccessAsync(collection, "Read");
                if (gateError is not null)
                {
                    return gateError;
                }

                // The current HTTP user (null when there is no HTTP context) is passed on, and
                // `CurrentUserRecords` selects that user's own rows.
                return await CurrentUserRecords.GetRecords(
                    _componentContext.Actions,
                    _httpContextAccessor?.HttpContext?.User,
                    collection,
                    request?.SelectSettings,
                    request?.Parameters
                );
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Reads one of the caller's own records by id. Gate: the collection's <c>UserAccess</c>.
        /// </summary>
        public async Task<APIResult> GetUserRecordById(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<GetRecordByIdModel>(obj);
                var collection = request?.Collection ?? "";

                // Same read gate as `GetUserRecords`.
                var gateError = await RequireUserAccessAsync(collection, "Read");
                if (gateError is not null)
                {
                    return gateError;
                }

                return await CurrentUserRecords.GetRecordById(
                    _componentContext.Actions,
                    _httpContextAccessor?.HttpContext?.User,
                    collection,
                    request?.Id ?? Guid.Empty
                );
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>Fails unless the collection's <c>UserAccess</c> allows <paramref name="required"/>.</summary>
        private async Task<APIResult?> RequireUserAccessAsync(string collection, string required)
        {
            // An empty name fails before any cache or registry lookup.
            if (string.IsNullOrWhiteSpace(collection))
            {
                return ErrorCodes.Get().Database()
                    .COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Collection");
            }

            var access = await GetCollectionUserAccessAsync(collection);
            // "ReadWrite" satisfies every request and "Read" satisfies only "Read". Any other
            // value refuses both. Any `required` other than "Read" needs "ReadWrite". For example,
            // access "Read" with required "Write" is refused.
            var allowed = required == "Read"
                ? access is "Read" or "ReadWrite"
                : access == "ReadWrite";

            return allowed
                ? null
                : ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult(collection);
        }


        /// <summary>
        /// Guard for direct writes against the collection registry and the actors collection.
        /// </summary>
        /// <remarks>
        /// Inserting, deleting or changing the <c>Component</c> value of a registry row requires the
        /// caller to be root. Writes to the actors collection are checked by <see cref="GuardActorsWrite"/>.
        /// </remarks>
        private async Task<APIResult?> GuardCollectionRegistryWriteAsync(
            string collection,
            bool insertOrDelete,
            Dictionary<string, object>? data = null,
            List<DatabaseQuerySearchItem>? parameters = null,
            bool isInsert = false)
        {
            // The actors rule runs first, whatever collection name is passed, and its refusal
            // takes priority.
            var actorsError = GuardActorsWrite(collection, insertOrDelete, isInsert);
            if (actorsError is not null)
            {
                return actorsError;
            }

            // Writes to other collections, and writes made while `OwnInternalAccess` is set, pass
            // without further checks.
            if (!string.Equals(collection, "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", StringComparison.OrdinalIgnoreCase)
                || OwnInternalAccess.Value)
            {
                return null;
            }

            // Whether the write changes which component owns a collection.
            var changesRegisteredOwner = insertOrDelete
                || (data != null
                    && data.TryGetValue(
                        data.Keys.FirstOrDefault(k => string.Equals(k, "Component", StringComparison.OrdinalIgnoreCase)) ?? "",
                        out var touchedComponent)
                    && await ChangesRegisteredOwnerAsync(touchedComponent?.ToString(), parameters));

            // Updates that leave the owner unchanged, including the `UserAccess` write above, need
            // no root check.
            if (!changesRegisteredOwner)
            {
                return null;
            }

            var callerId = GetCallerUserId();
            // Only root may change ownership. An empty caller id is refused outright.
            if (callerId == Guid.Empty || !_componentContext.Environment.IsRoot(callerId))
            {
                _logger.LogWarning(
                    "[Ownership] Refused a {Change} of the collection registry by user {User}",
                    insertOrDelete ? "row insert/delete" : "Component change",
                    callerId);
                return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Only root can change which component owns a collection");
            }

            // Allowed root changes are still logged as audit warnings, with the new component when
            // it was set.
            _logger.LogWarning(
                "[Ownership] AUDIT: root user {User} {Change} in the collection registry",
                callerId,
                insertOrDelete ? "inserted or deleted a row" : $"set Component to {data?.GetValueOrDefault("Component")}");
            return null;
        }

        /// <summary>
        /// Actors cannot be changed once registered: inserts and deletes are allowed only from the
        /// <c>OBROVIK_CORE</c> component, updates are refused.
        /// </summary>
        private APIResult? GuardActorsWrite(string collection, bool insertOrDelete, bool isInsert)
        {
            // Only the actors collection, compared without regard to case, is guarded here, and
            // internal access skips the rule.
            if (!string.Equals(collection, ActorsCollection, StringComparison.OrdinalIgnoreCase) || OwnInternalAccess.Value)
            {
                return null;
            }

            var caller = ActionCallerContextAccessor.CurrentContext;
            // Only a component caller whose code is exactly "OBROVIK_CORE" may insert or delete
            // actors. Updates are never allowed through this path.
            if (insertOrDelete && caller is { Type: CallerType.Component, ComponentCode: "OBROVIK_CORE" })
            {
                return null;
            }

            _logger.LogWarning(
                "[Actors] Refused a {Change} of {Collection} by {Caller}",
                isInsert ? "row insert" : insertOrDelete ? "row delete" : "row update", ActorsCollection,
                caller?.ComponentCode ?? GetCallerUserId().ToString());
            return ErrorCodes.Get().Database().NOT_AUTHORIZED
                .GetAPIResult("Actors cannot be changed once created");
        }
    }
}
