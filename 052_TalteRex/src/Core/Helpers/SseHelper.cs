/*
 * Writes one Server-Sent Events frame: an optional event line, a data line holding the camelCase
 * JSON, then a blank line ending the frame, and flushes so the client gets it at once.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Helpers;

public static class SseHelper
{
    public static async Task WriteSse(HttpResponse response, object data, string eventName = null)
    {
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        if (!string.IsNullOrWhiteSpace(eventName))
        {
            await response.WriteAsync($"event: {eventName}\n");
        }

        await response.WriteAsync($"data: {json}\n\n");
        await response.Body.FlushAsync();
    }
}
