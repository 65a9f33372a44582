/*
 * Serves static files from an installed component's dist folder for GET and HEAD requests whose
 * path has the form components/type/name/version/dist/file. The version segment is read but
 * ignored, so every version maps to the same folder on disk. A request that does not match,
 * resolves outside that folder or names a missing file is passed on unchanged to the next
 * middleware. The response content type comes from the file extension.
 */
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
        if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
        {
            await _next(context);
            return;
        }

        // For example, /components/apps/crm/1.2.0/dist/js/app.js gives type apps, name crm and
        // rest js/app.js, and is served from <root>/components/apps/crm/dist/js/app.js.
        if (!TryParseComponentDistPath(context.Request.Path, out var componentType, out var componentName, out var rest))
        {
            await _next(context);
            return;
        }

        // GetFullPath resolves any ".." segments in rest, so the prefix check below compares the
        // real target with the dist folder.
        var requestedPath = Path.GetFullPath(Path.Combine(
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

        var componentsRoot = Path.GetFullPath(Path.Combine(TalteRexPaths.GetRootPath(), "components"));

        if (!distRoot.StartsWith(componentsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !requestedPath.StartsWith(distRoot, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(requestedPath))
        {
            await _next(context);
            return;
        }

        // The content type is set before the body is sent, because headers cannot change once
        // writing starts.
        context.Response.ContentType = GetMimeType(rest);
        await context.Response.SendFileAsync(requestedPath);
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

        // Empty entries are dropped, so doubled or trailing slashes do not shift the indexes. At
        // least six segments are needed so that something follows dist.
        var parts = value.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 6
            || !string.Equals(parts[0], "components", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(parts[4], "dist", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        componentType = parts[1];
        componentName = parts[2];
        rest = string.Join('/', parts.Skip(5));
        // Returns false when the part after dist is only whitespace.
        return !string.IsNullOrWhiteSpace(rest);
    }

    /// <summary>
    /// Matches the extension by suffix, ignoring case. Anything not listed, including a name
    /// without an extension, falls back to application/octet-stream.
    /// </summary>
    private static string GetMimeType(string fileName)
    {
        if (fileName.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
            return "application/javascript";

        if (fileName.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            return "text/css";

        if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            return "application/json";

        if (fileName.EndsWith(".map", StringComparison.OrdinalIgnoreCase))
            return "application/json";

        if (fileName.EndsWith(".wasm", StringComparison.OrdinalIgnoreCase))
            return "application/wasm";

        if (fileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            return "text/html; charset=utf-8";

        if (fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            return "text/plain; charset=utf-8";

        if (fileName.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            return "image/svg+xml";

        if (fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return "image/png";

        if (fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            return "image/jpeg";

        if (fileName.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
            return "image/webp";

        if (fileName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
            return "image/gif";

        if (fileName.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            return "image/x-icon";

        if (fileName.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase))
            return "font/woff2";

        if (fileName.EndsWith(".woff", StringComparison.OrdinalIgnoreCase))
            return "font/woff";

        if (fileName.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
            return "font/ttf";

        return "application/octet-stream";
    }
}
