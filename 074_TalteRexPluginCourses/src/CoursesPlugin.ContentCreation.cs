/*
 * Inserts three kinds of course content records through the component context's database actions:
 * categories, lessons inside a section, and slides inside a lesson. Each method deserializes its
 * untyped input, validates the required fields, confirms any parent record exists with a
 * GetRecordById call, resolves the current user, and then sends one InsertRecord request stamped
 * with that user's id. A failure at any step returns an error APIResult instead of throwing. Any
 * exception is caught and turned into a generic error that carries its message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Courses.Enums;
using TalteRex.Plugin.Courses.Models;

namespace TalteRex.Plugin.Courses;

public partial class CoursesPlugin : TalteRexPluginBase
{
    /// <summary>
    /// Creates a new category.
    /// Required: Name, Slug.
    /// Optional: Description, Icon, ParentId, SortOrder, IsActive.
    /// </summary>
    public async Task<APIResult> CreateCourseCategory(object obj)
    {
        try
        {
            CreateCourseCategoryModel? model = ActionHelper.DeserializeSingleValue<CreateCourseCategoryModel>(obj);

            // Name is checked before Slug, so a request missing both reports only Name; a
            // whitespace-only value counts as missing.
            if(model == null || string.IsNullOrWhiteSpace(model.Name))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Name");
            }

            if(string.IsNullOrWhiteSpace(model.Slug))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");
            }

            // The user lookup comes after input validation, so invalid input is reported even when
            // no user is signed in.
            Guid loggedInUserId = await GetCurrentUserId();
            if(loggedInUserId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }

            // Lowercases and trims the slug, collapses each run of characters outside a-z and 0-9
            // into one hyphen, and strips hyphens from both ends; for example, " Intro to C#! "
            // becomes "intro-to-c". Letters outside ASCII are replaced as well.
            string slug = System.Text.RegularExpressions.Regex.Replace(model.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');
            // A slug made only of symbols, such as "!!!", reduces to "-" and then to an empty
            // string, which is rejected here.
            if(string.IsNullOrEmpty(slug))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");
            }

            // Optional fields get stored defaults: empty strings for Description and Icon, 0 for
            // SortOrder, and true for IsActive.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "Name", model.Name },
                { "Slug", slug },
                { "Description", model?.Description ?? ""} ,
                { "Icon", model?.Icon ?? ""} ,
                { "SortOrder", model?.SortOrder ?? 0} ,
                { "IsActive", model?.IsActive ?? true }
            };

            // ParentId is added only when it is supplied, so a category without a parent is stored
            // with no ParentId key at all.
            if(model?.ParentId != null)
            {
                data["ParentId"] = model.ParentId;
            }

            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_CATEGORIES",
                    Data = data,
                    UserId = loggedInUserId,
                },
            };

            APIResult result = await this._componentContext.Actions.RunAction(request);

            // On success the insert's Data is passed through as the payload; on failure the
            // database message is wrapped in the category-creation error.
            return result.Success ? 
                    SuccessCodes.Get().CoursesPlugin().COURSE_CATEGORY_CREATED.GetAPIResult(result.Data) : 
                    ErrorCodes.Get().CoursesPlugin().COURSE_CATEGORY_CREATION_FAILED.GetAPIResult(result.Message);

        }
        catch(Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create category: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates a new lesson inside a section.
    /// Supports sort_order for ordering.
    /// </summary>
    public async Task<APIResult> CreateLesson(object obj)
    {
        try
        {
            CreateLessonModel? model = ActionHelper.DeserializeSingleValue<CreateLessonModel>(obj);

            // Section is checked first; a missing model and an empty Section id both report
            // Section.
            if(model == null || model.Section == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Section");
            }

            TalteRexComponentActionRequest sectionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel()
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS",
                    Id = model.Section,
                },
            };

            APIResult sectionResult = await this._componentContext.Actions.RunAction(sectionRequest);
            // The section must load as a dictionary record; a failed lookup or any other data
            // shape is reported as SECTION_NOT_FOUND before the title is checked.
            if(sectionResult.Success is false || sectionResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().SECTION_NOT_FOUND.GetAPIResult("");
            }

            if(string.IsNullOrWhiteSpace(model.Title))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Title");
            }

            string contentStatus;
            string lessonType;
            try
            {
                // ContentStatus and LessonType are both required; a null value throws
                // ArgumentException through the throw expression. That exception is caught below
                // along with any ArgumentException from NormalizeEnum, and its message becomes the
                // DATA_NOT_VALID detail. The normalized strings, not the raw input, are what get
                // stored.
                contentStatus = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(model.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                lessonType = CourseEnums.NormalizeEnum<CourseEnums.LessonType>(model.LessonType ?? throw new ArgumentException("Lesson Type is required"));
            }
            catch (ArgumentException ex)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult(ex.Message);
            }

            Guid loggedInUserId = await GetCurrentUserId();
            if(loggedInUserId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }

            var jsonOptions = new System.Text.Json.JsonSerializerOptions {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            // A new lesson starts at Version 1 with zero view and completion counts; IsRequired
            // defaults to true and IsFree to false when they are not given.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "Section", model.Section },
                { "Title", model.Title },
                { "Description", model?.Description ?? ""} ,
                { "LessonType", lessonType },
                { "ContentURL", model?.ContentUrl ?? ""} ,
                { "ContentText", model?.ContentText ?? ""} ,
                { "DurationMinutes", model?.DurationMinutes ?? 0 },
                { "ContentStatus", contentStatus },
                { "IsFree", model?.IsFree ?? false },
                { "IsRequired", model?.IsRequired ?? true },
                { "Version", 1 },
                { "ViewCount", 0 },
                { "CompletionCount", 0 },
            };

            // SortOrder is stored only when the caller gives one, leaving no key otherwise.
            if(model?.SortOrder != null)
            {
                data["SortOrder"] = model.SortOrder;
            }

            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
                    Data = data,
                    UserId = loggedInUserId,
                },
            };

            APIResult result = await this._componentContext.Actions.RunAction(request);

            // Unlike the other create methods here, a failed insert returns the database result
            // unchanged rather than a lesson-specific error.
            return result.Success ? 
                SuccessCodes.Get().CoursesPlugin().LESSON_CREATED.GetAPIResult(result.Data) : result;

        }
        catch(Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create lesson: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates a new lesson slide (page).
    /// Supports Order for ordering.
    /// </summary>
    public async Task<APIResult> CreateLessonSlide(object obj)
    {
        try
        {
            CreateLessonSlideModel? model = ActionHelper.DeserializeSingleValue<CreateLessonSlideModel>(obj);

            // A missing model and an empty Lesson id both report Lesson.
            if(model == null || model.Lesson == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
            }

            TalteRexComponentActionRequest lessonRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel()
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
                    Id = model.Lesson,
                },
            };

            APIResult lessonResult = await this._componentContext.Actions.RunAction(lessonRequest);
            // A parent lesson that cannot be loaded as a dictionary is reported as invalid Lesson
            // data, not as a not-found error.
            if(!lessonResult.Success || lessonResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
            }

            Guid loggedInUserId = await GetCurrentUserId();
            if(loggedInUserId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }

            // Order defaults to 0 and HtmlText to an empty string.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "Lesson", model.Lesson },
                { "Order", model?.Order ?? 0 },
                { "HtmlText", model?.HtmlText ?? ""} ,
            };

            // A resource is linked only when a non-empty id is given, and only after it loads from
            // the lesson resources collection; a resource that fails to load fails the whole
            // slide.
            if(model?.LessonResource != null && model.LessonResource != Guid.Empty)
            {
                TalteRexComponentActionRequest fileRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSON_RESOURCES",
                        Id = model.LessonResource.Value,
                    },
                };
                
                APIResult fileResult = await this._componentContext.Actions.RunAction(fileRequest);
                if(!fileResult.Success || fileResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("LessonResource");
                }
                data["LessonResource"] = model.LessonResource;
            }

            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES",
                    Data = data,
                    UserId = loggedInUserId,
                },
            };

            APIResult result = await this._componentContext.Actions.RunAction(request);

            // Success returns the inserted record data under LESSON_SLIDE_CREATED; failure wraps
            // the database message in LESSON_SLIDE_CREATION_FAILED.
            return result.Success ? 
                SuccessCodes.Get().CoursesPlugin().LESSON_SLIDE_CREATED.GetAPIResult(result.Data) : 
                ErrorCodes.Get().CoursesPlugin().LESSON_SLIDE_CREATION_FAILED.GetAPIResult(result.Message);

        }
        catch(Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create lesson slide: " + ex.Message);
        }
    }
}
