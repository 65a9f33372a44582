/*
 * Gathers request input into one case-insensitive dictionary and then, if the binding declares an
 * input mapping, renames selected entries into a new dictionary. Values come from route values,
 * then the query string, then a form or JSON body on POST, PUT or PATCH, so a later source
 * overwrites an earlier key. TryGetSessionId reads a session id back out of the dictionary that
 * BuildActionData returns.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Protocols;

internal static class ActionBindingInputMapper
{
    public static object? BuildActionData(HttpContext httpContext, RegisteredActionBinding registered)
    {
        var inputData = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // Route values named controller or action, and null values, are left out.
        foreach (var kvp in httpContext.Request.RouteValues)
        {
            if (!kvp.Key.Equals("controller", StringComparison.OrdinalIgnoreCase) &&
                !kvp.Key.Equals("action", StringComparison.OrdinalIgnoreCase) &&
                kvp.Value != null)
            {
                inputData[kvp.Key] = kvp.Value;
            }
        }

        foreach (var kvp in httpContext.Request.Query)
        {
            // StringValues.ToString joins repeated query keys with commas, so "?tag=a&tag=b"
            // becomes "a,b".
            inputData[kvp.Key] = kvp.Value.ToString();
        }

        if (HttpMethods.IsPost(httpContext.Request.Method) ||
            HttpMethods.IsPut(httpContext.Request.Method) ||
            HttpMethods.IsPatch(httpContext.Request.Method))
        {
            if (httpContext.Request.HasFormContentType)
            {
                // Buffering lets the body be read again later, for example by a "body" mapping
                // below.
                httpContext.Request.EnableBuffering();
                foreach (var f in httpContext.Request.Form)
                {
                    inputData[f.Key] = f.Value.ToString();
                }
            }
            else if (httpContext.Request.HasJsonContentType())
            {
                httpContext.Request.EnableBuffering();
                using var reader = new StreamReader(httpContext.Request.Body, leaveOpen: true);
                var bodyContent = reader.ReadToEndAsync().GetAwaiter().GetResult();
                // The body is rewound so that later readers see it from the start.
                httpContext.Request.Body.Position = 0;
                if (!string.IsNullOrWhiteSpace(bodyContent))
                {
                    Dictionary<string, object?>? parsed = null;
                    try
                    {
                        // Values typed as object deserialize to JsonElement, so nested objects and
                        // arrays stay unparsed.
                        parsed = JsonSerializer.Deserialize<Dictionary<string, object?>>(
                            bodyContent,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                        );
                    }
                    catch (JsonException)
                    {
                        // A body that is not a JSON object contributes no fields.
                    }

                    if (parsed != null)
                    {
                        foreach (var kvp in parsed)
                        {
                            inputData[kvp.Key] = kvp.Value;
                        }
                    }
                }
            }
        }

        var mapping = registered.Binding.InputMapping;
        // With no mapping, every collected key is passed through unchanged.
        if (mapping.Count == 0)
        {
            if (inputData.Count == 0)
            {
                return new Dictionary<string, object?>();
            }

            // The copy uses the default comparer, so its keys become case-sensitive.
            return inputData.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        var mapped = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapEntry in mapping)
        {
            var source = mapEntry.Key;
            var target = mapEntry.Value;

            if (source.StartsWith("header:", StringComparison.OrdinalIgnoreCase))
            {
                // For "header:X-Tenant", the header name is "X-Tenant"; a missing header leaves
                // the target unset.
                var headerName = source.Substring("header:".Length);
                if (httpContext.Request.Headers.TryGetValue(headerName, out var headerValues))
                {
                    mapped[target] = headerValues.ToString();
                }
                continue;
            }

            if (source.Equals("body", StringComparison.OrdinalIgnoreCase))
            {
                // Only POST and PUT take the raw body; on PATCH a "body" source falls through to
                // an ordinary key lookup.
                if (HttpMethods.IsPost(httpContext.Request.Method) || HttpMethods.IsPut(httpContext.Request.Method))
                {
                    httpContext.Request.EnableBuffering();
                    httpContext.Request.Body.Position = 0;
                    using var bodyReader = new StreamReader(httpContext.Request.Body, leaveOpen: true);
                    var rawBody = bodyReader.ReadToEndAsync().GetAwaiter().GetResult();
                    httpContext.Request.Body.Position = 0;
                    mapped[target] = rawBody;
                    continue;
                }
            }

            // A source that matches no collected key leaves its target out of the result.
            if (inputData.TryGetValue(source, out var value))
            {
                mapped[target] = value;
            }
        }

        return mapped;
    }

    public static bool TryGetSessionId(object? actionData, out Guid sessionId)
    {
        sessionId = Guid.Empty;
        // Only a dictionary like the ones BuildActionData returns can yield an id.
        if (actionData is not Dictionary<string, object?> dict)
        {
            return false;
        }

        // On the case-sensitive copy from the unmapped path, only these two spellings match; the
        // mapped dictionary matches any casing.
        var sessionValue = dict.GetValueOrDefault("SessionId") ?? dict.GetValueOrDefault("sessionId");
        // JsonElement.ToString returns a JSON string's text without quotes, so an id sent in a
        // JSON body still parses.
        return sessionValue is not null && Guid.TryParse(sessionValue.ToString(), out sessionId);
    }
}
