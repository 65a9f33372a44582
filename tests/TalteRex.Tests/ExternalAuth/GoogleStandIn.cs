using System.Web;

namespace TalteRex.Tests.ExternalAuth;

/// <summary>
/// Starts the Google sign-in stand-in (stubs/GoogleSignIn) and answers the host setting that
/// points the Google plugin at it.
/// </summary>
public static class GoogleStandIn
{
    public static Dictionary<string, string> Start(string repositoryRoot) => new()
    {
        ["OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_BASE_URL"] = StandIn.Start(repositoryRoot, "GoogleSignIn",
            new() { ["GOOGLE_STUB_CLIENT_SECRET"] = HostFixture.SetupConfigs["OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_CLIENT_SECRET"].ToString() }),
    };

    /// <summary>Opens the consent URL as the given Google account and answers the code and state it redirects with.</summary>
    public static async Task<(string Code, string State)> Consent(string consentUrl, string email)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await client.GetAsync(consentUrl + "&login_hint=" + Uri.EscapeDataString(email));
        var query = HttpUtility.ParseQueryString(response.Headers.Location?.Query ?? "");
        return (query["code"], query["state"]);
    }
}
