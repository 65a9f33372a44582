/*
 * Validates attribute definitions and manages collections and their attributes through a database
 * plugin. CreateCollection, DeleteCollection and DeleteAttribute each check their input against
 * the collection list from GetCollectionsList, then call the plugin's DatabaseStatements. They
 * then keep the metadata collection "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION" and the
 * provider caches in line. GetCollectionsList merges collection names from one or more schemas
 * behind a shared cache and, when given an HttpContext, passes them through GetUserCollections to
 * keep only readable ones. Every action except GetUserCollections and CheckAttributeInfo turns
 * thrown exceptions into an APIResult instead of letting them escape.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Database.Attributes;
using TalteRex.Abstractions.Providers.FileStorage;
using TalteRex.Provider.Database.Helpers;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
{
  #region Actions

  /// <summary>
  /// Returns null when the attribute is acceptable, otherwise the first failing check's error
  /// result. Checks run in a fixed order: name, datatype, and, for foreign keys only, the foreign
  /// collection, then the foreign attribute name, then the foreign attribute's existence and
  /// datatype.
  /// </summary>
  public async Task<APIResult?> CheckAttributeInfo(AttributeInfo attributeInfo)
  {
    if (string.IsNullOrWhiteSpace(attributeInfo.Name))
    {
      return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_NAME_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Name"); // 'attributeInfo.Name' is empty
    }
    // Only negative values are rejected here; any non-negative datatype number passes.
    if (attributeInfo.Datatype < 0)
    {
      return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_DATATYPE_NOT_VALID.GetAPIResult("DataType"); // 'attributeInfo.DataType' is not valid
    }
    if (attributeInfo.IsForeignKey)
    {
      if (string.IsNullOrWhiteSpace(attributeInfo.ForeignCollection))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_ATTRIBUTE_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Foreign Attribute"); // 'attributeInfo.ForeignCollection' is Empty
      }
      // The unfiltered collection list (null request, so no binding hint and no user filter) is
      // fetched only for foreign keys, so plain attributes cost no plugin call.
      var collectionsListResult = await GetCollectionsList(null);
      if (!collectionsListResult.Success)
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ERROR_GETTING_COLLECTION_LIST.GetAPIResult();
      }
      var collectionsList = collectionsListResult.Data as System.Collections.Generic.List<string>;
      // Besides a real null, the literal text "null" is rejected, so a serialized placeholder
      // cannot pass as a collection name.
      if (attributeInfo.ForeignCollection == null || attributeInfo.ForeignCollection == "null")
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult(); // 'attributeInfo.ForeignCollection' is null or empty
      }

      // This lookup is case-sensitive, so "Orders" does not match a collection listed as "orders".
      if (!collectionsList.Contains(attributeInfo.ForeignCollection))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_COLLECTION_DOES_NOT_EXIST.GetAPIResult(attributeInfo.ForeignCollection); // 'attributeInfo.ForeignCollection' is not valid
      }
      if (string.IsNullOrWhiteSpace(attributeInfo.ForeignName))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_ATTRIBUTE_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult(); // 'attributeInfo.ForeignName' is null or empty
      }

      var foreignCollectionAttributesResult = await GetCollectionAttributes(new GetCollectionAttributesModel
      {
        Collection = attributeInfo.ForeignCollection
      });

      // If the foreign collection's attributes cannot be read, or it has none, the name and
      // datatype checks are skipped and the attribute is accepted.
      if (foreignCollectionAttributesResult.Success)
      {
        var foreignCollectionAttributes = foreignCollectionAttributesResult.Data as List<AttributeInfo>;
        if (foreignCollectionAttributes?.Count > 0)
        {
          var foreignCollectionAttributeNames = foreignCollectionAttributes.Select(att => att.Name.ToString()).ToList();
          if (!foreignCollectionAttributeNames.Contains(attributeInfo.ForeignName))
          {
            // The foreign attribute name match is case-sensitive. When it matches, the first
            // attribute with that name must carry the same Datatype as the attribute being
            // checked, or a mismatch error is returned.
            return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_ATTRIBUTE_DOES_NOT_EXIST.GetAPIResult("Foreign attribute " + attributeInfo.ForeignName + " does not exist in " + attributeInfo.ForeignCollection + " collection");
          }
          else if (foreignCollectionAttributes.First(att => att.Name == attributeInfo.ForeignName).Datatype != attributeInfo.Datatype)
          {
            return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).FOREIGN_ATTRIBUTE_DATATYPE_MISMATCH.GetAPIResult(); // 'datatype' and 'foreignDatatype' must be of same AttributeDataType
          }
        }
      }
    }
    return null;
  }

  /// <summary>
  /// Removes one attribute from an existing collection through the plugin, and refreshes schema
  /// metadata and the collection's cached records only when the plugin reports success.
  /// </summary>
  public async Task<APIResult> DeleteAttribute(object? obj)
  {
    try
    {
      DeleteAttributeModel model = ActionHelper.DeserializeSingleValue<DeleteAttributeModel>(obj);
      string colllection = model.Collection;
      string attribute = model.Attribute;
      if (string.IsNullOrWhiteSpace(colllection))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
      }
      var collectionListResult = await GetCollectionsList(null);
      var collectionList = collectionListResult.Data as List<string>;
      // Existence is compared case-insensitively. If the list cannot be read as a List<string>,
      // this check is skipped and the delete goes ahead.
      if (collectionList is not null && !collectionList.Select(x => x.ToLower()).Contains(colllection.ToLower()))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_NOT_FOUND.GetAPIResult();
      }
      if (string.IsNullOrWhiteSpace(attribute))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_NAME_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
      }

      // Attributes whose names appear in DefaultAttributes.Descriptions are protected, again
      // compared case-insensitively, so "ID" and "id" are treated alike.
      if (DefaultAttributes.Descriptions.Select(x => x["Name"].ToLower()).ToList().Contains(attribute.ToLower()))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).CANNOT_DELETE_DEFAULT_ATTRIBUTE.GetAPIResult();
      }
      // The schema is looked up by collection name, so the plugin receives the schema the
      // collection actually lives in.
      var schema = await GetSchema(colllection, null);
      string deleteAttributeSchema = schema;
      // The final false argument is passed through to the plugin unchanged.
      var result = await CallPlugin<IDatabaseProviderPlugin, APIResult>(async plugin => await plugin.DatabaseStatements.DeleteAttribute(deleteAttributeSchema, colllection, attribute, false));
      if (result.Success)
      {
        // Schema metadata is invalidated first, then the collection's cached records, so later
        // reads see the attribute as gone.
        await InvalidateSchemaMetaAsync();
        await InvalidateCollectionRecordsAsync(colllection);
      }
      return result;
    }
    catch (TalteRexException ex)
    {
      return ex.GetAPIResult();
    }
    catch (Exception ex)
    {
      return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
    }
  }

  /// <summary>
  /// Creates a collection in the schema of a resolved binding and records its descriptive metadata.
  /// It returns an error result at the first failed check, and reports success only when both the
  /// plugin call and the metadata insert succeed.
  /// </summary>
  public async Task<APIResult?> CreateCollection(object? obj)
  {
    try
    {
      CreateCollectionModel model = ActionHelper.DeserializeSingleValue<CreateCollectionModel>(obj);
      string collection = model.Collection;
      string tags = model.Tags;
      List<AttributeInfo>? attributes = model.Attributes;
      Guid userId = model.UserId;
      bool usingDefaultAttributes = model.UsingDefaultAttributes;
      if (string.IsNullOrWhiteSpace(collection))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
      }

      if (string.IsNullOrWhiteSpace(tags))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).TAGS_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
      }

      // A blank binding falls back to "default"; otherwise surrounding whitespace is trimmed, so "
      // sales " resolves as "sales".
      var bindingName = string.IsNullOrWhiteSpace(model.Binding) ? "default" : model.Binding.Trim();
      var callerFlags = BindingAccessHelper.ResolveCallerFlags(ActionCallerContextAccessor.CurrentContext);
      // Binding resolution uses the caller's access flags; when it fails, its error is returned
      // as-is and nothing is created.
      var (resolved, bindingError) = await ResolveBindingTargetAsync(
          model.Connection, bindingName, callerFlags);
      if (bindingError is not null) return bindingError;
      var resolvedTarget = resolved!.Value;
      var collectionListResult = await GetCollectionsList(null);
      var collectionList = (collectionListResult.Data as List<string>);
      // The duplicate check ignores case, so creating "Orders" fails when "orders" is already
      // listed.
      if (collectionList is not null && collectionList.Select(x => x.ToLower()).Contains(collection.ToLower()))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_ALREADY_EXISTS.GetAPIResult();
      }

      // Attributes are validated one by one with CheckAttributeInfo, and the first error ends the
      // request before any plugin call.
      if (attributes is not null && attributes?.Count > 0)
      {
        foreach (var att in attributes)
        {
          var o = await CheckAttributeInfo(att);
          if (o is not null)
          {
            return o;
          }
        }
      }

      // The default attributes are appended only after validation, so they never go through
      // CheckAttributeInfo. The caller's list is extended in place, and when Attributes is null
      // nothing is added and null is passed on to the plugin.
      attributes?.AddRange([.. DefaultAttributes.Attributes]);

      string createSchema = resolvedTarget.SchemaName;
      // Unlike the delete actions, the plugin is addressed by the resolved connection name and
      // receives the resolved schema name.
      var result = await CallPlugin(resolvedTarget.ConnectionName, async (IDatabaseProviderPlugin plugin) => await plugin.DatabaseStatements.CreateCollection(createSchema, collection, attributes));

      if (!result.Success)
      {
        return result;
      }
      // Only Collection, Tags and Binding come from the request; the other entries start with
      // fixed values such as the "widgets" icon and "Standard" cache.
      var collectionInformation = new Dictionary<string, object?>{
                {"Collection", collection},
                {"Label", collection.SpacifyPascalCase()},
                {"Tags", tags},
                {"I18n", ""},
                {"LookupAttribute", ""},
                {"Icon", "widgets"},
                {"ExcludeAttributesInGet", null},
                {"Cache", "Standard"},
                {"Component", ""},
                // Persist the EFFECTIVE binding name.
                {"Binding", resolvedTarget.BindingName}
            };
      var insertCollectionInfoModel = new InsertRecordModel
      {
        Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
        Data = collectionInformation,
        UserId = userId,
      };
      // The metadata row is written through InsertRecord with the requesting user's id.
      var insertResult = await InsertRecord(insertCollectionInfoModel);
      // Schema metadata is invalidated whether or not the insert succeeded, because the plugin has
      // already created the collection at this point.
      await InvalidateSchemaMetaAsync();
      if (insertResult is null || !insertResult.Success)
      {
        // A null insert result is replaced by a generic error so the caller always receives an
        // APIResult here.
        return insertResult ?? GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Collection information could not be saved");
      }
      return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).COLLECTION_CREATED.GetAPIResult();
    }
    catch (TalteRexException hwe)
    {
      return hwe.GetAPIResult();
    }
    catch (Exception ex)
    {
      return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
    }
  }

  /// <summary>
  /// Returns the merged list of collection names for one binding or for all bindings on a
  /// connection. The list comes from the cache when present; otherwise the plugin is queried per
  /// schema.
  /// </summary>
  public async Task<APIResult?> GetCollectionsList(object? obj)
  {
    try
    {
      var requestData = ActionHelper.DeserializeSingleValue<GetCollectionsListModel>(obj);
      var httpContext = requestData?.HttpContext;

      // Two modes:
      //   1. Caller passed Binding/Connection — list collections for THAT
      //      binding only, resolved with the caller's access flags.
      //   2. No hint — list collections across every binding registered on
      //      the resolved connection.
      string[] schemas;
      string pluginConnection;
      if (!string.IsNullOrWhiteSpace(requestData?.Binding) ||
          !string.IsNullOrWhiteSpace(requestData?.Connection))
      {
        var callerFlags = BindingAccessHelper.ResolveCallerFlags(ActionCallerContextAccessor.CurrentContext);
        var (resolved, bindingError) = await ResolveBindingTargetAsync(
          requestData?.Connection, requestData?.Binding, callerFlags);
        if (bindingError is not null) return bindingError;
        schemas = [resolved!.Value.SchemaName];
        pluginConnection = resolved!.Value.ConnectionName;
      }
      else
      {
        // If ListBindings returns no usable list, an empty array is used, which leads to the
        // fallback schemas below.
        var bindings = (await ListBindings(null)).Data as List<DatabaseBindingRecord> ?? [];
        var resolvedConnection = TalteRex.Abstractions.Providers.Database.DatabaseConnectionNames.Resolve(requestData?.Connection);
        pluginConnection = resolvedConnection;
        // Schemas are taken from bindings on the resolved connection (case-insensitive match) and
        // de-duplicated ignoring case, so two bindings that share one schema query it once.
        schemas = [.. bindings
          .Where(b => string.Equals(b.ConnectionName, resolvedConnection, System.StringComparison.OrdinalIgnoreCase))
          .Select(b => b.SchemaName)
          .Distinct(System.StringComparer.OrdinalIgnoreCase)];
        if (schemas.Length == 0)
        {
          // No binding registered yet — fall back to the canonical
          // layout (system + default schemas).
          schemas = ["system", "default"];
        }
      }

      // Sorting makes the key independent of binding order: connection "main" with schemas
      // "system" and "default" gives "list:main:default|system" either way.
      var cacheKey = "list:" + pluginConnection + ":" + string.Join("|", schemas.OrderBy(s => s, System.StringComparer.OrdinalIgnoreCase));
      var combined = await _collectionCache.GetOrCreateMetaAsync(
        cacheKey,
        null,
        async () =>
        {
          var all = new List<string>();
          foreach (var schema in schemas)
          {
            // The same plugin connection is used for every schema, and names from all successful
            // schemas are concatenated without removing duplicates.
            var getResult = (await CallPlugin(pluginConnection, async (IDatabaseProviderPlugin plugin) =>
              await plugin.DatabaseStatements.GetCollectionsList(schema)))!;
            // Tolerate missing schemas instead of failing the whole
            // listing.
            if (!getResult.Success) continue;
            if (getResult.Data is List<string> names)
            {
              all.AddRange(names);
            }
          }
          return all;
        });

      // A null value from the cache is reported as a list error rather than an empty success.
      if (combined is null)
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ERROR_GETTING_COLLECTION_LIST.GetAPIResult();
      }

      var result = new APIResult
      {
        Success = true,
        Message = "Collections list loaded Successfully!",
        Data = combined,
      };

      // Without an HttpContext the full list is returned; internal callers such as
      // CheckAttributeInfo and the delete actions rely on this unfiltered path.
      if (httpContext is null)
      {
        return result;
      }

      return await GetUserCollections(combined, httpContext);
    }
    catch (TalteRexException hwe)
    {
      return hwe.GetAPIResult();
    }
    catch (Exception ex)
    {
      return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
    }
  }

  /// <summary>
  /// Keeps only collections the current permission map allows to be read. An empty result after
  /// filtering gives NO_DATA_FOUND, and a null input list gives NO_COLLECTIONS_FOUND.
  /// </summary>
  public async Task<APIResult> GetUserCollections(List<string> collections, HttpContext context)
  {
    List<string> filteredCollections = [];
    if (collections is not null)
    {
      // Permissions for every collection resource are fetched in one action call and returned as a
      // dictionary keyed by collection name.
      var permissions = (await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
      {
        Action = AuthorizationProviderActionsExtension.Authorization(ProviderActionsExtension.Provider(TalteRex.Abstractions.Core.Actions.Get())).GetAuthorizationByResourceType,
        Data = new GetAuthorizationByResourceTypeModel
        {
          ResourceType = ResourceType.Collection
        }
      }))!.Data as Dictionary<string, AuthorizationPermission>;
      foreach (var c in collections)
      {
        // The lookup uses the collection name exactly as listed, so each listed collection needs a
        // matching key in the permission map.
        if (permissions![c].Read)
        {
          filteredCollections.Add(c);
        }
      }
      if (filteredCollections.Count > 0)
      {
        return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).COLLECTION_LIST_RETERIVED.GetAPIResult(filteredCollections);
      }
      return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult();
    }
    return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_COLLECTIONS_FOUND.GetAPIResult();
  }

  /// <summary>
  /// Drops a collection through the plugin, then removes its metadata row and its entry in the
  /// binding map.
  /// </summary>
  public async Task<APIResult> DeleteCollection(object? obj)
  {
    // Deserialization happens before the try block, so an exception here is not converted into an
    // APIResult.
    DeleteCollectionModel model = ActionHelper.DeserializeSingleValue<DeleteCollectionModel>(obj);
    string collection = model.Collection;
    try
    {
      if (string.IsNullOrWhiteSpace(collection))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
      }
      var collectionListResult = await GetCollectionsList(null);
      var collectionList = (collectionListResult.Data as List<string>);
      // The existence check ignores case, matching the rule used when collections are created.
      if (!collectionList!.Select(x => x.ToLower()).Contains(collection.ToLower()))
      {
        return DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_NOT_FOUND.GetAPIResult();
      }

      var schema = await GetSchema(collection, null);
      string deleteCollectionSchema = schema;
      // The plugin receives the schema found for the collection, so the drop targets where the
      // collection actually lives.
      var result = await CallPlugin(async (IDatabaseProviderPlugin plugin) => await plugin.DatabaseStatements.DeleteCollection(deleteCollectionSchema, collection));

      if (!result.Success)
      {
        return result;
      }

      // The metadata row is matched by its Collection field with a case-insensitive equality
      // condition.
      var parameters = new List<DatabaseQuerySearchItem>{
                new(){
                    CaseSensitive = false,
                    Condition = AttributeCondition.EqualsTo,
                    Name = "Collection",
                    Value = collection
                }
            };
      var deleteCollectionRecordModel = new DeleteRecordsByConditionsModel
      {
        Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
        Parameters = parameters
      };
      // The result of removing the metadata row is not checked; once the plugin drop has
      // succeeded, the action reports success.
      await DeleteRecordsByConditions(deleteCollectionRecordModel);
      // The cached binding for the collection is discarded, so a new collection created later with
      // the same name resolves its binding again.
      _collectionBindings.TryRemove(collection, out string? binding);
      await InvalidateSchemaMetaAsync();
      return DatabaseSuccessCodeExtension.Database(SuccessCodes.Get()).COLLECTION_DELETED.GetAPIResult();
    }
    catch (TalteRexException wse)
    {
      return wse.GetAPIResult();
    }
    catch (Exception ex)
    {
      return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
    }
  }
  #endregion
}
