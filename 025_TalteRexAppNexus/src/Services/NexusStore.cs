/*
 * Gives the app one gateway for reading, counting, inserting, updating and deleting rows through
 * the host's database actions, and keeps organization-owned collections bound to one organization.
 * The acting organization is chosen in this order: an AsyncLocal binding set by ForOrganization,
 * then none while AcrossOrganizations is active, then the current request, cached in
 * HttpContext.Items after one lookup. Reads and counts add an Organization filter, and inserts
 * stamp that column. Updates and deletes first probe the row through the filtered read. Run sends
 * each action in the matching data scope and turns failures into exceptions, and NexusRecord gives
 * case-insensitive access to the rows that come back.
 */
using System.Globalization;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Nexus.Services
{
    /// <summary>
    /// Thin database gateway over the parent workspace's database provider.
    /// </summary>
    internal sealed class NexusStore
    {
        // Records are organization-owned: every tenant collection carries an `Organization` column, and every
        // access is bound to the active organization.
        public static readonly IReadOnlySet<string> OrganizationCollections = new HashSet<string>(StringComparer.Ordinal)
        {
            "OBROVIK_APP_NEXUS_CHANNELS",
            "OBROVIK_APP_NEXUS_GROUPS",
            "OBROVIK_APP_NEXUS_CANVASES",
            "OBROVIK_APP_NEXUS_CANVAS_TEMPLATES",
            "OBROVIK_APP_NEXUS_LISTS",
            "OBROVIK_APP_NEXUS_EMOJI",
            "OBROVIK_APP_NEXUS_WEBHOOKS",
            "OBROVIK_APP_NEXUS_WORKFLOWS",
            "OBROVIK_APP_NEXUS_SETTINGS",
            "OBROVIK_APP_NEXUS_AUDIT",
            "OBROVIK_APP_NEXUS_SCHEDULED"
        };

        /// <summary>
        /// Key under which the request's resolved organization Id is cached in HttpContext.Items,
        /// so the organization lookup runs at most once per request.
        /// </summary>
        private const string ActiveOrganizationItemKey = "OBROVIK_APP_NEXUS_ACTIVE_ORGANIZATION";

        // Call-path-scoped organization. AsyncLocal rides ExecutionContext, so it survives the awaits
        // between binding the organization and reaching the store.
        private static readonly AsyncLocal<Guid?> ScopedOrganization = new();

        // Lets runtime work (scheduler and webhook lookups) address rows of any organization.
        private static readonly AsyncLocal<bool> CrossOrganization = new();

        private readonly IComponentContext _componentContext;
        /// <summary>
        /// Optional. With no accessor, or outside a request, nothing is cached and each
        /// OrganizationFor call looks the organization up again.
        /// </summary>
        private readonly IHttpContextAccessor? _contextAccessor;

        public NexusStore(IComponentContext componentContext, IHttpContextAccessor? contextAccessor = null)
        {
            _componentContext = componentContext;
            _contextAccessor = contextAccessor;
        }

        // Binds every record access on this call path to an organization. Nests and restores, so the
        // binding never leaks into the caller.
        public static IDisposable ForOrganization(Guid organizationId)
        {
            // Capturing the prior value lets scopes nest: after ForOrganization(A) then
            // ForOrganization(B), disposing B's handle sets the value back to A, and disposing A's
            // handle sets it back to null.
            Guid? previous = ScopedOrganization.Value;
            // This method is not async, so the AsyncLocal change stays on the caller's execution
            // context until the returned handle is disposed.
            ScopedOrganization.Value = organizationId;
            return new Restore(() => ScopedOrganization.Value = previous);
        }

        // Lifts the binding for system runtime work that must walk every organization.
        public static IDisposable AcrossOrganizations()
        {
            bool previous = CrossOrganization.Value;
            // While this is true, OrganizationFor returns null for tenant collections, unless a
            // ForOrganization binding is also active, which still takes precedence.
            CrossOrganization.Value = true;
            return new Restore(() => CrossOrganization.Value = previous);
        }

        // The organization a record access in the given collection is bound to; null when the collection
        // is not organization-owned or the call path runs across organizations.
        public async Task<Guid?> OrganizationFor(string collection)
        {
            // Collections outside the set are never filtered or stamped, whatever binding is
            // active.
            if (!OrganizationCollections.Contains(collection))
            {
                return null;
            }

            // An explicit binding wins over both the cross-organization flag and the request.
            // Guid.Empty counts as no binding and falls through to the next check.
            if (ScopedOrganization.Value is Guid scoped && scoped != Guid.Empty)
            {
                return scoped;
            }

            // Checked before the request, so work lifted across organizations is not narrowed to
            // the requesting user's organization.
            if (CrossOrganization.Value)
            {
                return null;
            }

            HttpContext? context = _contextAccessor?.HttpContext;
            // A cached entry counts only when it is a Guid; any other object under the key is
            // ignored and the lookup runs again.
            if (context?.Items.TryGetValue(ActiveOrganizationItemKey, out object? cached) == true && cached is Guid cachedId)
            {
                return cachedId;
            }

            // Outside a request the result is returned but not cached.
            Guid organizationId = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions);
            if (context is not null)
            {
                context.Items[ActiveOrganizationItemKey] = organizationId;
            }

            return organizationId;
        }

        // Scopes a parameter list to the acting organization.
        private async Task<List<DatabaseQuerySearchItem>> Scoped(
            string collection,
            List<DatabaseQuerySearchItem>? parameters)
        {
            // Copies the caller's list, so adding the filter never alters it; a null list becomes
            // an empty one.
            List<DatabaseQuerySearchItem> scoped = new(parameters ?? new List<DatabaseQuerySearchItem>());
            if (await OrganizationFor(collection) is Guid organizationId)
            {
                // Appended to the caller's conditions, so [Id = x] becomes [Id = x, Organization =
                // org]. With no organization (cross-organization or a non-tenant collection) the
                // copy is returned unchanged.
                scoped.Add(Where("Organization", organizationId));
            }

            return scoped;
        }

        // UpdateRecordById/DeleteRecordById carry no organization filter of their own, matching a row by
        // Id alone. Probing through the scoped Find first makes a foreign Id read back as absent.
        private async Task RequireInOrganization(string collection, Guid id)
        {
            // Short-circuits, so non-tenant collections and cross-organization calls issue no
            // extra read. Otherwise GetById goes through Find with its Organization filter, and an
            // empty Guid also reads back as null and throws NO_RESULT.
            if (OrganizationCollections.Contains(collection)
                && await OrganizationFor(collection) is not null
                && await GetById(collection, id) is null)
            {
                throw new TalteRexException(ErrorCodes.Get().Database().NO_RESULT);
            }
        }

        /// <summary>
        /// Every condition built here compares case-insensitively, and the comparison defaults to
        /// equality.
        /// </summary>
        public static DatabaseQuerySearchItem Where(
            string name,
            object value,
            AttributeCondition condition = AttributeCondition.Equal)
        {
            return new DatabaseQuerySearchItem
            {
                Name = name,
                Value = value,
                Condition = condition,
                CaseSensitive = false
            };
        }

        /// <summary>
        /// Reads records. Ordering and pagination are passed through SelectSettings, so they are applied in
        /// the query itself. Order-by-creation is expressed by passing orderDescendingBy = "CreatedOn".
        /// </summary>
        public async Task<List<NexusRecord>> Find(
            string collection,
            List<DatabaseQuerySearchItem>? parameters = null,
            string? orderBy = null,
            string? orderDescendingBy = null,
            int limit = -1)
        {
            string action = Actions.Get().Provider().Database().GetRecords;
            // With limit 1, PageSize 1 and Page 1 ask for the first row only. With the default -1,
            // both PageSize and Page are passed as -1.
            GetRecordsModel model = new()
            {
                Collection = collection,
                Parameters = await Scoped(collection, parameters),
                SelectSettings = new SelectSettings
                {
                    PageSize = limit,
                    Page = limit > 0 ? 1 : -1,
                    OrderBy = orderBy,
                    OrderDescendingBy = orderDescendingBy
                }
            };

            // allowNoData is true, so a NO_DATA_FOUND reply becomes success with no Data, which
            // ToRecords maps to an empty list.
            APIResult result = await Run(action, true, model);
            return ToRecords(result.Data);
        }

        public async Task<NexusRecord?> FindOne(string collection, List<DatabaseQuerySearchItem>? parameters)
        {
            // No ordering is requested, so with several matches the row returned is whichever the
            // provider yields first.
            List<NexusRecord> records = await Find(collection, parameters, null, null, 1);
            return records.FirstOrDefault();
        }

        public async Task<NexusRecord?> GetById(string collection, Guid id)
        {
            // An empty Guid is answered without a database call.
            if (id == Guid.Empty)
            {
                return null;
            }

            return await FindOne(collection, new List<DatabaseQuerySearchItem> { Where("Id", id) });
        }

        public async Task<int> Count(string collection, List<DatabaseQuerySearchItem>? parameters)
        {
            string action = Actions.Get().Provider().Database().GetCountByConditions;
            GetCountByConditionsModel model = new()
            {
                Collection = collection,
                Parameters = await Scoped(collection, parameters),
                SelectSettings = new SelectSettings()
            };

            APIResult result = await Run(action, true, model);
            // A JSON number is read as Int32, and GetInt32 throws if the number does not fit.
            if (result.Data is JsonElement element && element.ValueKind == JsonValueKind.Number)
            {
                return element.GetInt32();
            }

            // Fallback for any other Data: its invariant text is parsed. Null or non-numeric data,
            // such as the null Data of an empty result, yields 0.
            return int.TryParse(Convert.ToString(result.Data, CultureInfo.InvariantCulture), out int count) ? count : 0;
        }

        /// <summary>
        /// Inserts a row under a fresh version-7 Id. Organization-owned collections get the acting
        /// organization bound to the row.
        /// </summary>
        public async Task<Guid> Insert(string collection, Dictionary<string, object?> data, Guid userId)
        {
            // Any Id the caller put in data is overwritten. The caller's own dictionary is
            // modified, so afterwards it holds the new Id and, for tenant collections, the
            // Organization.
            Guid id = Guid.CreateVersion7();
            data["Id"] = id;

            // Never trust a client-supplied scope; bind the authenticated organization record.
            data.Remove("Organization");
            // Only tenant collections get the column back; for other collections a caller-supplied
            // Organization is simply dropped.
            if (OrganizationCollections.Contains(collection))
            {
                // Null here means the call path runs across organizations with no ForOrganization
                // binding, so inserts in that mode must be wrapped in ForOrganization.
                data["Organization"] = await OrganizationFor(collection)
                    ?? throw new TalteRexException(ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED);
            }

            await Run(Actions.Get().Provider().Database().InsertRecord, false, new InsertRecordModel
            {
                Collection = collection,
                Data = data,
                UserId = userId
            });

            return id;
        }

        public async Task Update(string collection, Guid id, Dictionary<string, object?> data)
        {
            // Never trust a client-supplied scope; rows never move between organizations.
            data.Remove("Organization");

            // Refuse outright when the row is not in the acting organization, rather than issue an
            // UPDATE that matches nothing and still reports success.
            await RequireInOrganization(collection, id);

            // allowNoData is false, so any failed reply, including NO_DATA_FOUND, throws.
            await Run(Actions.Get().Provider().Database().UpdateRecordById, false, new UpdateRecordByIdModel
            {
                Collection = collection,
                Id = id,
                Data = data
            });
        }

        public async Task Delete(string collection, Guid id)
        {
            // Same probe as Update: a row outside the acting organization throws NO_RESULT before
            // any delete is sent, and across organizations no probe runs.
            await RequireInOrganization(collection, id);

            await Run(Actions.Get().Provider().Database().DeleteRecordById, false, new DeleteRecordByIdModel
            {
                Collection = collection,
                Id = id
            });
        }

        /// <summary>
        /// Runs a provider action, pinned to the bound organization, or as system when the call path
        /// runs across organizations.
        /// </summary>
        private async Task<APIResult> Run(string action, bool allowNoData, object? data)
        {
            TalteRexComponentActionRequest request = new()
            {
                Action = action,
                Data = data
            };

            APIResult result;
            // Mirrors the precedence in OrganizationFor. A non-empty binding runs the action
            // inside that organization, the cross-organization flag runs it as system, and
            // otherwise it runs in whatever scope the caller already has.
            if (ScopedOrganization.Value is Guid scoped && scoped != Guid.Empty)
            {
                result = await _componentContext.DataScope
                    .RunInOrganization(scoped, () => _componentContext.Actions.RunAction(request));
            }
            else if (CrossOrganization.Value)
            {
                result = await _componentContext.DataScope.RunAsSystem(
                    "nexus: scheduler and webhook lookup across organizations",
                    () => _componentContext.Actions.RunAction(request));
            }
            else
            {
                result = await _componentContext.Actions.RunAction(request);
            }

            // Only reads and counts pass allowNoData; for them an empty result becomes success
            // with Data left null.
            if (allowNoData && result is not null && result.Success == false
                && result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
            {
                return new APIResult { Success = true };
            }

            // A null result or any failure throws. DATABASE_ERROR and a generic message are used
            // when the result is null or lacks them.
            if (result is null || result.Success == false)
            {
                throw new TalteRexException(new ErrorCode(
                    result?.ErrorCode ?? "DATABASE_ERROR",
                    result?.Message ?? "Database operation failed",
                    "",
                    "Nexus"));
            }

            return result;
        }

        private static List<NexusRecord> ToRecords(object? data)
        {
            List<NexusRecord> records = new List<NexusRecord>();

            if (data is null)
            {
                return records;
            }

            if (data is JsonElement jsonElement)
            {
                // A JSON value that is not an array yields no records, and array entries that are
                // not objects are skipped.
                if (jsonElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in jsonElement.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            // Deserializing to object? leaves each value as a JsonElement, which
                            // NexusRecord unwraps on read.
                            Dictionary<string, object?> values = JsonSerializer.Deserialize<Dictionary<string, object?>>(item.GetRawText()) ?? new Dictionary<string, object?>();
                            records.Add(new NexusRecord(values));
                        }
                    }
                }
                return records;
            }

            if (data is IEnumerable<IDictionary<string, object?>> typedRows)
            {
                records.AddRange(typedRows.Select(r => new NexusRecord(r.ToDictionary(k => k.Key, v => v.Value))));
            }
            else if (data is System.Collections.IEnumerable enumerable)
            {
                // Untyped sequences are scanned item by item, and anything that is not a
                // string-to-object dictionary is dropped. Data that is not a sequence at all
                // yields an empty list.
                foreach (object? item in enumerable)
                {
                    if (item is IDictionary<string, object?> row)
                    {
                        records.Add(new NexusRecord(row.ToDictionary(k => k.Key, v => v.Value)));
                    }
                }
            }

            return records;
        }

        private sealed class Restore : IDisposable
        {
            private Action? _undo;
            public Restore(Action undo) => _undo = undo;
            public void Dispose()
            {
                _undo?.Invoke();
                // Clearing the action after the first call makes a second Dispose do nothing.
                _undo = null;
            }
        }
    }

    /// <summary>
    /// A case-insensitive view over a Nexus row. The provider returns column names in database casing and
    /// JSON values need unwrapping, so all reads go through here.
    /// </summary>
    internal sealed class NexusRecord
    {
        private readonly Dictionary<string, object?> _values;

        public NexusRecord(Dictionary<string, object?> values)
        {
            // The copy uses a case-insensitive comparer, so "id" and "Id" find the same column.
            // Source keys that differ only by case make this constructor throw.
            _values = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing or unparseable Id gives Guid.Empty rather than null.
        /// </summary>
        public Guid Id => GetGuid("Id") ?? Guid.Empty;

        /// <summary>
        /// Missing keys read as null, and every value passes through Unwrap first.
        /// </summary>
        public object? this[string key] => _values.TryGetValue(key, out object? value) ? Unwrap(value) : null;

        /// <summary>Every column as stored, for code that reads a row as a whole.</summary>
        public IReadOnlyDictionary<string, object?> All => _values;

        public string? GetString(string key)
        {
            // Numbers arrive as raw JSON text from Unwrap, so 1.50 comes back as "1.50", not
            // "1.5".
            return this[key] is null ? null : Convert.ToString(this[key], CultureInfo.InvariantCulture);
        }

        public Guid? GetGuid(string key)
        {
            object? value = this[key];
            // Accepts a Guid or any text Guid.TryParse takes. Null becomes empty text and so
            // yields null.
            return value is Guid guid ? guid : Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out Guid parsed) ? parsed : null;
        }

        public bool GetBool(string key)
        {
            object? value = this[key];
            // Missing, null or non-boolean values read as false. Strings such as "True" or "false"
            // parse regardless of case.
            return value is bool boolean ? boolean : bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out boolean) && boolean;
        }

        public DateTime? GetDate(string key)
        {
            // Strings are parsed with AssumeUniversal and AdjustToUniversal, so text without an
            // offset is taken as UTC and text marked +02:00 is moved back two hours.
            // DateTimeOffset values give their UTC moment.
            DateTime? date = this[key] switch
            {
                DateTime value => value,
                DateTimeOffset value => value.UtcDateTime,
                var value when DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed) => parsed,
                _ => null
            };
            if (date is null)
            {
                return null;
            }

            // Render every timestamp as UTC ("Z") so browser clocks localize it correctly; an
            // unspecified Kind serializes without an offset and would read as local time.
            return date.Value.Kind switch
            {
                DateTimeKind.Utc => date.Value,
                DateTimeKind.Local => date.Value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(date.Value, DateTimeKind.Utc)
            };
        }

        private static object? Unwrap(object? value)
        {
            if (value is not JsonElement element)
            {
                return value;
            }

            // Numbers stay as their raw JSON text rather than a parsed type, which keeps the exact
            // digits. Objects and arrays also come back as raw JSON text.
            return element.ValueKind switch
            {
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.String => element.GetString(),
                _ => element.GetRawText()
            };
        }
    }
}
