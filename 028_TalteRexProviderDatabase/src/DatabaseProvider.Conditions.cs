/*
 * Filters fetched record lists in memory against search conditions, counts collection records
 * through a layered cache with a live-query fallback, creates the system, default and extensions
 * schemas, and manages organization-level isolation of collections. ApplyConditions keeps a record
 * only when every non-null condition matches, then rewraps the survivors as one page.
 * GetCountByConditions resolves the binding, cache profile, permission digest and query
 * fingerprint before asking the cache, whose factory runs the count through the plugin.
 * LoadCollectionInformationRowsAsync is the loader the cache calls for profiles and exclude
 * attributes, and it also refreshes per-collection metadata from the same registry rows. Isolation
 * reads and changes share one chain: a trimmed collection name, a caller gate allowing two service
 * components or the root user, the config switch (checked only when enabling), then the plugin
 * statement and a warning log.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VSharpException = System.Exception;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalteRex.Provider.Database.Helpers;
using TalteRex.Abstractions.Providers.LayeredCache;

namespace TalteRex.Provider.Database
{
    public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider
    {
        /// <summary>
        /// Conditions combine with AND and null entries are skipped; no conditions returns the
        /// input unchanged, while an empty or non-list Data and a zero-match outcome both return
        /// EmptyRecordsResult.
        /// </summary>
        public APIResult ApplyConditions(APIResult result, List<DatabaseQuerySearchItem> parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return result;
            }

            // The as-cast yields null for any other Data shape, such as an array or a list with
            // different value types, so such results come back empty rather than filtered.
            var records = (result.Data as List<Dictionary<string, object>>) ?? new List<Dictionary<string, object>>();
            if (records == null || records.Count == 0)
            {
                return EmptyRecordsResult();
            }

            var filteredRecords = new List<Dictionary<string, object>>();

            // Apply conditions to each record
            foreach (var record in records)
            {
                bool matchesAllConditions = true;

                foreach (var parameter in parameters)
                {
                    if (parameter == null)
                    {
                        continue;
                    }

                    // A record lacking the named attribute fails the whole set whatever the
                    // condition type, and names are matched with the dictionary's own key
                    // comparer.
                    if (!record.TryGetValue(parameter.Name, out object? recordValue))
                    {
                        matchesAllConditions = false;
                        break;
                    }

                    // Starting at false means any condition other than Equal, Greater, Less and
                    // Contains never matches, and Greater or Less on type pairs outside the three
                    // handled cases rejects the record.
                    bool conditionResult = false;

                    if (parameter.Condition == AttributeCondition.Equal)
                    {
                        // Handle string comparison with case sensitivity
                        string recordStr = recordValue?.ToString() ?? "";
                        // Null values become empty text here, so a null record value equals a null
                        // or empty parameter value in the string branch.
                        string paramStr = parameter.Value?.ToString() ?? "";

                        // Try parsing as DateTime for date comparisons
                        if (recordValue is DateTime || DateTime.TryParse(recordValue?.ToString(), out _))
                        {
                            // Any record value whose text parses as a date takes this branch, and
                            // the parameter is parsed as well, both using the current culture; a
                            // parameter that is null or no date does not match. Equality is to the
                            // minute, so values differing only in seconds or fractions match.
                            DateTime recordDate = DateTime.Parse(recordValue.ToString());
                            conditionResult = DateTime.TryParse(parameter.Value?.ToString(), out DateTime paramDate) &&
                                             recordDate.Year == paramDate.Year &&
                                             recordDate.Month == paramDate.Month &&
                                             recordDate.Day == paramDate.Day &&
                                             recordDate.Hour == paramDate.Hour &&
                                             recordDate.Minute == paramDate.Minute;
                        }
                        else
                        {
                            // String comparison (case-sensitive or case-insensitive)
                            conditionResult = parameter.CaseSensitive
                                ? string.Equals(recordStr, paramStr, StringComparison.Ordinal)
                                : string.Equals(recordStr, paramStr, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    else if (parameter.Condition == AttributeCondition.GreaterThan || parameter.Condition == AttributeCondition.LessThan)
                    {
                        // Handle numeric comparison
                        if (IsNumeric(recordValue) && IsNumeric(parameter.Value))
                        {
                            // The numeric test looks at runtime types only, so text such as "5" is
                            // not numeric here; both sides convert to double, so an int 5 and a
                            // decimal 5.0 compare as equal.
                            double recordNum = Convert.ToDouble(recordValue);
                            double paramNum = Convert.ToDouble(parameter.Value);
                            conditionResult = parameter.Condition == AttributeCondition.GreaterThan
                                ? recordNum > paramNum
                                : recordNum < paramNum;
                        }
                        // Handle DateTime comparison
                        else if (recordValue is DateTime || parameter.Value is DateTime)
                        {
                            // Reached when either side is a DateTime and the pair is not numeric;
                            // the other side is parsed from its text, and a side that is null or
                            // no date rejects the record.
                            conditionResult = DateTime.TryParse(recordValue?.ToString(), out DateTime recordDate)
                                && DateTime.TryParse(parameter.Value?.ToString(), out DateTime paramDate)
                                && (parameter.Condition == AttributeCondition.GreaterThan
                                    ? recordDate > paramDate
                                    : recordDate < paramDate);
                        }
                        // Handle string comparison with case sensitivity
                        else if (recordValue is string && parameter.Value is string)
                        {
                            // Ordinal comparison orders by character codes: case-sensitive "Zeta"
                            // Greater "alpha" is false because 'Z' sorts before 'a', while
                            // case-insensitive it is true because Z sorts after A.
                            string recordStr = (string)recordValue;
                            string paramStr = (string)parameter.Value;
                            int comparison = parameter.CaseSensitive
                                ? string.Compare(recordStr, paramStr, StringComparison.Ordinal)
                                : string.Compare(recordStr, paramStr, StringComparison.OrdinalIgnoreCase);

                            conditionResult = parameter.Condition == AttributeCondition.GreaterThan
                                ? comparison > 0
                                : comparison < 0;
                        }
                    }
                    else if (parameter.Condition == AttributeCondition.Includes)
                    {
                        // Handle string comparison with case sensitivity
                        string valueStr = recordValue?.ToString() ?? "";

                        // Contains means the record value equals one listed item, not a substring:
                        // a parameter text ["a","b"] matches record value "b" but not "ab", and a
                        // null parameter reads as an empty list that matches nothing.
                        try
                        {
                            // Expected format: JSON string representing a list of strings
                            var list = JsonSerializer.Deserialize<List<string>>(parameter.Value?.ToString() ?? "[]");
                            if (list != null)
                            {
                                conditionResult = list.Any(item => parameter.CaseSensitive
                                    ? string.Equals(valueStr, item, StringComparison.Ordinal)
                                    : string.Equals(valueStr, item, StringComparison.OrdinalIgnoreCase));
                            }
                        }
                        catch (JsonException)
                        {
                            conditionResult = false; // Don't match if we can't parse as list
                        }
                    }

                    // The first failing condition stops checking the rest for that record.
                    if (!conditionResult)
                    {
                        matchesAllConditions = false;
                        break;
                    }
                }

                if (matchesAllConditions)
                {
                    filteredRecords.Add(record);
                }
            }

            // All matches go into a single page whose size and total equal the match count, e.g. 7
            // matches give Page 1, PageSize 7, PageCount 1, Total 7; zero matches take the empty
            // result instead of a zero-size page.
            if (filteredRecords.Count > 0)
            {
                var filteredCount = filteredRecords.Count;
                var countPagination = new Pagination
                {
                    Page = 1,
                    PageSize = filteredCount,
                    PageCount = 1,
                    Total = filteredCount
                };
                object pagination = new { Pagination = countPagination };

                return SuccessCodes.Get().Database().RECORDS_FETCHED.GetAPIResult(filteredRecords, pagination);
            }
            return EmptyRecordsResult();
        }

        /// <summary>
        /// Type test only: long, short, byte and numeric strings all count as non-numeric here.
        /// </summary>
        private static bool IsNumeric(object value)
        {
            return value is int || value is double || value is float || value is decimal;
        }

        // Count records of a collection matching a set of conditions.
        // <param name="obj">The parameter to get the count of records.</param>
        public async Task<APIResult> GetCountByConditions(object obj)
        {
            // Because VSharpException aliases System.Exception, any failure in the body becomes a
            // result: TalteRexException keeps its own, everything else becomes GENERIC
            // carrying the message.
            try
            {
                var model = ActionHelper.DeserializeSingleValue<GetCountByConditionsModel>(obj);
                var collection = model.Collection;
                var parameters = model.Parameters;
                HttpContext httpContext = _httpContextAccessor.HttpContext;

                var selectSettings = model.SelectSettings;

                // Validate required parameters
                if (string.IsNullOrWhiteSpace(collection))
                {
                    return ErrorCodes.Get().Database().COLLECTION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
                }

                // A binding resolution error returns before the cache is touched; the resolved
                // binding, joined with the collection, keys the cache entries.
                var resolution = await ResolveOperationBindingAsync(collection, model.Connection, model.Binding);
                var operationBindingName = resolution.bindingName;
                if (resolution.unauthorizedResult != null) return resolution.unauthorizedResult;
                var binding = DatabaseSchemaNames.Resolve(collection, operationBindingName);

                // Hot path: profiled collections cache the count. The query fingerprint folds in
                // the conditions and the select settings, the permission digest the requester.
                // Every miss and every bypass falls through to the live query.
                var profile = await _collectionCache.ResolveCollectionProfileAsync(collection, LoadCollectionInformationRowsAsync);
                var permDigest = DatabaseCollectionCache.BuildPermDigest(httpContext);
                var queryFingerprint = DatabaseCollectionCache.BuildQueryFingerprint("count", parameters, selectSettings, null);
                // The cache is used only when the collection has a profile and at least one tier
                // is available; otherwise the request goes straight to the live count.
                if (profile != CacheProfile.None && _collectionCache.HasAnyTier)
                {
                    var cachedCount = await _collectionCache.GetOrCreateQueryAsync(binding, collection, profile, queryFingerprint, permDigest, async () =>
                    {
                        var countResult = await LiveCountAsync(collection, parameters, selectSettings);
                        // Only an int Data is stored, as a single row {"count": n}; any other
                        // shape makes the factory return null, which the check below treats as a
                        // miss.
                        return countResult.Data is int count
                            ? new CachedQueryPayload
                            {
                                Records = [new Dictionary<string, object?> { ["count"] = count }]
                            }
                            : null;
                    });
                    if (cachedCount != null && cachedCount.Records.Count > 0)
                    {
                        // The count is read back from the first row's "count" key, defaulting to 0
                        // when the key is absent.
                        return SuccessCodes.Get().Database().RECORDS_COUNT_FETCHED.GetAPIResult(cachedCount.Records[0].GetValueOrDefault("count") ?? 0);
                    }
                }

                // Misses, bypassed profiles and null payloads all end here at the live query.
                return await LiveCountAsync(collection, parameters, selectSettings);
            }
            catch (TalteRexException vse)
            {
                return vse.GetAPIResult();
            }
            catch (VSharpException ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        // Run database schema
        public async Task<APIResult> CreateSchemaAction()
        {
            try
            {
                // Schemas are created in order system, default, extensions, stopping at the first
                // failure, and a null result becomes SCHMEA_CREATION_FAILED; the pgcrypto
                // extension is created in the extensions schema only after all three succeed.
                return await CallPlugin(async plugin =>
                {
                    var constants = plugin.DatabaseConstants;
                    APIResult schemaResult = null;
                    foreach (var schemaName in new[] { constants.GetSystemSchema(), constants.GetDefaultSchema(), constants.GetExtensionsSchema() })
                    {
                        schemaResult = await plugin.DatabaseStatements.CreateSchema(schemaName);
                        if (schemaResult == null || !schemaResult.Success) return schemaResult ?? ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED.GetAPIResult();
                    }
                    return await plugin.DatabaseStatements.CreateExtension("pgcrypto", constants.GetExtensionsSchema());
                });
            }
            catch (TalteRexException vse)
            {
                return vse.GetAPIResult();
            }
            catch (VSharpException ex)
            {
                // Unexpected failures are logged and written to the console, and the caller gets
                // the fixed schema-creation error rather than the exception message.
                _logger.LogError(ex, "CreateSchemaAction failed");
                Console.WriteLine($"[Error] {ex}");

                return ErrorCodes.Get().Database().SCHMEA_CREATION_FAILED.GetAPIResult();
            }
        }

        /// <summary>
        /// Reads every row of the OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION registry with no
        /// conditions; the cache calls it as its loader when it needs profiles or exclude
        /// attributes.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> LoadCollectionInformationRowsAsync()
        {
            // The scope from BeginOwnInternalAccess stays open until the method returns, covering
            // the schema read, the query and the metadata refresh.
            using var internalRead = BeginOwnInternalAccess();
            var schema = await GetSchema("OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", null);
            var designer = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.GetMultipleRecords, "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", null);
            // A plugin result whose Data is not a dictionary list becomes an empty list, so the
            // metadata refresh then runs on zero rows.
            var rows = (await CallPlugin(async plugin =>
            {
                var list = (await plugin.BuildAndQueryDictionaryAsync(designer)).ToList();
                return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(list);
            })).Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
            // Per-collection derived state comes out of the same rows.
            _collectionCache.RefreshCollectionMeta(rows);
            return rows;
        }

        /// <summary>
        /// Mints a new version for the collection under its resolved binding; when the changed
        /// collection is the registry itself, the per-collection metadata derived from its rows is
        /// cleared too.
        /// </summary>
        private async Task InvalidateCollectionRecordsAsync(string collection)
        {
            var binding = DatabaseSchemaNames.Resolve(collection, await GetCollectionBinding(collection));
            await _collectionCache.MintCollectionVersionAsync(binding, collection);
            if (string.Equals(collection, "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", StringComparison.OrdinalIgnoreCase))
            {
                _collectionCache.ClearCollectionMeta();
            }
        }

        /// <summary>
        /// Mints a new schema version in the collection cache and does nothing else.
        /// </summary>
        private async Task InvalidateSchemaMetaAsync()
        {
            await _collectionCache.MintSchemaVersionAsync();
        }

        private async Task<string> GetExcludeAttributesForCollectionAsync(string collection)
            => await _collectionCache.GetExcludeAttributesAsync(collection, LoadCollectionInformationRowsAsync);

        /// <summary>
        /// Removes the listed keys from every row in place: "a, ,b" splits into a and b, a blank
        /// list leaves rows untouched, and keys a row lacks are skipped by Dictionary.Remove.
        /// </summary>
        private static void ApplyExcludedAttributes(List<Dictionary<string, object>> records, string excludeAttributesCsv)
        {
            if (string.IsNullOrWhiteSpace(excludeAttributesCsv)) return;
            var excluded = excludeAttributesCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            foreach (var row in records)
                foreach (var key in excluded)
                    row.Remove(key);
        }

        // Toggles organization isolation for one collection, after the validation, actor and
        // switch checks.
        public Task<APIResult> EnableOrganizationIsolation(object obj) => ChangeIsolationAsync(obj, enable: true);
        /// <summary>
        /// Disabling skips the switch check in ChangeIsolationAsync, so a collection can be
        /// un-isolated even while the switch is off.
        /// </summary>
        public Task<APIResult> DisableOrganizationIsolation(object obj) => ChangeIsolationAsync(obj, enable: false);

        // The isolation state of one collection, as the plugin reports it. It is a schema read,
        // so it carries the same gate as the change itself.
        public async Task<APIResult> GetOrganizationIsolation(object obj)
        {
            try
            {
                // The name is trimmed, and a missing request or blank name returns
                // COLLECTION_NOT_VALID before the caller is checked.
                var collection = ActionHelper.DeserializeSingleValue<IsolationRequest>(obj)?.Collection?.Trim() ?? "";
                if (collection.Length == 0)
                {
                    return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();
                }
                if (!MayChangeIsolation())
                {
                    return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Only root can see a collection's isolation");
                }

                // The schema comes from the binding record when there is one, so the plugin reads
                // the same schema a change would target.
                var schema = await IsolationSchemaAsync(collection);
                return await CallPlugin(plugin => plugin.DatabaseStatements.GetOrganizationIsolation(schema, collection));
            }
            catch (TalteRexException vse)
            {
                return vse.GetAPIResult();
            }
            catch (VSharpException ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: name, caller gate, then the switch only when enabling, so
        /// an unauthorized caller is refused and logged before the config is read.
        /// </summary>
        private async Task<APIResult> ChangeIsolationAsync(object obj, bool enable)
        {
            try
            {
                var collection = ActionHelper.DeserializeSingleValue<IsolationRequest>(obj)?.Collection?.Trim() ?? "";
                if (collection.Length == 0)
                {
                    return ErrorCodes.Get().Database().COLLECTION_NOT_VALID.GetAPIResult();
                }
                if (!MayChangeIsolation())
                {
                    // Only refused callers are logged here; successful and failed changes are
                    // logged in ApplyIsolationAsync.
                    _logger.LogWarning("[Isolation] Refused to {Change} isolation of {Collection} for {Caller}", enable ? "enable" : "disable", collection, GetCallerUserId());
                    return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Only root can change a collection's isolation");
                }
                if (enable && !await IsolationSwitchOnAsync())
                {
                    return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Organization isolation is switched off (" + IsolationSwitchKey + ")");
                }
                return await ApplyIsolationAsync(collection, enable);
            }
            catch (TalteRexException vse)
            {
                return vse.GetAPIResult();
            }
            catch (VSharpException ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// knownSchema lets the creation path pass a schema it already has; otherwise the schema is
        /// resolved from the binding.
        /// </summary>
        private async Task<APIResult> ApplyIsolationAsync(string collection, bool enable, string knownSchema = null)
        {
            var schema = string.IsNullOrWhiteSpace(knownSchema) ? await IsolationSchemaAsync(collection) : knownSchema;
            var result = await CallPlugin(plugin => enable
                ? plugin.DatabaseStatements.EnableOrganizationIsolation(schema, collection)
                : plugin.DatabaseStatements.DisableOrganizationIsolation(schema, collection));
            // The outcome is logged at warning level on both success and failure, with the error
            // code and details when it fails.
            _logger.LogWarning("[Isolation] {Change} organization isolation of {Collection} by {Caller}: {Outcome}",
                enable ? "Enable" : "Disable", collection, CallerName(),
                result.Success ? "ok" : $"{result.ErrorCode} {result.AdditionalErrorInformation}");
            return result;
        }

        // A collection declared "Isolation": "Organization" isolates itself when it is defined,
        // once the switch is on.
        private async Task ApplyIsolationOnCreateAsync(CollectionDefinition definition, string? schema = null)
        {
            // Returns silently for a missing name and for every declaration other than
            // Organization (compared case-insensitively after trimming), including None and empty.
            if (definition?.Name == null || !string.Equals(definition.Information?.Isolation?.Trim(), IsolationOrganization, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!await IsolationSwitchOnAsync())
            {
                _logger.LogInformation("[Isolation] {Collection} asks for organization isolation; switch {Key} is off", definition.Name, IsolationSwitchKey);
                return;
            }
            // The result is not returned or thrown; a failed change shows only in the log written
            // by ApplyIsolationAsync.
            await ApplyIsolationAsync(definition.Name, enable: true, schema);
        }

        private async Task<string> IsolationSchemaAsync(string collection)
        {
            // The collection's schema comes from its binding record when it has one.
            var binding = await GetCollectionBinding(collection);
            // The schema resolved from the collection and binding name is the fallback, replaced
            // by the binding row's SchemaName only when the binding is non-blank and its row is
            // found.
            var schema = DatabaseSchemaNames.Resolve(collection, binding);
            if (!string.IsNullOrWhiteSpace(binding))
            {
                var bindingRow = await FindBindingRecordAsync(binding.Trim());
                if (bindingRow != null) schema = bindingRow.SchemaName;
            }
            return schema;
        }

        // Allowed: the core and this provider as service callers, and the root user.
        private bool MayChangeIsolation()
        {
            // Only service callers with one of these two component codes pass as services; any
            // other service caller falls through to the root-user check.
            var caller = ActionCallerContextAccessor.CurrentContext;
            if (caller?.Type == CallerType.Component
                && (caller.ComponentCode == "OBROVIK_CORE" || caller.ComponentCode == "OBROVIK_PROVIDER_DATABASE"))
            {
                return true;
            }
            var userId = GetCallerUserId();
            // An empty user id is refused before the root lookup.
            return userId != Guid.Empty && _componentContext.Environment.IsRoot(userId);
        }

        private string CallerName()
        {
            var caller = ActionCallerContextAccessor.CurrentContext;
            // Used only for logging: service callers appear by component code, everyone else as
            // "user" plus the caller id.
            return caller?.Type == CallerType.Component ? caller.ComponentCode : $"user {GetCallerUserId()}";
        }

        // The master switch: "on", "true" or "1".
        private async Task<bool> IsolationSwitchOnAsync()
        {
            try
            {
                // The value is trimmed and lowercased first, so " ON " counts as on; a missing
                // config reads as empty text and counts as off.
                var value = (await _componentContext.Config.GetConfig(GetCode(), IsolationSwitchKey))?.ToString()?.Trim().ToLowerInvariant() ?? "";
                return value == "on" || value == "true" || value == "1";
            }
            catch (VSharpException ex)
            {
                _logger.LogWarning(ex, "[Isolation] Reading {Key}", IsolationSwitchKey);
                // A failed config read is logged and treated as off, so enabling is refused rather
                // than failing with an error.
                return false;
            }
        }

        // Isolation is declarable on any collection: "Organization" (isolated at creation)
        // or "None" with a REQUIRED reason (a deliberate platform-wide collection, the reason
        // stays visible in the registry). Anything else fails the definition.
        internal static APIResult? ValidateIsolationDeclaration(CollectionDefinition? definition)
        {
            // Returns null when the declaration is valid and an error result otherwise; empty and
            // Organization are accepted as they are, in any letter case.
            var isolation = definition?.Information?.Isolation?.Trim() ?? "";
            if (isolation.Length == 0 || string.Equals(isolation, IsolationOrganization, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (string.Equals(isolation, IsolationNone, StringComparison.OrdinalIgnoreCase))
            {
                // A None declaration is valid only with a non-blank reason.
                if (!string.IsNullOrWhiteSpace(definition?.Information?.IsolationReason))
                {
                    return null;
                }
                return ErrorCodes.Get().Database().COLLECTION_DEFINITION_NOT_VALID.GetAPIResult(definition?.Name + ": \"Isolation\": \"None\" needs an \"IsolationReason\" (why the collection is platform-wide)");
            }
            return ErrorCodes.Get().Database().COLLECTION_DEFINITION_NOT_VALID.GetAPIResult(definition?.Name + ": \"Isolation\" must be \"" + IsolationOrganization + "\", \"" + IsolationNone + "\" or empty, not \"" + isolation + "\"");
        }

        // The declared isolation travels in the registry row itself: the DECLARATION decides.
        // While the registry has no isolation columns yet, the row stays untouched.
        private static void AddIsolationDeclaration(Dictionary<string, object> row, CollectionDefinition? definition)
        {
            // While the flag is off, the row keeps no isolation keys at all, not even empty ones.
            if (!_registryHasIsolationColumns)
            {
                return;
            }
            var isolation = definition?.Information?.Isolation?.Trim() ?? "";
            // Matching declarations are normalized to the constants' exact casing, so
            // "organization" is stored as IsolationOrganization; any other value is stored trimmed
            // as given.
            if (string.Equals(isolation, IsolationOrganization, StringComparison.OrdinalIgnoreCase))
            {
                isolation = IsolationOrganization;
            }
            else if (string.Equals(isolation, IsolationNone, StringComparison.OrdinalIgnoreCase))
            {
                isolation = IsolationNone;
            }
            // stored as the keyword code, not the display text
            row[IsolationColumn] = isolation;
            // The reason is stored only for None and cleared to empty text otherwise, so a stale
            // reason never sits beside Organization.
            row[IsolationReasonColumn] = isolation == IsolationNone ? (definition?.Information?.IsolationReason?.Trim() ?? "") : "";
        }

        /// <summary>
        /// The three steps run one after another, each awaited, so an exception in one stops the
        /// steps after it.
        /// </summary>
        public override async Task OnAppReady()
        {
            await EnsureRegistryIsolationColumnsAsync();
            await EnsureAuditKeysAsync(null);
            await IsolateDeclaredCollectionsAsync();
        }
    }
}
