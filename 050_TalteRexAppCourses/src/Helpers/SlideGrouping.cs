using System.Text;
using System.Text.Json;

namespace TalteRex.App.Courses.Helpers;

/// <summary>
/// Asking a model how to group an already-parsed deck, and taking its answer.
///
/// <para>The model is asked only for the number of the FIRST slide of each existing time block -
/// a small number, already read, so there is no document text in the reply to invent or drop -
/// and the blocks are rebuilt in code from those numbers. The numbers are accepted only while
/// they agree with the deck.</para>
/// </summary>
public static class SlideGrouping
{
    public const string SystemPrompt =
        "You organise course material. You reply with JSON only - no prose, no code fences, no explanation.";

    public static string BuildPrompt(CpdDeck deck)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Course: {deck.Title ?? "Untitled"}");
        sb.AppendLine();
        sb.AppendLine("Time blocks, in order:");
        for (var i = 0; i < deck.TimeBlocks.Count; i++)
        {
            var block = deck.TimeBlocks[i];
            // Blocks are listed from 0 and slides by their own Number. The reply is read as slide
            // Numbers.
            sb.AppendLine($"{i}. {block.Name} ({block.Minutes} min)");
        }

        sb.AppendLine();
        sb.AppendLine("Slides, in order:");
        foreach (var slide in deck.Slides)
        {
            sb.AppendLine($"{slide.Number}. {slide.Title}");
        }

        sb.AppendLine();
        sb.AppendLine("Every block covers a run of consecutive slides, and the blocks follow slide order. "
            + "Give the number of the FIRST slide of each block. The list must have exactly "
            + deck.TimeBlocks.Count
            + " numbers, strictly increasing, starting at the first slide listed above.");
        sb.AppendLine("Reply with exactly this JSON and nothing else:");
        sb.AppendLine("{\"starts\":[<one slide number per block>]}");
        return sb.ToString();
    }

    /// <summary>
    /// Rebuilds the deck's blocks from the starts in the model's reply, or refuses the reply.
    /// </summary>
    /// <remarks>Nothing but slide numbers is taken from the reply - never a name, minutes or text -
    /// and the numbers are refused unless there is one per block, strictly increasing, within the
    /// deck and starting at its first slide; a refused reply leaves the blocks as they were.</remarks>
    public static bool TryApply(string content, CpdDeck deck, out string failure)
    {
        failure = string.Empty;
        // With no blocks or no slides there is nothing to rebuild.
        if (deck.TimeBlocks.Count == 0 || deck.Slides.Count == 0)
        {
            failure = "the document has no blocks or no slides to match";
            return false;
        }

        if (!LlmJson.TryExtractObject(content, out var json))
        {
            failure = "the reply did not contain JSON";
            return false;
        }

        var starts = ReadStarts(json);
        // A missing or unreadable list counts as zero starts.
        if (starts is null || starts.Count != deck.TimeBlocks.Count)
        {
            failure = $"expected {deck.TimeBlocks.Count} start slides, got {starts?.Count ?? 0}";
            return false;
        }

        // first and last are taken from the ends of the slide list, which assumes the slides are
        // in Number order.
        var numbers = deck.Slides.Select(slide => slide.Number).ToList();
        var first = numbers.First();
        var last = numbers.Last();
        for (var i = 0; i < starts.Count; i++)
        {
            if (starts[i] < first || starts[i] > last)
            {
                failure = $"slide {starts[i]} is outside the deck";
                return false;
            }

            if (i > 0 && starts[i] <= starts[i - 1])
            {
                failure = "the start slides are not in increasing order";
                return false;
            }
        }

        // The blocks have to start at the deck's first slide, or the slides before them belong to none.
        if (starts[0] != first)
        {
            failure = $"the first block starts at slide {starts[0]} rather than {first}";
            return false;
        }

        // Blocks are written only after every check has passed, so a refused reply changes
        // nothing.
        for (var i = 0; i < starts.Count; i++)
        {
            deck.TimeBlocks[i].SlideFrom = starts[i];
            // Each block ends just before the next one starts. Starts 1, 5 and 9 with last slide
            // 12 give 1-4, 5-8 and 9-12.
            deck.TimeBlocks[i].SlideTo = i + 1 < starts.Count ? starts[i + 1] - 1 : last;
        }

        return true;
    }

    private static List<int>? ReadStarts(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("starts", out var element)
                || element.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var starts = new List<int>();
            foreach (var value in element.EnumerateArray())
            {
                // Numbers and numeric strings are accepted. Any other element refuses the whole
                // list.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                {
                    starts.Add(number);
                    continue;
                }

                if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
                {
                    starts.Add(parsed);
                    continue;
                }

                return null;
            }

            return starts;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
