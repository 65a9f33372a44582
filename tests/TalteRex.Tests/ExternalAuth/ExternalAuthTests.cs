/*
 * Drives the external-auth provider's Google plugin the way a browser would. LOGIN yields a
 * consent URL, GoogleStandIn.Consent opens it as a given email and takes the code and state from
 * the redirect, and AUTHENTICATE exchanges them. SignInWithGoogle bundles this round and takes an
 * optional LOGIN body and cookie, which link mode uses to tie the Google account to the signed-in
 * caller. Emails built from fresh GUIDs make each test's Google account new.
 */
using System.Text.Json;

namespace TalteRex.Tests.ExternalAuth;

/// <summary>External sign-in: the provider with its Google plugin, pointed at the Google sign-in stand-in.</summary>
[Collection(HostCollection.Name)]
public class ExternalAuthTests(HostFixture host)
{
    /// <summary>
    /// A prefix that is joined with action names such as LOGIN and AUTHENTICATE.
    /// </summary>
    private const string Provider = "OBROVIK_PROVIDER_EXTERNAL_";
    private const string Google = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE";

    /// <summary>
    /// Reads SuccessCode or ErrorCode, depending on Success, so one assertion can expect either
    /// kind of outcome.
    /// </summary>
    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    /// <summary>Runs the browser round: the plugin's consent URL, the Google account's consent, then Authenticate.</summary>
    private async Task<JsonElement> SignInWithGoogle(string email, object login = null, string cookie = null)
    {
        // Without a login body this is a plain sign-in. The cookie goes only with LOGIN.
        var consent = await host.RunAction(Provider + "LOGIN", login ?? new { PluginCode = Google }, cookie);
        Assert.Equal("REDIRECT_URL_CREATED", Code(consent));
        var (code, state) = await GoogleStandIn.Consent(consent.GetProperty("Data").GetString(), email);
        // AUTHENTICATE is called with no cookie, so it has only the code and state to go on.
        return await host.RunAction(Provider + "AUTHENTICATE", new { PluginCode = Google, Code = code, State = state });
    }

    [Fact]
    public async Task Providers_list_names_google_as_the_default()
    {
        var providers = await host.RunAction(Provider + "AUTH_GET_PROVIDERS", new { });

        // Assert.Single requires exactly one provider in the list.
        var google = Assert.Single(providers.GetProperty("Data").EnumerateArray());
        Assert.Equal(Google, google.GetProperty("PluginCode").GetString());
        Assert.Equal("Google", google.GetProperty("Name").GetString());
        Assert.True(google.GetProperty("IsDefault").GetBoolean());
    }

    [Fact]
    public async Task Google_sign_in_signs_a_new_user_up_and_in_then_signs_the_same_user_in()
    {
        string email = $"g{Guid.NewGuid():N}@example.com";

        var first = await SignInWithGoogle(email);
        Assert.Equal("USER_LOGGED_IN", Code(first));
        Assert.Equal(email, first.GetProperty("Data").GetProperty("Email").GetString());
        // Filters the audit log by the local part of the email, which is unique to this test.
        var audit = await host.RunAsRoot("OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_GET_AUTH_AUDIT_LOG", new { FilterText = email.Split('@')[0] });
        // Signing up a new user through Google must not log a failed login along the way.
        Assert.DoesNotContain(audit.GetProperty("Data").EnumerateArray(), e => e.GetProperty("EventType").GetString() == "LOGIN_FAILURE");

        var second = await SignInWithGoogle(email);
        Assert.Equal("USER_LOGGED_IN", Code(second));
        // The same Id on the second round shows that no second account was created.
        Assert.Equal(first.GetProperty("Data").GetProperty("Id").GetString(), second.GetProperty("Data").GetProperty("Id").GetString());
    }

    [Fact]
    public async Task Linking_binds_the_google_account_to_the_signed_in_user_once_the_password_is_checked_then_signs_that_user_in()
    {
        // Link mode checks the caller's password before any consent URL is issued.
        var wrongPassword = await host.RunAction(Provider + "LOGIN", new { PluginCode = Google, LinkMode = true, Password = "wrong" }, host.RootCookie);
        Assert.Equal("STEP_UP_VERIFICATION_FAILED", Code(wrongPassword));

        string email = $"link{Guid.NewGuid():N}@example.com";
        // Links a new Google email to root, using root's cookie and password.
        var linked = await SignInWithGoogle(email, new { PluginCode = Google, LinkMode = true, Password = HostFixture.RootPassword }, host.RootCookie);
        Assert.Equal("IDENTITY_LINKED", Code(linked));

        var signedIn = await SignInWithGoogle(email);
        Assert.Equal("USER_LOGGED_IN", Code(signedIn));
        // A later plain Google sign-in with that email lands on root's account.
        Assert.Equal(host.RootUserId, signedIn.GetProperty("Data").GetProperty("Id").GetString());
    }

    [Fact]
    public async Task A_code_google_never_issued_is_refused()
    {
        // A code that was never issued, with no State, is refused with GENERIC.
        var result = await host.RunAction(Provider + "AUTHENTICATE", new { PluginCode = Google, Code = "never-issued" });

        Assert.Equal("GENERIC", Code(result));
    }
}
