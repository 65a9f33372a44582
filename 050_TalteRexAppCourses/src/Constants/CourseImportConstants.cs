namespace TalteRex.App.Courses.Constants
{
    // Bounds on every outbound model call, in one place. Tokens are measured in
    // characters: ~4 per token.
    public static class CourseImportConstants
    {
        // The Anthropic Messages API document source caps a single PDF at 32 MB.
        public const int MaxPdfBytes = 25 * 1024 * 1024;
        /// <summary>
        /// Checked together with MaxPdfBytes; a deck must pass both.
        /// </summary>
        public const int MaxPages = 400;

        // Text comfortably past a cover page: below this the deck is treated as a scan.
        public const int MinTextLayerChars = 200;

        // Imported lessons open on the hosted slide view, and an imported assessment is a
        // lesson of its own.
        public const string SlideLessonType = "article";
        /// <summary>
        /// Must be LessonType names in lower case, as NormalizeEnum produces them.
        /// </summary>
        public const string QuizLessonType = "quiz";
        public const string QuizSectionTitle = "Quiz";
        public const string ImportedContentStatus = "published";

        // Pass 1 reads the whole documents before writing any slides. JSON under ~40 slides + questions.
        public const int OutlineMaxTokens = 4000;

        // Pass 2 converts one lesson at a time: per-call context stays constant however
        // many lessons the deck has.
        public const int ConversionChunkChars = 9000;
        /// <summary>
        /// A 9000-character chunk is about 2250 tokens in; up to 6000 tokens may come back.
        /// </summary>
        public const int ConversionMaxTokens = 6000;
        public const int MaxConvertedSlides = 300;
        public const int MaxConvertedQuestions = 200;

        // Cost guardrail: the number of model calls is bounded and explicit.
        public const int MaxLlmCalls = 4;
    }
}
