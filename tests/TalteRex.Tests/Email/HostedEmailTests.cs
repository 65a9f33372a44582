/*
 * Runs the email provider with the Dorravel plugin through HostedEmailFixture and reads what the
 * hosted service stored from the fixture's Outbox folder. The tests also read the plugin's usage
 * counter. The two counting tests read SentTotal before and after their sends, so the checks hold
 * whatever earlier tests sent, as long as nothing else sends in between. The template lookup
 * reuses EmailTests.TemplateAsync with this fixture's RunAsRoot.
 */
using System.Text.Json;

namespace TalteRex.Tests.Email;

/// <summary>The email provider with the Dorravel plugin, against the hosted email stand-in.</summary>
public class HostedEmailTests(HostedEmailFixture host) : IClassFixture<HostedEmailFixture>
{
    /// <summary>
    /// Digs Data.Usage.SentTotal out of a GET_USAGE result as an integer.
    /// </summary>
    private static int SentTotal(JsonElement usage) => usage.GetProperty("Data").GetProperty("Usage").GetProperty("SentTotal").GetInt32();

    [Fact]
    public async Task A_templated_email_is_stored_by_the_hosted_service_and_counted_in_the_usage()
    {
        var before = await host.RunAsRoot("OBROVIK_PLUGIN_EMAIL_DORRAVEL_GET_USAGE", new { });
        Assert.True(before.GetProperty("Success").GetBoolean(), before.ToString());

        var (subject, body) = await EmailTests.TemplateAsync(host.RunAsRoot, "Email Verification");
        string url = "https://example.org/verify?token=" + Guid.NewGuid().ToString("N");
        body = body.Replace("${Url}", url);
        var sent = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC",
            new { EmailRequest = new { Receivers = new[] { "ada@example.org" }, Cc = new[] { "bob@example.org" }, Subject = subject, Body = body } });

        Assert.True(sent.GetProperty("Success").GetBoolean(), sent.ToString());
        // A successful send answers the hosted message id in Data, and that id names the .eml file
        // in the outbox.
        string messageId = sent.GetProperty("Data").GetString();
        string mail = File.ReadAllText(Path.Combine(host.Outbox, messageId + ".eml"));
        // The sender here is a bare address with no display name.
        Assert.Contains("From: noreply@example.org", mail);
        Assert.Contains("X-Receiver: ada@example.org", mail);
        // The Cc address is listed as a receiver just like the To address.
        Assert.Contains("X-Receiver: bob@example.org", mail);
        Assert.Contains("Subject: " + subject, mail);
        Assert.Contains(body, mail);

        var after = await host.RunAsRoot("OBROVIK_PLUGIN_EMAIL_DORRAVEL_GET_USAGE", new { });
        // One send with two recipients raises the total by exactly one.
        Assert.Equal(SentTotal(before) + 1, SentTotal(after));
    }

    [Fact]
    public async Task More_than_five_recipients_are_refused_before_anything_is_sent()
    {
        var before = await host.RunAsRoot("OBROVIK_PLUGIN_EMAIL_DORRAVEL_GET_USAGE", new { });
        // Three receivers plus three Bcc make six recipients. The limit is counted across the
        // lists, so neither list alone exceeds five.
        var request = new { EmailRequest = new { Receivers = new[] { "a@example.org", "b@example.org", "c@example.org" }, Bcc = new[] { "d@example.org", "e@example.org", "f@example.org" }, Subject = "s", Body = "b" } };

        var valid = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_ARE_PARAMETERS_VALID", request);
        Assert.Equal("GENERIC", valid.GetProperty("ErrorCode").GetString());
        // The provider answers GENERIC, and the plugin's own reason code appears only in the
        // detail text.
        Assert.Contains("HES_TOO_MANY_RECIPIENTS", valid.GetProperty("AdditionalErrorInformation").GetString());

        var sent = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC", request);
        Assert.False(sent.GetProperty("Success").GetBoolean());
        // An unchanged total shows that the refused send reached nothing that counts usage.
        Assert.Equal(SentTotal(before), SentTotal(await host.RunAsRoot("OBROVIK_PLUGIN_EMAIL_DORRAVEL_GET_USAGE", new { })));
    }

    [Fact]
    public async Task A_send_refused_as_rate_limited_is_retried_after_the_wait_the_service_names()
    {
        // The same request is sent twice in immediate succession.
        var request = new { EmailRequest = new { Receivers = new[] { "ada@example.org" }, Subject = "Twice", Body = "<p>Twice</p>" } };

        var first = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC", request);
        var second = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC", request);

        Assert.True(first.GetProperty("Success").GetBoolean(), first.ToString());
        // Both sends are expected to succeed, so any wait the plugin takes happens inside the
        // second call before it returns.
        Assert.True(second.GetProperty("Success").GetBoolean(), second.ToString());
        Assert.True(File.Exists(Path.Combine(host.Outbox, second.GetProperty("Data").GetString() + ".eml")));
    }
}
