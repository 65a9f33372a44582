/*
 * Validates attribute definitions and foreign-key links, creates data collections and drops
 * attributes through the database plugin, and lists collections per storage binding with a cache
 * and a per-caller read filter. CreateCollection, DeleteAttribute and CheckAttributeInfo all call
 * GetCollectionsList with no request object to test whether a collection exists. CreateCollection
 * runs CheckAttributeInfo on each supplied attribute before anything is written. Changes go to the
 * plugin first, and only on success is the collection information metadata row inserted or are
 * caches invalidated. Public methods turn thrown exceptions into APIResult error values instead of
 * letting them escape.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers;
using TalteRex.Abstractions.Providers.Database;
using static TalteRex.Abstractions.Providers.Database.Attributes;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Provider.Database.Helpers;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
    #region Check Functions -----------------------------------------------------------------------------

    /// <summary>
    /// Reports whether any collection information row picked out by the parameters has a Component
    /// other than newOwner. Only Equals conditions filter, compared case-insensitively as strings;
    /// other conditions are ignored, and null parameters select every row.
    /// </summary>
    private async Task<bool> ChangesRegisteredOwnerAsync(string newOwner, List<DatabaseQuerySearchItem> parameters)
    {
        var rows = await LoadCollectionInformationRowsAsync();
        // Example: with the parameter Collection Equals "orders", a row for "Orders" matches. If
        // that row's Component is "Billing" and newOwner is "billing", the ordinal comparison
        // differs and the result is true. A null newOwner or Component counts as empty text.
        return rows
            .Where(row => (parameters ?? []).All(p =>
                p.Condition != AttributeCondition.Equal
                || string.Equals(row.GetValueOrDefault(p.Name ?? "")?.ToString(), p.Value?.ToString(), StringComparison.OrdinalIgnoreCase)))
            .Any(row => !string.Equals(row.GetValueOrDefault("Component")?.ToString() ?? "", newOwner ?? "", StringComparison.Ordinal));
    }

    /// <summary>True if data carries attributes the caller may not set without authority.</summary>
    private bool WritesUserAccess(string collection, Dictionary<string, object> data)
    {
        // Only the collection information collection carries the guarded attribute; every other
        // collection returns false.
        if (string.Equals(collection, "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", StringComparison.OrdinalIgnoreCase))
        {
            // The key is matched case-insensitively, so "useraccess" is caught too; writing it is
            // refused unless _userAccessWriteAllowed holds true.
            if (data.Keys.Any(key => string.Equals(key, UserAccessAttribute, StringComparison.OrdinalIgnoreCase)))
                return !_userAccessWriteAllowed.Value;
        }
        return false;
    }

    /// <summary>Forces UserAccess to None (create defaults for collection metadata).</summary>
    private static void ForceUserAccessNone(string collection, Dictionary<string, object>? data)
    {
        // Null data or any other collection is left untouched.
        if (data == null || !string.Equals(collection, "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", StringComparison.OrdinalIgnoreCase))
            return;
        // Every key that matches UserAccessAttribute case-insensitively is overwritten with
        // IsolationNone. The matching keys are copied to a list first, so the dictionary is
        // written only after the key enumeration ends.
        foreach (var key in data.Keys.Where(k => string.Equals(k, UserAccessAttribute, StringComparison.OrdinalIgnoreCase)).ToList())
            data[key] = IsolationNone;
    }

    private Guid GetCallerUserId()
    {
        var value = _httpContextAccessor?.HttpContext?.User?.FindFirst(JWTClaimTypes.UserId.ToString())?.Value;
        // A missing accessor, context, user or claim, or a value that is not a GUID, all yield
        // Guid.Empty, so Guid.Empty stands for no identified caller.
        return Guid.TryParse(value, out var id) ? id : Guid.Empty;
    }

    #endregion
    #region Create Functions -----------------------------------------------------------------------------

    /// <summary>
    /// Returns null when the attribute passes and an error APIResult for the first rule it breaks.
    /// Callers therefore test the result for null rather than for Success.
    /// </summary>
    public async Task<APIResult> CheckAttributeInfo(AttributeInfo attributeInfo)
    {
        if (string.IsNullOrWhiteSpace(attributeInfo.Name))
            return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_NAME_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult($"Name");

        // A Datatype of zero is accepted; only negative values fail.
        if (attributeInfo.Datatype < 0)
            return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_DATATYPE_NOT_VALID.GetAPIResult($"DataType");

        if (attributeInfo.IsForeignKey)
        {
            if (string.IsNullOrWhiteSpace(attributeInfo.ForeignCollection))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_ATTRIBUTE_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Foreign Attribute");

            // The collection list is fetched with no request object and serves as the set of valid
            // foreign collections.
            APIResult collectionResult = await GetCollectionsList(null!);
            if (!collectionResult.Success)
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ERROR_GETTING_COLLECTION_LIST.GetAPIResult("");

            List<string> collections = (collectionResult.Data as List<string>)!;

            // The literal text "null" is also rejected as a collection name.
            if (attributeInfo.ForeignCollection == null || attributeInfo.ForeignCollection == "null")
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();

            // List.Contains is case-sensitive, so "orders" does not match an existing "Orders".
            if (!collections.Contains(attributeInfo.ForeignCollection))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_COLLECTION_DOES_NOT_EXIST.GetAPIResult(attributeInfo.ForeignCollection);

            if (string.IsNullOrWhiteSpace(attributeInfo.ForeignName))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_ATTRIBUTE_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("");

            GetCollectionAttributesModel model = new() { Collection = attributeInfo.ForeignCollection };
            APIResult attributes = await GetCollectionAttributes(model);
            // If the foreign collection's attributes cannot be read or the list is empty, the name
            // and datatype checks below do not run.
            if (attributes.Success)
            {
                List<AttributeInfo>? attInformation = attributes.Data as List<AttributeInfo>;
                if ((attInformation?.Count ?? 0) > 0)
                {
                    if (!attInformation!.Select(att => att.Name!.ToString()).ToList().Contains(attributeInfo.ForeignName))
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_ATTRIBUTE_DOES_NOT_EXIST.GetAPIResult("Foreign attribute " + attributeInfo.ForeignName + " does not exist in " + attributeInfo.ForeignCollection + " collection");

                    // The foreign attribute's Datatype must equal this one exactly. First cannot
                    // throw here because the name was just found in the same list.
                    if (attInformation!.First(att => att.Name == attributeInfo.ForeignName).Datatype != attributeInfo.Datatype)
                        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_ATTRIBUTE_DATATYPE_MISMATCH.GetAPIResult("");
                }
            }
        }
        return null!;
    }

    #endregion
    #region Delete Functions -----------------------------------------------------------------------------

    public async Task<APIResult> DeleteAttribute(object obj)
    {
        try
        {
            DeleteAttributeModel deleteAttributeModel = ActionHelper.DeserializeSingleValue<DeleteAttributeModel>(obj);
            string collection = deleteAttributeModel.Collection;
            string attribute = deleteAttributeModel.Attribute;

            if (string.IsNullOrWhiteSpace(collection))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("");

            APIResult listResult = await GetCollectionsList(null!);
            // Existence is checked case-insensitively, so "orders" finds "Orders". The check
            // applies only when the list result holds a List<string>.
            if (listResult.Data is List<string> collections && !collections.Select(x => x.ToLower()).Contains(collection.ToLower()))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_NOT_FOUND.GetAPIResult("");

            if (string.IsNullOrWhiteSpace(attribute))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_NAME_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("");

            // Names from DefaultAttributes.Descriptions are compared case-insensitively, so a
            // built-in attribute can't be removed under any casing.
            if (DefaultAttributes.Descriptions.Select(x => x["Name"].ToLower()).ToList().Contains(attribute.ToLower()))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).CANNOT_DELETE_DEFAULT_ATTRIBUTE.GetAPIResult();

            // The schema is looked up by collection name, so the plugin drops the attribute in the
            // schema where that collection lives.
            string deleteAttributeSchema = await GetSchema(collection)!;
            APIResult result = await CallPlugin(async plugin => await plugin.DatabaseStatements!.DeleteAttribute(deleteAttributeSchema, collection, attribute, false));
            if (result.Success)
            {
                // Cached schema metadata and this collection's cached records are cleared only
                // after a successful drop, so later reads do not return the removed attribute.
                await InvalidateSchemaMetaAsync();
                await InvalidateCollectionRecordsAsync(collection);
            }
            return result;
        }
        catch (TalteRexException sj)
        {
            // Known platform errors keep their own code; any other exception becomes a generic
            // error carrying its message.
            return sj.GetAPIResult();
        }
        catch (Exception e)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
        }
    }

    #endregion
    #region Create and Get Collections Functions ----------------------------------------------------

    public async Task<APIResult> CreateCollection(object obj)
    {
        try
        {
            CreateCollectionModel createCollectionModel = ActionHelper.DeserializeSingleValue<CreateCollectionModel>(obj);
            string collection = createCollectionModel.Collection;
            string tags = createCollectionModel.Tags;
            List<AttributeInfo>? attributes = createCollectionModel.Attributes;
            Guid userId = createCollectionModel.UserId;

            if (string.IsNullOrWhiteSpace(collection))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("");

            if (string.IsNullOrWhiteSpace(tags))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).TAGS_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("");

            // A blank binding name falls back to "default"; any other name is trimmed before it is
            // resolved.
            var bindingName = string.IsNullOrWhiteSpace(createCollectionModel.Binding) ? "default" : createCollectionModel.Binding!.Trim();
            // The access flags already recorded for this collection name are passed to binding
            // resolution. Resolution yields either a target or an error, and an error ends the
            // call before anything is created.
            BindingAccessFlags existing = await GetCurrentCallerFlagsAsync(null, collection);
            (BindingTarget? target, APIResult? createError) = await ResolveBindingTargetAsync(createCollectionModel.Connection, bindingName, existing);
            if (createError is not null) return createError;
            var resolvedTarget = target!.Value;

            APIResult getAllCollectionsResult = await GetCollectionsList(null!);
            // Duplicate names are rejected case-insensitively, so "Orders" cannot be created
            // beside "orders".
            if (getAllCollectionsResult.Data is List<string> collections && collections.Select(x => x.ToLower()).Contains(collection.ToLower()))
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_ALREADY_EXISTS.GetAPIResult("");

            if (attributes != null)
            {
                if ((attributes?.Count ?? 0) > 0)
                    foreach (var attribute in attributes!)
                    {
                        // The first attribute that fails CheckAttributeInfo stops creation before
                        // any table exists.
                        APIResult? checkResult = await CheckAttributeInfo(attribute);
                        if (checkResult is not null) return checkResult;
                    }
            }
            // Built-in attributes are appended after validation, so they are not checked. When no
            // attribute list was sent, nothing is appended and null reaches the plugin.
            attributes?.AddRange(DefaultAttributes.Attributes);
            string createSchema = resolvedTarget.SchemaName;
            // The collection is created on the resolved binding's connection and schema.
            APIResult result = await CallPlugin(target.Value.ConnectionName, async plugin => await plugin.DatabaseStatements!.CreateCollection(createSchema, collection, attributes!));
            if (!result.Success) return result;

            // The metadata row gets fixed defaults: a label derived from the collection name, the
            // widgets icon, Standard caching, an empty Component and the resolved binding name.
            Dictionary<string, object> createData = new()
            {
                { "Collection", collection },
                { "Label", DataHelper.SpacifyPascalCase(collection) },
                { "Tags", tags },
                { "I18n", "" },
                { "LookupAttribute", "" },
                { "Icon", "widgets" },
                { "ExcludeAttributesInGet", null! },
                { "Cache", "Standard" },
                { "Component", "" },
                { "Binding", resolvedTarget.BindingName }
            };
            InsertRecordModel insertCollectionInformationModel = new()
            {
                Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                Data = createData,
                UserId = userId,
            };

            // The metadata row is written only after the plugin has created the table. Schema
            // metadata is then invalidated so lookups pick up the new collection.
            await InsertRecord(insertCollectionInformationModel);
            await InvalidateSchemaMetaAsync();
            return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).COLLECTION_CREATED.GetAPIResult();
        }
        catch (TalteRexException sj)
        {
            return sj.GetAPIResult();
        }
        catch (Exception e)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Resolves which schemas to list, reads their collection names through a shared cache, and
    /// filters by read access only when the request carries an HttpContext.
    /// </summary>
    public async Task<APIResult> GetCollectionsList(object obj = null!)
    {
        try
        {
            GetCollectionsListModel? requestData = ActionHelper.DeserializeSingleValue<GetCollectionsListModel>(obj);
            var httpContext = requestData?.HttpContext;

            IEnumerable<string> schemas;
            // A binding or a connection on its own is enough to switch to single-schema mode. The
            // caller's binding flags come from the current action context.
            if (!string.IsNullOrWhiteSpace(requestData?.Binding) || !string.IsNullOrWhiteSpace(requestData?.Connection))
            {
                // Explicit (connection, binding) target - list that one schema only.
                var resolvedFlags = BindingAccessHelper.ResolveCallerFlags(Abstractions.Core.ActionCallerContextAccessor.CurrentContext);
                (BindingTarget? bindingTarget, APIResult? resolveError) = await ResolveBindingTargetAsync(requestData?.Connection, requestData?.Binding, resolvedFlags);
                if (resolveError is not null) return resolveError;
                schemas = [bindingTarget!.Value.SchemaName];
            }
            else
            {
                // Aggregate across every binding of the active connection only.
                List<DatabaseBindingRecord> bindings = (await ListBindings(null!)).Data as List<DatabaseBindingRecord> ?? [];
                // Bindings are matched to the resolved connection name case-insensitively, and a
                // schema shared by several bindings is listed once.
                var resolvedConnection = DatabaseConnectionNames.Resolve(requestData?.Connection);
                schemas = bindings.Where(b => string.Equals(b.ConnectionName, resolvedConnection, StringComparison.OrdinalIgnoreCase))
                                  .Select(b => b.SchemaName)
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .ToList();
                // When no bindings are recorded for the connection, the system and default schemas
                // are listed instead.
                if (!schemas.Any())
                    schemas = ["system", "default"]; // bootstrap / pre-migration fallback
            }

            // The key holds the sorted schema set, so the same schemas in any order share one
            // entry. For example, schemas System and default give "list:default|System".
            string cacheKey = "list:" + string.Join("|", schemas.OrderBy(s=> s, StringComparer.OrdinalIgnoreCase));
            List<string>? collections = await _collectionCache.GetOrCreateMetaAsync(
                cacheKey,
                null,
                async () =>
                {
                    List<string> list = [];
                    foreach (var s in schemas)
                    {
                        // A schema whose plugin call fails or returns no string list contributes
                        // nothing, and the other schemas are still listed.
                        APIResult r = await CallPlugin(async plugin => await plugin.DatabaseStatements!.GetCollectionsList(new[] { s }));
                        if (r.Success && r.Data is List<string> names) list.AddRange(names);
                    }
                    return list;
                });

            // A null from the cache means no list could be produced.
            if (collections == null)
            {
                return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ERROR_GETTING_COLLECTION_LIST.GetAPIResult("");
            }
            var result = new APIResult
            {
                Success = true,
                Message = "Collections list loaded Successfully!",
                Data = collections
            };
            // Without an HttpContext the full list is returned; with one, each name passes through
            // the read-access filter.
            if (httpContext == null) return result;
            return await GetUserCollections(collections, httpContext);
        }
        catch (TalteRexException sj)
        {
            return sj.GetAPIResult();
        }
        catch (Exception e)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Keeps only the collections the caller may read. A caller whose UserId claim is a non-empty
    /// GUID that the environment reports as root keeps every collection.
    /// </summary>
    public async Task<APIResult> GetUserCollections(List<string> collections, HttpContext context)
    {
        List<string> filteredCollections = [];
        if (collections != null)
        {
            var callerIdClaim = context?.User?.Claims.FirstOrDefault(c => c.Type == JWTClaimTypes.UserId.ToString())?.Value;
            bool isRoot = Guid.TryParse(callerIdClaim, out var callerId) && callerId != Guid.Empty && _componentContext.Environment.IsRoot(callerId);
            foreach (var collection in collections)
            {
                // A null from RequireUserAccessAsync means access is granted. Collections are
                // checked one after another, so the cost grows with the length of the list.
                if (isRoot || await RequireUserAccessAsync(collection, "Read") == null)
                    filteredCollections.Add(collection);
            }
            // An empty input yields success with an empty list; only a null list gives
            // NO_COLLECTIONS_FOUND.
            return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).COLLECTION_LIST_RETERIVED.GetAPIResult(filteredCollections);
        }
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_COLLECTIONS_FOUND.GetAPIResult();
    }

    #endregion
}
