/*
 * Exercises the host's core HTTP endpoints against the running process that HostFixture starts and
 * shares with the other classes in the host collection. Each test sends a request through the
 * fixture's HttpClient or its RunAction helper. It then checks fields of the JSON reply such as
 * SuccessCode, ErrorCode and Data.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalteRex.Tests.Host;

/// <summary>
/// xUnit hands this class the single HostFixture of the host collection and does not run its tests
/// in parallel with the other classes in that collection.
/// </summary>
[Collection(HostCollection.Name)]
public class CoreEndpointTests(HostFixture host)
{
    [Fact]
    public async Task HealthCheck_reports_the_server_running_with_its_load_errors()
    {
        var body = await host.Client.GetFromJsonAsync<JsonElement>("core/HealthCheck");

        Assert.Equal("SERVER_RUNNING", body.GetProperty("SuccessCode").GetString());
        // The host's captured output is the assertion message, so a failure shows what the process
        // printed since its last start.
        Assert.True(body.GetProperty("Data").GetProperty("Healthy").GetBoolean(), host.Log);
        // Only the kind is checked, so an empty array passes as well.
        Assert.Equal(JsonValueKind.Array, body.GetProperty("Data").GetProperty("ComponentLoadErrors").ValueKind);
    }

    [Fact]
    public async Task GetInfo_answers_the_core_information()
    {
        var body = await host.Client.GetFromJsonAsync<JsonElement>("core/GetInfo");

        Assert.Equal("CORE_INFO_LOADED", body.GetProperty("SuccessCode").GetString());
        // Only the key's presence is asserted, not its value.
        Assert.True(body.GetProperty("Data").TryGetProperty("TalteRex Version", out _));
    }

    [Fact]
    public async Task GetActionBindings_lists_the_core_actions_from_its_manifest()
    {
        var body = await host.Client.GetFromJsonAsync<JsonElement>("core/GetActionBindings");

        var bindings = body.GetProperty("Data").EnumerateArray().ToList();
        // Single throws when the action is missing or listed twice, so this also asserts that the
        // name appears exactly once.
        var isInitialized = bindings.Single(b => b.GetProperty("ActionName").GetString() == "OBROVIK_CORE_IS_INITIALIZED");
        Assert.Equal("OBROVIK_CORE", isInitialized.GetProperty("ComponentCode").GetString());
        Assert.Equal("Public", isInitialized.GetProperty("Access").GetString());
    }

    [Fact]
    public async Task RunAction_refuses_an_unknown_action_and_survives_a_request_without_body()
    {
        var unknown = await host.RunAction("OBROVIK_NO_SUCH_ACTION", new { });
        Assert.False(unknown.GetProperty("Success").GetBoolean());
        Assert.Equal("ACTION_NOT_FOUND", unknown.GetProperty("ErrorCode").GetString());

        // An empty body with a JSON content type must get a 400 answer, and the health check
        // afterwards shows the process still serves requests.
        using var empty = new StringContent("", System.Text.Encoding.UTF8, "application/json");
        var noBody = await host.Client.PostAsync("core/RunAction", empty);
        Assert.Equal(HttpStatusCode.BadRequest, noBody.StatusCode);
        Assert.True((await host.Client.GetAsync("core/HealthCheck")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Swagger_document_is_served_to_root_and_hidden_from_anyone_else()
    {
        // The client has cookies turned off and no Cookie header is added, so this request is
        // anonymous.
        var anonymous = await host.Client.GetAsync("swagger/v4/swagger.json");
        using var asRoot = new HttpRequestMessage(HttpMethod.Get, "swagger/v4/swagger.json");
        asRoot.Headers.Add("Cookie", host.RootCookie);
        var root = await host.Client.SendAsync(asRoot);

        // The test expects the anonymous caller to get 404 rather than 401 or 403.
        Assert.Equal(HttpStatusCode.NotFound, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.OK, root.StatusCode);
        Assert.Contains("\"openapi\"", await root.Content.ReadAsStringAsync());
    }
}
