/*
 * Turns request data into a new course record or a new category record, each stored through the
 * database provider's InsertRecord action under the current user's id. Both paths validate first,
 * resolve the user and normalize the slug with the same lowercase-and-hyphen rule. They then build
 * a string-keyed dictionary whose keys become the stored fields. CreateCourse also resolves media
 * URLs and normalizes its enum fields, and only after a successful insert does it create a payment
 * gateway product and clear the cached course lists. Every failure comes back as an APIResult
 * rather than an exception.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using TalteRex.App.Courses.Enums;
using TalteRex.App.Courses.Helpers;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        /// <summary>
        /// The steps run in a fixed order: parse, apply draft defaults, resolve the user, validate
        /// and build the record, insert it, then create the gateway product and refresh the cache.
        /// A rejected request stops before anything is written.
        /// </summary>
        public async Task<APIResult> CreateCourse(object obj)
        {
            try
            {
                var data = ActionHelper.DeserializeSingleValue<CreateCourseModel>(obj);
                if (data == null)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("");
                }
                // Runs before the status, level and unit checks, so those checks see the model as
                // ApplyDraftDefaults leaves it.
                ApplyDraftDefaults(data);

                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("");
                }

                // Resolved before the enum validation, so a media lookup happens even for requests
                // rejected below. An absent ThumbnailId is passed as Guid.Empty.
                var thumbnailURL = await GetMediaUrl(data.ThumbnailId ?? Guid.Empty);

                if (string.IsNullOrWhiteSpace(data.Language))
                {
                    data.Language = "en";
                }
                // Lowercases and trims, replaces each run of characters outside a-z and 0-9 with
                // one hyphen, then strips hyphens at the ends. For example, "  Intro to C# 101! "
                // becomes "intro to c# 101!", then "intro-to-c-101-", then "intro-to-c-101". A
                // null Slug throws here and ends in the generic catch.
                var slug = Regex.Replace(data.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');

                string normalizedStatus, normalizedLevel, normalizedDurationUnit;
                // Each required field is null-checked inline with a throw. A missing status, level
                // or unit, and any ArgumentException from NormalizeEnum, all land in the same
                // catch and return DATA_NOT_VALID.
                try
                {
                    normalizedStatus = CourseEnums.NormalizeEnum<CourseEnums.CourseStatus>(data.CourseStatus ?? throw new ArgumentException("Status is required"));
                    normalizedLevel = CourseEnums.NormalizeEnum<CourseEnums.DifficultyLevel>(data.DifficultyLevel ?? throw new ArgumentException("Level is required"));
                    normalizedDurationUnit = CourseEnums.NormalizeEnum<CourseEnums.DurationUnit>(data.DurationUnit ?? throw new ArgumentException("DurationUnit is required"));
                }
                catch (ArgumentException ex)
                {
                    Console.WriteLine($"[Error] {ex}");
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("");
                }

                // A status that IsPublishedStatus accepts is refused before any insert, so a
                // course is never stored with such a status by this method.
                if (IsPublishedStatus(normalizedStatus))
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSE_HAS_NO_INSTRUCTOR.GetAPIResult("");
                }

                // These fields are always written. Optional text falls back to an empty string,
                // ThumbnailAlt falls back to the slug, Country goes through CountryList.Normalize,
                // and numeric and pricing values are stored as supplied.
                var courseData = new Dictionary<string, object>
                {
                    ["CourseCode"] = data.CourseCode,
                    ["Title"] = data.Title,
                    ["Slug"] = slug,
                    ["Subtitle"] = data.Subtitle ?? string.Empty,
                    ["Description"] = data.Description ?? string.Empty,
                    ["CourseStatus"] = normalizedStatus,
                    ["Provider"] = data.Provider ?? string.Empty,
                    ["DurationValue"] = data.DurationValue,
                    ["DurationUnit"] = normalizedDurationUnit,
                    ["Credits"] = data.Credits,
                    ["DifficultyLevel"] = normalizedLevel,
                    ["Language"] = data.Language ?? "en",
                    ["Discipline"] = data.Discipline ?? string.Empty,
                    ["ExamCode"] = data.ExamCode ?? string.Empty,
                    ["Price"] = data.Price,
                    ["Currency"] = data.Currency,
                    ["CreditPrice"] = data.CreditPrice,
                    ["Country"] = CountryList.Normalize(data.Country),
                    ["ThumbnailAlt"] = data.ThumbnailAlt ?? slug,
                    ["ThumbnailURL"] = thumbnailURL,
                    ["MetaTitle"] = data.MetaTitle,
                    ["TotalDurationMinutes"] = data.TotalDurationMinutes,
                    ["TotalLessons"] = data.TotalLessons,
                    ["Categories"] = data.Categories ?? string.Empty,
                    ["Skills"] = data.Skills ?? string.Empty,
                    ["Tags"] = data.Tags ?? string.Empty,
                    ["CanonicalURL"] = data.CanonicalURL ?? string.Empty
                };

                // Long-text + JSON-blob + advanced/conditional fields - add only when caller supplied a value.
                if (!string.IsNullOrWhiteSpace(data.LearningObjectives))
                {
                    courseData["LearningObjectives"] = data.LearningObjectives!;
                }
                if (!string.IsNullOrWhiteSpace(data.Prerequisites))
                {
                    courseData["Prerequisites"] = data.Prerequisites!;
                }
                if (!string.IsNullOrWhiteSpace(data.TargetAudience))
                {
                    courseData["TargetAudience"] = data.TargetAudience!;
                }
                if (data.Faqs != null)
                {
                    // Faqs are stored in the form SerializeFaqs returns rather than as the model's
                    // list.
                    courseData["Faqs"] = SerializeFaqs(data.Faqs);
                }
                // Nullable prices and flags are added only when non-null, so an omitted value
                // leaves the field absent instead of stored as null.
                if (data.DiscountPrice != null)
                {
                    courseData["DiscountPrice"] = data.DiscountPrice;
                }
                if (data.CreditDiscountPrice != null)
                {
                    courseData["CreditDiscountPrice"] = data.CreditDiscountPrice;
                }
                if (data.IsFree != null)
                {
                    courseData["IsFree"] = data.IsFree;
                }
                if (!string.IsNullOrWhiteSpace(data.WalletCode))
                {
                    courseData["WalletCode"] = data.WalletCode;
                }
                if (data.HasCertificate != null)
                {
                    courseData["HasCertificate"] = data.HasCertificate;
                }
                if (data.IsFeatured != null)
                {
                    courseData["IsFeatured"] = data.IsFeatured;
                }
                if (!string.IsNullOrWhiteSpace(data.MetaDescription))
                {
                    courseData["MetaDescription"] = data.MetaDescription!;
                }

                // A Guid.Empty CourseType or ThumbnailId is treated as no value and is not stored.
                if (data.CourseType.HasValue)
                {
                    var courseTypeGuid = data.CourseType.Value;
                    if (courseTypeGuid != Guid.Empty)
                    {
                        courseData["CourseType"] = courseTypeGuid;
                    }
                }

                if (data.ThumbnailId.HasValue)
                {
                    var thumbnailGuid = data.ThumbnailId.Value;
                    if (thumbnailGuid != Guid.Empty)
                    {
                        courseData["ThumbnailId"] = thumbnailGuid;
                    }
                }

                // The intro video and the cover image each store their id together with a URL
                // resolved through GetMediaUrl. The cover alt text falls back to the slug, like
                // the thumbnail's.
                if (data.IntroVideoId.HasValue && data.IntroVideoId.Value != Guid.Empty)
                {
                    courseData["IntroVideoId"] = data.IntroVideoId.Value;
                    courseData["IntroVideoURL"] = await GetMediaUrl(data.IntroVideoId.Value);
                }

                if (data.CoverImageId.HasValue && data.CoverImageId.Value != Guid.Empty)
                {
                    courseData["CoverImageId"] = data.CoverImageId.Value;
                    courseData["CoverImageAlt"] = data.CoverImageAlt ?? slug;
                    courseData["CoverImageURL"] = await GetMediaUrl(data.CoverImageId.Value);
                }

                // PublishedAt is stamped in UTC only when the normalized status is exactly
                // "Published".
                if (normalizedStatus == "Published")
                {
                    courseData["PublishedAt"] = DateTime.UtcNow;
                }

                if (data?.StartDate != null)
                {
                    courseData["StartDate"] = data.StartDate;
                }

                if (data?.EndDate != null)
                {
                    courseData["EndDate"] = data.EndDate;
                }

                // The record goes to the OBROVIK_APP_COURSES_COURSES collection, tagged with the
                // current user's id.
                var action = new TalteRexComponentActionRequest
                {
                    Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSES",
                        Data = courseData,
                        UserId = userId
                    }
                };

                APIResult response = await _componentContext.Actions.RunAction(action);
                // A failed insert returns the provider's result unchanged, so no gateway product
                // is created and the cache is left as it was.
                if (!response.Success)
                {
                    return response;
                }

                // Provision a gateway product so the course shows up in the payment gateway immediately.
                await CreatePaymentGatewayProductForCourse(data!, response.Data);

                // The course record is already inserted, so a failure of this refresh is logged
                // and the creation is still reported as successful.
                try
                {
                    await InvalidateCoursesListCacheAsync();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Error] {ex}");
                }

                // The success result carries the insert's Data, the same value handed to
                // CreatePaymentGatewayProductForCourse.
                return SuccessCodesExtensions.GetAPIResult(CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).COURSE_CREATED, response.Data, null, "");
            }
            catch (Exception ex)
            {
                // Any exception not handled above becomes GENERIC, with the exception message
                // appended.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to create course: {ex.Message}");
            }
        }

        // Category Management Methods
        public async Task<APIResult> CreateCourseCategory(object obj)
        {
            try
            {
                CreateCourseCategoryModel? data = ActionHelper.DeserializeSingleValue<CreateCourseCategoryModel>(obj);
                // Name and Slug are checked separately, so the DATA_NOT_VALID detail names the
                // missing field.
                if (data == null || string.IsNullOrWhiteSpace(data.Name))
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Name");
                }

                if (string.IsNullOrWhiteSpace(data.Slug))
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Slug");
                }

                // The user is resolved only after both required fields pass.
                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("");
                }

                // Uses the same slug rule as courses. A slug made only of symbols, such as "!!!",
                // passes the check above but normalizes to an empty string and is rejected.
                var slug = Regex.Replace(data.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');
                if (string.IsNullOrEmpty(slug))
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Slug");
                }

                // Missing optional values default to an empty description and icon, sort order 0
                // and active.
                var categoryData = new Dictionary<string, object>
                {
                    ["Name"] = data.Name,
                    ["Slug"] = slug,
                    ["Description"] = data?.Description ?? "",
                    ["Icon"] = data?.Icon ?? "",
                    ["SortOrder"] = data?.SortOrder ?? 0,
                    ["IsActive"] = data?.IsActive ?? true
                };

                // ParentId is written only when supplied, so a category without a parent has no
                // ParentId field.
                if (data?.ParentId != null)
                {
                    categoryData["ParentId"] = data.ParentId;
                }

                var action = new TalteRexComponentActionRequest
                {
                    Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_CATEGORIES",
                        Data = categoryData,
                        UserId = userId
                    }
                };

                var response = await _componentContext.Actions.RunAction(action);
                // Unlike CreateCourse, a failed insert is rewrapped as
                // COURSE_CATEGORY_CREATION_FAILED carrying the provider message. No cache is
                // refreshed on either outcome.
                return response.Success ? SuccessCodesExtensions.GetAPIResult(CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).COURSE_CATEGORY_CREATED, response.Data, null, "") : CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSE_CATEGORY_CREATION_FAILED.GetAPIResult(response.Message);
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to create category: {ex.Message}");
            }
        }
    }
}
