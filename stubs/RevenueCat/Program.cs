/*
 * Stand-in for RevenueCat's REST API, a billing service: a small server on 127.0.0.1 answering the
 * paths the RevenueCat payment gateway plugin reaches. It sells nothing and takes no payment, so
 * every customer it reports is unpaid: no active entitlement, subscription or purchase.
 *   GET  /v2/projects/{project}/products[/{product}], /offerings, /entitlements
 *                             the project's catalogue, which is empty (nothing is configured here).
 *   GET  /v1/subscribers/{app_user_id}
 *                             the customer, created on first sight as RevenueCat does, unpaid.
 *   POST /v1/subscribers/{app_user_id}/entitlements/{entitlement}/promotional
 *                             refused: no entitlement can be granted here.
 *   POST /v1/subscribers/{app_user_id}/entitlements/{entitlement}/revoke_promotionals
 *                             nothing to revoke; answers the customer.
 * Every request needs "Authorization: Bearer <secret key>"; REVENUECAT_STUB_SECRET_KEY, when set, is
 * the only key accepted. The address comes from --urls or ASPNETCORE_URLS.
 */
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string? secretKey = Environment.GetEnvironmentVariable("REVENUECAT_STUB_SECRET_KEY");
var firstSeen = new ConcurrentDictionary<string, DateTimeOffset>();

app.Use(async (context, next) =>
{
    string header = context.Request.Headers.Authorization.ToString();
    string key = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : "";
    if (key.Length == 0 || (!string.IsNullOrEmpty(secretKey) && key != secretKey))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { code = 7225, message = "Invalid API key." });
        return;
    }
    await next();
});

static IResult EmptyList(string project, string kind) =>
    Results.Json(new { @object = "list", items = Array.Empty<object>(), next_page = (string?)null, url = $"/v2/projects/{project}/{kind}" });

app.MapGet("/v2/projects/{project}/products", (string project) => EmptyList(project, "products"));
app.MapGet("/v2/projects/{project}/offerings", (string project) => EmptyList(project, "offerings"));
app.MapGet("/v2/projects/{project}/entitlements", (string project) => EmptyList(project, "entitlements"));
app.MapGet("/v2/projects/{project}/products/{product}", (string project, string product) =>
    Results.NotFound(new { @object = "error", type = "resource_missing", message = $"Product {product} not found in project {project}." }));

object Subscriber(string appUserId)
{
    DateTimeOffset now = DateTimeOffset.UtcNow;
    DateTimeOffset seen = firstSeen.GetOrAdd(appUserId, now);
    return new
    {
        request_date = now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        request_date_ms = now.ToUnixTimeMilliseconds(),
        subscriber = new
        {
            original_app_user_id = appUserId,
            first_seen = seen.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            last_seen = now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            management_url = (string?)null,
            entitlements = new Dictionary<string, object>(),
            subscriptions = new Dictionary<string, object>(),
            non_subscriptions = new Dictionary<string, object>(),
            other_purchases = new Dictionary<string, object>()
        }
    };
}

app.MapGet("/v1/subscribers/{appUserId}", (string appUserId) => Results.Json(Subscriber(appUserId)));
app.MapPost("/v1/subscribers/{appUserId}/entitlements/{entitlement}/promotional", (string appUserId, string entitlement) =>
    Results.Json(new { code = 7000, message = $"Entitlement {entitlement} cannot be granted to {appUserId}: nothing is sold here." }, statusCode: StatusCodes.Status403Forbidden));
app.MapPost("/v1/subscribers/{appUserId}/entitlements/{entitlement}/revoke_promotionals", (string appUserId, string entitlement) =>
    Results.Json(Subscriber(appUserId)));

app.Run();
