/*
 * Sends Graph API calls for one set of credentials and returns each response body as a detached
 * JsonElement. Every public call builds its URL through BuildUrl, which adds the escaped query and
 * the appsecret_proof computed once in the constructor, and then goes through Send. Parse turns
 * any body into JSON, and ToException maps an error object into a MetaApiException. ReadUsage
 * folds the three usage headers into one MetaUsage, and LastUsage exposes a single static snapshot
 * shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager.Meta
{
    /// <summary>
    /// Meta returned an error object.
    /// </summary>
    public sealed class MetaApiException : Exception
    {
        public int HttpStatus { get; init; }
        public int Code { get; init; }
        public int Subcode { get; init; }
        public string? ErrorType { get; init; }
        public string? UserMessage { get; init; }
        public bool IsTransient { get; init; }
        public string? TraceId { get; init; }

        /// <summary>Minutes until the throttle window clears; 0 when unknown.</summary>
        public int RegainAccessMinutes { get; init; }

        public MetaApiException(string message) : base(message) { }

        /// <summary>Token or permission error.</summary>
        public bool IsAuthError => Code is 190 or 102 or 200 or 10 || HttpStatus == 401;
        /// <summary>
        /// Matches HTTP 429 or the throttling codes 4, 17, 32 and 613, or a code in 80000 to 80014.
        /// &amp;&amp; binds tighter than ||, so the range is one term: code 80004 matches and 80015
        /// does not. This test is independent of IsAuthError, so a 429 carrying code 190 counts as
        /// both.
        /// </summary>
        public bool IsRateLimit => HttpStatus == 429 || Code is 4 or 17 or 32 or 613 || Code >= 80000 && Code <= 80014;

        /// <summary>
        /// For example, UserMessage "Budget too low" with Message "Invalid parameter" gives "Budget
        /// too low (Invalid parameter)". A blank UserMessage gives Message alone.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(UserMessage) ? Message : $"{UserMessage} ({Message})";
    }

    /// <summary>
    /// The newest-known utilization, read from Meta's usage headers on
    /// whatever call last went through.
    /// </summary>
    public sealed class MetaUsage
    {
        /// <summary>Highest utilization found in the usage headers.</summary>
        public int MaxPercent { get; init; }
        /// <summary>
        /// The largest wait found across all the usage headers, in whole minutes; Walk shows how
        /// seconds are rounded up.
        /// </summary>
        public int RegainAccessMinutes { get; init; }
        /// <summary>
        /// Set in UTC when the headers were read, so a reader can judge how stale MaxPercent is.
        /// </summary>
        public DateTime SeenAt { get; init; }
    }

    /// <summary>
    /// Graph API transport.
    /// </summary>
    public sealed partial class MetaClient
    {
        /// <summary>
        /// One snapshot shared by every MetaClient in the process, whatever its credentials. The
        /// field holds a reference to an init-only object, so a reader sees either the old usage or
        /// the new one, never a mix of the two.
        /// </summary>
        private static MetaUsage? _lastUsage;
        public static MetaUsage? LastUsage => _lastUsage;

        /// <summary>
        /// ReadUsage matches these names case-insensitively, so the response headers may use any
        /// casing.
        /// </summary>
        private static readonly string[] UsageHeaders = { "x-business-use-case-usage", "x-ad-account-usage", "x-app-usage" };

        private const int UsageCeilingPercent = 95;

        private const int MaxAttempts = 3;

        private readonly IComponentHttpClient _http;
        private readonly MetaCredentials _credentials;
        private readonly ILogger _logger;

        /// <summary>
        /// Empty when the secret or the token is blank, and then BuildUrl adds no proof.
        /// </summary>
        private readonly string _appSecretProof;

        public MetaCredentials Credentials => _credentials;

        public MetaClient(IComponentHttpClient http, MetaCredentials credentials, ILogger logger)
        {
            _http = http;
            _credentials = credentials;
            _logger = logger;

            // The proof is tied to the token it was computed from, so a new token needs a new
            // client, which WithToken builds.
            _appSecretProof = string.IsNullOrWhiteSpace(credentials.AppSecret) || string.IsNullOrWhiteSpace(credentials.Token)
                ? ""
                : AppSecretProof(credentials.AppSecret, credentials.Token);
        }

        /// <summary>
        /// A copy of this client bearing a different token.
        /// </summary>
        public MetaClient WithToken(string token)
        {
            // Copies every credential field except the token, so the constructor computes a fresh
            // proof for the new token while the HTTP client and logger are shared. A field added
            // to MetaCredentials must also be copied here, or it falls back to its default.
            return new MetaClient(_http, new MetaCredentials
            {
                AppId = _credentials.AppId,
                AppSecret = _credentials.AppSecret,
                Token = token,
                AdAccountId = _credentials.AdAccountId,
                PageId = _credentials.PageId,
                IgAccountId = _credentials.IgAccountId,
                PixelId = _credentials.PixelId,
                Version = _credentials.Version,
            }, _logger);
        }

        public Task<JsonElement> Get(string path, Dictionary<string, string>? query = null, CancellationToken cancellationToken = default)
            => Send(HttpMethod.Get, BuildUrl(path, query), null, cancellationToken);

        /// <summary>
        /// The form is handed to Send as given, and since the query is null, only the proof is
        /// added to the URL.
        /// </summary>
        public Task<JsonElement> Post(string path, Dictionary<string, string>? form, CancellationToken cancellationToken = default)
            => Send(HttpMethod.Post, BuildUrl(path, null), form, cancellationToken);

        /// <summary>
        /// POST exactly once - no backoff retry.
        /// </summary>
        public Task<JsonElement> PostOnce(string path, IDictionary<string, string>? form, CancellationToken cancellationToken = default)
            => Send(HttpMethod.Post, BuildUrl(path, null), form, cancellationToken, maxAttempts: 1);

        /// <summary>
        /// Sends no body, and the URL carries nothing beyond the proof.
        /// </summary>
        public Task<JsonElement> Delete(string path, CancellationToken cancellationToken = default)
            => Send(HttpMethod.Delete, BuildUrl(path, null), null, cancellationToken);

        /// <summary>
        /// Collect every page of a cursor-paginated collection. Stops at
        /// <paramref name="maxPages"/> rather than trusting Meta to terminate.
        /// </summary>
        public async Task<List<JsonElement>> GetAll(string path, IDictionary<string, string>? query = null, int maxPages = 50, CancellationToken cancellationToken = default)
        {
            var items = new List<JsonElement>();
            // Only the first URL is built here. Later pages use the next link exactly as returned,
            // so any query and proof travel only in what that link already carries.
            var url = BuildUrl(path, query);
            var page = 0;

            // The loop ends when a page has no string paging.next or after maxPages requests. With
            // the default 50, a 60-page collection returns only the first 50 pages' items, and a
            // maxPages of 0 or less returns an empty list without a call.
            while (url != null && page < maxPages)
            {
                var body = await Send(HttpMethod.Get, url, null, cancellationToken);
                // A page with no data array adds nothing, but the loop still follows its next
                // link.
                if (body.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    // Clone detaches each item from its page's document, so the list stays usable
                    // after that document is gone.
                    items.AddRange(data.EnumerateArray().Select(item => item.Clone()));
                }

                url = body.TryGetProperty("paging", out var paging)
                    && paging.TryGetProperty("next", out var next)
                    && next.ValueKind == JsonValueKind.String
                    ? next.GetString()
                    : null;

                page++;
            }

            return items;
        }

        /// <summary>
        /// debug_token verifies a token with the app credentials rather than by
        /// being handed one - so it goes in the query string, not the header, and
        /// must NOT carry the proof.
        /// </summary>
        public async Task<JsonElement> DebugToken(CancellationToken cancellationToken = default)
        {
            // The app id and secret are joined with a pipe and passed to Send as the bearer, while
            // the token under inspection goes in the input_token query value.
            var auth = _credentials.AppId + "|" + _credentials.AppSecret;
            // includeProof false keeps appsecret_proof off this URL even when one was computed.
            var url = BuildUrl("debug_token", new Dictionary<string, string> { ["input_token"] = _credentials.Token }, includeProof: false);
            return await Send(HttpMethod.Get, url, null, cancellationToken, bearer: auth);
        }

        private string BuildUrl(string path, IDictionary<string, string>? query, bool includeProof = true)
        {
            // Every path is prefixed with the Graph base address and the credentials' version. A
            // leading slash is stripped, so "/me" and "me" give the same URL.
            var builder = new System.Text.StringBuilder($"{GraphUrl.TrimEnd('/')}/{_credentials.Version}/{path.TrimStart('/')}");
            var pairs = new List<string>();
            foreach (var pair in query ?? new Dictionary<string, string>())
            {
                // A null query counts as empty, and null values are skipped. Keys and values are
                // percent-escaped, so the value "a b&c" becomes a%20b%26c.
                if (pair.Value == null) continue;
                pairs.Add($"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}");
            }

            // The proof is already lowercase hex, so it is appended without escaping.
            if (includeProof && _appSecretProof.Length > 0)
            {
                pairs.Add($"appsecret_proof={_appSecretProof}");
            }

            if (pairs.Count > 0)
            {
                // When the path already has a query string, the new pairs join with & instead of
                // starting a second ?. For example, path "me?fields=id" with proof p ends in
                // me?fields=id&appsecret_proof=p.
                builder.Append(path.Contains('?') ? '&' : '?').Append(string.Join('&', pairs));
            }

            return builder.ToString();
        }

        /// <summary>
        /// The wait grows as powers of three plus up to one second of random jitter: attempt 1
        /// waits 1 to under 2 seconds, attempt 2 waits 3 to under 4, and attempt 3 waits 9 to under
        /// 10.
        /// </summary>
        private static TimeSpan Backoff(int attempt)
        {
            // Jitter so two nodes sharing one app do not retry in lockstep.
            return TimeSpan.FromSeconds(Math.Pow(3, attempt - 1) + Random.Shared.NextDouble());
        }

        /// <summary>
        /// Always returns a cloned element, so callers can read the result after its document is
        /// gone.
        /// </summary>
        private static JsonElement Parse(string content)
        {
            // An empty or whitespace body becomes an empty object, so callers can probe its
            // properties without a null check.
            if (string.IsNullOrWhiteSpace(content))
            {
                return JsonDocument.Parse("{}").RootElement.Clone();
            }

            // The wrapped message keeps only the body's first 300 characters, and its error shape
            // lets ToException still find a message.
            try
            {
                return JsonDocument.Parse(content).RootElement.Clone();
            }
            catch (JsonException)
            {
                // A non-JSON body is wrapped as an error message.
                return JsonDocument.Parse(JsonSerializer.Serialize(new { error = new { message = content.Length > 300 ? content[..300] : content } })).RootElement.Clone();
            }
        }

        private static MetaApiException ToException(int status, JsonElement body, MetaUsage? usage)
        {
            // A missing or non-object error leaves a default element whose ValueKind is Undefined,
            // which the helpers below check before reading. For example, a body of {} with status
            // 500 yields code 0 and the message "Meta returned HTTP 500".
            var error = body.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;

            string? Str(string name) => error.ValueKind == JsonValueKind.Object && error.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // Int accepts only a JSON number that fits in 32 bits; a string code or an
            // out-of-range number reads as 0.
            int Int(string name) => error.ValueKind == JsonValueKind.Object && error.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

            // True only when is_transient is the JSON literal true; a string "true" or a missing
            // flag gives false.
            var transient = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("is_transient", out var transientFlag) && transientFlag.ValueKind == JsonValueKind.True;

            // RegainAccessMinutes comes from the usage passed in, not from the error body, and is
            // 0, meaning unknown, when no usage is given.
            return new MetaApiException(Str("message") ?? $"Meta returned HTTP {status}")
            {
                HttpStatus = status,
                Code = Int("code"),
                Subcode = Int("error_subcode"),
                ErrorType = Str("type"),
                UserMessage = Str("error_user_msg"),
                IsTransient = transient,
                TraceId = Str("fbtrace_id"),
                RegainAccessMinutes = usage?.RegainAccessMinutes ?? 0,
            };
        }

        /// <summary>
        /// One reader for all three usage headers.
        /// </summary>
        private static MetaUsage? ReadUsage(Dictionary<string, IEnumerable<string>> headers)
        {
            var maxPercent = 0;
            var regain = 0;
            // When no header is present or every one is malformed, the method returns null rather
            // than a zero usage, so a caller can tell no data from 0 percent.
            var any = false;

            foreach (var name in UsageHeaders)
            {
                // Finds the header by a case-insensitive name and takes only its first value; a
                // missing header gives null and is skipped.
                var raw = headers.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(raw)) continue;

                try
                {
                    // Every header is walked into the same running maxima, so the result is the
                    // highest value across all three headers. A malformed header is skipped
                    // without affecting the others.
                    Walk(JsonDocument.Parse(raw).RootElement, ref maxPercent, ref regain);
                    any = true;
                }
                catch (JsonException)
                {
                }
            }

            return any ? new MetaUsage { MaxPercent = maxPercent, RegainAccessMinutes = regain, SeenAt = DateTime.UtcNow } : null;
        }

        /// <summary>
        /// Recursively scans objects and arrays at any depth and examines only numeric properties,
        /// so counters nested under ids or inside lists are still found.
        /// </summary>
        private static void Walk(JsonElement element, ref int maxPercent, ref int regain)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        // TryGetDecimal skips numbers too large for decimal, and a numeric
                        // property never recurses.
                        if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetDecimal(out var number))
                        {
                            if (property.Name == "estimated_time_to_regain_access" || property.Name == "reset_time_duration")
                            {
                                // estimated_time_to_regain_access is taken as minutes and
                                // truncated, while reset_time_duration is taken as seconds and
                                // rounded up to minutes. So 90 seconds gives 2, and 2.7 minutes
                                // also gives 2.
                                regain = Math.Max(regain, property.Name == "reset_time_duration" ? (int)Math.Ceiling(number / 60m) : (int)number);
                                continue;
                            }

                            // Only these four counters feed MaxPercent; any other numeric field is
                            // ignored.
                            if (property.Name is not ("call_count" or "total_cputime" or "total_time" or "acc_id_util_pct"))
                            {
                                continue;
                            }

                            // Percentages are truncated, so 94.9 counts as 94, and a value above
                            // 100 is kept as is.
                            maxPercent = Math.Max(maxPercent, (int)number);
                            continue;
                        }

                        // Non-numeric values recurse, numeric strings included; strings and other
                        // scalars then fall through the switch with no effect.
                        Walk(property.Value, ref maxPercent, ref regain);
                    }
                    break;

                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                    {
                        Walk(item, ref maxPercent, ref regain);
                    }
                    break;
            }
        }

        /// <summary>
        /// Computes the HMAC-SHA256 of the UTF-8 token, keyed by the UTF-8 app secret, as 64
        /// lowercase hex characters. This is the appsecret_proof Graph checks to confirm the caller
        /// holds the app secret.
        /// </summary>
        public static string AppSecretProof(string appSecret, string token)
        {
            using var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(appSecret));
            return Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
        }

        /// <summary>
        /// Formats a day as yyyy-MM-dd, culture-invariant.
        /// </summary>
        public static string Day(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }
}
