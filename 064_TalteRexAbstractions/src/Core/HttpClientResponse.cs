/*
 * Init-only snapshot of an HTTP response: status, success flag, body as text and as bytes, and
 * headers, each defaulting to empty rather than null.
 */
namespace TalteRex.Abstractions.Core;

public sealed class HttpClientResponse
{
    public int StatusCode { get; init; }
    public bool IsSuccessStatusCode { get; init; }
    public string Content { get; init; } = string.Empty;
    public byte[] ContentBytes { get; init; } = [];
    public Dictionary<string, IEnumerable<string>> Headers { get; init; } = [];
}
