/*
 * Exercises the RevenueCat payment plugin and the payment gateway provider on the shared host.
 * Webhook posts are checked against the configured authorization header and counted in the
 * plugin's transactions table. Subscriber and entitlement calls go to the RevenueCat service the
 * plugin is configured for, and provider actions are expected to answer with the plugin's codes.
 * Webhooks go over HTTP through the host client, while recorded events are read straight from
 * PostgreSQL, so a test sees what was stored regardless of the HTTP answer.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.Payments;

/// <summary>The payment gateway provider with its RevenueCat plugin, pointed at the RevenueCat stand-in.</summary>
[Collection(HostCollection.Name)]
public class PaymentGatewayTests(HostFixture host)
{
    private const string Provider = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_";
    private const string RevenueCat = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_";

    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    /// <summary>
    /// Posts the JSON payload to the REVENUECAT webhook route with the given Authorization value
    /// and returns only the status code; TryAddWithoutValidation lets any string through as that
    /// header.
    /// </summary>
    private async Task<HttpStatusCode> PostWebhook(string payload, string authorization)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/webhook/REVENUECAT") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        using var response = await host.Client.SendAsync(request);
        return response.StatusCode;
    }

    /// <summary>
    /// Counts the Active rows for one event id in the plugin's transactions table in the system
    /// schema; count(*) comes back as a bigint, hence the cast to long.
    /// </summary>
    private async Task<long> RecordedEvents(string eventId)
    {
        await using var connection = new NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("SELECT count(*) FROM system.\"OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_TRANSACTIONS\" WHERE \"EventId\" = @id AND \"Status\" = 'Active'", connection);
        command.Parameters.AddWithValue("id", eventId);
        return (long)(await command.ExecuteScalarAsync())!;
    }

    [Fact]
    public async Task A_webhook_with_the_stored_secret_is_recorded_once_and_one_with_another_secret_is_refused()
    {
        string eventId = "evt-" + Guid.NewGuid().ToString("N");
        string payload = JsonSerializer.Serialize(new { @event = new { id = eventId, type = "INITIAL_PURCHASE", app_user_id = "buyer-1", product_id = "credits_100", price = 4.99, store = "APP_STORE" } });
        // The expected header value is taken from the host's setup configuration, so the test
        // follows whatever the host was configured with.
        string secret = HostFixture.SetupConfigs["OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_WEBHOOK_AUTH_HEADER"].ToString();

        // Appending one character makes the header wrong; the endpoint answers 400 and stores
        // nothing for the event.
        Assert.Equal(HttpStatusCode.BadRequest, await PostWebhook(payload, secret + "x"));
        Assert.Equal(0, await RecordedEvents(eventId));

        Assert.Equal(HttpStatusCode.OK, await PostWebhook(payload, secret));
        // The same event posted twice is accepted both times yet leaves one Active row, so a
        // repeated event id is not recorded again.
        Assert.Equal(HttpStatusCode.OK, await PostWebhook(payload, secret));
        Assert.Equal(1, await RecordedEvents(eventId));
    }

    [Fact]
    public async Task A_subscriber_read_through_the_billing_service_is_unpaid_and_no_entitlement_can_be_granted()
    {
        var subscriber = await host.RunAsRoot(RevenueCat + "GET_SUBSCRIBER", new { AppUserId = "buyer-2" });
        Assert.Equal("SUBSCRIBER_FETCHED", Code(subscriber));
        var customer = subscriber.GetProperty("Data").GetProperty("subscriber");
        Assert.Equal("buyer-2", customer.GetProperty("original_app_user_id").GetString());
        // A subscriber with nothing bought has an empty entitlements object.
        Assert.Empty(customer.GetProperty("entitlements").EnumerateObject());

        var granted = await host.RunAsRoot(RevenueCat + "GRANT_ENTITLEMENT", new { AppUserId = "buyer-2", EntitlementId = "pro" });
        // Granting an entitlement is answered as an API error from the service, not as success.
        Assert.Equal("REVENUECAT_API_ERROR", Code(granted));
        // A whitespace-only user id gets its own code instead of an API error.
        Assert.Equal("APP_USER_ID_REQUIRED", Code(await host.RunAsRoot(RevenueCat + "GET_SUBSCRIBER", new { AppUserId = " " })));
    }

    [Fact]
    public async Task The_provider_hands_each_call_to_the_revenuecat_plugin()
    {
        // Each provider action is answered with a plugin code: prices come back as offerings,
        // payment creation is reported unsupported, and a product lookup surfaces the service's
        // error.
        Assert.Equal("OFFERINGS_FETCHED", Code(await host.RunAsRoot(Provider + "GET_PRICES", new { })));
        Assert.Equal("OPERATION_NOT_SUPPORTED", Code(await host.RunAsRoot(Provider + "CREATE_PAYMENT", new { LineItems = new[] { new { Name = "Pack", Amount = 5 } } })));
        Assert.Equal("REVENUECAT_API_ERROR", Code(await host.RunAsRoot(Provider + "GET_PRODUCT", new { ProductId = "missing" })));
    }
}
