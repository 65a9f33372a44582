/*
 * Gives the wallet class its shared plumbing for reading, updating and deleting records and for
 * reading loosely typed row values back out. Reads go through the workspace database GetRecords
 * action. One helper makes a single request, and another walks numbered pages until a short page
 * ends the walk. Updates and deletes always match one row by its Id. The parsers accept the shapes
 * a stored attribute can arrive in: JsonElement, JSON text, typed collections or plain strings.
 * Each parser falls back to an empty list, null, false or zero rather than throwing. The static
 * members hold process-wide state shared by every request: the billing gate, the isolation
 * declarations, the gift hook catalogue and the plan catalogue type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Interfaces;

namespace TalteRex.App.Digital.Wallet
{
    public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
    {
        /// <summary>
        /// Makes one request for up to 200 rows. Anything past the first 200 is not returned. A
        /// failed request gives an empty list, so callers here cannot tell failure from an empty
        /// collection; use GetRecordsRequestAsync when that matters.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetRecordsAsync(string collection, List<DatabaseQuerySearchItem> parameters, string orderBy = null)
        {
            APIResult r = await GetRecordsRequestAsync(collection, parameters, pageSize: 200, orderBy: orderBy);
            return r.Success ? AllRecords(r.Data) : new List<Dictionary<string, object>>();
        }

        // Reads every row a query can return, one page at a time, until a page comes
        // back short — which is the signal that it was the last. A failed page ends the walk.
        private async Task<List<Dictionary<string, object>>> GetAllRecordsAsync(string collection, List<DatabaseQuerySearchItem> parameters, string orderBy = null, int pageSize = 200)
        {
            List<Dictionary<string, object>> all = new List<Dictionary<string, object>>();
            // Page numbering for this walk starts at 1 and rises by one per full page.
            int page = 1;
            while (true)
            {
                APIResult r = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel { Collection = collection, Parameters = parameters, SelectSettings = new SelectSettings { PageSize = pageSize, Page = page, OrderBy = orderBy } }
                });
                // Rows gathered from earlier pages are still returned when a later page fails.
                if (!r.Success) break;
                List<Dictionary<string, object>> rows = AllRecords(r.Data);
                all.AddRange(rows);
                // With pageSize 200 and 450 matching rows, pages 1 and 2 return 200 each and page
                // 3 returns 50, so the loop stops after three requests. With exactly 400 rows, a
                // third request returns 0 rows and ends the loop.
                if (rows.Count < pageSize) break;  // a short page is the last page
                page++;
            }
            return all;
        }

        // The raw result, for the lists that must distinguish "nothing here" from "could not
        // be asked".
        private async Task<APIResult> GetRecordsRequestAsync(string collection, List<DatabaseQuerySearchItem> parameters, int pageSize, string orderBy = null)
        {
            // Asks for a single page with Page set to 0, and hands back the APIResult whether or
            // not it succeeded.
            TalteRexComponentActionRequest req = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = parameters,
                    SelectSettings = new SelectSettings { PageSize = pageSize, Page = 0, OrderBy = orderBy }
                }
            };

            return await _componentContext.Actions.RunAction(req);
        }

        // Updates the rows a single equality condition matches — the wallet always means "by
        // Id", so the condition is built here rather than at every call site.
        private async Task<APIResult> UpdateRecordByIdAsync(string collection, Guid id, Dictionary<string, object> data)
        {
            // The data dictionary is sent as given, so only the attributes it contains are
            // written.
            TalteRexComponentActionRequest req = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = collection,
                    Data = data,
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = id }
                    }
                }
            };

            return await _componentContext.Actions.RunAction(req);
        }

        // Deletes the row a single equality condition matches — see UpdateRecordByIdAsync.
        private async Task<APIResult> DeleteRecordByIdAsync(string collection, Guid id)
        {
            TalteRexComponentActionRequest req = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = collection,
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = id }
                    }
                }
            };

            return await _componentContext.Actions.RunAction(req);
        }

        // Supported platforms the app is usable on, each a platform name with
        // Web as the default. Normalised here rather than at the call site so the persisted
        // list is stable (trimmed, distinct, non-empty) regardless of what the client sends.
        // PlatformAllowed treats an empty list as "no restriction".
        private static List<string> NormalizePlatforms(IEnumerable<string> platforms)
        {
            // Null input and input that is all blanks both end as a list holding only "Web".
            if (platforms == null) return new List<string> { "Web" };
            // For example, [" web ", "Web", "", "iOS"] becomes ["web", "iOS"]. Blanks are dropped,
            // values are trimmed, and Distinct keeps the first spelling it meets when comparing
            // case-insensitively.
            List<string> normalized = platforms
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return normalized.Count > 0 ? normalized : new List<string> { "Web" };
        }

        private static bool PlatformAllowed(Dictionary<string, object> mapping, string platform)
        {
            // A missing or null AllowedPlatforms value parses to an empty list, which allows every
            // platform.
            List<string> allowed = ParseStringList(mapping.GetValueOrDefault("AllowedPlatforms"));
            if (allowed.Count == 0) return true;
            return allowed.Any(p => string.Equals(p, platform, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns a stored list attribute into strings and never throws or returns null. Any shape
        /// it does not recognise yields an empty list.
        /// </summary>
        private static List<string> ParseStringList(object raw)
        {
            if (raw == null) return new List<string>();

            if (raw is JsonElement je)
            {
                // Items are taken through ToString, so a number element is kept as its text and
                // string elements are not trimmed.
                if (je.ValueKind == JsonValueKind.Array)
                {
                    return je.EnumerateArray()
                        .Select(item => item.ToString())
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Select(item => item)
                        .ToList();
                }
                if (je.ValueKind == JsonValueKind.String)
                {
                    // A JsonElement holding a string is read out and parsed again through the
                    // string branch below. A JsonElement of any other kind, such as a number or
                    // object, ends with an empty list.
                    return ParseStringList(je.GetString());
                }
            }

            // Covers List<string> and string[]. A plain string is not an IEnumerable<string>, so
            // it still reaches the next branch. Items are filtered for blanks but not trimmed.
            if (raw is IEnumerable<string> enumerable)
            {
                return enumerable.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            }

            if (raw is string s && !string.IsNullOrWhiteSpace(s))
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(s);
                    // Valid JSON that is not an array, such as a number, falls through to the
                    // empty list at the end.
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        return doc.RootElement
                            .EnumerateArray()
                            .Select(item => item.GetString())
                            .Where(item => !string.IsNullOrWhiteSpace(item))
                            .Select(item => item!)
                            .ToList();
                    }
                }
                catch
                {
                    // Text that is not valid JSON becomes a single trimmed item, so "Web" gives
                    // ["Web"]. A JSON array holding a non-string item also lands here, because
                    // GetString throws on it.
                    return new List<string> { s.Trim() };
                }
            }

            return new List<string>();
        }

        // Reads a StringDictionary attribute: at runtime it may arrive as an object, a
        // string holding JSON, or a dictionary. Null only when the value is null or a string
        // that is not valid JSON, which is how callers tell "no answers recorded" apart from
        // "recorded empty".
        private static Dictionary<string, string> ParseStringDictionary(object raw)
        {
            if (raw == null) return null;

            // Returned as the same instance, keeping whatever key comparer it was built with.
            if (raw is Dictionary<string, string> typed) return typed;
            if (raw is Dictionary<string, object> obj)
                return obj.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "", StringComparer.OrdinalIgnoreCase);
            if (raw is JsonElement je && je.ValueKind == JsonValueKind.Object)
            {
                Dictionary<string, string> fromElement = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonProperty p in je.EnumerateObject())
                    fromElement[p.Name] = p.Value.ToString();
                return fromElement;
            }
            // A JsonElement that is not an object, such as one holding a JSON string, skips this
            // branch and gives null.
            if (raw is string json && !string.IsNullOrWhiteSpace(json))
            {
                // Keys here compare case-sensitively, unlike the two branches above, and the JSON
                // text "null" deserializes to null.
                try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json); }
                catch { return null; }
            }
            return null;
        }

        private static bool ReadBool(Dictionary<string, object> row, string key, bool fallback)
        {
            // The fallback covers a missing key, a null value and text that is not a boolean.
            if (!row.TryGetValue(key, out object raw) || raw == null) return fallback;
            if (raw is bool b) return b;
            // bool.TryParse ignores case, so "true" and "True" both give true. "1" or "yes" give
            // the fallback.
            return bool.TryParse(raw.ToString(), out bool parsed) ? parsed : fallback;
        }

        private static int ReadInt(Dictionary<string, object> row, string key)
        {
            // A missing or null value reads as 0, which is indistinguishable from a stored 0.
            if (!row.TryGetValue(key, out object raw) || raw == null) return 0;
            if (raw is int i) return i;
            // Invariant parsing of whole numbers only: a boxed long 5 reads as 5, but "12.5",
            // "1,000" or a value beyond int range read as 0.
            return int.TryParse(raw.ToString(), System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int parsed) ? parsed : 0;
        }

        // One billing run at a time: process-wide, since the admin path is a request and the
        // nightly path a scheduled execution in the same process
        private static readonly SemaphoreSlim BillingGate = new SemaphoreSlim(1, 1);

        // The wallet's collections kept outside organization isolation, each with its reason.
        private static readonly (string Collection, string Isolation, string Reason)[] IsolationDeclarations =
        {
            ("OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS", "None", "Organization credit pools, filtered by their Organization in the wallet itself (older personal rows have none); the billing job reads every organization's pool."),
            ("OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER", "None", "Entries of organization credit pools, filtered by their Organization in the wallet itself; the billing job reads across organizations."),
            ("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", "None", "Read by the billing job and core entitlements across organizations; kept outside isolation with the other wallet data (blueprint Q19).")
        };

        // An organization plan's current state, read from its settlement.
        private sealed record OrganizationPlanInfo(
            string Plan, string Status, int MemberCount, List<Member> Members,
            List<Guid> Restricted, bool IsDefault);

        // The wallet's plan catalogue: which plan codes it sells and their prices, in the catalogue's
        // order; Add extends it.
        private sealed class PlanCatalogue
        {
            /// <summary>
            /// Anonymous plan entries in the order Add was called, kept for callers to return as
            /// they are.
            /// </summary>
            public List<object> Plans { get; } = new List<object>();

            public bool HandedOutCreditsRollOver { get; set; }

            /// <summary>
            /// Plan codes compare case-insensitively, so "Pro" and "pro" are the same plan.
            /// </summary>
            private readonly Dictionary<string, decimal> _prices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            public bool Has(string code) => _prices.ContainsKey(code);

            /// <summary>
            /// An unknown code prices at 0, so Has is what tells an unknown plan apart from a free
            /// one.
            /// </summary>
            public decimal PriceOf(string code) => _prices.TryGetValue(code, out decimal price) ? price : 0m;

            public void Add(string code, string name, decimal price, bool isSignupDefault)
            {
                // A repeated code replaces its price here, while Plans gains a further entry for
                // it.
                _prices[code] = price;
                Plans.Add(new { Code = code, Name = name, PricePerMember = price, IsSignupDefault = isSignupDefault });
            }

            public int GraceDays { get; set; } = 14;
        }

        // One settlement run's verdict for one subscription, surfaced to the caller.
        private sealed record BillingOutcome(string Status, decimal Charged, string Reason);

        // A member of an organization and the moment they joined it.
        private sealed record Member(Guid User, DateTime JoinedOn);

        // Static readonly: allocated once, shared across concurrent requests, never reassigned.
        private static readonly JsonSerializerOptions PackageManifestJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        // The gift-program settings hooks: id, then the trigger, the label an admin sees and
        // the rate setting that hook sizes.
        private static readonly IReadOnlyDictionary<string, (string Trigger, string Label, string RateKey)> GiftTriggerCatalog =
            new Dictionary<string, (string Trigger, string Label, string RateKey)>(StringComparer.OrdinalIgnoreCase)
            {
                // Keys compare case-insensitively. Each hook's Trigger text is the literal event
                // name that NormalizeGiftTrigger maps back to this key.
                ["HOOK_USER_SIGNUP"] = ("Signup", "On signup", "OBROVIK_APP_DIGITAL_WALLET_TRIGGER_SIGNUP"),
                ["HOOK_PURCHASE"] = ("Purchase", "On purchase", "OBROVIK_APP_DIGITAL_WALLET_TRIGGER_PURCHASE")
            };

        // A stored Trigger may hold the literal event name. Normalised when read back — never
        // rewritten.
        private static string NormalizeGiftTrigger(string trigger)
        {
            if (trigger == null) return null;
            string t = trigger.Trim();
            // Null, empty and whitespace-only triggers all normalise to null.
            if (t.Length == 0) return null;
            if (string.Equals(t, "Signup", StringComparison.OrdinalIgnoreCase)) return "HOOK_USER_SIGNUP";
            if (string.Equals(t, "Purchase", StringComparison.OrdinalIgnoreCase)) return "HOOK_PURCHASE";
            // Anything other than the two event names is returned trimmed but otherwise unchanged,
            // so " HOOK_PURCHASE " becomes "HOOK_PURCHASE".
            return t;
        }

        private static bool GiftTriggerMatchesHook(string storedTrigger, string hookName)
        {
            // A stored "purchase" matches the hook "HOOK_PURCHASE", and a blank stored trigger
            // never matches. hookName must not be null, since it is trimmed without a check.
            string normalized = NormalizeGiftTrigger(storedTrigger);
            return !string.IsNullOrWhiteSpace(normalized)
                && string.Equals(normalized, hookName.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
