/*
 * Turns deserialized request payloads into new course and course-category records. Each entry
 * point validates the payload and the current user id, then normalizes the slug with the same
 * lowercase-and-hyphen rule. It builds a field dictionary and sends it as an InsertRecord action
 * through _componentContext. Course creation also resolves media ids to URLs and normalizes
 * status, level and duration unit. After a successful insert it creates a payment gateway product
 * and then invalidates the courses list cache, in that order. Exceptions inside the try blocks
 * come back as a generic error result rather than propagating.
 */
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Managers.ComponentContext;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Construct;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Externals.Chapa.Interfaces;
using TalteRex.App.Courses.Helpers;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

using TalteRex.App.Courses.Enums;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    async Task<APIResult> ICoursesApp.CreateCourseAsync(object obj)
    {
        var model = ActionHelper.DeserializeSingleValue<CreateCourseModel>(obj);
        if (model == null)
        {
            return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult();
        }
        // ApplyDraftDefaults mutates the model before the user lookup, so every later step reads
        // the model after it has run.
        ApplyDraftDefaults(model);

        var userId = await GetCurrentUserId();
        // An empty Guid from GetCurrentUserId is treated as no signed-in user, and nothing is
        // written.
        if (userId == Guid.Empty)
        {
            return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
        }

        try
        {
            // Get media URLs from media IDs
            string? thumbnailURL = await GetMediaUrl(model.ThumbnailId ?? Guid.Empty);
            // These stay null unless the matching media id is set below, and only then are their
            // URL keys added to the record.
            string? introVideoURL = null;
            string? coverImageURL = null;

            // A blank or whitespace language is replaced with "en" on the model itself, before the
            // record is built.
            if (string.IsNullOrWhiteSpace(model.Language))
            {
                model.Language = "en";
            }

            // Runs of anything outside a-z and 0-9 collapse to one hyphen, and hyphens at the ends
            // are trimmed. For example, "  Intro to C# 101! " becomes "intro to c# 101!", then
            // "intro-to-c-101-", then "intro-to-c-101". A null Slug throws here and ends in the
            // generic error below.
            string slug = System.Text.RegularExpressions.Regex.Replace(model.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');

            string courseStatus;
            string level;
            string durationUnit;
            // Each missing value throws ArgumentException with its own message. Any
            // ArgumentException from these three lines is returned as DATA_NOT_VALID carrying that
            // message, while other exception types reach the outer catch.
            try
            {
                courseStatus = CourseEnums.NormalizeEnum<CourseEnums.CourseStatus>(model.CourseStatus ?? throw new ArgumentException("Status is required"));
                level = CourseEnums.NormalizeEnum<CourseEnums.DifficultyLevel>(model.DifficultyLevel ?? throw new ArgumentException("Level is required"));
                durationUnit = CourseEnums.NormalizeEnum<CourseEnums.DurationUnit>(model.DurationUnit ?? throw new ArgumentException("DurationUnit is required"));
            }
            catch (ArgumentException x)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(x.Message);
            }
            // A status that IsPublishedStatus accepts is rejected with COURSE_HAS_NO_INSTRUCTOR
            // before any database work.
            if (IsPublishedStatus(courseStatus))
            {
                return ErrorCodes.Get().CoursesApp().COURSE_HAS_NO_INSTRUCTOR.GetAPIResult();
            }

            // These keys are always written. Optional strings default to empty, thumbnail alt text
            // defaults to the slug, and Country passes through CountryList.Normalize.
            var courseData = new Dictionary<string, object>
            {
                { "CourseCode", model.CourseCode },
                { "Title", model.Title },
                { "Slug", slug },
                { "Subtitle", model.Subtitle ?? string.Empty },
                { "Description", model.Description ?? string.Empty },
                { "CourseStatus", courseStatus },
                { "Provider", model.Provider ?? string.Empty },
                { "DurationValue", model.DurationValue },
                { "DurationUnit", durationUnit },
                { "Credits", model.Credits },
                { "DifficultyLevel", level },
                { "Language", model.Language ?? "en" },
                { "Discipline", model.Discipline ?? string.Empty },
                { "ExamCode", model.ExamCode ?? string.Empty },
                { "Price", model.Price },
                { "Currency", model.Currency },
                { "CreditPrice", model.CreditPrice },
                { "Country", CountryList.Normalize(model.Country) },
                { "ThumbnailAlt", model.ThumbnailAlt ?? slug },
                { "ThumbnailURL", thumbnailURL },
                { "MetaTitle", model.MetaTitle },
                { "TotalDurationMinutes", model.TotalDurationMinutes },
                { "TotalLessons", model.TotalLessons },
                { "Categories", model.Categories ?? string.Empty },
                { "Skills", model.Skills ?? string.Empty },
                { "Tags", model.Tags ?? string.Empty },
                { "CanonicalURL", model.CanonicalURL ?? string.Empty }
            };

            // Optional fields from here on are added only when present, so absent values are left
            // out of the insert rather than stored as null or empty. Blank strings and empty Guids
            // count as absent.
            if (!string.IsNullOrWhiteSpace(model.LearningObjectives))
            {
                courseData.Add("LearningObjectives", model.LearningObjectives);
            }

            if (!string.IsNullOrWhiteSpace(model.Prerequisites))
            {
                courseData.Add("Prerequisites", model.Prerequisites);
            }

            if (!string.IsNullOrWhiteSpace(model.TargetAudience))
            {
                courseData.Add("TargetAudience", model.TargetAudience);
            }

            if (model.Faqs != null)
            {
                courseData.Add("Faqs", SerializeFaqs(model.Faqs));
            }

            if (model.DiscountPrice != null)
            {
                courseData.Add("DiscountPrice", model.DiscountPrice);
            }

            if (model.CreditDiscountPrice != null)
            {
                courseData.Add("CreditDiscountPrice", model.CreditDiscountPrice);
            }

            if (model.IsFree != null)
            {
                courseData.Add("IsFree", model.IsFree);
            }

            if (!string.IsNullOrWhiteSpace(model.WalletCode))
            {
                courseData.Add("WalletCode", model.WalletCode);
            }

            if (model.HasCertificate != null)
            {
                courseData.Add("HasCertificate", model.HasCertificate);
            }

            if (model.IsFeatured != null)
            {
                courseData.Add("IsFeatured", model.IsFeatured);
            }

            if (!string.IsNullOrWhiteSpace(model.MetaDescription))
            {
                courseData.Add("MetaDescription", model.MetaDescription);
            }

            // Guid.Empty is treated the same as null, so the key is omitted.
            if (model.CourseType != null && model.CourseType != Guid.Empty)
            {
                courseData.Add("CourseType", model.CourseType.GetValueOrDefault());
            }

            if (model.ThumbnailId != null && model.ThumbnailId != Guid.Empty)
            {
                courseData.Add("ThumbnailId", model.ThumbnailId.GetValueOrDefault());
            }

            // Video and cover URLs are looked up only when their ids are set. The cover alt falls
            // back to the slug, as the thumbnail alt does.
            if (model.IntroVideoId != null && model.IntroVideoId != Guid.Empty)
            {
                courseData.Add("IntroVideoId", model.IntroVideoId);
                introVideoURL = await GetMediaUrl(model.IntroVideoId ?? Guid.Empty);
                courseData["IntroVideoURL"] = introVideoURL;
            }

            if (model.CoverImageId != null && model.CoverImageId != Guid.Empty)
            {
                courseData.Add("CoverImageId", model.CoverImageId);
                courseData.Add("CoverImageAlt", model.CoverImageAlt ?? slug);
                coverImageURL = await GetMediaUrl(model.CoverImageId ?? Guid.Empty);
                courseData["CoverImageURL"] = coverImageURL;
            }

            // PublishedAt is stamped in UTC only when the normalized status is exactly
            // "Published".
            if (courseStatus == "Published")
            {
                courseData.Add("PublishedAt", DateTime.UtcNow);
            }

            // StartDate and EndDate are stored only when supplied.
            if (model?.StartDate != null)
            {
                courseData.Add("StartDate", model.StartDate);
            }

            if (model?.EndDate != null)
            {
                courseData.Add("EndDate", model.EndDate);
            }

            // The insert targets the courses collection and carries the current user id.
            var insertRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_APP_COURSES_COURSES",
                    Data = courseData,
                    UserId = userId
                }
            };

            APIResult insertResult = await _componentContext.Actions.RunAction(insertRequest);

            // The follow-up steps run only after the record exists, and the payment product step
            // receives the insert's returned data. An exception from either step is caught below
            // and reported as a generic failure, even though the course is already stored.
            if (insertResult.Success)
            {

                await CreatePaymentGatewayProductForCourse(model, insertResult.Data);
                await InvalidateCoursesListCacheAsync();
                return SuccessCodes.Get().CoursesApp().COURSE_CREATED.GetAPIResult(data: insertResult.Data);
            }

            // On insert failure the database result is returned unchanged.
            return insertResult;
        }
        catch (Exception e)
        {
            // The exception message is appended to a fixed prefix.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create course: " + e.Message);
        }
    }

    async Task<APIResult> ICoursesApp.CreateCourseCategoryAsync(object obj)
    {
        var model = ActionHelper.DeserializeSingleValue<CreateCourseCategoryModel>(obj);
        if (model == null || string.IsNullOrWhiteSpace(model.Name))
        {
            // nameof yields "Name" or "Slug", which names the field that failed.
            return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(nameof(model.Name));
        }
        if (string.IsNullOrWhiteSpace(model.Slug))
        {
            return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(nameof(model.Slug));
        }

        var userId = await GetCurrentUserId();
        if (userId == Guid.Empty)
        {
            return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
        }

        try
        {
            // This uses the same slug rule as course creation. A slug of only symbols, such as
            // "!!!", becomes "-" and then an empty string, and is still inserted.
            string slug = System.Text.RegularExpressions.Regex.Replace(model.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');
            var recordData = new Dictionary<string, object>
            {
                { "Name", model.Name },
                { "Slug", slug },
                { "Description", model?.Description ?? "" },
                { "Icon", model?.Icon ?? "" },
                { "SortOrder", model?.SortOrder ?? 0 },
                { "IsActive", model?.IsActive ?? true }
            };

            // ParentId is written only when given, so a category without one is inserted with no
            // parent field.
            if (model?.ParentId != null)
            {
                recordData["ParentId"] = model.ParentId;
            }

            var insertRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_APP_COURSES_CATEGORIES",
                    Data = recordData,
                    UserId = userId
                }
            };

            APIResult insertResult = await _componentContext.Actions.RunAction(insertRequest);

            // A failure is wrapped in COURSE_CATEGORY_CREATION_FAILED with the database message,
            // unlike course creation, which returns the raw result.
            return insertResult.Success
                ? SuccessCodes.Get().CoursesApp().COURSE_CATEGORY_CREATED.GetAPIResult(data: insertResult.Data)
                : ErrorCodes.Get().CoursesApp().COURSE_CATEGORY_CREATION_FAILED.GetAPIResult(insertResult.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create category: " + e.Message);
        }
    }
}
