/*
 * Writes partial course updates and enriches course records with readable lookup values, alongside
 * two read actions for course types. UpdateCourse copies only the fields a request supplies into a
 * dictionary, normalizes slug and enum strings, and resolves media Ids to URLs through the media
 * provider. It then sends a single UpdateRecordById action. ProcessCourses, used by the listing
 * actions, loads the categories, tags, skills and types collections once per call into Guid-keyed
 * maps. It uses them to add CategoriesName, TagsName, SkillsName and CourseTypeName to copies of
 * each record. The lookup loaders catch their own errors and return whatever map they built, so a
 * failed lookup just leaves names out.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Plugin.Courses.Models;
using TalteRex.Plugin.Courses.Enums;

namespace TalteRex.Plugin.Courses
{
    public partial class CoursesPlugin : TalteRexPluginBase
    {
        /// <summary>
        /// Only keys placed in courseData are sent. A field that is null or blank is left out of
        /// the update data, and so is a numeric field that is zero or negative.
        /// </summary>
        public async Task<APIResult> UpdateCourse(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<UpdateCourseModel>(obj);
                // An Id of Guid.Empty is treated as missing.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return CoursesPluginErrorCodeExtension.CoursesPlugin(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                var courseData = new Dictionary<string, object>();

                if (requestData == null)
                    return CoursesPluginErrorCodeExtension.CoursesPlugin(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");

                if (!string.IsNullOrWhiteSpace(requestData.Title)) courseData["Title"] = requestData.Title;
                if (!string.IsNullOrWhiteSpace(requestData.CourseCode)) courseData["CourseCode"] = requestData.CourseCode;
                // The slug is lowercased and trimmed, then each run of characters outside a-z and
                // 0-9 is replaced with one hyphen. Example: "  C# for Beginners! " becomes "c# for
                // beginners!", then "c-for-beginners-", and after trimming hyphens
                // "c-for-beginners". Letters outside ASCII, such as "é", also count as separators.
                if (!string.IsNullOrWhiteSpace(requestData.Slug))
                {
                    // replace spaces and special characters with hyphens
                    var slug = Regex.Replace(requestData.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-");

                    // Optional cleanup: remove leading/trailing hyphens
                    slug = slug.Trim('-');
                    // A slug made only of separators, such as "!!!" or "ééé", ends up empty and is
                    // rejected instead of being stored as an empty string.
                    if (slug.Length == 0) return CoursesPluginErrorCodeExtension.CoursesPlugin(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Slug");

                    courseData["Slug"] = slug;
                }

                if (!string.IsNullOrWhiteSpace(requestData.Country))
                {
                    courseData["Country"] = requestData.Country;
                }

                if (!string.IsNullOrWhiteSpace(requestData.Subtitle))
                {
                    courseData["Subtitle"] = requestData.Subtitle;
                }

                if (!string.IsNullOrWhiteSpace(requestData.Description))
                {
                    courseData["Description"] = requestData.Description;
                }
                
                // Guid.Empty is treated like a missing course type.
                if (requestData.CourseType != null && requestData.CourseType != Guid.Empty) courseData["CourseType"] = requestData.CourseType.Value;
                // The status, duration unit and level strings are passed through
                // CourseEnums.NormalizeEnum for their own enum type before they are stored.
                if (!string.IsNullOrWhiteSpace(requestData.CourseStatus)) courseData["CourseStatus"] = CourseEnums.NormalizeEnum<CourseEnums.CourseStatus>(requestData.CourseStatus);
                if (!string.IsNullOrWhiteSpace(requestData.Provider)) courseData["Provider"] = requestData.Provider;
                if (requestData.DurationValue != null && requestData.DurationValue > 0) courseData["DurationValue"] = requestData.DurationValue;
                if (!string.IsNullOrWhiteSpace(requestData.DurationUnit)) courseData["DurationUnit"] = CourseEnums.NormalizeEnum<CourseEnums.DurationUnit>(requestData.DurationUnit);
                if (requestData.Credits != null && requestData.Credits > 0) courseData["Credits"] = requestData.Credits;
                // The request's Level is saved under the key DifficultyLevel, not Level.
                if (!string.IsNullOrWhiteSpace(requestData.Level)) courseData["DifficultyLevel"] = CourseEnums.NormalizeEnum<CourseEnums.DifficultyLevel>(requestData.Level);
                if (!string.IsNullOrWhiteSpace(requestData.Language)) courseData["Language"] = requestData.Language;
                if (!string.IsNullOrWhiteSpace(requestData.Discipline)) courseData["Discipline"] = requestData.Discipline;
                if (!string.IsNullOrWhiteSpace(requestData.ExamCode)) courseData["ExamCode"] = requestData.ExamCode;
                // Price must be positive to be written. DiscountPrice and IsFree are written
                // whenever present, so 0 and false are accepted for them.
                if (requestData.Price != null && requestData.Price > 0) courseData["Price"] = requestData.Price;
                if (!string.IsNullOrWhiteSpace(requestData.Currency)) courseData["Currency"] = requestData.Currency;
                if (requestData.DiscountPrice != null) courseData["DiscountPrice"] = requestData.DiscountPrice;
                if (requestData.IsFree != null) courseData["IsFree"] = requestData.IsFree;
                // Each media Id is stored together with a URL from GetMediaUrl; when that lookup
                // fails, the URL is stored as an empty string rather than omitted. Alt text falls
                // back to Title and then to empty, but only when ThumbnailAlt is null, not when it
                // is blank.
                if (requestData.ThumbnailId != null && requestData.ThumbnailId != Guid.Empty)
                {
                    courseData["ThumbnailId"] = requestData.ThumbnailId;
                    var thumbnailUrl = await GetMediaUrl(requestData.ThumbnailId ?? Guid.Empty);
                    courseData["ThumbnailURL"] = thumbnailUrl;
                    courseData["ThumbnailAlt"] = requestData.ThumbnailAlt ?? requestData.Title ?? string.Empty;
                }
                if (requestData.CoverImageId != null && requestData.CoverImageId != Guid.Empty)
                {
                    courseData["CoverImageId"] = requestData.CoverImageId;
                    courseData["CoverImageAlt"] = requestData.CoverImageAlt ?? requestData.Title ?? string.Empty;
                    var coverUrl = await GetMediaUrl(requestData.CoverImageId ?? Guid.Empty);
                    courseData["CoverImageURL"] = coverUrl;
                }
                // The intro video gets only an Id and a URL, with no alt text.
                if (requestData.IntroVideoId != null && requestData.IntroVideoId != Guid.Empty)
                {
                    courseData["IntroVideoId"] = requestData.IntroVideoId;
                    
                    var introUrl = await GetMediaUrl(requestData.IntroVideoId ?? Guid.Empty);
                    courseData["IntroVideoURL"] = introUrl;
                }
                if (requestData.PublishedAt != null) courseData["PublishedAt"] = requestData.PublishedAt;
                if (requestData.StartDate != null) courseData["StartDate"] = requestData.StartDate;
                if (requestData.EndDate != null) courseData["EndDate"] = requestData.EndDate;
                // Categories, Skills and Tags are stored as raw strings; ProcessCourses later
                // reads them as comma-separated Guid lists.
                if (!string.IsNullOrWhiteSpace(requestData.Categories)) courseData["Categories"] = requestData.Categories;
                if (!string.IsNullOrWhiteSpace(requestData.Skills)) courseData["Skills"] = requestData.Skills;
                if (!string.IsNullOrWhiteSpace(requestData.Tags))
                {
                    courseData["Tags"] = requestData.Tags;
                }
                if (!string.IsNullOrWhiteSpace(requestData.MetaTitle))
                {
                    courseData["MetaTitle"] = requestData.MetaTitle;
                }
                if (!string.IsNullOrWhiteSpace(requestData.MetaDescription))
                {
                    courseData["MetaDescription"] = requestData.MetaDescription;
                }
                if (!string.IsNullOrWhiteSpace(requestData.CanonicalURL))
                {
                    courseData["CanonicalURL"] = requestData.CanonicalURL;
                }
                if (!string.IsNullOrWhiteSpace(requestData.LearningObjectives))
                {
                    // Add is used here instead of the indexer; these keys are set nowhere above,
                    // so no duplicate-key exception can occur.
                    courseData.Add("LearningObjectives", requestData.LearningObjectives);
                }
                if (!string.IsNullOrWhiteSpace(requestData.Prerequisites))
                {
                    courseData.Add("Prerequisites", requestData.Prerequisites);
                }
                if (!string.IsNullOrWhiteSpace(requestData.TargetAudience))
                {
                    courseData.Add("TargetAudience", requestData.TargetAudience);
                }

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                        Id = requestData.Id,
                        Data = courseData
                    }
                };
                var result = await _componentContext.Actions.RunAction(actionRequest);
                // On success, the provider's Data is re-wrapped as COURSE_UPDATED; on failure, the
                // provider's result is returned as is.
                return result.Success ? CoursesPluginSuccessCodeExtension.CoursesPlugin(SuccessCodes.Get()).COURSE_UPDATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to update course: " + e.Message);
            }
            
        }

        /// <summary>
        /// Returns a shallow copy of each dictionary record with name fields added; the original
        /// dictionaries are not modified. Records that are not Dictionary&lt;string, object&gt; are
        /// skipped, so the output can be shorter than the input.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> ProcessCourses(
            IEnumerable<object> records,
            bool includeCategories = true,
            bool includeTags = true,
            bool includeSkills = true)
        {
            var processed = new List<Dictionary<string, object>>();

            // Preload lookup lists
            var categoryMap = new Dictionary<Guid, string>();
            var tagMap = new Dictionary<Guid, string>();
            var skillMap = new Dictionary<Guid, string>();
            var typesMap = new Dictionary<Guid, string>();

            // Each lookup is loaded at most once per call and only when its flag is set, which
            // avoids a collection read per record. Types are always loaded.
            if (includeCategories)
                categoryMap = await GetAllCourseCategories();

            if (includeTags)
                tagMap = await GetAllCourseTags();

            if (includeSkills)
                skillMap = await GetAllCourseSkills();

            typesMap = await GetAllCourseTypes();
            string catsStr;
            string tagsStr;
            string skillsStr;
            Guid courseTypeGuid;
            foreach (var recordObj in records)
            {
                if (recordObj is not Dictionary<string, object> original) continue;

                var course = new Dictionary<string, object>(original);

                // Categories
                if (includeCategories && original.TryGetValue("Categories", out var catsObj) &&
                    (catsStr = catsObj as string) != null)
                {
                    // Splits the stored Id list on commas, trims each piece and keeps only Guids
                    // present in the map. Example: with categoryMap holding g1 → "design", "g1,
                    // g2,,bad" becomes "design". The empty piece is removed by the split, "bad"
                    // fails to parse, and g2 is unknown. The category map holds slugs, so
                    // CategoriesName is a ", "-joined list of slugs.
                    var names = catsStr
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => Guid.TryParse(s.Trim(), out var g) ? g : Guid.Empty)
                        .Where(g => g != Guid.Empty && categoryMap.ContainsKey(g))
                        .Select(g => categoryMap[g])
                        .ToList();

                    // When no Id resolves, CategoriesName is not added at all, so consumers must
                    // allow for the key being absent.
                    if (names.Any()) course["CategoriesName"] = string.Join(", ", names);
                }

                // Tags
                if (includeTags && original.TryGetValue("Tags", out var tagsObj) &&
                    (tagsStr = tagsObj as string) != null)
                {
                    // Tags are resolved the same way; tagMap also holds slugs.
                    var names = tagsStr
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => Guid.TryParse(s.Trim(), out var g) ? g : Guid.Empty)
                        .Where(g => g != Guid.Empty && tagMap.ContainsKey(g))
                        .Select(g => tagMap[g])
                        .ToList();

                    if (names.Any()) course["TagsName"] = string.Join(", ", names);
                }

                // Skills
                if (includeSkills && original.TryGetValue("Skills", out var skillsObj) &&
                    (skillsStr = skillsObj as string) != null)
                {
                    // Skills resolve to the Name field of the skills collection rather than a
                    // slug.
                    var names = skillsStr
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => Guid.TryParse(s.Trim(), out var g) ? g : Guid.Empty)
                        .Where(g => g != Guid.Empty && skillMap.ContainsKey(g))
                        .Select(g => skillMap[g])
                        .ToList();

                    if (names.Any()) course["SkillsName"] = string.Join(", ", names);
                }

                // Course type
                if (original.TryGetValue("CourseType", out var courseTypeObj))
                {
                    var courseTypeId = Guid.Empty;
                    if (courseTypeObj is string courseTypeIdStr)
                    {
                        // A failed parse sets courseTypeId to Guid.Empty, which the check below
                        // treats as no type.
                        Guid.TryParse(courseTypeIdStr, out courseTypeId);
                    }
                    else if (courseTypeObj is Guid && (courseTypeGuid = (Guid)courseTypeObj) != Guid.Empty)
                    {
                        courseTypeId = courseTypeGuid;
                    }

                    if (courseTypeId != Guid.Empty && typesMap.ContainsKey(courseTypeId))
                    {
                        course["CourseTypeName"] = typesMap[courseTypeId];
                    }
                }

                processed.Add(course);
            }

            return processed;
        }

        /// <summary>
        /// Builds an Id → Slug map of every category. Entries are skipped when the Id is not stored
        /// as a Guid (for example a Guid held as a string) or the Slug is not a string. A later
        /// record with the same Id overwrites the earlier one.
        /// </summary>
        private async Task<Dictionary<Guid, string>> GetAllCourseCategories()
        {
            var map = new Dictionary<Guid, string>();
            try
            {
                var loadRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_CATEGORIES"
                    }
                };

                var result = await _componentContext.Actions.RunAction(loadRequest);
                if (result.Success && result.Data is IEnumerable<object> records)
                {
                    string slug;
                    foreach (var rec in records.OfType<Dictionary<string, object>>())
                    {
                        if (rec.TryGetValue("Id", out var idObj) &&
                            rec.TryGetValue("Slug", out var slugObj) &&
                            idObj is Guid id &&
                            (slug = slugObj as string) != null)
                        {
                            map[id] = slug;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console. The method still returns the map built
                // so far, possibly empty, so callers never see the failure.
                Console.WriteLine("Error fetching course categories: " + ex.Message);
            }

            return map;
        }

        /// <summary>
        /// Builds an Id → Slug map of tags, with the same skipping and error rules as the category
        /// loader.
        /// </summary>
        private async Task<Dictionary<Guid, string>> GetAllCourseTags()
        {
            var map = new Dictionary<Guid, string>();
            try
            {
                var loadRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_TAGS"
                    }
                };

                var result = await _componentContext.Actions.RunAction(loadRequest);
                if (result.Success && result.Data is IEnumerable<object> records)
                {
                    string slug;
                    foreach (var rec in records.OfType<Dictionary<string, object>>())
                    {
                        if (rec.TryGetValue("Id", out var idObj) &&
                            rec.TryGetValue("Slug", out var slugObj) &&
                            idObj is Guid id &&
                            (slug = slugObj as string) != null)
                        {
                            map[id] = slug;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching course tags: " + ex.Message);
            }

            return map;
        }

        /// <summary>
        /// Builds an Id → Name map of skills, with the same skipping and error rules as the loaders
        /// above.
        /// </summary>
        private async Task<Dictionary<Guid, string>> GetAllCourseSkills()
        {
            var map = new Dictionary<Guid, string>();
            try
            {
                var loadRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_SKILLS"
                    }
                };

                var result = await _componentContext.Actions.RunAction(loadRequest);
                if (result.Success && result.Data is IEnumerable<object> records)
                {
                    string name;
                    foreach (var rec in records.OfType<Dictionary<string, object>>())
                    {
                        if (rec.TryGetValue("Id", out var idObj) &&
                            rec.TryGetValue("Name", out var nameObj) &&
                            idObj is Guid id &&
                            (name = nameObj as string) != null)
                        {
                            map[id] = name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching course skills: " + ex.Message);
            }

            return map;
        }

        /// <summary>
        /// Builds an Id → Name map of course types, which ProcessCourses uses for CourseTypeName.
        /// </summary>
        private async Task<Dictionary<Guid, string>> GetAllCourseTypes()
        {
            var map = new Dictionary<Guid, string>();
            try
            {
                var loadRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_TYPES"
                    }
                };

                var result = await _componentContext.Actions.RunAction(loadRequest);

                if (result.Success && result.Data is IEnumerable<object> records)
                {
                    string name;
                    foreach (var rec in records.OfType<Dictionary<string, object>>())
                    {
                        if (rec.TryGetValue("Id", out var idObj) &&
                            rec.TryGetValue("Name", out var nameObj) &&
                            idObj is Guid id &&
                            (name = nameObj as string) != null)
                        {
                            map[id] = name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching course levels: " + ex.Message);
            }

            return map;
        }

        /// <summary>
        /// Resolves a media Id to its URL through the media provider. It returns an empty string
        /// for Guid.Empty without making a call, and also when the action fails or its Data is not
        /// a string. Exceptions from the action are not caught here; in UpdateCourse they reach its
        /// catch block.
        /// </summary>
        private async Task<string> GetMediaUrl(Guid id)
        {
            if (id == Guid.Empty)
                return string.Empty;

            var mediaAction = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Media().GetMediaUrlById,
                Data = new GetMediaUrlByIdModel { Id = id }
            };
            var mediaResult = await _componentContext.Actions.RunAction(mediaAction);
            return mediaResult.Success && mediaResult.Data is string url ? url : string.Empty;
        }

        /// <summary>
        /// Lists course types through GetFilteredRecords, by explicit parameters, free text or
        /// plain paging. Missing Page and PageSize become -1, missing GroupBy and OrderBy become
        /// empty strings, and OrderDescendingBy stays null.
        /// </summary>
        public async Task<APIResult> GetCourseTypes(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetCourseTypesModel>(obj);
                var selectSettings = new SelectSettings
                {
                    Page = requestData?.Page ?? -1,
                    PageSize = requestData?.PageSize ?? -1,
                    GroupBy = requestData?.GroupBy ?? "",
                    OrderBy = requestData?.OrderBy ?? "",
                    OrderDescendingBy = requestData?.OrderDescendingBy
                };
                var filterText = requestData?.FilterText ?? "";
                return await GetFilteredRecords("OBROVIK_PLUGIN_COURSES_TYPES", selectSettings, filterText, requestData?.Parameters);
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to fetch course types: " + e.Message);
            }
        }

        public async Task<APIResult> GetCourseTypeById(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetCourseTypeByIdModel>(obj);
                // Guid.Empty is rejected as an Id before any database call.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return CoursesPluginErrorCodeExtension.CoursesPlugin(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_TYPES",
                        Id = requestData.Id
                    }
                };
                // The provider's result is returned unwrapped, with no plugin success code.
                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to fetch course type: " + e.Message);
            }
        }
    }
}
