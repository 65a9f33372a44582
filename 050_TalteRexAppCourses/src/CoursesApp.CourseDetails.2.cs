/*
 * Two course actions that each deserialize a loosely typed payload, reject a missing or empty Id,
 * and reach the database provider through `_componentContext.Actions.RunAction` with request
 * models naming a collection. The course lookup fetches one record by Id, then passes it through
 * `ProcessCourses` and `MapToPublishedCourses` to attach sections, lessons and assessments before
 * returning the first formatted course. The lesson update collects only the supplied fields into a
 * dictionary, checks that a referenced section exists, and sends the result as a partial update.
 * Both methods turn any exception into a generic error result instead of letting it escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Enums;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses;

public partial class CoursesApp
   : TalteRexAppBase, ICoursesApp
{
   public async Task<APIResult> GetCourseWithCompleteHierarchyById(object? obj)
   {
      try
      {
         GetCourseByIdModel? data = ActionHelper.DeserializeSingleValue<GetCourseByIdModel>(obj);

         // An empty Guid is rejected along with a null payload, so the query never searches for
         // the default Id.
         if (data == null || data.Id == Guid.Empty)
         {
            return CoursesAppErrorCodes.DATA_NOT_VALID.GetAPIResult("Id");
         }

         // A GetRecords query with page 1, page size 1 and an equality filter on Id, so at most
         // one course comes back, still wrapped in a list.
         var request = new TalteRexComponentActionRequest
         {
            Action = Actions.Provider.Database().GetRecords,
            Data = new GetRecordsModel
            {
               Collection = "OBROVIK_APP_COURSES_COURSES",
               SelectSettings = new SelectSettings
               {
                  Page = 1,
                  PageSize = 1
               },
               Parameters = new List<DatabaseQuerySearchItem>
               {
                  new DatabaseQuerySearchItem
                  {
                     Name = "Id",
                     Condition = AttributeCondition.Equals,
                     Value = data.Id
                  }
               }
            }
         };

         var result = await _componentContext.Actions.RunAction(request);

         // A failed call, or data that is not an enumerable, is returned as-is, so provider errors
         // reach the caller unchanged.
         if (!result.Success || result.Data is not IEnumerable<object> courses)
         {
            return result;
         }

         var courseList = courses.ToList();
         // An empty list means the Id matched nothing, which is reported as not found rather than
         // as success with no data.
         if (!courseList.Any())
         {
            return CoursesAppErrorCodes.COURSE_NOT_FOUND.GetAPIResult("");
         }

         // All three include flags are set so the full hierarchy is built; the processed list is
         // then passed with the string "complete" to `MapToPublishedCourses`.
         var processedCourses = await ProcessCourses(courseList, includeSections: true, includeLessons: true, includeAssessments: true);
         var formattedCourses = await MapToPublishedCourses(processedCourses, "complete");

         // `FirstOrDefault` unwraps the single course; if mapping yields no items, the success
         // result carries null.
         return CoursesAppSuccessCodes.COURSES_LOADED.GetAPIResult(formattedCourses.FirstOrDefault());
      }
      catch (Exception ex)
      {
         return GenericErrorCodes.GENERIC.GetAPIResult($"Failed to fetch course: {ex.Message}");
      }
   }

   public async Task<APIResult> UpdateLesson(object? obj)
   {
      try
      {
         UpdateLessonModel? data = ActionHelper.DeserializeSingleValue<UpdateLessonModel>(obj);

         if (data == null || data.Id == Guid.Empty)
         {
            return CoursesAppErrorCodes.DATA_NOT_VALID.GetAPIResult("Id");
         }

         // Only fields present in the request are added, so omitted fields keep their stored
         // values. For example, a request with just Title and SortOrder produces a two-entry
         // dictionary.
         var updateData = new Dictionary<string, object?>();
         if (!string.IsNullOrWhiteSpace(data.Title)) updateData["Title"] = data.Title;
         // The section is looked up before it is assigned, so a lesson is never pointed at a
         // section the provider cannot return. A failed lookup stops the whole update with
         // SECTION_NOT_FOUND.
         if (data.Section is not null && data.Section != Guid.Empty)
         {
            var sectionCheck = new TalteRexComponentActionRequest
            {
               Action = Actions.Provider.Database().GetRecordById,
               Data = new GetRecordByIdModel
               {
                  Collection = "OBROVIK_APP_COURSES_SECTIONS",
                  Id = data.Section ?? Guid.Empty
               }
            };
            var sectionResult = await _componentContext.Actions.RunAction(sectionCheck);
            if (!sectionResult.Success)
            {
               return CoursesAppErrorCodes.SECTION_NOT_FOUND.GetAPIResult("");
            }
            updateData["Section"] = data.Section;
         }
         if (!string.IsNullOrWhiteSpace(data.Description)) updateData["Description"] = data.Description;
         if (!string.IsNullOrWhiteSpace(data.LessonType))
         {
            try
            {
               // An `ArgumentException` from `NormalizeEnum` is caught and returned as
               // DATA_NOT_VALID carrying the exception message.
               updateData["LessonType"] = CourseEnums.NormalizeEnum<CourseEnums.LessonType>(data.LessonType ?? throw new ArgumentException("Lesson Type is required"));
            }
            catch (ArgumentException ex)
            {

               return CoursesAppErrorCodes.DATA_NOT_VALID.GetAPIResult($"{ex.Message}");
            }
         }
         if (!string.IsNullOrWhiteSpace(data.ContentUrl)) updateData["ContentUrl"] = data.ContentUrl;
         if (!string.IsNullOrWhiteSpace(data.ContentText)) updateData["ContentText"] = data.ContentText;
         // Value fields are copied whenever they are non-null, so false or 0 are still written.
         // Strings differ: empty or whitespace counts as not supplied.
         if (data?.DurationMinutes != null) updateData["DurationMinutes"] = data.DurationMinutes;
         if (data?.SortOrder != null) updateData["SortOrder"] = data.SortOrder;
         if (!string.IsNullOrWhiteSpace(data?.ContentStatus))
         {
            try
            {
               updateData["ContentStatus"] = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(data.ContentStatus ?? throw new ArgumentException("Content Status is required"));
            }
            catch (ArgumentException ex)
            {
               return CoursesAppErrorCodes.DATA_NOT_VALID.GetAPIResult($"{ex.Message}");
            }
         }
         if (data?.IsFree != null) updateData["IsFree"] = data.IsFree;
         if (data?.IsRequired != null) updateData["IsRequired"] = data.IsRequired;
         // AudioId follows the same rule as Section: an empty Guid is treated as absent.
         if (data?.AudioId != null && data.AudioId != Guid.Empty) updateData["AudioId"] = data.AudioId;
         if (data?.HasAudio != null) updateData["HasAudio"] = data.HasAudio;

         var request = new TalteRexComponentActionRequest
         {
            Action = Actions.Provider.Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
               Collection = "OBROVIK_APP_COURSES_LESSONS",
               Id = data?.Id ?? Guid.Empty,
               Data = updateData
            }
         };

         // The update is sent even when `updateData` is empty because no field was supplied.
         var result = await _componentContext.Actions.RunAction(request);
         // On success the provider's data is wrapped in LESSON_UPDATED; otherwise the provider
         // result is returned unchanged.
         return result.Success ? CoursesAppSuccessCodes.LESSON_UPDATED.GetAPIResult(result.Data) : result;
      }
      catch (Exception ex)
      {
         // The exception message is appended to the generic error, so callers get a result rather
         // than a thrown exception.
         return GenericErrorCodes.GENERIC.GetAPIResult($"Failed to update lesson: {ex.Message}");
      }
   }
}
