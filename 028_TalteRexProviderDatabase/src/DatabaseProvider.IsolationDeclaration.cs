/*
 * Handles a request to mark a registered collection as organization-isolated or not. It parses and
 * validates the declaration, confirms the collection is in the registry, and checks the caller. It
 * then writes the declared values into the registry collection under internal access and refreshes
 * the registry and schema memo. Finally it applies or lifts the filter, and every outcome ends up
 * as an APIResult rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Database.Helpers;


namespace TalteRex.Provider.Database
{
    public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
    {
        /// <summary>
        /// Declares a collection row as isolated or not isolated.
        ///
        /// The collection's owner may set it; root and core may change anything.
        /// Anyone else is refused.
        ///
        /// "Organization" applies the filter immediately when
        /// OBROVIK_PROVIDER_DATABASE_ORGANIZATION_ISOLATION is on; while the switch is
        /// off the declaration is recorded and the declarer is told it is not applied yet.
        /// "None" reverts to not isolated.
        /// </summary>
        public virtual async Task<APIResult> SetIsolationAsync(object data)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<SetIsolationRequest>(data);
                // A null request or missing name trims to an empty string, which is refused before
                // any registry access.
                var collection = request?.Collection?.Trim() ?? "";
                if (collection.Length == 0)
                    return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();

                // Validated with the same rule as any other collection declaration.
                var declared = new CollectionDefinition
                {
                    Name = collection,
                    Information = new CollectionInformation
                    {
                        Isolation = request?.Isolation,
                        IsolationReason = request?.IsolationReason,
                    }
                };
                // The validator returns an error result for a bad isolation or reason and null
                // when the declaration is acceptable.
                var vocabError = ValidateIsolationDeclaration(declared);
                if (vocabError != null)
                    return vocabError;

                // Existence is a linear scan of the registry rows, matching the "Collection" value
                // regardless of case.
                var collectionRow = (await LoadCollectionInformationRowsAsync())
                    .Any(record => string.Equals(
                        record.GetValueOrDefault("Collection")?.ToString(),
                        collection,
                        StringComparison.OrdinalIgnoreCase));
                if (!collectionRow)
                    return ErrorCodes.Get().Database().COLLECTION_NOT_FOUND.GetAPIResult(collection);

                // The owner is the component code cached for this collection, with the registry
                // row loader passed in as its source.
                var owner = await _collectionCache.GetComponentAsync(
                    collection,
                    LoadCollectionInformationRowsAsync);

                var callerContext = ActionCallerContextAccessor.CurrentContext;
                // Only a Module caller whose ComponentCode equals a non-empty owner, ignoring
                // case, qualifies as owner; anyone else must pass MayChangeIsolation.
                var ownerMaySet = callerContext != null
                    && callerContext.Type == CallerType.Component
                    && !string.IsNullOrEmpty(owner)
                    && string.Equals(callerContext.ComponentCode, owner, StringComparison.OrdinalIgnoreCase);
                if (!ownerMaySet && !MayChangeIsolation())
                {
                    _logger.LogWarning(
                        "[Isolation] Refused to set the isolation of {Collection} (owner {Owner}) for {Caller}",
                        collection, owner, CallerName());
                    return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult(
                        $"Only {owner}, root or core can set the isolation of {collection}");
                }

                // The isolation columns are added on first use, so the update below never targets
                // columns the registry lacks.
                if (!_registryHasIsolationColumns)
                    await EnsureRegistryIsolationColumnsAsync();

                // The declared pair is written through the regular record update, under the
                // provider's own internal access.
                var declaration = new Dictionary<string, object?>();
                // The outcome below is read back from this dictionary, so it follows what was
                // actually written rather than the raw request.
                AddIsolationDeclaration(declaration, declared);

                APIResult written;
                // The internal access scope is disposed as soon as the write finishes, before the
                // reload and filter steps run.
                using (BeginOwnInternalAccess())
                {
                    written = await UpdateRecordsByConditions(new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION",
                        Data = declaration,
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new()
                            {
                                // The update matches the registry row whose Collection equals the
                                // trimmed name, compared case-sensitively.
                                Name = "Collection",
                                Value = collection,
                                Condition = AttributeCondition.Equal,
                                CaseSensitive = true
                            }
                        }
                    });
                }
                // A failed write is returned unchanged, so nothing is reloaded and no filter is
                // touched.
                if (!written.Success)
                    return written;

                // The registry rows are reloaded and the schema memo is dropped, so the next
                // action reads the new declaration.
                await LoadCollectionInformationRowsAsync();
                await InvalidateSchemaMetaAsync();

                // A missing isolation entry reads as an empty string and falls through to the
                // cleared branch.
                var isolationNow = declaration.GetValueOrDefault(IsolationColumn)?.ToString() ?? "";
                APIResult applied;
                if (isolationNow == IsolationOrganization)
                {
                    // With the switch on the filter is applied now; with it off the call still
                    // succeeds and reports that isolation is pending.
                    applied = await IsolationSwitchOnAsync()
                        ? await ApplyIsolationAsync(collection, true, null)
                        : SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(
                            "Declared; OBROVIK_PROVIDER_DATABASE_ORGANIZATION_ISOLATION is off, so not isolated yet");
                }
                else if (isolationNow == IsolationNone)
                {
                    // Reverting to None lifts the filter whatever the switch says.
                    applied = await ApplyIsolationAsync(collection, false, null);
                }
                else
                {
                    applied = SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult("Declaration cleared");
                }

                // Every isolation change is stamped in the log.
                _logger.LogWarning(
                    "[Isolation] {Collection} declared \"{Isolation}\" by {Caller}: {Outcome}",
                    collection,
                    isolationNow,
                    CallerName(),
                    applied.Success ? "ok" : $"{applied.ErrorCode} {applied.AdditionalErrorInformation}");

                // Callers get the apply step's result, so a failed apply surfaces even though the
                // declaration is already stored.
                return applied;
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }
    }
}
