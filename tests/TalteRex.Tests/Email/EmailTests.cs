/*
 * Runs the email provider's actions through the shared host and checks the messages the SES plugin
 * writes as .eml files under the data root. TemplateAsync reads a seeded template's subject and
 * body by name, and HostedEmailTests also uses it. FindMail scans a region's outbox for the single
 * message that contains a given text. Tests put a fresh GUID into a URL, body or subject so that
 * FindMail's Single matches exactly one file, whatever else is in the folder. The
 * configuration-set test changes a workspace setting and puts the setup value back in a finally
 * block.
 */
using System.Text.Json;

namespace TalteRex.Tests.Email;

/// <summary>
/// The email provider with its default plugin, SES, as the workspace setup configures it; the SES
/// stand-in writes each message to ses-outbox/&lt;region&gt; under the host's data root.
/// </summary>
[Collection(HostCollection.Name)]
public class EmailTests(HostFixture host)
{
    /// <summary>
    /// Reads ErrorCode without checking Success first. GetProperty throws if the result has no
    /// ErrorCode, so a result shaped any other way fails the test at this call.
    /// </summary>
    private static string ErrorCode(JsonElement result) => result.GetProperty("ErrorCode").GetString();

    /// <summary>
    /// Takes the run delegate rather than a fixture, so both HostFixture and HostedEmailFixture can
    /// pass their own RunAsRoot.
    /// </summary>
    internal static async Task<(string Subject, string Body)> TemplateAsync(Func<string, object, Task<JsonElement>> run, string name)
    {
        var templates = await run("OBROVIK_PROVIDER_EMAIL_GET_EMAIL_TEMPLATES", new { });
        // Single throws when no template, or more than one, has this exact name, so a missing or
        // duplicated seed fails here.
        var template = templates.GetProperty("Data").EnumerateArray().Single(t => t.GetProperty("Name").GetString() == name);
        return (template.GetProperty("Subject").GetString(), template.GetProperty("Body").GetString());
    }

    /// <summary>
    /// Reads every .eml file in the folder. Single throws if zero files or more than one file
    /// contain the text, so callers pass text that only this message carries.
    /// </summary>
    internal static string FindMail(string folder, string text) =>
        Directory.GetFiles(folder, "*.eml").Select(File.ReadAllText).Single(mail => mail.Contains(text));

    [Fact]
    public async Task Templates_seeded_at_install_are_listed()
    {
        var result = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_GET_EMAIL_TEMPLATES", new { });

        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        var names = result.GetProperty("Data").EnumerateArray().Select(t => t.GetProperty("Name").GetString()).ToList();
        // Counts distinct names, so seven differently named templates pass even if a name is
        // listed more than once.
        Assert.Equal(7, names.Distinct().Count());
        Assert.Contains("Reset Password", names);
        Assert.Contains("Organization Invitation", names);
        // A notice with no link to follow does not tell its reader to ignore it.
        Assert.DoesNotContain("safely ignore", (await TemplateAsync(host.RunAsRoot, "Account Deletion Scheduled")).Body);
    }

    [Fact]
    public async Task Root_sets_up_the_templates_and_a_plain_user_is_refused()
    {
        // The success code is read without checking Success; a failed result has no SuccessCode to
        // read, so the test fails at this point.
        Assert.Equal("VERSION_UPDATED", (await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_SETUP_TEMPLATES", new { })).GetProperty("SuccessCode").GetString());

        // Eight hex characters from a new GUID give this test its own username and email address.
        string name = "mailer" + Guid.NewGuid().ToString("N")[..8];
        await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP", new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = name });
        // Repeats the same action with the new member's sign-in cookie instead of root's.
        var user = await host.RunAction("OBROVIK_PROVIDER_EMAIL_SETUP_TEMPLATES", new { }, await host.Login(name + "@example.com", "Member#Pass123"));
        Assert.False(user.GetProperty("Success").GetBoolean(), user.ToString());
    }

    [Fact]
    public async Task A_templated_email_sent_through_SES_is_written_whole_to_the_outbox()
    {
        var (subject, body) = await TemplateAsync(host.RunAsRoot, "Reset Password");
        // The random token makes the URL unique, so FindMail can later pick out this message by
        // its URL.
        string url = "https://example.org/reset?token=" + Guid.NewGuid().ToString("N");
        // Fills the placeholders by plain text replacement. Any other placeholder stays in the
        // body as written, and the later Contains(body) check compares against this filled text.
        body = body.Replace("${Url}", url).Replace("${Username}", "Ada").Replace("${AppName}", "Talte Rex");

        var sent = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC",
            new { EmailRequest = new { Receivers = new[] { "ada@example.org" }, Subject = subject, Body = body } });

        Assert.True(sent.GetProperty("Success").GetBoolean(), sent.ToString());
        // The SES plugin writes its messages into a folder named after the region, eu-west-1 here.
        string mail = FindMail(Path.Combine(host.DataRoot, "ses-outbox", "eu-west-1"), url);
        // The sender is expected with a quoted display name, unlike the Dorravel plugin's bare
        // address.
        Assert.Contains("From: \"Talte Rex\" <noreply@example.org>", mail);
        Assert.Contains("X-Receiver: ada@example.org", mail);
        Assert.Contains("Subject: Reset Password", mail);
        // The whole filled body must appear unchanged inside the written message.
        Assert.Contains(body, mail);
        Assert.Contains("Content-Type: text/html", mail);
    }

    [Fact]
    public async Task SES_sends_under_the_configuration_set_named_at_setup_and_then_in_the_workspace()
    {
        // The same key both looks up the setup value in SetupConfigs and names the plugin setting
        // that is changed below.
        const string key = "OBROVIK_PLUGIN_EMAIL_SES_CONFIGURATION_SET";
        // Sends a message whose body is a fresh GUID, then returns that message's text from the
        // outbox.
        async Task<string> Send()
        {
            string text = Guid.NewGuid().ToString("N");
            Assert.True((await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC",
                new { EmailRequest = new { Receivers = new[] { "ada@example.org" }, Subject = "Set", Body = text } })).GetProperty("Success").GetBoolean());
            return FindMail(Path.Combine(host.DataRoot, "ses-outbox", "eu-west-1"), text);
        }

        // Before any change, the header carries the configuration set given at setup.
        Assert.Contains("X-SES-CONFIGURATION-SET: " + HostFixture.SetupConfigs[key], await Send());
        // Overrides the setting at plugin level; the next send must pick up the new value.
        await host.Configure("OBROVIK_PLUGIN_EMAIL_SES", "plugin", key, "tests-tracking");
        try
        {
            Assert.Contains("X-SES-CONFIGURATION-SET: tests-tracking", await Send());
        }
        finally
        {
            // Restores the setup value even when the assertion above fails, so later tests in the
            // shared host collection see the original configuration set.
            await host.Configure("OBROVIK_PLUGIN_EMAIL_SES", "plugin", key, HostFixture.SetupConfigs[key]);
        }
    }

    [Fact]
    public async Task SES_refuses_a_request_without_receivers_or_subject()
    {
        // ARE_PARAMETERS_VALID checks a request without sending it. An empty Receivers array is
        // enough to refuse it.
        var noReceivers = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_ARE_PARAMETERS_VALID",
            new { EmailRequest = new { Receivers = Array.Empty<string>(), Subject = "s", Body = "b" } });
        Assert.Equal("MUST_PROVIDE_RECEIVER_EMAIL", ErrorCode(noReceivers));

        // Subject is left out entirely, and the request goes through the send action, so the send
        // path validates too.
        var noSubject = await host.RunAsRoot("OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC",
            new { EmailRequest = new { Receivers = new[] { "ada@example.org" }, Body = "b" } });
        Assert.Equal("MUST_PROVIDE_EMAIL_SUBJECT", ErrorCode(noSubject));
    }

    [Fact]
    public async Task Contact_form_is_mailed_html_encoded_to_the_contact_address_and_an_empty_message_is_refused()
    {
        // As root, whom the host shows the refusal's detail; the form itself is public.
        var empty = await host.RunAsRoot("OBROVIK_APP_EMAIL_STUDIO_SEND_CONTACT_MESSAGE",
            new { FullName = "Ada", Email = "ada@example.org", Subject = "Hello", Message = "" });
        // Only Message is empty here, and the request is still refused.
        Assert.Equal("GENERIC", ErrorCode(empty));
        Assert.Equal("FullName, Email, Subject and Message are required.", empty.GetProperty("AdditionalErrorInformation").GetString());

        string subject = "Question " + Guid.NewGuid().ToString("N");
        // No cookie is passed, so the contact form is sent as an anonymous caller.
        var sent = await host.RunAction("OBROVIK_APP_EMAIL_STUDIO_SEND_CONTACT_MESSAGE",
            new { FullName = "Ada <b>Lovelace</b>", Email = "ada@example.org", Subject = subject, Message = "Fish & chips?" });

        Assert.True(sent.GetProperty("Success").GetBoolean(), sent.ToString());
        string mail = FindMail(Path.Combine(host.DataRoot, "ses-outbox", "eu-west-1"), subject);
        Assert.Contains("X-Receiver: contact@example.org", mail);
        Assert.Contains("Subject: [Contact] " + subject, mail);
        // Markup in the name arrives HTML-encoded, and the message body is encoded with its &
        // turned into &amp; and wrapped in a paragraph.
        Assert.Contains("Ada &lt;b&gt;Lovelace&lt;/b&gt;", mail);
        Assert.Contains("<p>Fish &amp; chips?</p>", mail);
    }
}
