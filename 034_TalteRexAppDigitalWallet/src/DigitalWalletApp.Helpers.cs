/*
 * Supports the wallet's ledger, balance and credit purchase work with helpers that turn loosely
 * typed action results (dictionaries, JSON elements, arbitrary objects) into string-keyed
 * dictionaries and read typed values from them. Database and authentication calls go through
 * _componentContext.Actions.RunAction, and these helpers unpack the APIResult Data it returns.
 * BuyOrganizationCredits checks the active organization, the caller's rights and the environment,
 * then asks the central service for a checkout URL. CollectManagedCreditsAsync later pulls pending
 * purchases, books each one as a TopUp ledger entry, and reports the booked ids back as delivered.
 */
using System.Security.Claims;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using TalteRex.App.Digital.Wallet.Extensions;
using Globalization = System.Globalization;

namespace TalteRex.App.Digital.Wallet
{
    /// <summary>
    /// Organization-owned digital wallet application.
    /// </summary>
    public partial class DigitalWalletApp : TalteRexAppBase, Interfaces.IDigitalWalletApp
    {
        /// <summary>
        /// Checks whether any ledger entry already carries the given idempotency key, matched
        /// case-insensitively. One page of size 1 is enough because only existence matters. A
        /// failed query also returns false, so a lookup error looks the same as an unused key.
        /// </summary>
        private async Task<bool> LedgerKeyExistsAsync(string idempotencyKey)
        {
            var response = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "IdempotencyKey",
                                Condition = AttributeCondition.Equal,
                                Value = idempotencyKey,
                                CaseSensitive = false,
                            },
                        },
                        SelectSettings = new SelectSettings { PageSize = 1, Page = 0 },
                    },
                });

            return response.Success && FirstRecord(response.Data) != null;
        }

        /// <summary>
        /// Resolves the current request's user through the authentication provider action. With no
        /// HTTP context an empty ClaimsPrincipal is passed, so the provider sees an anonymous user.
        /// The result is Guid.Empty whenever the action fails or returns something that is neither
        /// a Guid nor Guid text.
        /// </summary>
        private async Task<Guid> ResolveAuthenticatedUserIdAsync()
        {
            var user = _httpContextAccessor?.HttpContext?.User ?? new ClaimsPrincipal();

            TalteRexComponentActionRequest getUserIdRequest = new TalteRexComponentActionRequest();
            getUserIdRequest.Action = Actions.Get().Provider().Authentication().GetUserId;
            getUserIdRequest.Data = new TalteRex.Abstractions.Providers.Authentication.GetUserIdModel
            {
                User = user,
            };

            APIResult response = await _componentContext.Actions.RunAction(getUserIdRequest);
            if (response.Success && response.Data is Guid actual) return actual;

            // Data that is not a boxed Guid is parsed from its text, so a Guid held as a string
            // still resolves.
            return response.Success && response.Data != null && Guid.TryParse(response.Data.ToString(), out Guid parsed)
                ? parsed
                : Guid.Empty;
        }

        /// <summary>
        /// The wallet id wins over creditTypeAlias whenever it is set, and walletCode wins over
        /// creditTypeCodeAlias unless it is null, empty or whitespace; for example (null, X, "  ",
        /// "GOLD") yields (X, "GOLD").
        /// </summary>
        private static (Guid? Wallet, string WalletCode) CoalesceWalletSelector(
            Guid? wallet,
            Guid? creditTypeAlias,
            string walletCode,
            string creditTypeCodeAlias)
        {
            Guid? resolvedWallet = wallet ?? creditTypeAlias;
            string resolvedWalletCode = !string.IsNullOrWhiteSpace(walletCode) ? walletCode : creditTypeCodeAlias;
            return (resolvedWallet, resolvedWalletCode);
        }

        /// <summary>
        /// Shapes one user wallet row and its optional pool row into the anonymous balance object.
        /// Code and name stay null when no pool row is given, and a missing or unparsable
        /// CreditBalance becomes 0.
        /// </summary>
        private static object BuildBalancePayload(
            Guid userId,
            Guid organization,
            Dictionary<string, object> userWalletRow,
            Dictionary<string, object>? poolRow)
        {
            // Rows may point to their pool under Wallet or, failing that, under CreditType; if
            // neither holds an id the payload carries Guid.Empty.
            Guid walletPoolId = ReadGuidFromRecord(userWalletRow, "Wallet");
            if (walletPoolId == Guid.Empty)
                walletPoolId = ReadGuidFromRecord(userWalletRow, "CreditType");

            return new
            {
                UserId = userId,
                OrganizationId = organization,
                Wallet = walletPoolId,
                WalletCode = poolRow != null ? ReadStringFromRecord(poolRow, "Code") : null,
                WalletName = poolRow != null ? ReadStringFromRecord(poolRow, "Name") : null,
                CreditBalance = ReadDecimal(userWalletRow, "CreditBalance"),
                UpdatedAt = userWalletRow.GetValueOrDefault("UpdatedAt"),
            };
        }

        /// <summary>
        /// Pulls the data dictionary out of a previous step's result, whatever its shape. An
        /// APIResult yields its Data, and a JSON object yields its Data property or, without one,
        /// itself. Any other object is coerced and unwrapped one level through a Data key. Returns
        /// null when nothing can be made into a dictionary.
        /// </summary>
        private static Dictionary<string, object>? ExtractStripeContext(object? previousResult)
        {
            if (previousResult == null) return null;

            if (previousResult is APIResult apiResult)
            {
                return CoerceDictionary(apiResult.Data);
            }

            if (previousResult is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty("Data", out JsonElement data))
                {
                    return CoerceDictionary(data);
                }

                return CoerceDictionary(element);
            }

            var dictionary = CoerceDictionary(previousResult);
            if (dictionary != null && dictionary.TryGetValue("Data", out var nestedData))
            {
                // If Data exists but cannot be coerced, for example because it is a plain string,
                // the outer dictionary is returned instead of null.
                return CoerceDictionary(nestedData) ?? dictionary;
            }

            return dictionary;
        }

        /// <summary>
        /// Returns a string-keyed dictionary, or null when the value is not object-shaped.
        /// Dictionaries built here compare keys case-insensitively. An existing
        /// Dictionary&lt;string, object&gt; is returned as the same instance and keeps its own
        /// comparer.
        /// </summary>
        private static Dictionary<string, object>? CoerceDictionary(object? value)
        {
            if (value == null) return null;

            if (value is Dictionary<string, object> existing)
                return existing;

            if (value is Dictionary<string, object?> nullable)
            {
                // Null values are kept under the non-nullable type; the readers below treat a null
                // entry the same as a missing key.
                return nullable.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value!,
                    StringComparer.OrdinalIgnoreCase);
            }

            // A JSON element that is not an object falls through to the serialize-and-parse path,
            // which also gives null for non-objects.
            if (value is JsonElement jsonElement)
            {
                if (jsonElement.ValueKind == JsonValueKind.Object)
                {
                    var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (JsonProperty property in jsonElement.EnumerateObject())
                    {
                        result[property.Name] = JsonElementToObject(property.Value);
                    }
                    return result;
                }
            }

            // Other objects, such as anonymous types or model classes, are round-tripped through
            // JSON to read their public properties. A value that cannot be serialized gives null
            // instead of throwing.
            try
            {
                using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(value));
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        result[property.Name] = JsonElementToObject(property.Value);
                    }
                    return result;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Converts JSON values to plain CLR values recursively: whole numbers become long and
        /// other numbers become decimal, so 42 reads as 42L and 4.5 as 4.5m. Nested objects become
        /// case-insensitive dictionaries, and arrays become List&lt;object?&gt;.
        /// </summary>
        private static object? JsonElementToObject(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt64(out long integer)
                    ? integer
                    : element.GetDecimal(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                JsonValueKind.Object => CoerceDictionary(element),
                JsonValueKind.Array => element.EnumerateArray().Select(JsonElementToObject).ToList(),
                _ => element.ToString(),
            };
        }

        /// <summary>
        /// Returns null when the data holds no record.
        /// </summary>
        private static Dictionary<string, object>? FirstRecord(object? data)
        {
            return AllRecords(data).FirstOrDefault();
        }

        /// <summary>
        /// Normalizes query Data into a list of records. A list of exactly this type is returned as
        /// the same instance. Other enumerables and JSON arrays are coerced item by item, and items
        /// that are not object-shaped are dropped. Null or any other shape gives an empty list.
        /// </summary>
        private static List<Dictionary<string, object>> AllRecords(object? data)
        {
            var records = new List<Dictionary<string, object>>();
            if (data == null) return records;

            if (data is List<Dictionary<string, object>> typedList) return typedList;

            if (data is IEnumerable<object> enumerable)
            {
                foreach (var item in enumerable.Cast<object?>())
                {
                    if (item is Dictionary<string, object> typed)
                    {
                        records.Add(typed);
                        continue;
                    }

                    var dictionary = CoerceDictionary(item);
                    if (dictionary != null)
                        records.Add(dictionary.ToDictionary(kv => kv.Key, kv => kv.Value!, StringComparer.OrdinalIgnoreCase));
                }

                return records;
            }

            if (data is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in jsonElement.EnumerateArray())
                {
                    var dictionary = CoerceDictionary(item);
                    if (dictionary != null)
                        records.Add(dictionary.ToDictionary(kv => kv.Key, kv => kv.Value!, StringComparer.OrdinalIgnoreCase));
                }
            }

            return records;
        }

        /// <summary>
        /// Reads the Metadata entry as string pairs with case-insensitive keys. Null values are
        /// left out and all other values are stored by ToString, so a number 5 becomes "5". A
        /// missing or non-object Metadata gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadMetadata(Dictionary<string, object> context)
        {
            if (!context.TryGetValue("Metadata", out var value) || value == null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (value is Dictionary<string, string> typed)
                return new Dictionary<string, string>(typed, StringComparer.OrdinalIgnoreCase);

            var dictionary = CoerceDictionary(value);
            if (dictionary == null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return dictionary
                .Where(kv => kv.Value != null)
                .ToDictionary(kv => kv.Key, kv => kv.Value!.ToString() ?? "", StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives Guid.Empty when the key is absent or its text is not a Guid.
        /// </summary>
        private static Guid ReadGuidFromMetadata(Dictionary<string, object> context, string key)
        {
            Dictionary<string, string> metadata = ReadMetadata(context);
            return metadata.TryGetValue(key, out string? value) && Guid.TryParse(value, out Guid parsed) ? parsed : Guid.Empty;
        }

        /// <summary>
        /// Returns null both for a missing key and for a stored null.
        /// </summary>
        private static string? ReadString(Dictionary<string, object> context, string key)
        {
            return context.TryGetValue(key, out object? value) ? value?.ToString() : null;
        }

        private static string? ReadStringFromRecord(Dictionary<string, object> record, string key)
        {
            return record.TryGetValue(key, out object? value) ? value?.ToString() : null;
        }

        /// <summary>
        /// Parses the value's text, so a Guid and its string form both work; anything else gives
        /// Guid.Empty.
        /// </summary>
        private static Guid ReadGuid(Dictionary<string, object> context, string key)
        {
            return context.TryGetValue(key, out object? value) && value != null && Guid.TryParse(value.ToString(), out Guid parsed)
                ? parsed
                : Guid.Empty;
        }

        /// <summary>
        /// Accepts a Guid, a reference object that carries an Id, or Guid text. A value shaped like
        /// {"Id": "&lt;guid&gt;"} coerces to a dictionary and yields that Id. A plain string does
        /// not coerce and is parsed directly at the end.
        /// </summary>
        private static Guid ReadGuidFromRecord(Dictionary<string, object> record, string key)
        {
            if (!record.TryGetValue(key, out object? value) || value == null)
                return Guid.Empty;

            if (value is Guid parsed) return parsed;

            Dictionary<string, object>? nested = CoerceDictionary(value);
            if (nested != null && nested.TryGetValue("Id", out object? idValue) && idValue != null)
            {
                return idValue is Guid guid
                    ? guid
                    : Guid.TryParse(idValue.ToString(), out Guid parsedId) ? parsedId : Guid.Empty;
            }

            return Guid.TryParse(value.ToString(), out parsed) ? parsed : Guid.Empty;
        }

        /// <summary>
        /// Returns null for a missing or null value and for text that is not an invariant-culture
        /// integer.
        /// </summary>
        private static long? ReadLong(Dictionary<string, object> context, string key)
        {
            if (!context.TryGetValue(key, out object? value) || value == null) return null;
            if (value is long integer) return integer;
            if (value is int int32) return int32;
            // The cast truncates toward zero, so 12.9m reads as 12.
            if (value is decimal dec) return (long)dec;
            return long.TryParse(value.ToString(), Globalization.NumberStyles.Integer, Globalization.CultureInfo.InvariantCulture, out long parsed) ? parsed : null;
        }

        /// <summary>
        /// Unlike ReadBoolFromContext, this keeps an absent or unparsable value (null) apart from
        /// an explicit false.
        /// </summary>
        private static bool? ReadNullableBool(Dictionary<string, object> context, string key)
        {
            if (!context.TryGetValue(key, out object? value) || value == null) return null;
            return value is bool boolean ? boolean : bool.TryParse(value.ToString(), out bool parsed) ? parsed : null;
        }

        /// <summary>
        /// A missing, null or unparsable value counts as false. bool.TryParse accepts "True" or
        /// "true" but not "1".
        /// </summary>
        private static bool ReadBoolFromContext(Dictionary<string, object> context, string key)
        {
            return context.TryGetValue(key, out object? value) &&
                   value != null &&
                   (value is bool boolean ? boolean : bool.TryParse(value.ToString(), out bool boolVal) && boolVal);
        }

        /// <summary>
        /// Falls back to 0m for a missing, null or unparsable value, so a zero balance and a
        /// missing one read the same. Text is parsed with the invariant culture and allows group
        /// separators, so "1,250.50" reads as 1250.50.
        /// </summary>
        private static decimal ReadDecimal(Dictionary<string, object> record, string key)
        {
            if (!record.TryGetValue(key, out object? value) || value == null) return 0m;
            if (value is decimal decimalValue) return decimalValue;
            if (value is double doubleValue) return (decimal)doubleValue;
            if (value is float floatValue) return (decimal)floatValue;
            if (value is int intValue) return intValue;
            if (value is long longValue) return longValue;
            return decimal.TryParse(value.ToString(), Globalization.NumberStyles.Number, Globalization.CultureInfo.InvariantCulture, out decimal parsed) ? parsed : 0m;
        }

        /// <summary>
        /// Detects a uniqueness conflict only from text: the words unique or duplicate, in any
        /// case, anywhere in the error code, the message or the extra information.
        /// </summary>
        private static bool IsUniqueViolation(APIResult result)
        {
            string text = $"{result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}";
            return text.Contains("unique", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("duplicate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Declares collection isolation for the wallet collections.
        /// </summary>
        private static async Task DeclareIsolationAsync(IComponentContext componentContext)
        {
            // Each declaration is sent on its own, and failures are logged and skipped. One
            // collection's error does not stop the others and never reaches the caller.
            foreach ((string collection, string isolation, string reason) in IsolationDeclarations)
            {
                try
                {
                    var setResult = await componentContext.Actions.RunAction(
                        new TalteRexComponentActionRequest
                        {
                            Action = "OBROVIK_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION",
                            Data = new Dictionary<string, object?>
                            {
                                ["Collection"] = collection,
                                ["Isolation"] = isolation,
                                ["IsolationReason"] = reason,
                            },
                        });
                    if (!setResult.Success)
                        Console.WriteLine($"[Isolation] {collection}: {setResult.ErrorCode} {setResult.AdditionalErrorInformation}");
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"[Isolation] {collection}: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Purchasing goes through the central service only when the instance is not standalone and
        /// has an API base URL. Both the checkout and the collection return early otherwise.
        /// </summary>
        private bool BuysCreditsThroughDorravel()
        {
            return !_componentContext.Environment.IsStandalone &&
                   !string.IsNullOrWhiteSpace(_componentContext.Environment.ApiBaseUrl);
        }

        /// <summary>
        /// Starts a hosted checkout for the active organization and returns its URL. The checks run
        /// in this order: active organization, owner or root rights, central purchasing, PriceId,
        /// OBROVIK_BASE_URL. The error returned therefore names the first condition that failed.
        /// </summary>
        public async Task<APIResult> BuyOrganizationCredits(object obj)
        {
            try
            {
                OrganizationSummary? organization = await ActiveOrganizationAsync();
                if (organization == null)
                    return ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult("");

                Guid userId = await ResolveAuthenticatedUserIdAsync();
                if (!organization.IsOwner && !_componentContext.Environment.IsRoot(userId))
                    return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult("");

                if (!BuysCreditsThroughDorravel())
                    return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_NOT_USED.GetAPIResult("");

                // A missing or unreadable body becomes an empty model, which then fails the
                // PriceId check.
                BuyOrganizationCreditsModel request = ActionHelper.DeserializeSingleValue<BuyOrganizationCreditsModel>(obj)
                    ?? new BuyOrganizationCreditsModel();
                if (string.IsNullOrWhiteSpace(request.PriceId))
                    return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("PriceId is required.");

                // Trailing slashes are removed so that appending /app/digital-wallet/billing does
                // not produce a double slash.
                string obrovikBaseUrl = (_componentContext.Environment.GetEnv("OBROVIK_BASE_URL") ?? "").Trim().TrimEnd('/');
                if (obrovikBaseUrl.Length == 0)
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("OBROVIK_BASE_URL is not set on this instance.");

                // Success and cancel both return to the same billing page and are told apart only
                // by the purchase query value.
                string billingPageUrl = obrovikBaseUrl + "/app/digital-wallet/billing";
                var payload = new
                {
                    Organization = organization.Id,
                    PriceId = request.PriceId.Trim(),
                    SuccessUrl = billingPageUrl + "?purchase=done",
                    CancelUrl = billingPageUrl + "?purchase=cancelled",
                };
                (bool ok, JsonElement? data, string message) = await CallManagedCreditsAsync(
                    "/checkout",
                    "POST",
                    JsonSerializer.Serialize(payload));
                if (!ok)
                    return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_UNAVAILABLE.GetAPIResult(message);

                // A missing CheckoutUrl or a null value is treated as no checkout returned.
                string checkoutUrl = data.HasValue && data.Value.TryGetProperty("CheckoutUrl", out JsonElement url)
                    ? url.GetString() ?? ""
                    : "";
                if (checkoutUrl.Length == 0)
                    return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_MANAGED_CREDITS_UNAVAILABLE.GetAPIResult("No checkout was returned.");

                return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_BILLING_LOADED.GetAPIResult(new { CheckoutUrl = checkoutUrl }, null, "");
            }
            catch (Exception exception)
            {
                // Exceptions become a generic error that carries their message instead of
                // propagating.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Collects credits bought for organizations of this instance and confirms their delivery.
        /// </summary>
        private async Task CollectManagedCreditsAsync()
        {
            // Runs without a caller result: every failure is logged or ignored, and nothing is
            // thrown.
            if (!BuysCreditsThroughDorravel()) return;

            try
            {
                (bool ok, JsonElement? data, string message) = await CallManagedCreditsAsync("/pending", "GET", null);
                // A failed call is logged, while a successful reply that is not a JSON array is
                // dropped without a log line.
                if (!ok || data == null || data.Value.ValueKind != JsonValueKind.Array)
                {
                    if (!ok) Console.WriteLine("[DigitalWallet] Bought credits not collected: " + message);
                    return;
                }

                (APIResult poolResponse, Guid? walletId) = await ResolveWalletPoolIdAsync(null, BillingWalletCode, true);
                // Every purchase is booked into the pool resolved from BillingWalletCode. If that
                // pool cannot be resolved, nothing is booked and nothing is confirmed.
                if (!poolResponse.Success || walletId == null) return;

                var delivered = new List<string>();
                foreach (JsonElement purchase in data.Value.EnumerateArray())
                {
                    // Entries are skipped and left out of the delivered list if the id or
                    // organization is not Guid text, or if the credits are not a decimal or are
                    // zero or less.
                    if (!Guid.TryParse(purchase.TryGetProperty("Id", out JsonElement idValue) ? idValue.GetString() : null, out Guid purchaseId)) continue;
                    if (!Guid.TryParse(purchase.TryGetProperty("Organization", out JsonElement orgValue) ? orgValue.GetString() : null, out Guid organization)) continue;
                    if (!purchase.TryGetProperty("Credits", out JsonElement creditsValue) || !creditsValue.TryGetDecimal(out decimal credits)) continue;
                    if (credits <= 0m) continue;

                    // Credits are booked to the organization owner, with the purchase id and a key
                    // derived from it, managed-credits:<id>, passed to the ledger mutation.
                    Guid owner = await OrganizationOwnerAsync(organization);
                    APIResult ledger = await ApplyLedgerMutationAsync(
                        owner,
                        walletId.Value,
                        credits,
                        "TopUp",
                        purchaseId.ToString(),
                        $"managed-credits:{purchaseId}",
                        false,
                        organization);

                    // An already-processed result also counts as delivered. A purchase booked on
                    // an earlier pass whose confirmation did not go through is therefore confirmed
                    // now instead of failing again.
                    if (ledger.Success || ledger.SuccessCode == SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED.Code)
                    {
                        delivered.Add(purchaseId.ToString());
                        // Settlement runs after each booked purchase, so an organization with
                        // several purchases is settled more than once in one pass.
                        await SettleOrganizationAsync(organization);
                    }
                }

                // Only ids that were booked or already processed are confirmed, in a single call
                // after the loop; the result of that call is not checked.
                if (delivered.Count > 0)
                    await CallManagedCreditsAsync("/delivered", "POST", JsonSerializer.Serialize(new { Ids = delivered }));
            }
            catch (Exception exception)
            {
                Console.WriteLine("[DigitalWallet] Bought credits not collected: " + exception.Message);
            }
        }
    }
}
