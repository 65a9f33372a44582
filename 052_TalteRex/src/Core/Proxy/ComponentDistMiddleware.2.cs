/*
 * Serves built component files from disk for GET and HEAD requests shaped like
 * /components/{type}/{name}/{segment}/dist/{file}. The path is split into type, name and file,
 * then mapped under the root path's components folder. The result must lie inside that component's
 * dist folder and exist, and it is sent with a content type chosen from its extension. A request
 * that fails any step goes on to the next handler unchanged.
 */
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Proxy;

public sealed class ComponentDistMiddleware
{
    private readonly RequestDelegate _next;

    public ComponentDistMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var method = context.Request.Method;
        if (!HttpMethods.IsGet(method) && !HttpMethods.IsHead(method))
        {
            await _next(context);
            return;
        }

        if (!TryParseComponentDistPath(context.Request.Path, out var componentType, out var componentName, out var rest))
        {
            await _next(context);
            return;
        }

        var absolutePath = Path.GetFullPath(Path.Combine(
            TalteRexPaths.GetRootPath(),
            "components",
            componentType,
            componentName,
            "dist",
            rest));
        var distRoot = Path.GetFullPath(Path.Combine(
            TalteRexPaths.GetRootPath(),
            "components",
            componentType,
            componentName,
            "dist"));

        // The trailing separator means only paths strictly inside dist pass, so a rest like
        // ../secret.txt or a sibling folder such as dist2 falls through; the comparison ignores
        // case.
        if (!absolutePath.StartsWith(distRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(absolutePath))
        {
            await _next(context);
            return;
        }

        context.Response.ContentType = GetMimeType(rest);
        await context.Response.SendFileAsync(absolutePath);
    }

    private static bool TryParseComponentDistPath(
        PathString path,
        out string componentType,
        out string componentName,
        out string rest)
    {
        componentType = string.Empty;
        componentName = string.Empty;
        rest = string.Empty;

        var value = path.Value;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        var segments = value.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Empty entries are dropped, so index 0 follows the leading slash; fewer than six segments
        // means there is no file part, as in /components/a/b/v/dist.
        if (segments.Length < 6
            || !string.Equals(segments[0], "components", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(segments[4], "dist", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        componentType = segments[1];
        componentName = segments[2];
        rest = string.Join('/', segments.Skip(5));
        // A file part made only of whitespace is rejected.
        return !string.IsNullOrWhiteSpace(rest);
    }

    /// <summary>
    /// Matches the suffix case-insensitively; .map files are sent as JSON, and unknown extensions
    /// fall back to application/octet-stream.
    /// </summary>
    private static string GetMimeType(string fileName)
    {
        if (fileName.EndsWith(".js", StringComparison.OrdinalIgnoreCase)) return "application/javascript";
        if (fileName.EndsWith(".css", StringComparison.OrdinalIgnoreCase)) return "text/css";
        if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return "application/json";
        if (fileName.EndsWith(".map", StringComparison.OrdinalIgnoreCase)) return "application/json";
        if (fileName.EndsWith(".wasm", StringComparison.OrdinalIgnoreCase)) return "application/wasm";
        return "application/octet-stream";
    }
}
