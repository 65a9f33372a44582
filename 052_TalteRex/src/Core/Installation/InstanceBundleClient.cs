/*
 * Fetches this instance's desired component bundle from the registry at boot and downloads each
 * item's zip to a verified temporary file. GetBundleAsync turns every ordinary failure into a
 * logged null so boot continues. The standalone guard's exception is raised before its try block,
 * so it still escapes. BuildDownloadUrl supplies the registry URL that DownloadAsync requests
 * through RegistryDownload, which adds the instance token and checks the SHA-256. The base URL and
 * token are read once in the constructor and shared by all calls, while TryParse and ReadString
 * read error envelopes without throwing on non-JSON bodies.
 */
using TalteRex.Abstractions.Core;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalteRex.Core.Installation;

/// <summary>
/// The boot half of the desired-state sync: asks the control plane what this
/// instance should be running (GET /api/v1/instance/bundle, authenticated by the
/// manifest's embedded OBROVIK_INSTANCE_JWT) and downloads the bundle items as zips for
/// the installer path. Fail-safe: an unreachable registry or a 401/403 must
/// never block boot or tear down what is already installed — it is just logged, and
/// the instance boots without the plan.
/// </summary>
internal sealed class InstanceBundleClient
{
    private readonly string _apiBaseUrl;
    private readonly string _instanceJwt;

    /// <summary>
    /// Case-insensitive matching lets the envelope and bundle properties bind whatever casing the
    /// registry sends.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public InstanceBundleClient(ITalteRexContext workspaceContext)
    {
        _apiBaseUrl = (workspaceContext.ApiBaseUrl ?? "").TrimEnd('/');
        _instanceJwt = workspaceContext.InstanceJwt;
    }

    /// <summary>
    /// GET the instance bundle. Returns null — with a log line naming the why — on any
    /// failure: no token, unreachable host, or a non-2xx response that carries the more
    /// generic baseline envelope (NOT_CONFIGURED / INVALID_INSTANCE_TOKEN / DISABLED).
    /// </summary>
    public async Task<InstanceBundle?> GetBundleAsync(CancellationToken cancellationToken = default)
    {
        // Checked before the endpoint guard, so an instance without a token returns null here even
        // in standalone mode and never reaches the registry.
        if (string.IsNullOrWhiteSpace(_instanceJwt))
        {
            Console.WriteLine("[InstanceBundle] OBROVIK_INSTANCE_JWT is not set — booting without the bundle.");
            return null;
        }

        // The registry endpoint; standalone mode blocks it with the provider-offline rule.
        var url = RegistryEndpoint.BaseUrl(_apiBaseUrl) + "/api/v1/instance/bundle";

        // The endpoint guard ran above this try, so its StandaloneRegistryCallException is not
        // caught by the handler below and reaches the caller.
        try
        {
            using var client = new HttpClient();
            // A timeout surfaces as a cancellation that the caller's token did not request, so the
            // filter below logs it and returns null.
            client.Timeout = TimeSpan.FromSeconds(30);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-OBROVIK-Token", _instanceJwt);
            using var response = await client.SendAsync(request, cancellationToken);

            // The body is read on every status so an error envelope can be reported; TryParse
            // yields null for an empty or non-JSON body such as a proxy error page.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var envelope = TryParse<APIResult>(body);

            // Both checks must pass: a 200 whose envelope says Success false, or whose body did
            // not parse, is treated as a failure too.
            if (!response.IsSuccessStatusCode || envelope?.Success != true)
            {
                // The failure modes all come back as the generic envelope:
                // NOT_CONFIGURED / INVALID_INSTANCE_TOKEN (HTTP 401) / DISABLED (HTTP 403).
                var why = ReadString(body, "ErrorCode") ?? ReadString(body, "Message") ?? "";
                // Only 5xx statuses get the retry hint; for example 503 logs "will retry next
                // boot" while 401 or 403 does not.
                var transient = (int)response.StatusCode >= 500 ? " — will retry next boot" : "";
                Console.WriteLine($"[InstanceBundle] GET /api/v1/instance/bundle → {(int)response.StatusCode} {why}{transient}. Booting without the bundle.");
                return null;
            }

            // Success was true above, so envelope is non-null here; Data is only deserialized when
            // it arrived as a JsonElement, otherwise the bundle is null.
            var bundle = envelope.Data is JsonElement element
                ? JsonSerializer.Deserialize<InstanceBundle>(element, JsonOptions)
                : null;

            if (bundle == null)
            {
                Console.WriteLine("[InstanceBundle] Bundle response had no Data. Booting without the bundle.");
                return null;
            }

            Console.WriteLine($"[InstanceBundle] Plan {bundle.PlanId} on {bundle.Channel}: {bundle.Items.Count} item(s), revision {bundle.Revision}.");
            // Problems are only logged in their raw JSON form; they do not stop the bundle from
            // being returned.
            foreach (var problem in bundle.Problems)
            {
                Console.WriteLine($"[InstanceBundle] Problem: {problem.GetRawText()}");
            }
            return bundle;
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets a cancellation requested by the caller propagate and catches
            // everything else, including network errors and the client timeout.
            Console.WriteLine($"[InstanceBundle] Bundle call failed: {e.Message}. Booting without the bundle; will retry next boot.");
            return null;
        }
    }

    /// <summary>
    /// The download is always the canonical registry URL: the registry 302s to the
    /// presigned storage URL itself, which is why the download uses an
    /// auto-redirecting client rather than resolving it here.
    /// </summary>
    public string BuildDownloadUrl(InstanceBundleItem item)
    {
        // A blank organization slug falls back to the fixed default slug.
        var organizationSlug = string.IsNullOrWhiteSpace(item.OrganizationSlug)
            ? "dorravel"
            : item.OrganizationSlug;
        // Every segment is escaped, e.g. slug "acme", code "notes", version "1.2.0", channel
        // "stable" gives .../api/v1/packages/acme/notes/versions/1.2.0/download?channel=stable;
        // BaseUrl throws first in standalone mode.
        return $"{RegistryEndpoint.BaseUrl(_apiBaseUrl)}/api/v1/packages/"
             + $"{Uri.EscapeDataString(organizationSlug)}/{Uri.EscapeDataString(item.Code)}/"
             + $"versions/{Uri.EscapeDataString(item.Version)}/download?channel={Uri.EscapeDataString(item.Channel)}";
    }

    /// <summary>
    /// Download a bundle item's zip to a temporary file and SHA-256 verify it against
    /// file_hash. Returns the temporary path on success; on any failure the file is
    /// deleted and the error is rethrown, so a bad item simply retries on the next
    /// boot's bundle GET.
    /// </summary>
    public async Task<string> DownloadAsync(InstanceBundleItem item, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        using var request = RegistryDownload.CreateRequest(BuildDownloadUrl(item), _apiBaseUrl, _instanceJwt);
        // ResponseHeadersRead lets the zip stream straight into the file below instead of being
        // buffered in memory first.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // A JSON content type on a 2xx response is an error envelope rather than a zip, so it is
        // read and thrown like a failed status.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"Download failed ({(int)response.StatusCode}): "
                + $"{ReadString(body, "ErrorCode") ?? ReadString(body, "Message") ?? "no zip returned"}");
        }

        // The GUID keeps two downloads of the same code from sharing a temporary path.
        var tempZipPath = Path.Combine(Path.GetTempPath(), $"{item.Code}_{Guid.NewGuid()}.zip");
        try
        {
            // The file is disposed before hashing so the hash reads the complete, flushed content.
            await using (var file = File.Create(tempZipPath))
            {
                await response.Content.CopyToAsync(file, cancellationToken);
            }

            // When the item has no FileHash this returns null and the zip is accepted without
            // hashing.
            var mismatch = await RegistryDownload.VerifyFileHashAsync(tempZipPath, item.FileHash);
            if (mismatch != null)
            {
                throw new InvalidOperationException(mismatch);
            }

            return tempZipPath;
        }
        catch
        {
            // Any failure, including cancellation or a hash mismatch, removes the partial file; on
            // success the caller owns the returned path.
            File.Delete(tempZipPath);
            throw;
        }
    }

    /// <summary>
    /// Returns null for a blank body or malformed JSON so callers can fall back to reading single
    /// fields.
    /// </summary>
    private static T? TryParse<T>(string body) where T : class
    {
        try
        {
            return string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<T>(body, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one top-level string property by exact name; an empty body, a non-object root, a
    /// missing property or a non-string value all give null.
    /// </summary>
    private static string? ReadString(string body, string property)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(property, out var value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
