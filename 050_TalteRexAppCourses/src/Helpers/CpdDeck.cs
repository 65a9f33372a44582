namespace TalteRex.App.Courses.Helpers
{
    /// <summary>
    /// A CPD deck as CpdDeckParser reads it (or DeckNormalization restates it): the title slide's
    /// metadata, the front-matter lists, the structure slide's time blocks, the content slides and
    /// the assessment questions.
    /// </summary>
    public class CpdDeck
    {
        public string? Title { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> LearningObjectives { get; set; } = new();
        public List<string> Prerequisites { get; set; } = new();
        public List<string> TargetAudience { get; set; } = new();
        public List<CpdTimeBlock> TimeBlocks { get; set; } = new();
        public List<CpdSlide> Slides { get; set; } = new();
        public List<CpdQuestion> Questions { get; set; } = new();
        /// <summary>True when the text followed the deck layout (numbered slides).</summary>
        public bool IsTemplate { get; set; }
    }

    public class CpdSlide
    {
        public string Key { get; set; } = string.Empty;
        public int Number { get; set; }
        public string Title { get; set; } = string.Empty;
        public List<CpdLine> Body { get; set; } = new();
        public List<string> Narration { get; set; } = new();
        public List<string> Images { get; set; } = new();
        public bool HasContent => Body.Count > 0 || Narration.Count > 0 || Images.Count > 0;
    }

    public class CpdLine
    {
        public CpdLineKind Kind { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>A block of the structure slide; SlideFrom/SlideTo stay null until its slides are known.</summary>
    public class CpdTimeBlock
    {
        public string Name { get; set; } = string.Empty;
        public int Minutes { get; set; }
        public int? SlideFrom { get; set; }
        public int? SlideTo { get; set; }
    }

    public class CpdQuestion
    {
        public string? GroupTitle { get; set; }
        public string Text { get; set; } = string.Empty;
        public List<CpdChoice> Choices { get; set; } = new();
    }

    public class CpdChoice
    {
        public string Label { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public bool IsCorrect { get; set; }
    }
}
