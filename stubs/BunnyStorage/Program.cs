/*
 * Stand-in for the Bunny storage service: a small server on 127.0.0.1 that keeps the files of a
 * storage zone on disk and answers what the Bunny object storage plugin calls.
 *   PUT/GET/DELETE /{zone}/{path}  storage API, AccessKey header required; a path ending in "/"
 *                                  is a directory (GET lists it, PUT creates it, DELETE removes it).
 *   GET /cdn/{zone}/{path}?token=&expires=  pull zone; the token must be the URL-safe Base64 of
 *                                  SHA256(token key + URL path + expires) and not expired.
 * Settings: BUNNY_STUB_ACCESS_KEY, BUNNY_STUB_TOKEN_KEY, BUNNY_STUB_ROOT (defaults to a temp
 * folder); the address comes from --urls or ASPNETCORE_URLS.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var root = Path.GetFullPath(Environment.GetEnvironmentVariable("BUNNY_STUB_ROOT") ?? Path.Combine(Path.GetTempPath(), "bunny-storage-stub"));
var accessKey = Environment.GetEnvironmentVariable("BUNNY_STUB_ACCESS_KEY") ?? "";
var tokenKey = Environment.GetEnvironmentVariable("BUNNY_STUB_TOKEN_KEY") ?? "";
Directory.CreateDirectory(root);

string? Resolve(string zone, string? path)
{
    var full = Path.GetFullPath(Path.Combine(root, zone, path ?? ""));
    return full.StartsWith(Path.Combine(root, zone), StringComparison.Ordinal) ? full : null;
}

app.MapGet("/cdn/{zone}/{**path}", async (HttpContext context, string zone, string path, string? token, long? expires) =>
{
    var rawPath = context.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(tokenKey + rawPath + expires));
    var expected = Convert.ToBase64String(hash).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    if (tokenKey == "" || token != expected || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        return Results.StatusCode(403);
    var file = Resolve(zone, path);
    return file != null && File.Exists(file) ? Results.File(await File.ReadAllBytesAsync(file), "application/octet-stream") : Results.NotFound();
});

app.MapMethods("/{zone}/{**path}", ["GET", "PUT", "DELETE"], async (HttpContext context, string zone, string? path) =>
{
    if (accessKey == "" || context.Request.Headers["AccessKey"] != accessKey)
        return Results.Json(new { HttpCode = 401, Message = "Unauthorized" }, statusCode: 401);
    var target = Resolve(zone, path);
    if (target == null)
        return Results.BadRequest();
    var isDirectory = string.IsNullOrEmpty(path) || path.EndsWith('/');

    switch (context.Request.Method)
    {
        case "PUT" when isDirectory:
            Directory.CreateDirectory(target);
            return Results.Json(new { HttpCode = 201, Message = "Directory created." }, statusCode: 201);
        case "PUT":
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var stream = File.Create(target))
                await context.Request.Body.CopyToAsync(stream);
            return Results.Json(new { HttpCode = 201, Message = "File uploaded." }, statusCode: 201);
        case "GET" when isDirectory:
            if (!Directory.Exists(target))
                return Results.NotFound();
            return Results.Json(new DirectoryInfo(target).GetFileSystemInfos().Select(entry => new
            {
                ObjectName = entry.Name,
                IsDirectory = entry is DirectoryInfo,
                Length = entry is FileInfo file ? file.Length : 0,
                LastChanged = entry.LastWriteTimeUtc
            }));
        case "GET":
            return File.Exists(target) ? Results.File(await File.ReadAllBytesAsync(target), "application/octet-stream") : Results.NotFound();
        default:
            if (isDirectory && Directory.Exists(target) && target != Path.Combine(root, zone))
                Directory.Delete(target, true);
            else if (!isDirectory && File.Exists(target))
                File.Delete(target);
            else
                return Results.NotFound();
            return Results.Json(new { HttpCode = 200, Message = "File deleted successfuly." });
    }
});

app.Run();
