/*
 * Stand-in for the hosted object storage (HOS) routes of the instance API that the Dorravel object
 * storage and media plugins call at OBROVIK_API_BASE_URL. It keeps buckets as folders on disk.
 *   /api/v1/hos/buckets[/{bucket}]                GET lists or checks, PUT creates, DELETE removes
 *   /api/v1/hos/buckets/{bucket}/objects?prefix=   GET lists keys, DELETE removes the matching ones
 *   /api/v1/hos/buckets/{bucket}/objects/{key}     PUT stores, GET reads, DELETE removes;
 *                                                  POST .../{key}/url mints a signed download link
 *   /hos/download/{bucket}/{key}?expires=&signature=   serves a signed link until it expires
 *   /api/v1/hos/usage                              bytes stored; no storage limit is granted
 * Settings: HOS_STUB_ROOT (defaults to a temp folder). Links are signed with a key made at start.
 */
using System.Security.Cryptography;
using System.Text;

public static class HostedObjectStorage
{
    public static void MapHostedObjectStorage(this WebApplication app)
    {
        var root = Path.GetFullPath(Environment.GetEnvironmentVariable("HOS_STUB_ROOT") ?? Path.Combine(Path.GetTempPath(), "hos-stub"));
        var signingKey = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(root);

        string? Resolve(params string[] parts)
        {
            var full = Path.GetFullPath(Path.Combine([root, .. parts]));
            return full.StartsWith(root, StringComparison.Ordinal) && full != root ? full : null;
        }
        IResult Ok(object? data = null, int status = 200) => Results.Json(new { Success = true, Data = data }, statusCode: status);
        IResult Fail(string code, int status) => Results.Json(new { Success = false, ErrorCode = code, Message = code }, statusCode: status);
        List<string> Keys(string bucketDir, string prefix) => Directory.GetFiles(bucketDir, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(bucketDir, file).Replace('\\', '/'))
            .Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).Order().ToList();
        string Sign(string bucket, string key, long expires) =>
            Convert.ToHexString(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes($"{bucket}/{key}/{expires}")));

        var buckets = app.MapGroup("/api/v1/hos/buckets");
        buckets.MapGet("", () => Ok(new DirectoryInfo(root).GetDirectories().Select(d => d.Name).Order().ToList()));
        buckets.MapGet("/{bucket}", (string bucket) => Resolve(bucket) is { } dir && Directory.Exists(dir) ? Ok(bucket) : Fail("BUCKET_NOT_FOUND", 404));
        buckets.MapPut("/{bucket}", (string bucket) =>
        {
            if (Resolve(bucket) is not { } dir) return Fail("BUCKET_NOT_VALID", 400);
            if (Directory.Exists(dir)) return Fail("BUCKET_ALREADY_EXISTS", 409);
            Directory.CreateDirectory(dir);
            return Ok(bucket, 201);
        });
        buckets.MapDelete("/{bucket}", (string bucket) =>
        {
            if (Resolve(bucket) is not { } dir || !Directory.Exists(dir)) return Fail("BUCKET_NOT_FOUND", 404);
            Directory.Delete(dir, true);
            return Ok(bucket);
        });
        buckets.MapGet("/{bucket}/objects", (string bucket, string? prefix) =>
            Resolve(bucket) is { } dir && Directory.Exists(dir) ? Ok(Keys(dir, prefix ?? "")) : Fail("BUCKET_NOT_FOUND", 404));
        buckets.MapDelete("/{bucket}/objects", (string bucket, string? prefix) =>
        {
            if (Resolve(bucket) is not { } dir || !Directory.Exists(dir)) return Fail("BUCKET_NOT_FOUND", 404);
            var deleted = Keys(dir, prefix ?? "");
            deleted.ForEach(key => File.Delete(Path.Combine(dir, key)));
            return Ok(deleted);
        });
        buckets.MapMethods("/{bucket}/objects/{**key}", ["PUT", "GET", "DELETE", "POST"], async (HttpContext context, string bucket, string key) =>
        {
            var method = context.Request.Method;
            if (method == "POST" && key.EndsWith("/url")) key = key[..^4];
            if (Resolve(bucket, key) is not { } file) return Fail("OBJECT_KEY_NOT_VALID", 400);
            if (method == "PUT")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await using (var stream = File.Create(file))
                    await context.Request.Body.CopyToAsync(stream);
                return Ok(new { ObjectId = key, Bucket = bucket, Size = new FileInfo(file).Length }, 201);
            }
            if (!File.Exists(file)) return Fail("OBJECT_NOT_FOUND", 404);
            if (method == "GET") return Results.File(await File.ReadAllBytesAsync(file), "application/octet-stream");
            if (method == "DELETE")
            {
                File.Delete(file);
                return Ok(key);
            }
            var body = await context.Request.ReadFromJsonAsync<Dictionary<string, int>>();
            var expiresAt = DateTimeOffset.UtcNow.AddSeconds(body?.GetValueOrDefault("ExpiresInSeconds", 900) ?? 900);
            var expires = expiresAt.ToUnixTimeSeconds();
            var url = $"{context.Request.Scheme}://{context.Request.Host}/hos/download/{Uri.EscapeDataString(bucket)}/{string.Join('/', key.Split('/').Select(Uri.EscapeDataString))}?expires={expires}&signature={Sign(bucket, key, expires)}";
            return Ok(new { DownloadUrl = url, ExpiresAt = expiresAt.ToString("O") });
        });
        app.MapGet("/hos/download/{bucket}/{**key}", async (string bucket, string key, long expires, string signature) =>
        {
            if (expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || signature != Sign(bucket, key, expires)) return Results.StatusCode(403);
            return Resolve(bucket, key) is { } file && File.Exists(file) ? Results.File(await File.ReadAllBytesAsync(file), "application/octet-stream") : Results.NotFound();
        });
        app.MapGet("/api/v1/hos/usage", () => Ok(new
        {
            Storage = new { UsedBytes = new DirectoryInfo(root).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length), LimitBytes = 0, Unlimited = false }
        }));
    }
}
