/*
 * The one place a Graph request leaves the process: it signs the request with a bearer token,
 * reads the usage headers of every answer, and retries a transient failure with Backoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager.Meta
{
    public sealed partial class MetaClient
    {
        /// <summary>
        /// The Graph address every path is built on. The app points it elsewhere only when its
        /// setting names another address.
        /// </summary>
        public static string GraphUrl { get; set; } = "https://graph.facebook.com";

        /// <summary>
        /// Sends one request and returns its body. A usage snapshot at the ceiling refuses the call
        /// as a rate limit until its wait has passed. Transient errors, 5xx answers and network
        /// failures are tried again up to maxAttempts; any other error is thrown at once.
        /// </summary>
        private async Task<JsonElement> Send(HttpMethod method, string url, IDictionary<string, string>? form,
            CancellationToken cancellationToken, int maxAttempts = MaxAttempts, string? bearer = null)
        {
            MetaUsage? usage = _lastUsage;
            if (usage is not null && usage.MaxPercent >= UsageCeilingPercent
                && DateTime.UtcNow < usage.SeenAt.AddMinutes(Math.Max(1, usage.RegainAccessMinutes)))
            {
                throw new MetaApiException($"Meta usage is at {usage.MaxPercent}%, waiting before the next call")
                {
                    HttpStatus = 429,
                    Code = 4,
                    RegainAccessMinutes = usage.RegainAccessMinutes,
                };
            }

            var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + (bearer ?? _credentials.Token) };
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    HttpClientResponse response = method == HttpMethod.Post
                        ? await _http.PostAsync(url, new FormUrlEncodedContent((form ?? new Dictionary<string, string>())
                            .Where(pair => pair.Value != null)), false, headers, cancellationToken)
                        : method == HttpMethod.Delete
                            ? await _http.DeleteAsync(url, false, headers, cancellationToken)
                            : await _http.GetAsync(url, false, headers, cancellationToken);

                    MetaUsage? seen = ReadUsage(response.Headers);
                    if (seen is not null) _lastUsage = seen;

                    JsonElement body = Parse(response.Content);
                    if (response.IsSuccessStatusCode) return body;

                    MetaApiException error = ToException(response.StatusCode, body, seen);
                    if (attempt >= maxAttempts || !(error.IsTransient || error.HttpStatus >= 500)) throw error;
                    _logger.LogWarning("[Meta] {Method} {Path} failed ({Status}), attempt {Attempt}: {Message}",
                        method, new Uri(url).AbsolutePath, response.StatusCode, attempt, error.Display);
                }
                catch (HttpRequestException exception) when (attempt < maxAttempts)
                {
                    _logger.LogWarning("[Meta] {Method} {Path} did not reach Meta, attempt {Attempt}: {Message}",
                        method, new Uri(url).AbsolutePath, attempt, exception.Message);
                }

                await Task.Delay(Backoff(attempt), cancellationToken);
            }
        }
    }
}
