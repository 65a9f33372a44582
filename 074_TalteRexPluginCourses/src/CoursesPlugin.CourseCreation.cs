/*
 * Creates a course record from an untyped request. It deserializes the request into
 * CreateCourseModel and checks required fields one at a time, returning on the first failure. It
 * then resolves the current user and media URLs, normalizes the slug and enum fields, and inserts
 * one record into the courses collection. Optional values are added only when supplied, so an
 * absent field leaves no key rather than an empty value. Any exception becomes a generic error
 * carrying its message.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Courses.Enums;
using TalteRex.Plugin.Courses.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Courses
{
    public partial class CoursesPlugin : TalteRexPluginBase
    {
        public async Task<APIResult> CreateCourse(object? obj)
        {
            try
            {
                // Deserialize
                var requestData = ActionHelper.DeserializeSingleValue<CreateCourseModel>(obj);
                // A request that fails to deserialize gets DATA_NOT_VALID with no field name.
                if (requestData == null)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult();
                }


                // Checks run in a fixed order and stop at the first failure, so a request missing
                // both Title and Slug reports only Title; whitespace-only strings count as
                // missing.
                if (string.IsNullOrWhiteSpace(requestData.Title)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Title");
                if (string.IsNullOrWhiteSpace(requestData.CourseCode)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("CourseCode");
                if (string.IsNullOrWhiteSpace(requestData.Country)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Country");
                // An empty CourseStatus is not an error; it defaults to "draft" before
                // normalization.
                if (string.IsNullOrWhiteSpace(requestData.CourseStatus)) requestData.CourseStatus = "draft";
                if (string.IsNullOrWhiteSpace(requestData.Slug)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");

                // Get user ID
                var userId = await GetCurrentUserId();
                // The user is resolved before the CourseType, MetaTitle and media checks, so with
                // no signed-in user those errors are never reached.
                if (userId == Guid.Empty) return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();

                if (requestData.CourseType == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("CourseType");


                // MetaTitle and ThumbnailId are required; an empty ThumbnailId is rejected before
                // any media lookup.
                if (string.IsNullOrWhiteSpace(requestData.MetaTitle)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("MetaTitle");
                // Validate ThumbnailId
                if (requestData.ThumbnailId == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("ThumbnailId");

                string thumbnailURL = "";

                // Resolve thumbnail URL
                if (requestData.ThumbnailId != Guid.Empty)
                {
                    // The thumbnail URL is looked up by media id through GetMediaUrl and stored
                    // alongside the id.
                    thumbnailURL = await GetMediaUrl(requestData.ThumbnailId);
                }


                if (string.IsNullOrWhiteSpace(requestData.Currency)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Currency");

             

                if (string.IsNullOrWhiteSpace(requestData.DifficultyLevel)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("DifficultyLevel");
                // DifficultyLevel and DurationUnit must be present here, and normalization below
                // then checks them again.
                if (string.IsNullOrWhiteSpace(requestData.DurationUnit)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("DurationUnit");
                if (string.IsNullOrWhiteSpace(requestData.CourseStatus)) requestData.CourseStatus = "draft";

                // Language defaults to "en" rather than failing.
                if (string.IsNullOrWhiteSpace(requestData.Language)) requestData.Language = "en";


                if (string.IsNullOrWhiteSpace(requestData.CanonicalURL)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("CanonicalURL");


                // Sanitize the slug (remove any symbols / trailing dash)
                string finalSlug = Regex.Replace(requestData.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');
                // The slug is lowercased and trimmed, each run of characters outside a-z and 0-9
                // becomes one hyphen, and end hyphens are removed; for example, "Data Science
                // 101!" gives "data-science-101", while "---" gives an empty slug that is rejected
                // here.
                if (string.IsNullOrWhiteSpace(finalSlug)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");

                    // Normalize enums using CourseEnums.NormalizeEnum
                string normalizedStatus;
                string normalizedLevel;
                string normalizedDurationUnit;

                // All three enum fields are normalized inside one try. The throw expressions turn
                // a null into ArgumentException, and any ArgumentException, including one from
                // NormalizeEnum, is returned as DATA_NOT_VALID with its message. Status is
                // normalized first, so its error is the one reported when several fields fail.
                try
                {
                    normalizedStatus = CourseEnums.NormalizeEnum<CourseEnums.CourseStatus>(requestData.CourseStatus ?? throw new ArgumentException("Status is required"));
                    normalizedLevel = CourseEnums.NormalizeEnum<CourseEnums.DifficultyLevel>(requestData.DifficultyLevel ?? throw new ArgumentException("Level is required"));
                    normalizedDurationUnit = CourseEnums.NormalizeEnum<CourseEnums.DurationUnit>(requestData.DurationUnit ?? throw new ArgumentException("DurationUnit is required"));
                }
                catch (ArgumentException ex)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult(ex.Message);
                }

                // Required and defaulted values go in unconditionally. ThumbnailAlt falls back to
                // the sanitized slug, and optional strings such as Subtitle, Categories and Tags
                // are stored as empty strings when null.
                var courseData = new Dictionary<string, object>
                {
                    // Basic Info
                    { "CourseCode", requestData.CourseCode },
                    { "Title", requestData.Title },
                    { "Slug", finalSlug },
                    { "Subtitle", requestData.Subtitle ?? string.Empty },
                    { "Description", requestData.Description ?? string.Empty },
                    
                    // Classification
                    { "CourseType", requestData.CourseType },
                    { "CourseStatus", normalizedStatus },
                    { "Provider", requestData.Provider ?? string.Empty },
                    
                    // Duration & Credits
                    { "DurationValue", requestData.DurationValue },
                    { "DurationUnit", normalizedDurationUnit },
                    { "Credits", requestData.Credits },
                    
                    // Pricing & Levels
                    { "DifficultyLevel", normalizedLevel },
                    { "Language", requestData.Language ?? "en" },
                    { "Discipline", requestData.Discipline ?? string.Empty },
                    { "ExamCode", requestData.ExamCode ?? string.Empty },
                    { "Price", requestData.Price },
                    { "Currency", requestData.Currency },
                    { "Country", requestData.Country },
                    
                    // Media
                    { "ThumbnailId", requestData.ThumbnailId },
                    { "ThumbnailAlt", requestData.ThumbnailAlt ?? finalSlug },
				    { "ThumbnailURL", thumbnailURL },
                    
                  
                    // SEO
                    { "MetaTitle", requestData.MetaTitle },
                    
                    // Stats
                    { "TotalDurationMinutes", requestData.TotalDurationMinutes },
                    { "TotalLessons", requestData.TotalLessons },
                    
                    // Metadata
                    { "Categories", requestData.Categories ?? string.Empty },
                    { "Skills", requestData.Skills ?? string.Empty },
                    { "Tags", requestData.Tags ?? string.Empty },

                     { "CanonicalURL", requestData.CanonicalURL }
                };

                // Optional string fields — only insert if non-empty
                if (!string.IsNullOrWhiteSpace(requestData.LearningObjectives))
                    courseData.Add("LearningObjectives", requestData.LearningObjectives);
                if (!string.IsNullOrWhiteSpace(requestData.Prerequisites))
                    courseData.Add("Prerequisites", requestData.Prerequisites);
                if (!string.IsNullOrWhiteSpace(requestData.TargetAudience))
                    courseData.Add("TargetAudience", requestData.TargetAudience);
                // DiscountPrice and IsFree are nullable and are added only when they carry a
                // value, so an explicit 0 or false is still stored.
                if (requestData.DiscountPrice.HasValue)
                    courseData.Add("DiscountPrice", requestData.DiscountPrice);
                if (requestData.IsFree.HasValue)
                    courseData.Add("IsFree", requestData.IsFree);
                if (!string.IsNullOrWhiteSpace(requestData.MetaDescription))
                    courseData.Add("MetaDescription", requestData.MetaDescription);

                // Optional media GUID fields — only upsert when caller provided a GUID
                if (requestData.IntroVideoId.HasValue)
                {
                    // Only HasValue is tested here, so any supplied intro video id is stored and
                    // its URL resolved through GetMediaUrl.
                    courseData.Add("IntroVideoId", requestData.IntroVideoId);
                    courseData["IntroVideoURL"] = await GetMediaUrl(requestData.IntroVideoId.Value);
                }
                // The cover image needs a non-empty id; its alt text falls back to the sanitized
                // slug and its URL comes from GetMediaUrl.
                if (requestData.CoverImageId.HasValue && requestData.CoverImageId != Guid.Empty)
                {
                    courseData.Add("CoverImageId", requestData.CoverImageId);
                    courseData.Add("CoverImageAlt", requestData.CoverImageAlt ?? finalSlug);
                    courseData["CoverImageURL"] = await GetMediaUrl(requestData.CoverImageId.Value);
                }

                // Optional timestamps
                if (normalizedStatus == "Published")
                    courseData.Add("PublishedAt", DateTime.UtcNow);
                // PublishedAt, set just above, is stamped with the current UTC time only when the
                // normalized status equals "Published" exactly; StartDate and EndDate are copied
                // only when given.
                if (requestData?.StartDate.HasValue == true)
                    courseData.Add("StartDate", requestData.StartDate);
                if (requestData?.EndDate.HasValue == true)
                    courseData.Add("EndDate", requestData.EndDate);


                // Execute database insert
                var insertResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                            Data = courseData,
                            UserId = userId
                        }
                    }
                );

                // A successful insert returns its data under COURSE_CREATED; a failed one is
                // returned unchanged, so the database's own error reaches the caller.
                return insertResult.Success
                    ? SuccessCodes.Get().CoursesPlugin().COURSE_CREATED.GetAPIResult(insertResult.Data)
                    : insertResult;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create course: {ex.Message}");
            }
        }
    }
}
