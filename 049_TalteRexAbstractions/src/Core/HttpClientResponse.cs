/*
 * Carries an HTTP response as plain data: status code, success flag, body as text and as bytes,
 * and headers keyed by name.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.Abstractions.Core
{
  /// <summary>
  /// Plugin-friendly result of <see cref="IComponentHttpClient"/>. Lives in Core so plugins
  /// can return it untyped (object) without referencing the HttpClient component package.
  /// </summary>
  public sealed class HttpClientResponse
  {
    public int StatusCode { get; init; }
    public bool IsSuccessStatusCode { get; init; }
    /// <summary>
    /// Content, ContentBytes and Headers default to an empty string, array and dictionary, and all
    /// properties are init-only, so an unfilled response exposes no null here.
    /// </summary>
    public string Content { get; init; } = string.Empty;
    public byte[] ContentBytes { get; init; } = [];
    /// <summary>Response headers (and content headers), Content-Type etc.</summary>
    public Dictionary<string, IEnumerable<string>> Headers { get; init; } = [];
  }
}
