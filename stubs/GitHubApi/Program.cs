/*
 * Stand-in for the GitHub REST API: a small server on 127.0.0.1 answering the one call the GitHub
 * source-control plugin makes.
 *   GET /users/{account}/repos  the account's public repositories: every folder
 *                               GITHUB_STUB_ROOT/{account}/{name} is one repository.
 * Settings: GITHUB_STUB_ROOT (defaults to a temp folder), GITHUB_STUB_TOKEN (when set, requests must
 * carry "Authorization: Bearer <token>"); the address comes from --urls or ASPNETCORE_URLS.
 */
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var root = Path.GetFullPath(Environment.GetEnvironmentVariable("GITHUB_STUB_ROOT") ?? Path.Combine(Path.GetTempPath(), "github-api-stub"));
var token = Environment.GetEnvironmentVariable("GITHUB_STUB_TOKEN") ?? "";
Directory.CreateDirectory(root);

app.MapGet("/users/{account}/repos", (HttpContext context, string account) =>
{
    if (token != "" && context.Request.Headers.Authorization.ToString() != "Bearer " + token)
    {
        return Results.Json(new { message = "Bad credentials" }, statusCode: 401);
    }

    var folder = Path.GetFullPath(Path.Combine(root, account));
    if (!folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !Directory.Exists(folder))
    {
        return Results.Json(new { message = "Not Found" }, statusCode: 404);
    }

    var repositories = Directory.GetDirectories(folder).Order(StringComparer.Ordinal).Select(path =>
    {
        var name = Path.GetFileName(path);
        var fullName = account + "/" + name;
        return new Dictionary<string, object>
        {
            // A stable number for the same full name, as GitHub's ids are stable.
            ["id"] = BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(fullName.ToLowerInvariant()))) & int.MaxValue,
            ["name"] = name,
            ["full_name"] = fullName,
            ["private"] = false,
            ["html_url"] = $"{context.Request.Scheme}://{context.Request.Host}/{fullName}",
            ["owner"] = new Dictionary<string, object> { ["login"] = account },
        };
    });
    return Results.Json(repositories);
});

app.Run();
