/*
 * Exercises the Courses app end to end through the host: building and publishing courses, public
 * listings, enrollment and progress, quiz grading, reviews, wishlists, certificates, PDF deck
 * import, and wallet-paid unlocks. Most calls run as root through Run, while Anonymous calls send
 * no cookie, to test the public actions and the refusals. PublishedCourse builds the shared
 * fixture in the order that publishing needs: course, then section and two lessons, then a quiz,
 * then a lead instructor, and only then the status change. Upload posts a multipart form to the
 * form endpoint, and CourseFiles builds the deck PDF and reads back the certificate PDF.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace TalteRex.Tests.Courses;

/// <summary>The Courses app: catalogue and publishing, learners, certificates, the PDF import and paid access.</summary>
[Collection(HostCollection.Name)]
public class CoursesTests(HostFixture host)
{
    /// <summary>
    /// Prefix for every action of the Courses app.
    /// </summary>
    private const string App = "OBROVIK_APP_COURSES_";

    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    private static string Id(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("Data").GetString()
        : throw new Xunit.Sdk.XunitException("Refused: " + result);

    /// <summary>
    /// For example, "cat" becomes "cat-1a2b3c4d"; every slug made with this is lowercase, with one
    /// hyphen before the key.
    /// </summary>
    private static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Runs as root; a missing payload is sent as an empty object.
    /// </summary>
    private Task<JsonElement> Run(string action, object data = null) => host.RunAsRoot(App + action, data ?? new { });

    /// <summary>
    /// Passes no cookie, for public actions and for checks that signed-out calls are refused.
    /// </summary>
    private Task<JsonElement> Anonymous(string action, object data) => host.RunAction(App + action, data);

    /// <summary>Root's instructor profile (one a user), made on first use.</summary>
    private async Task<string> Instructor()
    {
        // Tries to create a profile first; the only refusal this accepts is
        // INSTRUCTOR_ALREADY_EXISTS, and then the existing profile is found by matching UserId
        // against root's id.
        var created = await Run("CREATE_INSTRUCTOR", new { UserId = host.RootUserId, Bio = "Teaches", Credentials = "PhD" });
        if (created.GetProperty("Success").GetBoolean()) return created.GetProperty("Data").GetString();
        Assert.Equal("INSTRUCTOR_ALREADY_EXISTS", Code(created));
        var all = await Run("GET_INSTRUCTORS");
        return all.GetProperty("Data").EnumerateArray().First(i => i.GetProperty("UserId").GetString() == host.RootUserId).GetProperty("Id").GetString();
    }

    /// <summary>A published course: one section, a free preview lesson, a lesson with a quiz, root as lead instructor.</summary>
    private async Task<(string Course, string[] Lessons, string Quiz)> PublishedCourse(object course)
    {
        // The section and the lessons must exist before the status change, as the test below shows
        // a course with no content is refused as not ready to publish.
        string id = Id(await Run("CREATE_COURSE", course));
        string section = Id(await Run("CREATE_SECTION", new { Course = id, Title = "Basics", ContentStatus = "published", SortOrder = 1 }));
        // IsFree marks the first lesson as a preview that can be reached without enrolling.
        string first = Id(await Run("CREATE_LESSON", new { Section = section, Title = "Variables", LessonType = "article", ContentStatus = "published", IsFree = true, SortOrder = 1 }));
        string second = Id(await Run("CREATE_LESSON", new { Section = section, Title = "Loops", LessonType = "quiz", ContentStatus = "published", SortOrder = 2 }));
        // Question 1 has choices, while question 2 has none and is answered with free text, which
        // the learner test grades after trimming and ignoring case.
        string quiz = Id(await Run("CREATE_LESSON_QUIZ", new
        {
            LessonId = second,
            QuizQuestions = new object[] { new { id = 1, question = "2+2?", Choices = new[] { "3", "4" } }, new { id = 2, question = "Name a loop" } },
            QuizAnswers = new object[] { new { id = 1, answer = "4" }, new { id = 2, answer = "for" } },
        }));
        // A lead instructor is required before publishing; without one the update fails with
        // COURSE_HAS_NO_INSTRUCTOR.
        Id(await Run("ASSIGN_INSTRUCTOR_TO_COURSE", new { Course = id, Instructor = await Instructor(), IsLeadInstructor = true }));
        // The capitalised "Published" is accepted, and the public listings that follow find the
        // course.
        Assert.Equal("COURSE_UPDATED", Code(await Run("UPDATE_COURSE", new { Id = id, CourseStatus = "Published" })));
        return (id, [first, second], quiz);
    }

    /// <summary>
    /// Collects the Id of each entry in the Data array, keeping the order of the response.
    /// </summary>
    private static List<string> Ids(JsonElement list) => list.GetProperty("Data").EnumerateArray().Select(c => c.GetProperty("Id").GetString()).ToList();

    [Fact]
    public async Task A_course_is_published_with_an_instructor_and_lessons_and_then_listed_publicly_by_category_tag_country_and_type()
    {
        string slug = Unique("cat");
        // The slug is sent in capitals with a trailing "!" and is read back as the lowercase
        // Unique value, so "CAT-1A2B3C4D!" is stored as "cat-1a2b3c4d".
        string category = Id(await Run("CREATE_COURSE_CATEGORY", new { Name = "Data Science", Slug = slug.ToUpper() + "!" }));
        Assert.Equal(slug, (await Run("GET_COURSE_CATEGORY_BY_ID", new { Id = category })).GetProperty("Data").GetProperty("Slug").GetString());
        string tag = Id(await Run("CREATE_COURSE_TAG", new { Name = "Python", Slug = Unique("tag") }));
        string typeName = Unique("Online");
        string type = Id(await Run("CREATE_COURSE_TYPE", new { Name = typeName }));
        // Country holds a comma-separated list; the country listing below matches "germany" in
        // lowercase, and Spain is not found.
        var course = new { Title = "Intro", Slug = Unique("intro"), DifficultyLevel = "beginner", Categories = category, Tags = tag, CourseType = type, Country = "France, Germany" };

        // Creating a course straight into published status is refused when it has no instructor.
        Assert.Equal("COURSE_HAS_NO_INSTRUCTOR", Code(await Run("CREATE_COURSE", new { Title = "Early", Slug = Unique("early"), DifficultyLevel = "beginner", CourseStatus = "published" })));
        // The draft gets its own slug, which leaves course.Slug free for the published copy below.
        string draft = Id(await Run("CREATE_COURSE", course with { Slug = Unique("draft") }));
        Assert.Equal("COURSE_HAS_NO_INSTRUCTOR", Code(await Run("UPDATE_COURSE", new { Id = draft, CourseStatus = "published" })));
        Id(await Run("ASSIGN_INSTRUCTOR_TO_COURSE", new { Course = draft, Instructor = await Instructor() }));
        // With an instructor but no sections or lessons, the course is still refused.
        Assert.Equal("COURSE_NOT_READY_TO_PUBLISH", Code(await Run("UPDATE_COURSE", new { Id = draft, CourseStatus = "published" })));

        var (published, _, _) = await PublishedCourse(course);
        // The filter text is the unique slug, combined with the type, so exactly one course
        // matches.
        Assert.Equal([published], Ids(await Run("GET_COURSES", new { FilterText = course.Slug, CourseType = type })));
        // A random instructor id is neither known nor assigned to the course.
        Assert.Equal("DATA_NOT_VALID", Code(await Run("CHANGE_LEAD_INSTRUCTOR", new { Course = published, Instructor = Guid.NewGuid() })));
        // Listing instructors without a Course is refused.
        Assert.Equal("DATA_NOT_VALID", Code(await Run("GET_COURSE_INSTRUCTORS", new { })));
        // The tag's slug is read back from the record rather than assumed to equal the one that
        // was sent.
        string tagSlug = (await Run("GET_COURSE_TAG_BY_ID", new { Id = tag })).GetProperty("Data").GetProperty("Slug").GetString();
        foreach (var (action, data) in new (string, object)[]
        {
            ("GET_PUBLIC_COURSES_BY_CATEGORY", new { Category = slug }),
            ("GET_PUBLIC_COURSES_BY_TAGS", new { Tags = new[] { tagSlug } }),
            ("GET_PUBLIC_COURSES_BY_COUNTRY", new { Country = "germany" }),
            ("GET_PUBLIC_COURSES_BY_COURSE_TYPE", new { CourseType = typeName }),
        })
        {
            // The category, tag and type names are unique to this test, so each signed-out listing
            // holds just this course.
            Assert.Equal([published], Ids(await Anonymous(action, data)));
        }
        Assert.DoesNotContain(published, Ids(await Anonymous("GET_PUBLIC_COURSES_BY_COUNTRY", new { Country = "Spain" })));
        // Asks for the latest 50, which is a large enough window to include the course just
        // published.
        Assert.Contains(published, Ids(await Anonymous("GET_PUBLIC_LATEST_COURSES", new { Count = 50 })));
        var page = (await Anonymous("GET_PUBLIC_PUBLISHED_COURSES", new { })).GetProperty("Data").EnumerateArray().Single(c => c.GetProperty("Id").GetString() == published);
        Assert.Equal(typeName, page.GetProperty("CourseType").GetString());
        // The course's categories come back as slugs, under the Rating object.
        Assert.Equal([slug], page.GetProperty("Rating").GetProperty("Categories").EnumerateArray().Select(c => c.GetString()));
        // The non-public listing is refused without a session.
        Assert.Equal("UNAUTHORIZED_ACCESS", Code(await Anonymous("GET_COURSES", new { })));
    }

    [Fact]
    public async Task A_learner_enrolls_in_a_free_course_records_progress_has_a_quiz_graded_reviews_it_and_keeps_a_wishlist()
    {
        var (course, lessons, quiz) = await PublishedCourse(new { Title = "Free", Slug = Unique("free"), DifficultyLevel = "beginner" });
        // Before enrolling, the second lesson, which is not free, is refused.
        Assert.Equal("USER_NOT_ENROLLED", Code(await Run("GET_LEARNER_LESSON_BY_ID", new { Id = lessons[1] })));
        // The free preview lesson's resources can be read without a session.
        Assert.True((await Anonymous("GET_FREE_LESSON_RESOURCES_BY_LESSON_ID", new { Lesson = lessons[0] })).GetProperty("Success").GetBoolean());

        Assert.Equal("USER_ENROLLMENT_CREATED", Code(await Run("CREATE_MY_ENROLLMENT", new { Course = course })));
        // Enrolling twice is refused, not duplicated.
        Assert.Equal("USER_ALREADY_ENROLLED", Code(await Run("CREATE_MY_ENROLLMENT", new { Course = course })));
        var mine = (await Run("GET_MY_ENROLLMENTS")).GetProperty("Data").EnumerateArray().Single(e => e.GetProperty("Course").GetString() == course);
        Assert.True(mine.GetProperty("HasAccess").GetBoolean());
        Assert.Equal("USER_ENROLLMENT_UPDATED", Code(await Run("UPDATE_USER_ENROLLMENT", new { Id = mine.GetProperty("Id").GetString(), User = host.RootUserId, Course = course })));
        // Once enrolled, the lesson that was refused before is returned.
        Assert.Equal("Loops", (await Run("GET_LEARNER_LESSON_BY_ID", new { Id = lessons[1] })).GetProperty("Data").GetProperty("Title").GetString());

        // Only the lesson is sent; the progress record shows the course was taken from the lesson.
        Assert.Equal("LESSON_PROGRESS_CREATED", Code(await Run("CREATE_MY_LESSON_PROGRESS", new { Lesson = lessons[0], IsCompleted = true })));
        var progress = (await Run("GET_MY_LESSON_PROGRESS", new { })).GetProperty("Data").EnumerateArray().Single(p => p.GetProperty("Lesson").GetString() == lessons[0]);
        Assert.Equal(course, progress.GetProperty("Course").GetString());

        // Both answers count: "4" matches exactly, and " FOR " matches "for" after trimming and
        // ignoring case, so the score is 2.
        var graded = (await Run("SUBMIT_LEARNER_LESSON_QUIZ", new { Id = quiz, Answers = new object[] { new { Id = 1, Answer = "4" }, new { Id = 2, Answer = " FOR " } } })).GetProperty("Data");
        Assert.Equal(2, graded.GetProperty("score").GetInt32());
        var wrong = (await Run("SUMBIT_LESSON_QUIZ", new { Id = quiz, Answers = new object[] { new { Id = 1, Answer = "3" } } })).GetProperty("Data");
        // Only question 1 is answered, wrongly; total still counts both questions, giving 0 out of
        // 2.
        Assert.Equal((0, 2), (wrong.GetProperty("score").GetInt32(), wrong.GetProperty("total").GetInt32()));
        // The learner's view of the questions leaves out the stored answers.
        Assert.DoesNotContain("QuizAnswers", (await Run("GET_LESSON_QUIZ_QUESTIONS", new { LessonId = lessons[1] })).GetProperty("Data")[0].ToString());

        // A rating of 6 is out of range and refused.
        Assert.Equal("DATA_NOT_VALID", Code(await Run("CREATE_MY_COURSE_REVIEW", new { Course = course, Rating = 6 })));
        // IsApproved is sent as true, but the public review below shows false, so a learner cannot
        // approve their own review.
        Id(await Run("CREATE_MY_COURSE_REVIEW", new { Course = course, Rating = 5, Title = "Great", IsApproved = true }));
        var review = (await Anonymous("GET_PUBLIC_COURSE_REVIEWS_BY_COURSE", new { Course = course })).GetProperty("Data")[0];
        // Verified because the reviewer is enrolled; the public view also leaves out the
        // reviewer's User.
        Assert.True(review.GetProperty("IsVerifiedPurchase").GetBoolean());
        Assert.False(review.GetProperty("IsApproved").GetBoolean());
        Assert.False(review.TryGetProperty("User", out _));

        // The Tag string is split on commas, and "later" appears as its own tag.
        string wish = Id(await Run("ADD_COURSE_TO_WISHLIST", new { Course = course, Tag = "later, python" }));
        Assert.Equal("WISHLIST_COURSE_ALREADY_EXISTS", Code(await Run("ADD_COURSE_TO_WISHLIST", new { Course = course })));
        Assert.Contains("later", (await Run("GET_WISHLISTS_TAGS")).GetProperty("Data").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("COURSE_REMOVED_FROM_WISHLIST", Code(await Run("REMOVE_MY_COURSES_FROM_WISHLISTS", new { Ids = new[] { wish } })));
        // The entry is already gone, so the second removal finds nothing.
        Assert.Equal("NO_DATA_FOUND", Code(await Run("REMOVE_MY_COURSES_FROM_WISHLISTS", new { Ids = new[] { wish } })));
    }

    [Fact]
    public async Task A_completed_course_issues_a_certificate_whose_pdf_text_and_qr_code_name_it_and_which_can_be_verified_and_revoked()
    {
        // DurationValue with its unit, and Credits, are what the certificate prints as "6 hours"
        // and "2 CPD Credits".
        var (course, lessons, _) = await PublishedCourse(new { Title = "Certified Python", Slug = Unique("cert"), DifficultyLevel = "beginner", DurationValue = 6, DurationUnit = "hours", Credits = 2, HasCertificate = true });
        string enrollment = Id(await Run("CREATE_MY_ENROLLMENT", new { Course = course }));
        Id(await Run("CREATE_MY_LESSON_PROGRESS", new { Lesson = lessons[0], IsCompleted = true }));
        // Only one of the two lessons is complete, so no certificate is issued.
        Assert.Equal("COURSE_NOT_COMPLETED", Code(await Run("ISSUE_COURSE_CERTIFICATE", new { Enrollment = enrollment })));
        Id(await Run("CREATE_MY_LESSON_PROGRESS", new { Lesson = lessons[1], IsCompleted = true }));
        // Marking the enrollment complete issues the certificate on its own; CompletedOn is the
        // date that the PDF prints in long form.
        Assert.Equal("USER_ENROLLMENT_UPDATED", Code(await Run("UPDATE_MY_ENROLLMENT", new { Id = enrollment, IsCompleted = true, CompletedOn = "2026-03-05T10:00:00Z" })));

        var certificate = (await Run("GET_USER_CERTIFICATES")).GetProperty("Data").EnumerateArray().Single(c => c.GetProperty("Course").GetString() == course);
        string id = certificate.GetProperty("Id").GetString();
        // Issuing again returns the same certificate rather than a second one.
        Assert.Equal(id, (await Run("ISSUE_COURSE_CERTIFICATE", new { Enrollment = enrollment })).GetProperty("Data").GetProperty("Id").GetString());

        // The PDF comes back as Base64 in Data; VerificationUrl is the base of the link that the
        // QR code encodes.
        async Task<byte[]> Pdf() => Convert.FromBase64String((await Run("GET_MY_CERTIFICATE_PDF", new { Id = id, VerificationUrl = "https://courses.example.org" }))
            .GetProperty("Data").GetProperty("Base64").GetString());
        byte[] pdf = await Pdf();
        string text = CourseFiles.Text(pdf);
        foreach (string expected in new[] { "Root User", "Certified Python", "March 5, 2026", "6 hours", "2 CPD Credits", id })
        {
            Assert.Contains(expected, text);
        }
        // The QR code holds the base URL, then "/certificate/", then the certificate id.
        Assert.True(CourseFiles.HasQrCodeOf(pdf, "https://courses.example.org/certificate/" + id));

        // Verification works without a session and returns the certificate by id.
        Assert.Equal(id, (await Anonymous("VERIFY_COURSE_CERTIFICATE", new { Id = id })).GetProperty("Data").GetProperty("Id").GetString());
        Assert.Equal("CERTIFICATE_REVOKED", Code(await Run("REVOKE_CERTIFICATE", new { Id = id, RevokedReason = "Issued in error" })));
        // A second revoke is refused.
        Assert.Equal("CERTIFICATE_ALREADY_REVOKED", Code(await Run("REVOKE_CERTIFICATE", new { Id = id })));
        // A revoked certificate still verifies, but is flagged as revoked.
        Assert.True((await Anonymous("VERIFY_COURSE_CERTIFICATE", new { Id = id })).GetProperty("Data").GetProperty("IsRevoked").GetBoolean());
        // The PDF is rendered again after revoking, and now carries the REVOKED mark.
        Assert.Contains("REVOKED", CourseFiles.Text(await Pdf()));
    }

    [Fact]
    public async Task Sections_lessons_slides_and_quizzes_under_an_unknown_parent_are_refused()
    {
        Guid unknown = Guid.NewGuid();
        // A section under an unknown course is refused before any course exists in this test.
        Assert.Equal("COURSE_NOT_FOUND", Code(await Run("CREATE_SECTION", new { Course = unknown, Title = "Basics", ContentStatus = "published" })));
        string course = Id(await Run("CREATE_COURSE", new { Title = "Intro", Slug = Unique("intro"), DifficultyLevel = "beginner" }));
        string section = Id(await Run("CREATE_SECTION", new { Course = course, Title = "Basics", ContentStatus = "published" }));
        // The lesson starts under a second section, "Intro", so that the update below can move it.
        string lesson = Id(await Run("CREATE_LESSON", new { Section = Id(await Run("CREATE_SECTION", new { Course = course, Title = "Intro", ContentStatus = "published" })), Title = "Welcome", LessonType = "article", ContentStatus = "published" }));
        // Changing Section moves the lesson, as the read-back confirms.
        Assert.Equal("LESSON_UPDATED", Code(await Run("UPDATE_LESSON", new { Id = lesson, Section = section })));
        Assert.Equal(section, (await Run("GET_LESSON_BY_ID", new { Id = lesson })).GetProperty("Data").GetProperty("Section").GetString());
        Assert.Equal("COURSE_NOT_FOUND", Code(await Run("UPDATE_SECTION", new { Id = section, Course = unknown })));
        Assert.Equal("SECTION_NOT_FOUND", Code(await Run("CREATE_LESSON", new { Section = unknown, Title = "Variables", LessonType = "article", ContentStatus = "published" })));
        // Slides and quizzes under an unknown lesson are refused as invalid data, not as
        // LESSON_NOT_FOUND.
        Assert.Equal("DATA_NOT_VALID", Code(await Run("CREATE_LESSON_SLIDE", new { Lesson = unknown, Order = 1, HtmlText = "<p>Flour</p>" })));
        Assert.Equal("DATA_NOT_VALID", Code(await Run("CREATE_LESSON_QUIZ", new { LessonId = unknown, QuizQuestions = new object[] { new { id = 1, question = "2+2?" } }, QuizAnswers = new object[] { new { id = 1, answer = "4" } } })));
    }

    private async Task<JsonElement> Upload(byte[] file, object request)
    {
        // The form carries the action name, plus the request serialised as JSON in the MetaData
        // field.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(App + "GENERATE_COURSE_DRAFT"), "Action" },
            { new StringContent(JsonSerializer.Serialize(request)), "MetaData" },
        };
        // A null file leaves out the FormFile part, to test the missing-file refusal.
        if (file != null)
        {
            var content = new ByteArrayContent(file);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            form.Add(content, "FormFile", "deck.pdf");
        }
        // Sent to the form endpoint with root's cookie, since form actions do not go through
        // host.RunAsRoot.
        using var message = new HttpRequestMessage(HttpMethod.Post, "core/RunFormAction") { Content = form };
        message.Headers.Add("Cookie", host.RootCookie);
        using var response = await host.Client.SendAsync(message);
        // Clone returns an element that does not depend on the parsed document.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    [Fact]
    public async Task A_course_deck_pdf_is_read_into_a_draft_and_applied_as_sections_lessons_slides_and_a_quiz()
    {
        // Slide 3 maps slides 4–5 to "Hazards" and slide 6 to "Controls"; the MCQ block ends with
        // "Answer: A", which marks the first choice as correct.
        byte[] deck = CourseFiles.TextPdf(
            "Slide 1 - Title", "Food Safety Basics", "Course Code: FS-101", "Duration: 2 hours", "CPD Credit: 2", "Level: Beginner",
            "Slide 2 - Learning Objectives", "\u2022 Understand the main food hazards", "\u2022 Apply the right controls",
            "Slide 3 - Structure", "\u2022 Hazards (Slides 4-5): 30 minutes", "\u2022 Controls (Slides 6): 20 minutes",
            "Slide 4 - What is a hazard", "\u2022 Biological hazards such as bacteria", "\u2022 Chemical hazards such as cleaning products",
            "Slide 5 - Cross contamination", "\u2022 Keep raw and cooked food apart at all times",
            "Slide 6 - Temperature control", "\u2022 Keep cold food below five degrees",
            "MCQ - Assessment", "1. Which of these is a biological hazard?", "A) Bacteria", "B) Bleach", "Answer: A");

        Assert.Equal("COURSE_IMPORT_FILE_REQUIRED", Code(await Upload(null, new { UseAi = false })));
        // A PDF holding only a title line is refused under the no-text-layer code.
        Assert.Equal("COURSE_IMPORT_NO_TEXT_LAYER", Code(await Upload(CourseFiles.TextPdf("Slide 1 - Title"), new { UseAi = false })));
        // With UseAi false, the draft comes only from the slide template, as the
        // ParsedFromTemplate flag confirms.
        var draft = (await Upload(deck, new { FileName = "deck.pdf", UseAi = false })).GetProperty("Data");
        Assert.Equal("Food Safety Basics", draft.GetProperty("Details").GetProperty("Title").GetString());
        Assert.Equal("FS-101", draft.GetProperty("Details").GetProperty("CourseCode").GetString());
        Assert.True(draft.GetProperty("Diagnostics").GetProperty("ParsedFromTemplate").GetBoolean());
        var sections = draft.GetProperty("Sections").EnumerateArray().ToList();
        // The sections come from the structure slide, and the MCQ block adds a third section named
        // Quiz.
        Assert.Equal(["Hazards", "Controls", "Quiz"], sections.Select(s => s.GetProperty("Title").GetString()));
        Assert.Equal(["What is a hazard", "Cross contamination"], sections[0].GetProperty("Lessons").EnumerateArray().Select(l => l.GetProperty("Title").GetString()));
        // Bullet lines become list items in the slide HTML.
        Assert.Contains("<li>Biological hazards such as bacteria</li>", sections[0].GetProperty("Lessons")[0].GetProperty("Slides")[0].GetProperty("HtmlText").GetString());
        var question = sections[2].GetProperty("Lessons")[0].GetProperty("Questions")[0];
        Assert.True(question.GetProperty("Choices")[0].GetProperty("IsCorrect").GetBoolean());

        string course = Id(await Run("CREATE_COURSE", new { Title = "Food safety", Slug = Unique("food"), DifficultyLevel = "beginner" }));
        // A draft with no sections is refused.
        Assert.Equal("COURSE_DRAFT_NOT_VALID", Code(await Run("APPLY_COURSE_DRAFT", new { Course = course, Draft = new { Sections = Array.Empty<object>() } })));
        // Applying twice with ReplaceExisting replaces the first result, so the lesson list below
        // holds four lessons and no duplicates.
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal("COURSE_DRAFT_APPLIED", Code(await Run("APPLY_COURSE_DRAFT", new { Course = course, Draft = draft, ReplaceExisting = true })));
        }
        var lessons = (await Run("GET_LESSONS_BY_COURSE_ID", new { Course = course })).GetProperty("Data").EnumerateArray().ToList();
        Assert.Equal(["What is a hazard", "Cross contamination", "Temperature control", "Quiz"], lessons.Select(l => l.GetProperty("Title").GetString()));
        string quizLesson = lessons[3].GetProperty("Id").GetString();
        string quiz = (await Run("GET_LESSON_QUIZZES_BY_LESSON_ID", new { LessonId = quizLesson })).GetProperty("Data")[0].GetProperty("Id").GetString();
        // The answer is the choice's text, "Bacteria", and it scores 1.
        Assert.Equal(1, (await Run("SUMBIT_LESSON_QUIZ", new { Id = quiz, Answers = new object[] { new { Id = 1, Answer = "Bacteria" } } })).GetProperty("Data").GetProperty("score").GetInt32());
        // "CPD Credit: 2" from the title slide becomes the course's credits; ToString compares it
        // whether it comes back as a number or a string.
        Assert.Equal("2", (await Run("GET_COURSE_BY_ID", new { Id = course })).GetProperty("Data").GetProperty("Access").GetProperty("Credits").ToString());
    }

    [Fact]
    public async Task A_paid_course_is_refused_without_credits_and_opened_by_an_unlock_paid_from_the_wallet()
    {
        // A fresh wallet code gives this test a wallet of its own, with no balance left from other
        // runs.
        string walletCode = "courses" + Guid.NewGuid().ToString("N")[..8];
        Assert.Equal("OBROVIK_APP_DIGITAL_WALLET_WALLET_SAVED", Code(await host.RunAsRoot("OBROVIK_APP_DIGITAL_WALLET_CREATE_WALLET", new { Code = walletCode, Name = "Course credits" })));
        // CreditPrice 10, paid from that wallet, makes the course paid.
        var (course, lessons, _) = await PublishedCourse(new { Title = "Paid", Slug = Unique("paid"), DifficultyLevel = "advanced", CreditPrice = 10, WalletCode = walletCode });

        // Free enrollment and lesson access are both refused until the course is unlocked.
        Assert.Equal("COURSE_REQUIRES_UNLOCK", Code(await Run("CREATE_MY_ENROLLMENT", new { Course = course })));
        Assert.Equal("COURSE_REQUIRES_UNLOCK", Code(await Run("GET_LEARNER_LESSON_BY_ID", new { Id = lessons[1] })));
        // With no credits yet, the unlock is refused.
        Assert.Equal("INSUFFICIENT_CREDITS", Code(await Run("UNLOCK_COURSE", new { Course = course })));
        Assert.False((await Run("GET_COURSE_ACCESS", new { Course = course })).GetProperty("Data").GetProperty("HasAccess").GetBoolean());

        // Deposits 15 credits; the wallet code doubles as the idempotency key.
        Assert.True((await host.RunAsRoot("OBROVIK_APP_DIGITAL_WALLET_DEPOSIT_CREDITS", new { UserId = host.RootUserId, Amount = 15, WalletCode = walletCode, IdempotencyKey = walletCode })).GetProperty("Success").GetBoolean());
        Assert.Equal("USER_ENROLLMENT_CREATED", Code(await Run("UNLOCK_COURSE", new { Course = course })));
        // A second unlock is refused, and the balance below shows nothing more was charged.
        Assert.Equal("USER_ALREADY_ENROLLED", Code(await Run("UNLOCK_COURSE", new { Course = course })));
        var balance = await host.RunAsRoot("OBROVIK_APP_DIGITAL_WALLET_GET_WALLET_BALANCE", new { UserId = host.RootUserId, WalletCode = walletCode });
        // 15 deposited minus one charge of 10 leaves 5.
        Assert.Equal(5m, balance.GetProperty("Data").GetProperty("CreditBalance").GetDecimal());
        Assert.True((await Run("GET_COURSE_ACCESS", new { Course = course })).GetProperty("Data").GetProperty("HasAccess").GetBoolean());
        Assert.Equal("Loops", (await Run("GET_LEARNER_LESSON_BY_ID", new { Id = lessons[1] })).GetProperty("Data").GetProperty("Title").GetString());
    }
}
