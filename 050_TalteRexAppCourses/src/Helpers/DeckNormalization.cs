/*
 * Turns a course document into a CpdDeck through a model, one part at a time. Split cuts the text
 * into parts, BuildPrompt wraps each part with rules and a JSON template, and TryMerge reads each
 * reply into the same deck. The deck is the shared state, so parts must be merged in document
 * order. Slide numbers continue from the slides already there, and a section named like the last
 * block extends that block. Title, field values and lists are only taken while still empty, so the
 * first reply that supplies them wins. Ceilings on counts and string lengths, plus the deck-wide
 * slide and question limits, bound what any reply can add.
 */
using System.Text;
using System.Text.Json;
using TalteRex.App.Courses;
using TalteRex.App.Courses.Constants;

namespace TalteRex.App.Courses.Helpers;

/// <summary>
/// Restates a whole course-document as structured material - sections, lessons, their bullets,
/// and any assessment - by reading the document <i>in order</i>.
///
/// <para>The model is asked to copy the document's own wording; its replies are merged into the
/// deck part by part, under fixed ceilings, and a reply that is not the requested JSON is refused
/// as a whole.</para>
/// </summary>
public static class DeckNormalization
{
    /// <summary>The system turn sent with every restating request.</summary>
    public const string SystemPrompt =
        "You restructure course documents. You copy the document's own wording and never invent "
        + "material. You reply with JSON only - no prose, no code fences, no explanation.";

    /// <summary>Hard ceilings applied while merging, so a model that repeats itself cannot fill
    /// the deck with repeats.</summary>
    private const int MaxSections = 60;
    /// <summary>
    /// Like MaxSections, the lesson and bullet ceilings count array entries read, so blank or
    /// malformed entries use up the allowance too; MaxChoices counts kept choices instead.
    /// </summary>
    private const int MaxLessonsPerSection = 60;
    private const int MaxBullets = 40;
    private const int MaxChoices = 8;
    /// <summary>
    /// AsString trims strings and then cuts any longer one to its first N characters: list items,
    /// question text and captions at 2,000, lesson notes at 12,000, and titles, section names and
    /// field values at 400.
    /// </summary>
    private const int MaxLineChars = 2_000;
    private const int MaxNarrationChars = 12_000;
    private const int MaxFieldChars = 400;

    /// <summary>The course-level keys a reply's "fields" may carry.</summary>
    private static readonly string[] Fields =
    [
        "Subtitle", "Course Code", "Provider", "Country", "Language", "Discipline", "Exam Code",
        "Level", "Duration", "CPD Credit", "Delivery Method", "Practice Area", "Categories", "Tags",
        "Skills", "Price", "Currency",
    ];

    /// <summary>
    /// The document cut into at most <paramref name="maxChunks"/> chunks, each ending at a line
    /// break when one falls in its second half; <paramref name="truncated"/> reports whether text
    /// was left over.
    /// <para>Breaking at the last newline keeps a lesson of a course from being read apart, and is
    /// what makes the pass able to work out where it is: <i>the previous part ended inside this
    /// section</i>.</para>
    /// </summary>
    public static List<string> Split(string text, int chunkChars, int maxChunks, out bool truncated)
    {
        List<string> chunks = [];
        truncated = false;
        // Blank text or a non-positive size or count yields no parts and leaves truncated false,
        // so callers get an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(text) || chunkChars <= 0 || maxChunks <= 0)
        {
            return chunks;
        }

        var pos = 0;
        while (pos < text.Length && chunks.Count < maxChunks)
        {
            // Each pass takes a full chunk, or the rest of the text when less remains; only a
            // chunk that stops short of the end looks for a line break.
            var take = Math.Min(chunkChars, text.Length - pos);
            if (pos + take < text.Length)
            {
                // Searches backwards from the chunk's last character over exactly the chunk's
                // span, so any newline found lies inside it; -1 means none.
                var cut = text.LastIndexOf('\n', pos + take - 1, take);
                // Only a break in the second half is used, so a chunk never shrinks below half
                // size. Example: chunkChars 100 at pos 0 with the last newline at 80 gives take
                // 81, the newline kept with the chunk; a newline at 30 is ignored and the chunk is
                // cut hard at 100.
                if (cut > pos + (chunkChars / 2))
                {
                    take = cut - pos + 1;
                }
            }

            chunks.Add(text.Substring(pos, take));
            pos += take;
        }

        // Text left over once maxChunks parts are taken is reported, not read.
        truncated = pos < text.Length;
        return chunks;
    }

    /// <param name="chunk">One part of the document, in order.</param>
    /// <param name="index">0-based.</param>
    /// <param name="total">Parts there are.</param>
    /// <param name="continuing">The section the previous part ended inside, or null.</param>
    public static string BuildPrompt(string chunk, int index, int total, string? continuing)
    {
        // Only the first part asks for title, fields, objectives, prerequisites and audience;
        // later parts get a shorter template and, when known, the section to continue.
        var first = index == 0;
        var part = new StringBuilder();
        part.AppendLine(total > 1
            ? $"Below is part {index + 1} of {total} of a course document. Restate it as JSON."
            : "Below is a course document. Restate it as JSON.");
        part.AppendLine();
        part.AppendLine("Rules:");
        part.AppendLine("- Use the document's own words. Copy its sentences across; do not summarise, "
            + "reword, translate or add anything of your own. Leave out anything the document does "
            + "not say.");
        part.AppendLine("- \"sections\" are the parts the course divides into, in the order they appear. Each "
            + "holds \"lessons\", and one lesson is one topic: a heading and the material written "
            + "under it.");
        part.AppendLine("- \"bullets\" are a lesson's short lines, \"notes\" is its fuller prose as one "
            + "paragraph, and \"images\" are the captions of pictures it refers to.");
        part.AppendLine("- \"minutes\" is the time the document allots the section. Use 0 when it states none.");
        part.AppendLine("- \"questions\" are the multiple choice questions of any assessment, with "
            + "\"answer\" the position of the correct option counting from 1, or 0 when the document "
            + "does not mark one.");
        part.AppendLine("- Cover the whole part. Material belonging to no section goes in a section of its own.");

        if (first)
        {
            part.AppendLine("- \"title\" is the course title.");
            // The key list comes from Fields, the same list ReadFields matches replies against, so
            // the prompt and the reader stay in step.
            part.AppendLine($"- \"fields\" carries the course level details the document states, using only "
                + $"these keys: {string.Join(", ", Fields)}. \"Level\" has to be Beginner, Intermediate "
                + "or Advanced, and \"Country\" names every country the course is offered in, comma "
                + "separated. Omit a key the document says nothing about - do not guess one.");
            part.AppendLine("- \"objectives\", \"prerequisites\" and \"audience\" are those lists as the "
                + "document writes them.");
        }
        else
        {
            part.AppendLine("- This part continues the previous one. Leave out \"title\", \"fields\", "
                + "\"objectives\", \"prerequisites\" and \"audience\": they were read already.");
            // ReadSections joins blocks only on a case-insensitive name match, so the continuing
            // name has to be passed as the last block was named.
            if (!string.IsNullOrWhiteSpace(continuing))
            {
                part.AppendLine($"- The previous part ended inside the section \"{continuing}\". If this part "
                    + "carries on with it, name its first section exactly that so the two are joined.");
            }
        }

        part.AppendLine();
        part.AppendLine("Reply with exactly this JSON and nothing else:");
        // Zero and empty values show the shape only; minutes 0 and answer 0 agree with the
        // readers, which treat 0 as none given.
        part.AppendLine(first
            ? "{\"title\":\"\",\"fields\":{},\"objectives\":[],\"prerequisites\":[],\"audience\":[],"
              + "\"sections\":[{\"name\":\"\",\"minutes\":0,\"lessons\":[{\"title\":\"\",\"bullets\":[],"
              + "\"notes\":\"\",\"images\":[]}]}],"
              + "\"questions\":[{\"text\":\"\",\"choices\":[],\"answer\":0}]}"
            : "{\"sections\":[{\"name\":\"\",\"minutes\":0,\"lessons\":[{\"title\":\"\",\"bullets\":[],"
              + "\"notes\":\"\",\"images\":[]}]}],"
              + "\"questions\":[{\"text\":\"\",\"choices\":[],\"answer\":0}]}");
        part.AppendLine();
        part.AppendLine("DOCUMENT:");
        // The document text goes last, after every rule and the template.
        part.AppendLine(chunk);
        return part.ToString();
    }

    /// <summary>
    /// Reads one reply into the deck, appending after what is already there. A reply that is not
    /// a JSON object, or that holds no lessons and no questions, is refused with the reason in
    /// <paramref name="failure"/>.
    /// </summary>
    public static bool TryMerge(string content, CpdDeck deck, out string? failure)
    {
        failure = null;
        // TryExtractObject takes a fenced body if present, then the first balanced object, and
        // strips trailing commas before parsing.
        if (!LlmJson.TryExtractObject(content, out var json))
        {
            failure = "the reply did not contain JSON";
            return false;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            failure = "the reply was not valid JSON";
            return false;
        }

        // The using disposes the parsed document on every exit, including the refusals below.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                failure = "the reply was not a JSON object";
                return false;
            }

            // Title, fields and lists are written before lessons and questions are counted, so a
            // reply refused for holding neither can still have filled them in the deck.
            ReadTitle(root, deck);
            ReadFields(root, deck);
            ReadList(root, "objectives", deck.LearningObjectives);
            ReadList(root, "prerequisites", deck.Prerequisites);
            ReadList(root, "audience", deck.TargetAudience);

            // Both readers run even when the first finds nothing; their counts are slides and
            // questions added, not sections.
            var sections = ReadSections(root, deck);
            var questions = ReadQuestions(root, deck);
            if (sections == 0 && questions == 0)
            {
                failure = "the reply held no lessons and no questions";
                return false;
            }
        }

        return true;
    }

    private static void ReadTitle(JsonElement root, CpdDeck deck)
    {
        // A title already set is kept, so later replies cannot replace the one read first.
        if (!string.IsNullOrWhiteSpace(deck.Title))
        {
            return;
        }

        var title = ReadString(root, "title", MaxFieldChars);
        if (!string.IsNullOrWhiteSpace(title))
        {
            deck.Title = title;
        }
    }

    private static void ReadFields(JsonElement root, CpdDeck deck)
    {
        if (!root.TryGetProperty("fields", out var element) || element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var field in element.EnumerateObject())
        {
            // Keys match case-insensitively after trimming and are stored under the spelling in
            // Fields, e.g. " course code " becomes "Course Code"; unknown keys are dropped.
            var known = Fields.FirstOrDefault(
                name => string.Equals(name, field.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            // A key already in Metadata keeps its first value, whether it was set earlier in this
            // reply or by an earlier one.
            if (known is null || deck.Metadata.ContainsKey(known))
            {
                continue;
            }

            // Numbers are kept as their JSON text; objects, arrays, booleans and null give no
            // value and are skipped.
            var value = AsString(field.Value, MaxFieldChars);
            if (!string.IsNullOrWhiteSpace(value))
            {
                deck.Metadata[known] = value;
            }
        }
    }

    private static void ReadList(JsonElement root, string name, List<string> target)
    {
        // A list is only read while the deck's list is still empty; a reply whose items are all
        // blank leaves it empty for a later reply to fill.
        if (target.Count > 0 || !root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in element.EnumerateArray())
        {
            var value = AsString(item, MaxLineChars);
            if (!string.IsNullOrWhiteSpace(value))
            {
                target.Add(value);
            }
        }
    }

    private static int ReadSections(JsonElement root, CpdDeck deck)
    {
        if (!root.TryGetProperty("sections", out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }

        var added = 0;
        var made = 0;
        foreach (var item in element.EnumerateArray())
        {
            // made counts every entry, object or not, so only the first 60 entries are looked at.
            if (made++ >= MaxSections || item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A missing or blank name falls back to one past the blocks already there, e.g.
            // "Section 4" after three blocks.
            var name = ReadString(item, "name", MaxFieldChars) ?? $"Section {deck.TimeBlocks.Count + 1}";
            var slides = ReadLessons(item, deck);
            // A section whose lessons all came out empty adds no slides and no block.
            if (slides.Count == 0)
            {
                continue;
            }

            added += slides.Count;
            // ReadLessons numbered these slides from the deck's count, so appending them here
            // keeps each slide's Number equal to its 1-based position in deck.Slides.
            deck.Slides.AddRange(slides);

            // The reply split at a part boundary can name a section twice in a row:
            // one section, one block, not two copies.
            var last = deck.TimeBlocks.LastOrDefault();
            // Example: part one ends with block "Ethics" over slides 12–15 and part two opens with
            // "ethics" holding slides 16–18; the block becomes 12–18 and keeps its first minutes.
            // Two neighbouring same-named sections within one reply are joined the same way.
            if (last is not null && string.Equals(last.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                last.SlideTo = slides[^1].Number;
            }
            else
            {
                deck.TimeBlocks.Add(new CpdTimeBlock
                {
                    Name = name,
                    Minutes = ReadMinutes(item),
                    SlideFrom = slides[0].Number,
                    SlideTo = slides[^1].Number,
                });
            }
        }

        return added;
    }

    private static List<CpdSlide> ReadLessons(JsonElement section, CpdDeck deck)
    {
        var slides = new List<CpdSlide>();
        if (!section.TryGetProperty("lessons", out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return slides;
        }

        var made = 0;
        foreach (var item in element.EnumerateArray())
        {
            // As with sections, every entry counts toward the 60, whether or not it becomes a
            // slide.
            if (made++ >= MaxLessonsPerSection || item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // The deck-wide cap counts slides already in the deck plus those pending in this
            // section, and stops reading the section once reached.
            if (deck.Slides.Count + slides.Count >= CourseImportConstants.MaxConvertedSlides)
            {
                break;
            }

            // Numbers continue across replies: with 15 slides in the deck and 2 pending, the next
            // lesson is 18. A lesson dropped below does not use up its number, which the next
            // lesson takes.
            var number = deck.Slides.Count + slides.Count + 1;
            var slide = new CpdSlide
            {
                Key = number.ToString(),
                Number = number,
                Title = ReadString(item, "title", MaxFieldChars) ?? $"Lesson {number}",
            };

            ReadBullets(item, slide);
            var notes = ReadString(item, "notes", MaxNarrationChars);
            if (!string.IsNullOrWhiteSpace(notes))
            {
                slide.Narration.Add(notes);
            }

            ReadImages(item, slide);
            // HasContent decides whether the lesson is kept; one without content is dropped.
            if (slide.HasContent)
            {
                slides.Add(slide);
            }
        }

        return slides;
    }

    private static void ReadBullets(JsonElement lesson, CpdSlide slide)
    {
        if (!lesson.TryGetProperty("bullets", out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var read = 0;
        foreach (var item in element.EnumerateArray())
        {
            // The limit counts entries read, so blank or non-text entries among the first 40 leave
            // fewer than 40 bullets.
            if (read++ >= MaxBullets)
            {
                return;
            }

            var value = AsString(item, MaxLineChars);
            if (!string.IsNullOrWhiteSpace(value))
            {
                slide.Body.Add(new CpdLine { Kind = CpdLineKind.Bullet, Text = value });
            }
        }
    }

    private static void ReadImages(JsonElement lesson, CpdSlide slide)
    {
        if (!lesson.TryGetProperty("images", out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Every non-blank entry, string or number, becomes a caption.
        foreach (var item in element.EnumerateArray())
        {
            var value = AsString(item, MaxLineChars);
            if (!string.IsNullOrWhiteSpace(value))
            {
                slide.Images.Add(value);
            }
        }
    }

    private static int ReadQuestions(JsonElement root, CpdDeck deck)
    {
        if (!root.TryGetProperty("questions", out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }

        var added = 0;
        foreach (var item in element.EnumerateArray())
        {
            // Reaching the deck-wide question cap ends reading altogether, not just this entry.
            if (deck.Questions.Count >= CourseImportConstants.MaxConvertedQuestions)
            {
                break;
            }

            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var text = ReadString(item, "text", MaxLineChars);
            // A question needs non-blank text and a choices array; otherwise it is skipped.
            if (string.IsNullOrWhiteSpace(text)
                || !item.TryGetProperty("choices", out var choices)
                || choices.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var question = new CpdQuestion { Text = text };
            foreach (var choice in choices.EnumerateArray())
            {
                if (question.Choices.Count >= MaxChoices)
                {
                    break;
                }

                var value = AsString(choice, MaxLineChars);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // Labels follow kept choices, so blank choices leave no gap; under the
                    // eight-choice cap they run from A to H.
                    question.Choices.Add(new CpdChoice { Label = ((char)('A' + question.Choices.Count)).ToString(), Text = value });
                }
            }

            // A question with fewer than two usable choices is dropped before any answer is read.
            if (question.Choices.Count < 2)
            {
                continue;
            }

            // The answer position is matched against the kept choices, after blanks were dropped.
            MarkAnswer(item, question);
            deck.Questions.Add(question);
            added++;
        }

        return added;
    }

    /// <summary>Marks the correct choice from a 1-based position or a letter; an answer outside
    /// the choices marks none.</summary>
    private static void MarkAnswer(JsonElement item, CpdQuestion question)
    {
        if (!item.TryGetProperty("answer", out var element))
        {
            return;
        }

        var position = 0;
        // A fractional or out-of-range number fails TryGetInt32 and leaves position 0.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
        {
            position = number;
        }
        else if (element.ValueKind == JsonValueKind.String)
        {
            var text = element.GetString()?.Trim() ?? string.Empty;
            // A string may hold a number, e.g. "2", or a single letter: "c" gives 'C' - 'A' + 1 =
            // 3.
            if (int.TryParse(text, out var numbered))
            {
                position = numbered;
            }
            else if (text.Length == 1 && char.IsLetter(text[0]))
            {
                position = char.ToUpperInvariant(text[0]) - 'A' + 1;
            }
        }

        // 0, negatives and positions past the last choice mark nothing, so the template's 0 means
        // unmarked.
        if (position >= 1 && position <= question.Choices.Count)
        {
            question.Choices[position - 1].IsCorrect = true;
        }
    }

    private static int ReadMinutes(JsonElement section)
    {
        if (!section.TryGetProperty("minutes", out var element))
        {
            return 0;
        }

        // Whole numbers and numeric strings are clamped into 0 to 1440, e.g. -5 gives 0 and 2000
        // gives 1440; anything else, including 45.5, gives 0.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
        {
            return Math.Clamp(number, 0, 1440);
        }

        if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var parsed))
        {
            return Math.Clamp(parsed, 0, 1440);
        }

        return 0;
    }

    /// <summary>
    /// A missing property gives null, so callers can supply their fallback with ??.
    /// </summary>
    private static string? ReadString(JsonElement element, string name, int limit)
        => element.TryGetProperty(name, out var value) ? AsString(value, limit) : null;

    private static string? AsString(JsonElement element, int limit)
    {
        // Numbers become their raw JSON text, so 12 in a list is read as "12"; every other kind
        // yields null.
        var value = element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.ToString(),
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();
        // Cuts to the first limit characters after trimming, e.g. a 450-character title is kept at
        // 400.
        return value.Length <= limit ? value : value[..limit];
    }
}
