/*
 * The source-control provider's plugin for GitHub: one connected account, set through the
 * environment (account, webhook secret, API token and API address). Webhook deliveries are checked
 * against the X-Hub-Signature-256 HMAC of the secret and read from GitHub's push payload;
 * repositories are listed through GitHub's REST API. The last delivery status reported for the
 * connection is kept in the plugin's configuration.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.SourceControl;

namespace TalteRex.Plugin.SourceControl.GitHub;

public class GitHubSourceControlPlugin : TalteRexPluginBase, ISourceControlProviderPlugin
{
    private const string Site = "GitHub";
    private const string AccountKey = "OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_ACCOUNT";
    private const string WebhookSecretKey = "OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_WEBHOOK_SECRET";
    private const string TokenKey = "OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_TOKEN";
    private const string ApiUrlKey = "OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_API_URL";
    /// <summary>
    /// The connection id is kept in configuration under this key; GetConnectionId creates it on
    /// first use and stamps it on every push.
    /// </summary>
    private const string ConnectionIdKey = "OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_CONNECTION_ID";
    /// <summary>
    /// Holds only the latest status that ReportDelivery accepted for this connection; each accepted
    /// report overwrites the previous one.
    /// </summary>
    private const string LastDeliveryStatusKey = "OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_LAST_DELIVERY_STATUS";
    /// <summary>
    /// Used when the API address variable is empty or blank.
    /// </summary>
    private const string DefaultApiUrl = "https://api.github.com";

    /// <summary>
    /// One client is shared by all instances and requests; settings that differ per request, such
    /// as the token, go on each request message instead of the client.
    /// </summary>
    private static readonly HttpClient Client = new();

    private readonly IComponentContext _componentContext;

    public GitHubSourceControlPlugin(IComponentContext componentContext)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in GitHubSourceControlPlugin");
    }

    public override string GetCode() => "OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB";

    public override string GetProvider() => "OBROVIK_PROVIDER_SOURCE_CONTROL";

    public string GetSite() => Site;

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public async Task<APIResult> HandleWebhook(string payload, Dictionary<string, string> headers)
    {
        // With no secret configured, every delivery is refused, pings included, before the event
        // header is read.
        string secret = Env(WebhookSecretKey);
        // Whether header names must match case depends on the comparer of the dictionary the
        // caller passes.
        headers.TryGetValue("X-Hub-Signature-256", out string? signature);
        if (string.IsNullOrEmpty(secret) || !IsSignatureValid(payload, secret, signature))
        {
            return ErrorCodes.Get().SourceControl().WEBHOOK_SIGNATURE_INVALID.GetAPIResult();
        }

        if (!headers.TryGetValue("X-GitHub-Event", out string? eventName) || string.IsNullOrWhiteSpace(eventName))
        {
            return ErrorCodes.Get().SourceControl().WEBHOOK_EVENT_PAYLOAD_INVALID.GetAPIResult("X-GitHub-Event is required.");
        }
        // Pings are answered before the body is parsed, and any event other than push is
        // acknowledged as ignored rather than reported as an error.
        if (eventName == "ping")
        {
            return new APIResult { Success = true, Data = SourceControlWebhookResult.CreatePing() };
        }
        if (eventName != "push")
        {
            return new APIResult { Success = true, Data = SourceControlWebhookResult.CreateIgnored($"GitHub event '{eventName}' is not handled.") };
        }

        JsonElement root;
        try
        {
            // If the root is valid JSON but not an object, Property below yields default
            // throughout, so the push comes out with empty or null fields instead of failing.
            root = JsonDocument.Parse(payload).RootElement;
        }
        catch (JsonException)
        {
            return ErrorCodes.Get().SourceControl().WEBHOOK_EVENT_PAYLOAD_INVALID.GetAPIResult("The push payload is not JSON.");
        }

        JsonElement repository = Property(root, "repository");
        SourceControlPushEvent push = new()
        {
            Provider = Site,
            Account = Text(Property(Property(repository, "owner"), "login")) ?? Text(Property(Property(repository, "owner"), "name")) ?? "",
            Repository = new SourceControlRepository
            {
                FullName = Text(Property(repository, "full_name")) ?? "",
                Id = Text(Property(repository, "id")),
                Url = Text(Property(repository, "html_url")),
            },
            Ref = Text(Property(root, "ref")),
            Pusher = new SourceControlPusher
            {
                Name = Text(Property(Property(root, "pusher"), "name")),
                Email = Text(Property(Property(root, "pusher"), "email")),
                Login = Text(Property(Property(root, "sender"), "login")),
                Id = Text(Property(Property(root, "sender"), "id")),
            },
            DeliveryId = headers.GetValueOrDefault("X-GitHub-Delivery"),
            ConnectionId = await GetConnectionId(),
        };

        // A missing or non-array commits value leaves the commit list empty.
        if (Property(root, "commits") is { ValueKind: JsonValueKind.Array } commits)
        {
            foreach (JsonElement commit in commits.EnumerateArray())
            {
                string sha = Text(Property(commit, "id")) ?? "";
                JsonElement author = Property(commit, "author");
                push.Commits.Add(new SourceControlCommit
                {
                    Sha = sha,
                    ShortSha = sha.Length > 7 ? sha[..7] : sha,
                    Message = Text(Property(commit, "message")) ?? "",
                    Url = Text(Property(commit, "url")),
                    Timestamp = Text(Property(commit, "timestamp")),
                    Distinct = Property(commit, "distinct").ValueKind != JsonValueKind.False,
                    Author = new SourceControlCommitAuthor
                    {
                        Name = Text(Property(author, "name")),
                        Email = Text(Property(author, "email")),
                        Username = Text(Property(author, "username")),
                    },
                });
            }
        }

        return new APIResult { Success = true, Data = SourceControlWebhookResult.CreatePush(push) };
    }

    public async Task ReportDelivery(Guid connectionId, string status)
    {
        // Reports for any other connection id are dropped without an error. The id is fetched here
        // too, so a report made before any push creates the id first.
        if (connectionId == await GetConnectionId())
        {
            await _componentContext.Config.SetConfig(GetCode(), LastDeliveryStatusKey, status);
        }
    }

    public Task<List<SourceControlAccount>> GetAccounts()
    {
        string account = Env(AccountKey);
        // There is at most one account; HasSecret says whether a webhook secret is set, and
        // without one HandleWebhook refuses every delivery.
        List<SourceControlAccount> accounts = string.IsNullOrWhiteSpace(account)
            ? new List<SourceControlAccount>()
            : new List<SourceControlAccount>
            {
                new() { Site = Site, Account = account, IsActive = true, HasSecret = !string.IsNullOrEmpty(Env(WebhookSecretKey)) },
            };
        return Task.FromResult(accounts);
    }

    /// <summary>
    /// The connected account's repositories, from GET /users/{account}/repos.
    /// </summary>
    public async Task<List<SourceControlRepositoryInfo>> GetRepositories()
    {
        List<SourceControlRepositoryInfo> repositories = new();
        string account = Env(AccountKey);
        // Without an account, no request is sent and an empty list is returned.
        if (string.IsNullOrWhiteSpace(account))
        {
            return repositories;
        }

        string apiUrl = Env(ApiUrlKey);
        using HttpRequestMessage request = new(HttpMethod.Get, $"{(string.IsNullOrWhiteSpace(apiUrl) ? DefaultApiUrl : apiUrl.TrimEnd('/'))}/users/{Uri.EscapeDataString(account)}/repos?per_page=100");
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        // GitHub's REST API refuses requests that carry no User-Agent header.
        request.Headers.UserAgent.ParseAdd("TalteRex");
        string token = Env(TokenKey);
        // Without a token, the request is sent with no Authorization header.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using HttpResponseMessage response = await Client.SendAsync(request);
        // A non-success status throws HttpRequestException out to the caller; the list is not
        // returned empty.
        response.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // EnumerateArray throws InvalidOperationException if the body is not a JSON array.
        foreach (JsonElement repository in document.RootElement.EnumerateArray())
        {
            repositories.Add(new SourceControlRepositoryInfo
            {
                Site = Site,
                Account = account,
                FullName = Text(Property(repository, "full_name")) ?? "",
                Id = Text(Property(repository, "id")),
                Private = Property(repository, "private").ValueKind == JsonValueKind.True,
                Url = Text(Property(repository, "html_url")),
            });
        }
        return repositories;
    }

    private static bool IsSignatureValid(string payload, string secret, string? signature)
    {
        const string prefix = "sha256=";
        // The prefix must match exactly and in lowercase; "SHA256=" fails.
        if (signature == null || !signature.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        // The HMAC is taken over the UTF-8 bytes of the payload string, so that string must be
        // exactly the delivered body.
        byte[] expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(payload));
        byte[] given;
        try
        {
            // Hex digits of either case are accepted; an odd length or a non-hex character throws
            // FormatException, which is treated as a mismatch.
            given = Convert.FromHexString(signature[prefix.Length..]);
        }
        catch (FormatException)
        {
            return false;
        }
        // The comparison takes the same time wherever the bytes differ, and a digest of the wrong
        // length also gives false.
        return CryptographicOperations.FixedTimeEquals(expected, given);
    }

    /// <summary>
    /// The connection's id is made on first use and kept in the plugin's configuration.
    /// </summary>
    private async Task<Guid> GetConnectionId()
    {
        object? stored = await _componentContext.Config.GetConfig(GetCode(), ConnectionIdKey);
        // A stored value that is missing or not a GUID gets a new id here, which replaces it in
        // configuration.
        if (Guid.TryParse(stored?.ToString(), out Guid connectionId))
        {
            return connectionId;
        }
        connectionId = Guid.NewGuid();
        await _componentContext.Config.SetConfig(GetCode(), ConnectionIdKey, connectionId.ToString());
        return connectionId;
    }

    /// <summary>
    /// An unset variable becomes "", so callers test only for empty or blank.
    /// </summary>
    private string Env(string key) => _componentContext.Environment.GetEnv(key) ?? "";

    /// <summary>
    /// Gives a default element (ValueKind Undefined) when the element is not an object or lacks the
    /// property, so chained lookups on absent data return Undefined instead of throwing.
    /// </summary>
    private static JsonElement Property(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement value) ? value : default;

    /// <summary>
    /// Booleans, null, objects, arrays and undefined all give null, so callers' ?? fallbacks apply.
    /// </summary>
    private static string? Text(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetRawText(),
        _ => null,
    };
}
