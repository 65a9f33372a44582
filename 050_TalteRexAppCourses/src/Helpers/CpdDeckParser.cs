namespace TalteRex.App.Courses.Helpers;

using System.Text.RegularExpressions;

/// <summary>
/// Turns the text of a CPD deck — a Word export or a PDF text layer, with the
/// slides, the narration and the assessment exported one after another — into
/// its slides, front matter and assessment questions.
/// </summary>
public static class CpdDeckParser
{
    private static readonly Regex SlideHeading = new(
        @"^Slide\s+(?<num>\d{1,3})(?<suffix>[A-Za-z])?\s*[‐-―−:-]\s*(?<title>.+?)\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Divider = new(
        @"^\s*={2,}\s*(?<name>.+?)\s*={2,}\s*$", RegexOptions.Compiled);
    // Captions are short. Anchoring the match to the start and end keeps ordinary
    // sentences that merely contain one of these words from being lifted out.
    private static readonly Regex ImageLine = new(
        @"^[\[(]?\s*(?:image|visual|figure|fig|diagram|picture|photo|graphic|illustration)s?\s*\d{0,2}\s*[:‐-―−-]\s*(?<caption>.{1,200}?)\s*[\])]?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // A paragraph that starts on a bullet is its own point — and so is a numbered
    // step. Other lines are joined to the paragraph before them unless they
    // clearly start a new one.
    private static readonly Regex BulletLine = new(
        @"^[•●○◦▪·∙\*–—-]\s+(?<text>.+?)\s*$", RegexOptions.Compiled);
    private static readonly Regex NumberedLine = new(
        @"^(?<index>\d{1,3})[.)]\s+(?<text>.+?)\s*$", RegexOptions.Compiled);

    // A "Key: value" line on slide 1 — the deck's own metadata.
    private static readonly Regex MetadataLine = new(
        @"^(?<key>[A-Za-z][A-Za-z0-9 /&'()-]{0,40}?)\s*:\s*(?<value>.+?)\s*$", RegexOptions.Compiled);
    private static readonly Regex AssessmentHeading = new(
        @"^MCQs?\b\s*(?:[‐-―−:-]\s*(?<name>.+?))?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // Some formatters export assessment material as a bulleted list.
    // That bullet is formatting, not extra answer-key text.
    private static readonly Regex AssessmentBullet = new(
        @"^[•●○◦▪·∙■⁃]\s+", RegexOptions.Compiled);
    /// <summary>
    /// A lettered line only becomes a choice once a numbered question is open; before that it falls
    /// through and may itself be read as nothing.
    /// </summary>
    private static readonly Regex ChoiceLine = new(
        @"^\(?(?<letter>[A-Ha-h])\s*[).:\]]\s+(?<text>.+?)\s*$", RegexOptions.Compiled);
    // Some SME assessment files mark the right choice with an answer key
    // instead of an editor-only marker on the choice itself.
    private static readonly Regex AnswerKeyLine = new(
        @"^(?:correct\s+)?answers?\s*[:.=-]\s*\(?(?<letter>[A-Ha-h])\)?[.]?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // These are editor-only markers. They must never be imported as choice text.
    private static readonly Regex CorrectMarker = new(
        @"(?:[✅✔✓☑☒★\uFE0F■□▪▫◼◾�]+|\*+|\(\s*correct\s*\)|\[\s*correct\s*\]|[-–—]\s*correct)\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // The time block a slide falls in: "Opening remarks (Slides 3): 5 minutes",
    // "Health claims: 10 minutes". The slide range in brackets is optional and
    // is not part of the block's name.
    private static readonly Regex TimeBlockLine = new(
        @"^(?<name>.+?)\s*(?:\(\s*Slides?\s*(?<from>\d{1,3})\s*(?:[‐-―−-]\s*(?<to>\d{1,3}))?\s*\)\s*)?:\s*" +
        @"(?<minutes>\d{1,4})\s*(?:min|mins|minutes)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>The keys of the title slide, the front-matter slides and the structure slide.</summary>
    private const string TitleSlideKey = "1";
    private const string LearningObjectivesKey = "2";
    private const string PrerequisitesKey = "2a";
    private const string TargetAudienceKey = "2b";
    private const string StructureSlideKey = "3";

    /// <summary>
    /// Parses the deck text. Lines may be separated by \n, \r\n, \r or a form feed
    /// (a PDF page break). A stray line in the middle of a deck is skipped rather
    /// than invalidating the deck.
    /// </summary>
    public static CpdDeck Parse(string? text)
    {
        CpdDeck deck = new();
        Dictionary<string, CpdSlide> slides = new(StringComparer.OrdinalIgnoreCase);
        List<string> order = new();
        CpdSlide? current = null;
        Mode mode = Mode.Deck;
        AssessmentReader assessment = new(deck);

        // `SplitLines` returns chunks demarcated by a newline — a Word export runs
        // one sentence across several — so a line is read on until the next one
        // begins, and joined with a single space.
        string pending = string.Empty;
        CpdLineKind pendingKind = CpdLineKind.Text;
        void Flush()
        {
            if (pending.Length == 0)
            {
                return;
            }
            // Text read before any slide heading has no slide to go to and is dropped.
            if (current != null)
            {
                if (mode == Mode.Narration)
                {
                    // The slide's narration is gathered, not overwritten.
                    current.Narration.Add(Unquote(pending));
                }
                else if (mode == Mode.Deck)
                {
                    // The kind recorded is that of the line which opened the paragraph;
                    // continuation lines keep it.
                    current.Body.Add(new CpdLine { Kind = pendingKind, Text = pending });
                }
                // Outside the deck and its narration, pending text is dropped.
            }
            pending = string.Empty;
            pendingKind = CpdLineKind.Text;
        }

        foreach (string raw in SplitLines(text ?? string.Empty))
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            Match divider = Divider.Match(line);
            if (divider.Success)
            {
                Flush();
                mode = ReadMode(divider.Groups["name"].Value);
                current = null;
                // Any section change closes the open question, so later lettered lines can't
                // attach to it.
                assessment.End();
                continue;
            }

            // Checked before the slide heading so an "MCQ" line inside a slide is never treated as
            // slide text.
            Match heading = AssessmentHeading.Match(line);
            if (heading.Success)
            {
                Flush();
                mode = Mode.Assessment;
                current = null;
                assessment.StartGroup(heading.Groups["name"].Value);
                continue;
            }
            if (LooksLikeVerificationHeading(line))
            {
                Flush();
                mode = Mode.Discard;
                current = null;
                assessment.End();
                continue;
            }

            Match slideHeading = SlideHeading.Match(line);
            if (slideHeading.Success)
            {
                Flush();
                assessment.End();
                string key = ReadSlideKey(slideHeading);
                if (!slides.TryGetValue(key, out CpdSlide? slide))
                {
                    slide = new CpdSlide
                    {
                        Key = key,
                        Number = int.Parse(slideHeading.Groups["num"].Value),
                        Title = slideHeading.Groups["title"].Value,
                    };
                    slides[key] = slide;
                    order.Add(key);
                    // A new slide after an MCQ heading returns to the deck; an existing slide does
                    // not, and its following lines are read as assessment text.
                    if (mode == Mode.Assessment)
                    {
                        mode = Mode.Deck;
                    }
                }
                else if (slide.Body.Count > 0)
                {
                    // A slide that already has a body is repeated for its narration,
                    // so what follows its heading is read as narration.
                    mode = Mode.Narration;
                }
                current = slide;
                continue;
            }

            if (mode == Mode.Discard)
            {
                continue;
            }
            if (mode == Mode.Assessment)
            {
                assessment.Read(line);
                continue;
            }
            if (current == null)
            {
                continue;
            }
            // Checked before bullets so "• Image 1: skyline" becomes a caption and not a bullet;
            // this also applies in narration.
            if (TryReadImage(line, out string caption))
            {
                Flush();
                current.Images.Add(caption);
                continue;
            }

            // Bullets and numbered steps are read only in the deck itself, not in
            // its narration.
            if (mode == Mode.Deck)
            {
                Match bullet = BulletLine.Match(line);
                if (bullet.Success)
                {
                    Flush();
                    pending = bullet.Groups["text"].Value;
                    pendingKind = CpdLineKind.Bullet;
                    continue;
                }
                Match numbered = NumberedLine.Match(line);
                if (numbered.Success)
                {
                    Flush();
                    pending = numbered.Groups["text"].Value;
                    pendingKind = CpdLineKind.Numbered;
                    continue;
                }
            }

            // A plain line opens a paragraph when none is pending, or when StartsNewLine says the
            // pending one is finished; otherwise it is joined with one space. For example "Health
            // claims must" then "be substantiated." become "Health claims must be substantiated.".
            if (pending.Length == 0)
            {
                pending = line;
                pendingKind = CpdLineKind.Text;
            }
            else if (StartsNewLine(pending, line, current.Key, mode))
            {
                Flush();
                pending = line;
                pendingKind = CpdLineKind.Text;
            }
            else
            {
                pending = pending + " " + line;
            }
        }
        // The last paragraph has no following line to close it, so it is flushed here.
        Flush();

        BuildFrontMatter(deck, slides, order);
        // A deck counts as a template once it has slides and either a title slide,
        // more than one slide or a timed structure.
        deck.IsTemplate = deck.Slides.Count > 0
            && (slides.ContainsKey(TitleSlideKey) || deck.Slides.Count > 1 || deck.TimeBlocks.Count > 0);
        return deck;
    }

    /// <summary>
    /// Whether <paramref name="line"/> begins a new paragraph rather than continuing
    /// <paramref name="pending"/>. On the title slide every "Key: value" line is its
    /// own paragraph; elsewhere a paragraph ends with a closing quote.
    /// </summary>
    private static bool StartsNewLine(string pending, string line, string slideKey, Mode mode)
    {
        if (mode == Mode.Narration)
        {
            return EndsWithClosingQuote(pending);
        }
        // On the title slide a metadata line always starts fresh, so "Duration: 1 hour" is not
        // joined to the title above it, while a wrapped title stays one line.
        if (string.Equals(slideKey, TitleSlideKey, StringComparison.OrdinalIgnoreCase))
        {
            // A "Key: value" line
            return MetadataLine.IsMatch(line);
        }
        return EndsWithClosingQuote(pending);
    }

    /// <summary>
    /// Reads an inline visual description out of a body line, with or without a
    /// bullet in front of it, such as <c>Image 1: City skyline</c>.
    /// <paramref name="caption"/> is the description, or empty when there is none.
    /// </summary>
    private static bool TryReadImage(string line, out string caption)
    {
        caption = string.Empty;
        Match bullet = BulletLine.Match(line);
        string text = bullet.Success ? bullet.Groups["text"].Value : line;
        Match image = ImageLine.Match(text);
        if (!image.Success)
        {
            return false;
        }
        caption = image.Groups["caption"].Value.Trim();
        return caption.Length > 0;
    }

    /// <summary>Whether the text reads as a finished run of quoted text rather than a line mid-quote.</summary>
    private static bool EndsWithClosingQuote(string text) =>
        text.Length > 0 && text[text.Length - 1] is '"' or '”' or '„' or '»';

    /// <summary>"Slide 07A" and "Slide 7a" are the same slide; "7b" is not.</summary>
    private static string ReadSlideKey(Match heading)
    {
        // Leading zeros are dropped so "07" and "7" share a key; "Slide 0" and "Slide 00" both
        // become "0".
        string number = heading.Groups["num"].Value.TrimStart('0');
        if (number.Length == 0)
        {
            number = "0";
        }
        // The suffix is lowered so lookups match the lower-case keys such as "2a", although the
        // dictionary also ignores case.
        return number + heading.Groups["suffix"].Value.ToLowerInvariant();
    }

    private static void BuildFrontMatter(
        CpdDeck deck, Dictionary<string, CpdSlide> slides, List<string> order)
    {
        if (slides.TryGetValue(TitleSlideKey, out CpdSlide? titleSlide))
        {
            ReadTitleSlide(deck, titleSlide);
        }
        if (slides.TryGetValue(LearningObjectivesKey, out CpdSlide? objectives))
        {
            deck.LearningObjectives = ReadList(objectives);
        }
        if (slides.TryGetValue(PrerequisitesKey, out CpdSlide? prerequisites))
        {
            deck.Prerequisites = ReadList(prerequisites);
        }
        if (slides.TryGetValue(TargetAudienceKey, out CpdSlide? audience))
        {
            deck.TargetAudience = ReadList(audience);
        }
        if (slides.TryGetValue(StructureSlideKey, out CpdSlide? timings))
        {
            deck.TimeBlocks = ReadTimeBlocks(timings);
        }
        // The front-matter slides are read above; every other slide with content
        // goes into the deck in the order it was written.
        HashSet<string> frontMatter = new(
            new[] { TitleSlideKey, LearningObjectivesKey, PrerequisitesKey, TargetAudienceKey, StructureSlideKey },
            StringComparer.OrdinalIgnoreCase);
        // Walking the recorded order keeps slides in first-appearance order; a dictionary alone
        // gives no order guarantee.
        foreach (string key in order)
        {
            if (frontMatter.Contains(key))
            {
                continue;
            }
            CpdSlide slide = slides[key];
            // Slides with a heading but no content are left out of the deck.
            if (slide.HasContent)
            {
                deck.Slides.Add(slide);
            }
        }
    }

    /// <summary>
    /// The "Key: value" metadata on slide 1, and the first other line on it — the deck title.
    /// </summary>
    private static void ReadTitleSlide(CpdDeck deck, CpdSlide slide)
    {
        foreach (CpdLine line in slide.Body)
        {
            Match metadata = MetadataLine.Match(line.Text);
            if (!metadata.Success)
            {
                // The first line that is not metadata is the title.
                deck.Title ??= line.Text.Trim();
                continue;
            }
            string key = metadata.Groups["key"].Value.Trim();
            // The first value given for a key is kept.
            if (!deck.Metadata.ContainsKey(key))
            {
                deck.Metadata[key] = metadata.Groups["value"].Value.Trim();
            }
        }
    }

    private static List<string> ReadList(CpdSlide slide) =>
        slide.Body
            .Where(line => line.Kind is CpdLineKind.Bullet or CpdLineKind.Numbered)
            .Select(line => line.Text.Trim())
            .Where(text => text.Length > 0)
            .ToList();

    /// <summary>"Opening remarks (Slides 3): 5 minutes", read from the bulleted or numbered lines of the structure slide.</summary>
    private static List<CpdTimeBlock> ReadTimeBlocks(CpdSlide slide)
    {
        List<CpdTimeBlock> blocks = new();
        foreach (CpdLine line in slide.Body)
        {
            // Only bullets and numbered steps are read; a plain intro sentence containing "10
            // minutes" is not a block.
            if (line.Kind == CpdLineKind.Text)
            {
                continue;
            }
            Match time = TimeBlockLine.Match(line.Text);
            if (!time.Success)
            {
                continue;
            }
            CpdTimeBlock block = new()
            {
                Name = time.Groups["name"].Value.Trim(),
                Minutes = int.Parse(time.Groups["minutes"].Value),
            };
            if (time.Groups["from"].Success)
            {
                block.SlideFrom = int.Parse(time.Groups["from"].Value);
                // "(Slide 3)" gives SlideFrom = SlideTo = 3; "(Slides 4-6)" gives 4 and 6.
                block.SlideTo = time.Groups["to"].Success
                    ? int.Parse(time.Groups["to"].Value) : block.SlideFrom;
            }
            // A block whose name trims to nothing is dropped.
            if (block.Name.Length > 0)
            {
                blocks.Add(block);
            }
        }
        return blocks;
    }

    private static Mode ReadMode(string name)
    {
        string value = name.ToLowerInvariant();
        // Order matters: "Assessment script" reads as narration, not assessment, because narration
        // is tested first.
        if (value.Contains("narration") || value.Contains("script"))
        {
            return Mode.Narration;
        }
        if (value.Contains("assessment") || value.Contains("mcq") || value.Contains("quiz"))
        {
            return Mode.Assessment;
        }
        if (value.Contains("verification") || value.Contains("not course content"))
        {
            return Mode.Discard;
        }
        // An unrecognised divider name goes back to the deck.
        return Mode.Deck;
    }

    private static bool LooksLikeVerificationHeading(string line) =>
        Regex.IsMatch(line, @"^Verification Page\b", RegexOptions.IgnoreCase);

    /// <summary>Strips the opening and closing quotation marks the narration is wrapped in.</summary>
    private static string Unquote(string line)
    {
        string text = line.Trim();
        char[] open = { '"', '“', '‟', '«' };
        char[] close = { '"', '”', '„', '»' };
        // The opening quote is only removed when something follows it, so a lone quote mark is not
        // stripped to an empty string by this step.
        if (text.Length > 1 && open.Contains(text[0]))
        {
            text = text.Substring(1);
        }
        if (text.Length > 0 && close.Contains(text[text.Length - 1]))
        {
            text = text.Substring(0, text.Length - 1);
        }
        return text.Trim();
    }

    /// <summary>Splits on line feeds, carriage returns and form feeds (U+000C, a PDF page break).</summary>
    private static IEnumerable<string> SplitLines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u000C', '\n').Split('\n');

    private enum Mode { Deck, Narration, Assessment, Discard }

    /// <summary>
    /// Assessment sections are loosely structured in the deck SME file. A numbered item
    /// starts a question. A lettered item belongs to that question until the next
    /// question starts. Marked choices, or the one an answer key names, are recorded
    /// as IsCorrect.
    /// </summary>
    private sealed class AssessmentReader
    {
        private readonly CpdDeck _deck;
        private string? _group;
        private CpdQuestion? _question;
        private CpdChoice? _choice;

        public AssessmentReader(CpdDeck deck)
        {
            _deck = deck;
        }

        public void StartGroup(string? name)
        {
            End();
            // A blank group name becomes null, and questions keep whatever group was current when
            // they were opened.
            _group = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }

        public void End()
        {
            _question = null;
            _choice = null;
        }

        public void Read(string line)
        {
            // The bullet is removed first so that "• B) text" and "• Answer: B" reach the choice
            // and key patterns unchanged.
            line = AssessmentBullet.Replace(line, string.Empty);
            Match answer = AnswerKeyLine.Match(line);
            // An answer key replaces any marker-based choice, so the key wins when both are
            // present. After it, further lines no longer extend the last choice.
            if (answer.Success && _question != null)
            {
                MarkAnswer(_question, answer.Groups["letter"].Value);
                _choice = null;
                return;
            }
            Match choice = ChoiceLine.Match(line);
            if (choice.Success && _question != null)
            {
                _choice = new CpdChoice { Label = choice.Groups["letter"].Value.ToUpperInvariant() };
                _question.Choices.Add(_choice);
                Append(_choice, choice.Groups["text"].Value);
                return;
            }

            // Choice and answer key are tried before this, because a choice such as "1) ..." never
            // matches ChoiceLine, but a numbered line inside an open question always starts the
            // next question.
            Match numbered = NumberedLine.Match(line);
            if (numbered.Success)
            {
                _question = new CpdQuestion
                {
                    GroupTitle = _group,
                    Text = numbered.Groups["text"].Value.Trim(),
                };
                _choice = null;
                _deck.Questions.Add(_question);
                return;
            }

            if (_choice != null)
            {
                Append(_choice, line);
            }
            else if (_question != null && _question.Choices.Count == 0)
            {
                _question.Text = (_question.Text + " " + line).Trim();
            }
        }

        private static void Append(CpdChoice choice, string text)
        {
            // The marker is stripped from each appended piece, so a mark on a wrapped continuation
            // line still flags the choice and never lands in its text.
            if (CorrectMarker.IsMatch(text))
            {
                choice.IsCorrect = true;
                text = CorrectMarker.Replace(text, string.Empty).TrimEnd();
            }
            choice.Text = choice.Text.Length == 0 ? text.Trim() : (choice.Text + " " + text).Trim();
        }

        private static void MarkAnswer(CpdQuestion question, string letter)
        {
            CpdChoice? selected = question.Choices.FirstOrDefault(
                choice => string.Equals(choice.Label, letter, StringComparison.OrdinalIgnoreCase));
            if (selected == null)
            {
                return;
            }
            foreach (CpdChoice choice in question.Choices)
            {
                // Exactly one choice ends up correct; a key naming a letter with no choice leaves
                // the markers as they were.
                choice.IsCorrect = ReferenceEquals(choice, selected);
            }
        }
    }
}
