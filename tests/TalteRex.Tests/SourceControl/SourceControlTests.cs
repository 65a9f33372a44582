/*
 * Drives the source-control provider's GitHub plugin. It builds webhook deliveries that carry the
 * same HMAC-SHA256 signature header GitHub sends and has READ_WEBHOOK parse them. It then reports
 * a delivery against the connection named in the parsed push, and lists sites, the configured
 * account and its repositories. The account and webhook secret come from GitHubStandIn, whose API
 * service serves one repository per folder under Root/{account}, so creating a folder makes a
 * repository appear. The signature covers the exact payload string, so each test signs the same
 * text it sends.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalteRex.Tests.SourceControl;

/// <summary>The source-control provider with its GitHub plugin, pointed at the GitHub API stand-in.</summary>
[Collection(HostCollection.Name)]
public class SourceControlTests(HostFixture host)
{
    /// <summary>
    /// Provider actions take this prefix, but the ErrorCode values asserted below have none.
    /// </summary>
    private const string Prefix = "OBROVIK_PROVIDER_SOURCE_CONTROL_";

    [Fact]
    public async Task Signed_push_is_read_with_its_commits_and_its_delivery_reported()
    {
        // Serialized once and used both for signing and as the sent payload. @ref is needed
        // because ref is a C# keyword. The second commit has distinct false, and both commits are
        // still returned, so the flag is passed through and does not filter.
        string payload = JsonSerializer.Serialize(new
        {
            @ref = "refs/heads/main",
            repository = new { id = 42, full_name = "octo/hello-world", html_url = "https://github.com/octo/hello-world", owner = new { login = "octo" } },
            pusher = new { name = "octo", email = "octo@example.org" },
            commits = new[]
            {
                new { id = "0123456789abcdef0123456789abcdef01234567", message = "Fix OBROVIK#1", distinct = true, author = new { name = "Octo", email = "octo@example.org", username = "octo" } },
                new { id = "89abcdef0123456789abcdef0123456789abcdef", message = "Again", distinct = false, author = new { name = "Octo", email = "octo@example.org", username = "octo" } },
            },
        });

        var read = await ReadWebhook("push", payload, Sign(payload, GitHubStandIn.WebhookSecret));
        Assert.True(read.GetProperty("Success").GetBoolean(), read.ToString());
        var push = read.GetProperty("Data").GetProperty("Push");
        Assert.Equal("octo/hello-world", push.GetProperty("Repository").GetProperty("FullName").GetString());
        // The numeric repository id 42 comes back as the string "42".
        Assert.Equal("42", push.GetProperty("Repository").GetProperty("Id").GetString());
        var commits = push.GetProperty("Commits").EnumerateArray().ToList();
        // ShortSha is the first seven characters of the full id: 0123456789abcdef… gives 0123456.
        Assert.Equal(["0123456", "89abcde"], commits.Select(c => c.GetProperty("ShortSha").GetString()));
        Assert.Equal("Fix OBROVIK#1", commits[0].GetProperty("Message").GetString());
        Assert.False(commits[1].GetProperty("Distinct").GetBoolean());

        // The push names the ConnectionId of the account it came through; Guid.Empty in the next
        // call matches no connection and yields SOURCE_CONTROL_CONNECTION_INVALID.
        var reported = await host.RunAsRoot(Prefix + "REPORT_DELIVERY", new { Site = "GitHub", ConnectionId = push.GetProperty("ConnectionId").GetGuid(), Status = "Push: 2 commit(s)" });
        Assert.True(reported.GetProperty("Success").GetBoolean(), reported.ToString());
        var noConnection = await host.RunAsRoot(Prefix + "REPORT_DELIVERY", new { Site = "GitHub", ConnectionId = Guid.Empty, Status = "x" });
        Assert.Equal("SOURCE_CONTROL_CONNECTION_INVALID", noConnection.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Unsigned_wrongly_signed_and_unknown_site_deliveries_are_refused_and_pings_recognised()
    {
        const string payload = "{\"zen\":\"Keep it simple.\"}";
        // A delivery with no signature header and one signed with a different secret are both
        // refused with WEBHOOK_SIGNATURE_INVALID.
        Assert.Equal("WEBHOOK_SIGNATURE_INVALID", (await ReadWebhook("ping", payload, null)).GetProperty("ErrorCode").GetString());
        Assert.Equal("WEBHOOK_SIGNATURE_INVALID", (await ReadWebhook("ping", payload, Sign(payload, "another secret"))).GetProperty("ErrorCode").GetString());

        var ping = await ReadWebhook("ping", payload, Sign(payload, GitHubStandIn.WebhookSecret));
        // Signed with the configured secret, the same ping payload is accepted and reported with
        // Kind 0.
        Assert.Equal(0, ping.GetProperty("Data").GetProperty("Kind").GetInt32());

        // A Site value other than GitHub, here Gitea, is refused with
        // WEBHOOK_EVENT_PAYLOAD_INVALID.
        var unknown = await host.RunAsRoot(Prefix + "READ_WEBHOOK", new { Site = "Gitea", Payload = payload });
        Assert.Equal("WEBHOOK_EVENT_PAYLOAD_INVALID", unknown.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Sites_accounts_and_the_accounts_repositories_are_listed()
    {
        // An eight-character random suffix keeps this repository folder apart from others under
        // the shared Root.
        string name = "repo-" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Path.Combine(GitHubStandIn.Root, GitHubStandIn.Account, name));

        var sites = await host.RunAsRoot(Prefix + "GET_SITES");
        Assert.Contains("GitHub", sites.GetProperty("Data").EnumerateArray().Select(s => s.GetString()));

        var account = Assert.Single((await host.RunAsRoot(Prefix + "GET_ACCOUNTS")).GetProperty("Data").EnumerateArray());
        Assert.Equal(GitHubStandIn.Account, account.GetProperty("Account").GetString());
        // HasSecret is true because GitHubStandIn.Start configures a webhook secret for the
        // account.
        Assert.True(account.GetProperty("HasSecret").GetBoolean());

        var repositories = (await host.RunAsRoot(Prefix + "GET_REPOSITORIES")).GetProperty("Data").EnumerateArray();
        Assert.Contains($"{GitHubStandIn.Account}/{name}", repositories.Select(r => r.GetProperty("FullName").GetString()));
    }

    /// <summary>
    /// Sets GitHub's event and delivery headers and adds X-Hub-Signature-256 only when a signature
    /// is given, so the unsigned case sends no such header. It then runs READ_WEBHOOK as root for
    /// the GitHub site.
    /// </summary>
    private Task<JsonElement> ReadWebhook(string gitHubEvent, string payload, string signature)
    {
        var headers = new Dictionary<string, string> { ["X-GitHub-Event"] = gitHubEvent, ["X-GitHub-Delivery"] = Guid.NewGuid().ToString() };
        if (signature != null)
        {
            headers["X-Hub-Signature-256"] = signature;
        }
        return host.RunAsRoot(Prefix + "READ_WEBHOOK", new { Site = "GitHub", Payload = payload, Headers = headers });
    }

    /// <summary>
    /// Builds the header value as "sha256=" followed by the lower-case hex HMAC-SHA256 of the UTF-8
    /// payload, keyed by the UTF-8 secret.
    /// </summary>
    private static string Sign(string payload, string secret) =>
        "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(payload)));
}
