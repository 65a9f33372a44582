/*
 * Turns an uploaded PDF into a course draft, and writes such a draft into a course.
 * GenerateCourseDraft checks the upload, extracts its text and lets CpdDeckParser build a deck.
 * When the parse fails or the sections lack slide ranges, title grouping or LLM calls complete the
 * deck, and BuildDraft then maps it to sections, slide lessons and a quiz. Every model call goes
 * through CompleteWithLlm, which counts calls and tokens on the shared diagnostics object and
 * stops at MaxLlmCalls. ApplyCourseDraft validates a draft, optionally clears the course's
 * sections, updates the course details through DraftDetailsUpdate, then creates sections, lessons,
 * slide pages and quizzes in that order.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.App.Courses.Constants;
using TalteRex.App.Courses.Helpers;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses;

/// <summary>
/// The PDF import: GenerateCourseDraft reads a course document into a draft (sections, lessons,
/// slides, an assessment) without writing anything; ApplyCourseDraft writes a draft into a course.
/// A document in the deck layout is read by CpdDeckParser alone; any other document, and a deck
/// whose slides cannot be matched to its sections by title, needs the LLM provider, within
/// CourseImportConstants.MaxLlmCalls calls.
/// </summary>
public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    /// <summary>
    /// Checks run cheapest first: a missing or empty file, then the size limit, then the text
    /// layer. An oversized upload is therefore refused before it is copied into memory.
    /// </summary>
    public async Task<APIResult> GenerateCourseDraft(GenerateCourseDraftModel request, IFormFile formFile)
    {
        try
        {
            if (formFile == null || formFile.Length == 0)
            {
                return Errors.CoursesApp.COURSE_IMPORT_FILE_REQUIRED.GetAPIResult();
            }
            if (formFile.Length > CourseImportConstants.MaxPdfBytes)
            {
                return Errors.CoursesApp.COURSE_IMPORT_FILE_TOO_LARGE.GetAPIResult($"{formFile.Length} bytes; the limit is {CourseImportConstants.MaxPdfBytes}.");
            }
            using MemoryStream buffer = new();
            // The whole upload is buffered in memory; the MaxPdfBytes check above bounds its size.
            await formFile.CopyToAsync(buffer);

            PdfTextResult pdf;
            try
            {
                // Only extraction failures are mapped to PDF_UNREADABLE with the exception
                // message; errors later on fall to the outer GENERIC handler.
                pdf = PdfTextExtractor.Extract(buffer.ToArray(), CourseImportConstants.MaxPages);
            }
            catch (Exception ex)
            {
                return Errors.CoursesApp.COURSE_IMPORT_PDF_UNREADABLE.GetAPIResult(ex.Message);
            }
            // Counts non-whitespace characters only, so pages of spaces and line breaks do not
            // pass as text. Below MinTextLayerChars the import stops.
            if (pdf.Text.Count(c => !char.IsWhiteSpace(c)) < CourseImportConstants.MinTextLayerChars)
            {
                return Errors.CoursesApp.COURSE_IMPORT_NO_TEXT_LAYER.GetAPIResult();
            }

            // CharCount is the full text length with whitespace included, unlike the check above.
            CourseDraftDiagnosticsModel diagnostics = new() { PageCount = pdf.PageCount, CharCount = pdf.Text.Length };
            if (pdf.Truncated)
            {
                diagnostics.Warnings.Add($"Only the first {CourseImportConstants.MaxPages} of {pdf.PageCount} pages were read.");
            }
            // AI is on unless the request sets UseAi to false; a null request counts as on.
            bool useAi = request?.UseAi ?? true;

            CpdDeck deck = CpdDeckParser.Parse(pdf.Text);
            diagnostics.ParsedFromTemplate = deck.IsTemplate;
            if (!deck.IsTemplate)
            {
                // The parser's output is discarded and a fresh deck is filled from the model's
                // replies. If AI is off or no part merged, the warnings gathered so far are joined
                // into the error detail.
                deck = new CpdDeck();
                if (!useAi || !await RestateWithLlm(pdf.Text, deck, diagnostics))
                {
                    return Errors.CoursesApp.COURSE_IMPORT_NOT_RECOGNISED.GetAPIResult(string.Join(" ", diagnostics.Warnings));
                }
            }
            else if (deck.TimeBlocks.Count > 0 && deck.TimeBlocks.Any(block => block.SlideFrom == null))
            {
                // A time block without SlideFrom means the structure slide named sections but not
                // their slide ranges. Grouping by slide titles is tried first because it needs no
                // model call, and its note is kept as a warning.
                if (SlideTitleGrouping.TryApply(deck, out string? note))
                {
                    diagnostics.Warnings.Add(note!);
                }
                else if (!useAi || !await GroupSlidesWithLlm(deck, diagnostics))
                {
                    diagnostics.Warnings.Add("The slides could not be matched to the sections of the structure slide, so they were kept in one section.");
                    // With no time blocks left, BuildDraft puts every slide in its remainder
                    // section. That section takes the course title because no other section exists
                    // yet.
                    deck.TimeBlocks.Clear();
                }
            }

            CourseDraftModel draft = BuildDraft(deck, request, diagnostics);
            return SuccessCodes.Get().CoursesApp().COURSE_DRAFT_GENERATED.GetAPIResult(draft);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to generate the course draft: " + ex.Message);
        }
    }

    /// <summary>Restates the document part by part into the deck; false when no part gave lessons or questions.</summary>
    private async Task<bool> RestateWithLlm(string text, CpdDeck deck, CourseDraftDiagnosticsModel diagnostics)
    {
        // Splits the text into at most MaxLlmCalls parts sized by ConversionChunkChars; truncated
        // reports that text beyond those parts was dropped.
        List<string> chunks = DeckNormalization.Split(text, CourseImportConstants.ConversionChunkChars, CourseImportConstants.MaxLlmCalls, out bool truncated);
        if (truncated)
        {
            diagnostics.Warnings.Add("The document was longer than the import reads; its end was left out.");
        }
        bool merged = false;
        for (int i = 0; i < chunks.Count; i++)
        {
            // Each prompt carries the part's index, the part count, and the name of the last time
            // block merged so far (null before the first).
            string? reply = await CompleteWithLlm(DeckNormalization.SystemPrompt,
                DeckNormalization.BuildPrompt(chunks[i], i, chunks.Count, deck.TimeBlocks.LastOrDefault()?.Name),
                CourseImportConstants.ConversionMaxTokens, diagnostics);
            if (reply == null)
            {
                // A null reply ends the loop, and the parts merged before it stay in the deck.
                break;
            }
            if (DeckNormalization.TryMerge(reply, deck, out string? failure))
            {
                merged = true;
            }
            else
            {
                // A part that fails to merge only adds a warning, so later parts still run. One
                // merged part is enough for a true result.
                diagnostics.Warnings.Add($"Part {i + 1}: {failure}.");
            }
        }
        return merged;
    }

    /// <summary>
    /// A single model call maps the deck's slides to its time blocks. A missing reply, or a reply
    /// that TryApply rejects, returns false, and the caller then keeps all slides in one section.
    /// </summary>
    private async Task<bool> GroupSlidesWithLlm(CpdDeck deck, CourseDraftDiagnosticsModel diagnostics)
    {
        string? reply = await CompleteWithLlm(SlideGrouping.SystemPrompt, SlideGrouping.BuildPrompt(deck), CourseImportConstants.OutlineMaxTokens, diagnostics);
        if (reply == null)
        {
            return false;
        }
        if (!SlideGrouping.TryApply(reply, deck, out string failure))
        {
            diagnostics.Warnings.Add($"The sections could not be matched to the slides: {failure}.");
            return false;
        }
        return true;
    }

    /// <summary>One model call through the LLM provider, counted against MaxLlmCalls; null when refused or over the limit.</summary>
    private async Task<string?> CompleteWithLlm(string systemPrompt, string prompt, int maxTokens, CourseDraftDiagnosticsModel diagnostics)
    {
        // The counter lives on the diagnostics object shared by the whole import and is raised
        // before the call, so a call that fails still uses up one of the MaxLlmCalls.
        if (diagnostics.LlmCalls >= CourseImportConstants.MaxLlmCalls)
        {
            return null;
        }
        diagnostics.LlmCalls++;
        // Temperature 0 asks the provider for its most deterministic output.
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().LLM().Complete,
            Data = new LLMCompletionRequestModel { SystemPrompt = systemPrompt, Prompt = prompt, MaxTokens = maxTokens, Temperature = 0 },
        }, null);
        LLMResponseModel? response = result.Success ? ActionHelper.DeserializeSingleValue<LLMResponseModel>(result.Data) : null;
        if (response?.Text == null)
        {
            // Trim drops the trailing spaces left when the error code and message are empty.
            diagnostics.Warnings.Add($"The language model could not be used: {result.ErrorCode} {result.Message}".Trim());
            return null;
        }
        if (response.Usage != null)
        {
            // TokensUsed starts as null and becomes a running total after the first reply that
            // reports usage.
            diagnostics.TokensUsed = (diagnostics.TokensUsed ?? 0) + response.Usage.TotalTokens;
        }
        return response.Text;
    }

    /// <summary>
    /// Sections follow the time blocks (slides outside every block form a section of their own),
    /// each slide is an article lesson with one slide page, and the assessment is a quiz lesson
    /// in a last "Quiz" section.
    /// </summary>
    private static CourseDraftModel BuildDraft(CpdDeck deck, GenerateCourseDraftModel? request, CourseDraftDiagnosticsModel diagnostics)
    {
        // Meta yields a trimmed metadata value, or null when the key is missing or blank, so every
        // ?? fallback below also applies to blank values.
        string? Meta(string key) => deck.Metadata.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        List<string> Names(string key) => SplitToList(Meta(key));
        // The title falls back from the deck title to the uploaded file name, then to a fixed
        // text.
        string title = deck.Title ?? request?.FileName ?? "Imported course";

        CourseDraftModel draft = new() { Diagnostics = diagnostics };
        CourseDraftDetailsModel details = draft.Details;
        details.Title = title;
        details.Slug = Slugify(title);
        details.Subtitle = Meta("Subtitle");
        details.CourseCode = Meta("Course Code");
        details.Provider = Meta("Provider");
        // A country or language given in the request overrides the document's metadata; the
        // language falls back to "en" only when both are absent.
        details.Country = CountryList.Normalize(!string.IsNullOrWhiteSpace(request?.Country) ? request.Country : Meta("Country"));
        details.Language = !string.IsNullOrWhiteSpace(request?.Language) ? request.Language : Meta("Language") ?? "en";
        details.Discipline = Meta("Discipline") ?? Meta("Practice Area");
        details.ExamCode = Meta("Exam Code");
        details.DifficultyLevel = Meta("Level")?.ToLowerInvariant();
        details.CategoryNames = Names("Categories");
        details.TagNames = Names("Tags");
        details.SkillNames = Names("Skills");
        details.Currency = Meta("Currency");
        // ReadNumber returns 0 when it finds no number, so a deck without a Price line is marked
        // free, the same as one priced 0.
        details.Credits = ReadNumber(Meta("CPD Credit"));
        details.Price = ReadNumber(Meta("Price"));
        details.IsFree = details.Price == 0;
        // Takes the first integer and the letters after it. Example: "90 min" gives 90 minutes, "2
        // Hours" gives hours, and "3 months" matches "mo" and gives months; a missing or unknown
        // unit gives minutes.
        Match duration = Regex.Match(Meta("Duration") ?? "", @"(?<value>\d+)\s*(?<unit>[A-Za-z]+)?");
        if (duration.Success)
        {
            details.DurationValue = int.Parse(duration.Groups["value"].Value, CultureInfo.InvariantCulture);
            string unit = duration.Groups["unit"].Value.ToLowerInvariant();
            details.DurationUnit = unit.StartsWith("h") ? "hours" : unit.StartsWith("d") ? "days" : unit.StartsWith("w") ? "weeks" : unit.StartsWith("mo") ? "months" : "minutes";
        }
        details.LearningObjectives = deck.LearningObjectives;
        details.Prerequisites = deck.Prerequisites;
        details.TargetAudience = deck.TargetAudience;
        details.MetaTitle = title;

        // placed keeps a slide that falls in two overlapping ranges in the first block only. A
        // block with a null bound matches no slide, because lifted comparisons with null are
        // false, and AddSection then skips it.
        HashSet<CpdSlide> placed = new();
        foreach (CpdTimeBlock block in deck.TimeBlocks)
        {
            List<CpdSlide> slides = deck.Slides.Where(slide => !placed.Contains(slide) && slide.Number >= block.SlideFrom && slide.Number <= block.SlideTo).ToList();
            placed.UnionWith(slides);
            AddSection(draft, block.Name, slides, block.Minutes);
        }
        List<CpdSlide> rest = deck.Slides.Where(slide => !placed.Contains(slide)).ToList();
        if (rest.Count > 0)
        {
            // Slides outside every block get a section of their own, named after the course when
            // it is the only section.
            AddSection(draft, draft.Sections.Count == 0 ? title : "Further material", rest, 0);
        }
        if (deck.Questions.Count > 0)
        {
            // The quiz is one lesson holding at most MaxConvertedQuestions questions, and each
            // choice keeps its IsCorrect flag. Its section is numbered after all slide sections.
            CourseDraftLessonModel quiz = new() { Title = CourseImportConstants.QuizSectionTitle, LessonType = CourseImportConstants.QuizLessonType, SortOrder = 1 };
            quiz.Questions = deck.Questions.Take(CourseImportConstants.MaxConvertedQuestions).Select(question => new CourseDraftQuestionModel
            {
                Text = question.Text,
                Choices = question.Choices.Select(choice => new CourseDraftChoiceModel { Text = choice.Text, IsCorrect = choice.IsCorrect }).ToList(),
            }).ToList();
            draft.Sections.Add(new CourseDraftSectionModel { Title = CourseImportConstants.QuizSectionTitle, SortOrder = draft.Sections.Count + 1, Lessons = { quiz } });
        }

        // These totals include the quiz section and its lesson.
        details.TotalLessons = draft.Sections.Sum(section => section.Lessons.Count);
        details.TotalDurationMinutes = draft.Sections.Sum(section => section.TotalDurationMinutes);
        diagnostics.SlideCount = deck.Slides.Count;
        diagnostics.SectionCount = draft.Sections.Count;
        diagnostics.LessonCount = details.TotalLessons;
        diagnostics.ImageCount = deck.Slides.Sum(slide => slide.Images.Count);
        // QuestionCount reports every question found, even those beyond the MaxConvertedQuestions
        // taken into the quiz.
        diagnostics.QuestionCount = deck.Questions.Count;
        return draft;
    }

    private static void AddSection(CourseDraftModel draft, string title, List<CpdSlide> slides, int minutes)
    {
        // An empty slide list adds no section, so section sort orders stay contiguous.
        if (slides.Count == 0)
        {
            return;
        }
        CourseDraftSectionModel section = new() { Title = title, SortOrder = draft.Sections.Count + 1, TotalDurationMinutes = minutes };
        // Only MaxConvertedSlides lessons are made, yet the minutes are split over all slides by
        // integer division. Example: 45 minutes over 4 slides gives 11 per lesson, while the
        // section keeps 45.
        foreach (CpdSlide slide in slides.Take(CourseImportConstants.MaxConvertedSlides))
        {
            section.Lessons.Add(new CourseDraftLessonModel
            {
                Title = slide.Title,
                LessonType = CourseImportConstants.SlideLessonType,
                SortOrder = section.Lessons.Count + 1,
                DurationMinutes = minutes / slides.Count,
                Slides = { new CourseDraftSlideModel { Order = 1, SourceSlideNumber = slide.Number, Title = slide.Title, HtmlText = SlideHtml(slide), ImagePlaceholders = slide.Images.ToList() } },
            });
        }
        draft.Sections.Add(section);
    }

    /// <summary>The slide as HTML: its title, its points (as lists where the deck had bullets or steps), then its narration.</summary>
    private static string SlideHtml(CpdSlide slide)
    {
        // Every title, point and narration line is HTML-encoded before it is placed in markup.
        static string E(string text) => WebUtility.HtmlEncode(text);
        StringBuilder html = new($"<h2>{E(slide.Title)}</h2>");
        string? open = null;
        foreach (CpdLine line in slide.Body)
        {
            string? list = line.Kind switch { CpdLineKind.Bullet => "ul", CpdLineKind.Numbered => "ol", _ => null };
            // A list element opens or closes only when the line kind changes. Example: bullet,
            // bullet, numbered, plain gives a ul with two items, then an ol with one item, then a
            // paragraph.
            if (list != open)
            {
                if (open != null) html.Append($"</{open}>");
                if (list != null) html.Append($"<{list}>");
                open = list;
            }
            html.Append(list != null ? $"<li>{E(line.Text)}</li>" : $"<p>{E(line.Text)}</p>");
        }
        // Closes a list still open after the last line, before the narration paragraphs are added.
        if (open != null) html.Append($"</{open}>");
        foreach (string narration in slide.Narration)
        {
            html.Append($"<p>{E(narration)}</p>");
        }
        return html.ToString();
    }

    private static decimal ReadNumber(string? text)
    {
        // Takes the first number with an optional decimal part and treats a comma as the decimal
        // point. Example: "2,5 CPD" gives 2.5, and text without digits gives 0.
        Match number = Regex.Match(text ?? "", @"\d+(?:[.,]\d+)?");
        return number.Success ? decimal.Parse(number.Value.Replace(',', '.'), CultureInfo.InvariantCulture) : 0m;
    }

    /// <summary>
    /// Writes a draft into an existing course: the stated details, then each section with its
    /// lessons, their slide pages and quizzes. ReplaceExisting first removes the course's sections
    /// and their lessons; SectionSortOffset shifts the new sections' order.
    /// </summary>
    public async Task<APIResult> ApplyCourseDraft(object obj)
    {
        try
        {
            ApplyCourseDraftModel? request = ActionHelper.DeserializeSingleValue<ApplyCourseDraftModel>(obj);
            if (request == null || request.Course == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(ApplyCourseDraftModel.Course));
            }
            // All checks run before any write: a course id, at least one section, a title on every
            // section and lesson, and a course that exists.
            if (request.Draft?.Sections == null || request.Draft.Sections.Count == 0
                || request.Draft.Sections.Any(section => string.IsNullOrWhiteSpace(section.Title) || section.Lessons.Any(lesson => string.IsNullOrWhiteSpace(lesson.Title))))
            {
                return Errors.CoursesApp.COURSE_DRAFT_NOT_VALID.GetAPIResult("Every section and lesson needs a title.");
            }
            if (await GetCourseRecordById(request.Course) == null)
            {
                return Errors.CoursesApp.COURSE_NOT_FOUND.GetAPIResult();
            }

            if (request.ReplaceExisting)
            {
                // Each old section's lessons are found through its Id and deleted first; the
                // sections are then read again and deleted together.
                foreach (Dictionary<string, object> old in await GetRecordsWhere(CoursesAppConstants.Sections, ("Course", request.Course)))
                {
                    List<Guid> lessons = (await GetRecordsWhere(CoursesAppConstants.Lessons, ("Section", GetRecordGuid(old, "Id")))).Select(l => GetRecordGuid(l, "Id")).ToList();
                    if (lessons.Count > 0)
                    {
                        await DeleteLessons(new DeleteLessonsModel { Ids = lessons });
                    }
                }
                List<Guid> sections = (await GetRecordsWhere(CoursesAppConstants.Sections, ("Course", request.Course))).Select(s => GetRecordGuid(s, "Id")).ToList();
                if (sections.Count > 0)
                {
                    await DeleteSections(new DeleteSectionsModel { Ids = sections });
                }
            }

            // Course details are written before any section. A failure here therefore stops the
            // import after any ReplaceExisting deletion but before new content is created.
            APIResult details = await UpdateCourse(await DraftDetailsUpdate(request.Course, request.Draft.Details));
            if (!details.Success)
            {
                return Errors.CoursesApp.COURSE_DRAFT_APPLY_FAILED.GetAPIResult(details.Message);
            }

            int lessonCount = 0;
            foreach (CourseDraftSectionModel section in request.Draft.Sections)
            {
                // SortOrder example: an offset of 3 and a draft section ordered 1 give 4.
                APIResult createdSection = await CreateSection(new CreateSectionModel
                {
                    Course = request.Course,
                    Title = section.Title,
                    Description = section.Description,
                    SortOrder = request.SectionSortOffset + section.SortOrder,
                    ContentStatus = CourseImportConstants.ImportedContentStatus,
                    TotalDurationMinutes = section.TotalDurationMinutes,
                    TotalLessons = section.Lessons.Count,
                });
                // The new section's id is read from the result's Data. If it does not parse, the
                // import stops, and nothing created before is removed.
                if (!Guid.TryParse(createdSection.Data?.ToString(), out Guid sectionId))
                {
                    return Errors.CoursesApp.COURSE_DRAFT_APPLY_FAILED.GetAPIResult($"Section \"{section.Title}\": {createdSection.Message}");
                }
                foreach (CourseDraftLessonModel lesson in section.Lessons)
                {
                    // A blank LessonType becomes the slide lesson type, and every lesson is saved
                    // with the imported content status.
                    APIResult createdLesson = await CreateLesson(new CreateLessonModel
                    {
                        Section = sectionId,
                        Title = lesson.Title,
                        Description = lesson.Description,
                        LessonType = string.IsNullOrWhiteSpace(lesson.LessonType) ? CourseImportConstants.SlideLessonType : lesson.LessonType,
                        DurationMinutes = lesson.DurationMinutes,
                        SortOrder = lesson.SortOrder,
                        ContentStatus = CourseImportConstants.ImportedContentStatus,
                    });
                    if (!Guid.TryParse(createdLesson.Data?.ToString(), out Guid lessonId))
                    {
                        return Errors.CoursesApp.COURSE_DRAFT_APPLY_FAILED.GetAPIResult($"Lesson \"{lesson.Title}\": {createdLesson.Message}");
                    }
                    lessonCount++;
                    foreach (CourseDraftSlideModel slide in lesson.Slides)
                    {
                        // Each slide page keeps only its Order and HTML; the source slide number,
                        // title and image placeholders are not passed on.
                        await CreateLessonSlide(new CreateLessonSlideModel { Lesson = lessonId, Order = slide.Order, HtmlText = slide.HtmlText });
                    }
                    if (lesson.Questions.Count > 0)
                    {
                        // The stored quiz shape SubmitLessonQuiz grades: numbered questions with
                        // their choices, and the text of each correct choice as its answer.
                        var questions = lesson.Questions.Select((question, i) => new { id = i + 1, question = question.Text, Choices = question.Choices.Select(choice => choice.Text).ToList() }).ToList();
                        // Question ids run from 1 in draft order. Only the first correct choice
                        // counts, and a question with no correct choice gets an empty answer.
                        var answers = lesson.Questions.Select((question, i) => new { id = i + 1, answer = question.Choices.FirstOrDefault(choice => choice.IsCorrect)?.Text ?? "" }).ToList();
                        await CreateLessonQuiz(new CreateLessonQuizModel { LessonId = lessonId, QuizQuestions = questions, QuizAnswers = answers });
                    }
                }
            }
            // Reached only when every section and lesson was created.
            await InvalidateCoursesListCacheAsync();
            // Lessons reports how many lessons were created, quiz lessons included.
            return SuccessCodes.Get().CoursesApp().COURSE_DRAFT_APPLIED.GetAPIResult(new { Course = request.Course, Sections = request.Draft.Sections.Count, Lessons = lessonCount });
        }
        catch (Exception ex)
        {
            return Errors.CoursesApp.COURSE_DRAFT_APPLY_FAILED.GetAPIResult(ex.Message);
        }
    }

    /// <summary>The draft's stated details as a course update; category, tag, skill and type names become the ids of records so named.</summary>
    private async Task<UpdateCourseModel> DraftDetailsUpdate(Guid course, CourseDraftDetailsModel? details)
    {
        // Ids reads every record of the collection and matches each wanted name against the
        // record's slugified Name or its stored Slug. Matching ids are joined with commas, and the
        // result is null when none match.
        async Task<string?> Ids(string collection, List<string>? names)
        {
            if (names == null || names.Count == 0)
            {
                return null;
            }
            HashSet<string> wanted = names.Select(Slugify).ToHashSet();
            List<string> ids = (await GetRecordsWhere(collection))
                .Where(r => wanted.Contains(Slugify(GetRecordString(r, "Name"))) || wanted.Contains(GetRecordString(r, "Slug")))
                .Select(r => GetRecordString(r, "Id")).ToList();
            return ids.Count > 0 ? string.Join(",", ids) : null;
        }
        // A missing details object is treated as an empty one.
        details ??= new CourseDraftDetailsModel();
        // The type name is resolved like the name lists, and only the first matching id becomes
        // CourseType.
        string? type = await Ids(CoursesAppConstants.Types, string.IsNullOrWhiteSpace(details.CourseTypeName) ? null : new List<string> { details.CourseTypeName });
        // Level is kept only when it is beginner, intermediate or advanced; the objective,
        // prerequisite and audience lists are joined with commas, or null when empty.
        return new UpdateCourseModel
        {
            Id = course,
            Subtitle = details.Subtitle,
            Description = details.Description,
            Provider = details.Provider,
            Discipline = details.Discipline,
            ExamCode = details.ExamCode,
            Country = string.IsNullOrWhiteSpace(details.Country) ? null : details.Country,
            DurationValue = details.DurationValue,
            DurationUnit = details.DurationUnit,
            Credits = details.Credits,
            Level = new[] { "beginner", "intermediate", "advanced" }.Contains(details.DifficultyLevel) ? details.DifficultyLevel : null,
            CourseType = Guid.TryParse(type?.Split(',')[0], out Guid typeId) ? typeId : null,
            Categories = await Ids(CoursesAppConstants.Categories, details.CategoryNames),
            Tags = await Ids(CoursesAppConstants.Tags, details.TagNames),
            Skills = await Ids(CoursesAppConstants.Skills, details.SkillNames),
            LearningObjectives = details.LearningObjectives.Count > 0 ? string.Join(", ", details.LearningObjectives) : null,
            Prerequisites = details.Prerequisites.Count > 0 ? string.Join(", ", details.Prerequisites) : null,
            TargetAudience = details.TargetAudience.Count > 0 ? string.Join(", ", details.TargetAudience) : null,
            TotalLessons = details.TotalLessons,
            TotalDurationMinutes = details.TotalDurationMinutes,
        };
    }
}
