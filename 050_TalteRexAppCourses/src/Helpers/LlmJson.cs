using System.Text.RegularExpressions;

namespace TalteRex.App.Courses.Helpers;

/// <summary>
/// Reading JSON out of a local model's reply.
///
/// <para>A local model asked for JSON may wrap it in a fenced block, put a sentence either side,
/// leave trailing commas, or write a second object after the first.</para>
///
/// <para>The object is taken from the first opening brace to the brace that balances it, not to
/// the outermost closing brace, because with two objects in the reply the outermost one runs from
/// the opening brace of the first to the last closing brace of the second.</para>
/// </summary>
public static class LlmJson
{
    private static readonly Regex Fence = new(
        @"```(?:json)?\s*(?<body>[\s\S]*?)```",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TrailingComma = new(
        @",\s*(?<close>[}\]])",
        RegexOptions.Compiled);

    public static bool TryExtractObject(string? content, out string json)
    {
        json = string.Empty;
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var body = content;
        // Only the first fenced block is used. A reply with no complete fence is searched as a
        // whole.
        var fenced = Fence.Match(body);
        if (fenced.Success)
        {
            body = fenced.Groups["body"].Value;
        }

        var extracted = ExtractBalanced(body);
        if (extracted is null)
        {
            return false;
        }

        // Commas before a closing bracket are removed: ",\n}" becomes "}". This is applied to the
        // whole extracted text.
        json = TrailingComma.Replace(extracted, "${close}");
        return true;
    }

    /// <summary>From the first <c>{</c> to the brace that closes it, honouring strings so a
    /// brace inside a field value does not end the object.</summary>
    private static string? ExtractBalanced(string text)
    {
        var start = text.IndexOf('{');
        if (start < 0)
        {
            return null;
        }

        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                // The character after a backslash is skipped, so \" does not end the string.
                if (escaped)
                {
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '{':
                    depth++;
                    break;
                case '}':
                    depth--;
                    // Depth starts at 0 and the first character is '{', so depth reaches 0 again
                    // only at the brace that balances it.
                    if (depth == 0)
                    {
                        return text[start..(i + 1)];
                    }

                    break;
            }
        }

        // An object that is never closed gives null, and the caller refuses the reply.
        return null;
    }
}
