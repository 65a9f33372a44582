/*
 * Drives the Courses plugin's actions through the host fixture as root and checks the success or
 * error code, or the data, that each call returns. Each test first builds a catalogue, course and
 * content under names carrying a fresh key, then reads them back through the plugin's listing and
 * grading actions. The wishlist test also signs up a second user and, while it runs, points the
 * seeded RootUser policy at that user, so the plugin's own ownership rule is what turns the
 * removal away.
 */
using System.Text.Json;

namespace TalteRex.Tests.Courses;

/// <summary>The Courses plugin: its own catalogue and content, published and listed.</summary>
[Collection(HostCollection.Name)]
public class CoursesPluginTests(HostFixture host)
{
    private const string Plugin = "OBROVIK_PLUGIN_COURSES_";

    /// <summary>
    /// Picks whichever code the result carries: SuccessCode when Success is true, ErrorCode
    /// otherwise, so one assertion can check both accepted and refused calls.
    /// </summary>
    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    /// <summary>
    /// Returns the new record's id from Data, or fails the test with the whole response text, so a
    /// refused create shows its reason instead of a later null.
    /// </summary>
    private static string Id(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("Data").GetString()
        : throw new Xunit.Sdk.XunitException("Refused: " + result);

    /// <summary>
    /// Prefixes the action with the plugin name and runs it as root; a missing payload is sent as
    /// an empty object, not null.
    /// </summary>
    private Task<JsonElement> Run(string action, object data = null) => host.RunAsRoot(Plugin + action, data ?? new { });

    [Fact]
    public async Task The_plugin_keeps_a_catalogue_and_course_content_and_lists_the_published_course()
    {
        // The first eight hex digits of a fresh GUID keep this run's slugs, codes and names apart
        // from records made by other runs and tests.
        string key = Guid.NewGuid().ToString("N")[..8];
        // The slug is sent with a capital and a space; the category lookup further down uses
        // "cooking-" plus the key, so "Cooking ab12cd34" is stored as "cooking-ab12cd34".
        string category = Id(await Run("CREATE_COURSE_CATEGORY", new { Name = "Cooking", Slug = "Cooking " + key }));
        string tag = Id(await Run("CREATE_COURSE_TAG", new { Name = "Baking", Slug = "baking-" + key }));
        // A slug made only of punctuation is refused.
        Assert.Equal("DATA_NOT_VALID", Code(await Run("CREATE_COURSE_TAG", new { Name = "Baking", Slug = "!!!" })));
        string type = Id(await Run("CREATE_COURSE_TYPE", new { Name = "Workshop " + key }));
        Assert.Equal("RECORDS_INSERTED", Code(await Run("CREATE_COURSE_SKILL", new { Name = "Kneading", Category = category })));
        Assert.Equal("COURSE_TAG_UPDATED", Code(await Run("UPDATE_COURSE_TAG", new { Id = tag, Name = "Bread baking" })));

        var course = new
        {
            Title = "Bread 101", CourseCode = "B" + key, Country = "France", Slug = "bread-" + key, MetaTitle = "Bread", ThumbnailId = Guid.NewGuid(),
            Currency = "EUR", CanonicalURL = "https://example.org/bread", DifficultyLevel = "beginner", DurationUnit = "hours", DurationValue = 3,
            CourseStatus = "draft", Categories = category, Tags = tag, CourseType = type,
        };
        // The anonymous object's with-expression copies every property and swaps Country alone, so
        // this shows that an empty country is refused.
        Assert.Equal("DATA_NOT_VALID", Code(await Run("CREATE_COURSE", course with { Country = "" })));
        // A second course in the same category, tag and type, with an empty status; the category
        // and type listings below still return only the course published further down, so this one
        // is not listed.
        Id(await Run("CREATE_COURSE", course with { CourseCode = "D" + key, Slug = "dough-" + key, CourseStatus = "" }));
        // The course stays a draft until UPDATE_COURSE sets it to published, once its section,
        // lesson and quiz exist.
        string id = Id(await Run("CREATE_COURSE", course));
        string section = Id(await Run("CREATE_SECTION", new { Course = id, Title = "Dough", ContentStatus = "published" }));
        string lesson = Id(await Run("CREATE_LESSON", new { Section = section, Title = "Mixing", LessonType = "article", ContentStatus = "published" }));
        // A resource under a lesson id that matches no lesson is refused.
        Assert.Equal("LESSON_NOT_FOUND", Code(await Run("CREATE_LESSON_RESOURCE", new { Lesson = Guid.NewGuid(), Title = "Recipe" })));
        Id(await Run("CREATE_LESSON_RESOURCE", new { Lesson = lesson, Title = "Recipe" }));
        Id(await Run("CREATE_LESSON_SLIDE", new { Lesson = lesson, Order = 1, HtmlText = "<p>Flour</p>" }));
        // Questions and answers are paired by their id field: question 1 is answered by answer 1.
        Id(await Run("CREATE_LESSON_QUIZ", new { LessonId = lesson, QuizQuestions = new object[] { new { id = 1, question = "Yeast?", Choices = new[] { "yes", "no" } } }, QuizAnswers = new object[] { new { id = 1, answer = "yes" } } }));
        Assert.Equal("COURSE_UPDATED", Code(await Run("UPDATE_COURSE", new { Id = id, CourseStatus = "published" })));

        Assert.Equal(["Mixing"], (await Run("GET_LESSONS_BY_COURSE_ID", new { Course = id })).GetProperty("Data").EnumerateArray().Select(l => l.GetProperty("Title").GetString()));
        Assert.Single((await Run("GET_LESSON_RESOURCE_BY_LESSON_ID", new { Lesson = lesson })).GetProperty("Data").EnumerateArray());
        // Contains rather than Equal, because published courses from other tests can also appear
        // in this list.
        Assert.Contains(id, (await Run("GET_PUBLISHED_COURSES")).GetProperty("Data").EnumerateArray().Select(c => c.GetProperty("Id").GetString()));
        Assert.Equal([id], (await Run("GET_COURSES_BY_CATEGORY", new { Category = "cooking-" + key })).GetProperty("Data").EnumerateArray().Select(c => c.GetProperty("Id").GetString()));
        Assert.Equal([id], (await Run("GET_COURSES_BY_COURSE_TYPE", new { CourseType = "Workshop " + key })).GetProperty("Data").EnumerateArray().Select(c => c.GetProperty("Id").GetString()));
        // A second published course, "Apple pie", with its own code and slug.
        Id(await Run("CREATE_COURSE", course with { Title = "Apple pie", CourseCode = "A" + key, Slug = "apple-" + key, CourseStatus = "published" }));
        // Ordered by Title with a page size of 1, "Apple pie" would come first; only the search
        // text narrows the page to "Bread 101".
        var searched = await Run("GET_PUBLISHED_COURSES", new { PageSize = 1, Page = 1, OrderBy = "Title", SearchText = "Bread 101" });
        Assert.Equal([id], searched.GetProperty("Data").EnumerateArray().Select(c => c.GetProperty("Id").GetString()));

        // Takes the first quiz of the lesson, the one created above.
        string quiz = (await Run("GET_LESSON_QUIZZES_BY_LESSON_ID", new { LessonId = lesson })).GetProperty("Data")[0].GetProperty("Id").GetString();
        // Answers are matched to questions by Id; the one answer given is correct, so the score is
        // 1.
        var graded = (await Run("SUMBIT_LESSON_QUIZ", new { Id = quiz, Answers = new object[] { new { Id = 1, Answer = "yes" } } })).GetProperty("Data");
        Assert.Equal(1, graded.GetProperty("Score").GetInt32());
    }

    [Fact]
    public async Task A_user_is_enrolled_and_records_progress_and_an_unknown_user_is_not_found()
    {
        string key = Guid.NewGuid().ToString("N")[..8];
        // The course type is created inline, and its id goes straight into the course.
        string course = Id(await Run("CREATE_COURSE", new
        {
            Title = "Rye", CourseCode = "R" + key, Country = "France", Slug = "rye-" + key, MetaTitle = "Rye", ThumbnailId = Guid.NewGuid(), Currency = "EUR",
            CanonicalURL = "https://example.org/rye", DifficultyLevel = "beginner", DurationUnit = "hours", CourseStatus = "draft", CourseType = Id(await Run("CREATE_COURSE_TYPE", new { Name = "Class " + key })),
        }));
        string section = Id(await Run("CREATE_SECTION", new { Course = course, Title = "Starter", ContentStatus = "published" }));
        string lesson = Id(await Run("CREATE_LESSON", new { Section = section, Title = "Feeding", LessonType = "article", ContentStatus = "published" }));
        // Reused below with a with-expression that swaps only User.
        var progress = new { User = host.RootUserId, Course = course, Section = section, Lesson = lesson, IsCompleted = true };

        string enrollment = Id(await Run("CREATE_USER_ENROLLMENT", new { User = host.RootUserId, Course = course }));
        Assert.Equal("LESSON_PROGRESS_CREATED", Code(await Run("CREATE_USER_LESSON_PROGRESS", progress)));
        Assert.Equal("USER_ENROLLMENT_UPDATED", Code(await Run("UPDATE_USER_ENROLLMENT", new { Id = enrollment, User = host.RootUserId, ProgressPercentage = 100 })));

        // A fresh GUID matches no user and no course, so it serves as the unknown id for both.
        string unknown = Guid.NewGuid().ToString();
        // Each user-facing action checks its User before doing anything, including the update of
        // an enrollment that exists.
        Assert.Equal("USER_NOT_FOUND", Code(await Run("CREATE_USER_ENROLLMENT", new { User = unknown, Course = course })));
        Assert.Equal("USER_NOT_FOUND", Code(await Run("CREATE_USER_LESSON_PROGRESS", progress with { User = unknown })));
        Assert.Equal("USER_NOT_FOUND", Code(await Run("UPDATE_USER_ENROLLMENT", new { Id = enrollment, User = unknown })));
        // With a known user, the unknown course id is the field that is refused.
        Assert.Equal("COURSE_NOT_FOUND", Code(await Run("CREATE_USER_ENROLLMENT", new { User = host.RootUserId, Course = unknown })));
    }

    [Fact]
    public async Task A_wishlist_entry_is_removed_by_its_owner_and_not_by_another_user()
    {
        string key = Guid.NewGuid().ToString("N")[..8];
        string course = Id(await Run("CREATE_COURSE", new
        {
            Title = "Spelt", CourseCode = "S" + key, Country = "France", Slug = "spelt-" + key, MetaTitle = "Spelt", ThumbnailId = Guid.NewGuid(), Currency = "EUR",
            CanonicalURL = "https://example.org/spelt", DifficultyLevel = "beginner", DurationUnit = "hours", CourseStatus = "draft", CourseType = Id(await Run("CREATE_COURSE_TYPE", new { Name = "Bake " + key })),
        }));
        // Another user may not remove root's wishlist entry; the seeded RootUser policy lets that user in meanwhile.
        const string Access = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER", Policies = Access + "_POLICIES";
        // The entry is added by root, so root owns it; the new user's name reuses the test key.
        string name = "wl" + key, entry = Id(await Run("ADD_COURSE_TO_WISHLIST", new { Course = course }));
        await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP", new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = name });
        // The new user's cookie carries their session; the inserted component matches a subject by
        // Username equal to that name, and the returned id is used as a policy subject.
        string cookie = await host.Login(name + "@example.com", "Member#Pass123"), subject = Id(await host.RunAsRoot(Access + "_INSERT_POLICY_RECORD", new { Collection = Access + "_COMPONENTS",
            Data = new { Name = name, PolicyAttributeType = "7d3bc24c-5968-4eed-8d47-fb494a6e1dc8", Values = JsonSerializer.Serialize(new[] { new { attribute = "Username", @operator = "=", value = name } }) } }));
        // Looks up the seeded policy named RootUser in the policy collection to get its Id.
        string rootPolicy = (await host.RunAsRoot(Access + "_GET_POLICY_DATA", new { Collection = Policies })).GetProperty("Data").GetProperty(Policies).GetProperty("collection")
            .EnumerateArray().Single(p => p.GetProperty("Name").GetString() == "RootUser").GetProperty("Id").GetString();
        // Rewrites the RootUser policy so that its subject is the given value, over every resource
        // and action.
        Task<JsonElement> Grant(string who) => host.RunAsRoot(Access + "_UPDATE_POLICY_RECORD", new { Collection = Policies, Id = rootPolicy, Data = new { Subject = who, Resource = "*", Action = "*" } });
        // With this grant, the second user passes the access check and reaches the plugin's own
        // test of who owns the entry.
        await Grant(subject);
        // The other user's attempt to remove root's entry is refused as invalid data.
        try { Assert.Equal("DATA_NOT_VALID", Code(await host.RunAction(Plugin + "REMOVE_COURSES_FROM_WISHLISTS", new { Ids = new[] { entry } }, cookie))); }
        finally { await Grant("2566fc73-d532-4aee-91fa-53d846ea5460"); }
        // The entry survived the refused attempt, so root's own removal still succeeds.
        Assert.Equal("COURSE_REMOVED_FROM_WISHLIST", Code(await Run("REMOVE_COURSES_FROM_WISHLISTS", new { Ids = new[] { entry } })));
    }
}
