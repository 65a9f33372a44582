/*
 * Reads, updates and deletes lesson slides, reads lesson quizzes, and deletes course reviews. Each
 * handler follows the same request-to-provider path: deserialize with the DeserializeSingleValue
 * extension, validate, build a TalteRexComponentActionRequest, and run it through
 * _componentContext.Actions.RunAction. Paged listing of slides and quizzes is handed to
 * GetFilteredRecords with a SelectSettings built from the request. Lookups by id or by lesson, and
 * the condition-based slide delete, return the provider's result unchanged. The id-based deletes
 * and the slide update turn success into a plugin success code, and any exception becomes a
 * generic error that includes its message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Courses.Models;

namespace TalteRex.Plugin.Courses;

public partial class CoursesPlugin : TalteRexPluginBase
{
    /// <summary>
    /// Removes course reviews by id from OBROVIK_PLUGIN_COURSES_COURSE_REVIEWS. On success it
    /// returns COURSE_REVIEWS_DELETED. On failure it returns the provider's own result rather than
    /// a plugin error code, unlike DeleteLessonSlides.
    /// </summary>
    public async Task<APIResult> DeleteCourseReviews(object obj)
{
    try
    {
        var requestData = obj.DeserializeSingleValue<DeleteCourseReviewsModel>();
        
        // A null request and a request without Ids both become an empty list. Both end in
        // DATA_NOT_VALID with no delete request sent.
        var ids = requestData?.Ids ?? new List<Guid>();
        if (!ids.Any())
        {
            return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");
        }
        
        var actionRequest = new TalteRexComponentActionRequest()
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
            Data = new DeleteRecordsByIdsModel
            {
                Collection = "OBROVIK_PLUGIN_COURSES_COURSE_REVIEWS",
                Ids = ids
            }
        };

        var result = await _componentContext.Actions.RunAction(actionRequest);
        return result.Success 
            ? SuccessCodes.Get().CoursesPlugin().COURSE_REVIEWS_DELETED.GetAPIResult() 
            : result;
    }
    catch (Exception e)
    {
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to delete reviews: {e.Message}");
    }
}
    /// <summary>
    /// Lists slides through GetFilteredRecords. When the request or a field is missing, Page and
    /// PageSize are passed as -1, and GroupBy, OrderBy and FilterText as empty strings.
    /// OrderDescendingBy and Parameters are passed through even when they are null.
    /// </summary>
    public async Task<APIResult> GetLessonSlides(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<GetLessonSlidesModel>();
            var selectSettings = new SelectSettings
            {
                Page = requestData?.Page ?? -1,
                PageSize = requestData?.PageSize ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            return await GetFilteredRecords(
                "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES", 
                selectSettings, 
                requestData?.FilterText ?? "", 
                requestData?.Parameters
            );
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch lesson slides: {e.Message}");
        }
    }

    /// <summary>
    /// Fetches one slide by id. Apart from rejecting an empty Id, whatever the provider returns
    /// goes back as-is.
    /// </summary>
    public async Task<APIResult> GetLessonSlideById(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<GetLessonSlideByIdModel>();
            
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }
            
            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel 
                { 
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES",
                    Id = requestData.Id
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch lesson slide: {e.Message}");
        }
    }

    /// <summary>
    /// Returns every slide whose Lesson field equals LessonId. No paging or ordering is set here,
    /// unlike GetLessonSlides.
    /// </summary>
    public async Task<APIResult> GetLessonSlidesByLessonId(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<GetLessonSlidesByLessonIdModel>();
            
            if (requestData == null || requestData.LessonId == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("LessonId");
            }
            
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Lesson",
                            Condition = AttributeCondition.Equal,
                            Value = requestData.LessonId
                        }
                    }
                }
            };

            return await _componentContext.Actions.RunAction(request);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch lesson slides: {e.Message}");
        }
    }

    /// <summary>
    /// Deletes all slides of one lesson with a condition on the Lesson field. An empty LessonId is
    /// rejected first, so no delete runs with Guid.Empty as the condition value.
    /// </summary>
    public async Task<APIResult> DeleteLessonSlidesByLessonId(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<DeleteLessonSlidesByLessonIdModel>();
            
            if (requestData == null || requestData.LessonId == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("LessonId");
            }
            
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Lesson",
                            Condition = AttributeCondition.Equal,
                            Value = requestData.LessonId
                        }
                    }
                }
            };

            return await _componentContext.Actions.RunAction(request);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to delete lesson slides: {e.Message}");
        }
    }

    /// <summary>
    /// Performs a partial update where only Id is required. Lesson and LessonResource are written
    /// only when they are neither null nor Guid.Empty. Order and HtmlText are written whenever they
    /// are non-null, so an empty HtmlText string is still sent. For example, a request with Id and
    /// Order 3 sends a one-key dictionary holding "Order".
    /// </summary>
    public async Task<APIResult> UpdateLessonSlide(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<UpdateLessonSlideModel>();
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }
            
            var slideData = new Dictionary<string, object>();
            
            // Lesson validation
            if (requestData.Lesson != null && requestData.Lesson != Guid.Empty)
            {
                // Validate that the lesson exists
                var checkLessonRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
                        Id = requestData?.Lesson ?? Guid.Empty
                    }
                };
                
                // The lesson is checked before the resource, and both checks finish before the
                // update request is built. A failure in either stops the handler before this
                // method writes anything.
                var lessonsResult = await _componentContext.Actions.RunAction(checkLessonRequest);
                if (!lessonsResult.Success || lessonsResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
                }
                
                // Lesson is a nullable Guid here; boxing a non-null nullable puts a plain Guid
                // into slideData.
                slideData["Lesson"] = requestData.Lesson;
            }
            
            // LessonResource validation
            if (requestData.LessonResource != null && requestData.LessonResource != Guid.Empty)
            {
                // Validate that the resource exists
                var checkResourceRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSON_RESOURCES",
                        Id = requestData.LessonResource.Value
                    }
                };
                
                // The resource must exist in OBROVIK_PLUGIN_COURSES_LESSON_RESOURCES, judged by
                // the same rule as the lesson: a successful lookup whose Data is a
                // Dictionary<string, object>.
                var resourceResult = await _componentContext.Actions.RunAction(checkResourceRequest);
                if (!resourceResult.Success || resourceResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("LessonResource");
                }
                
                slideData["LessonResource"] = requestData.LessonResource;
            }
            
            if (requestData.Order != null)
            {
                slideData["Order"] = requestData.Order;
            }
            
            if (requestData.HtmlText != null)
            {
                slideData["HtmlText"] = requestData.HtmlText;
            }
            
            // When only Id was supplied, slideData is empty and the update request is still sent.
            var actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel()
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES",
                    Id = requestData.Id,
                    Data = slideData
                }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest);
            // Success returns LESSON_SLIDE_UPDATED carrying the provider's Data. Failure returns
            // LESSON_SLIDE_UPDATION_FAILED carrying the provider's message.
            return result.Success 
                ? SuccessCodes.Get().CoursesPlugin().LESSON_SLIDE_UPDATED.GetAPIResult(result.Data) 
                : ErrorCodes.Get().CoursesPlugin().LESSON_SLIDE_UPDATION_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to update lesson slide: {e.Message}");
        }
    }

    public async Task<APIResult> DeleteLessonSlides(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<DeleteLessonSlidesModel>();
            
            // A null request and a request without Ids both become an empty list and are rejected
            // before the provider is called. A failed delete is reported with
            // LESSON_SLIDE_DELETION_FAILED and the provider's message.
            var ids = requestData?.Ids ?? new List<Guid>();
            if (!ids.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");
            }
            
            var actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES",
                    Ids = ids
                }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest);
            return result.Success 
                ? SuccessCodes.Get().CoursesPlugin().LESSON_SLIDE_DELETED.GetAPIResult() 
                : ErrorCodes.Get().CoursesPlugin().LESSON_SLIDE_DELETION_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to delete lesson slides: {e.Message}");
        }
    }

    /// <summary>
    /// Mirrors GetLessonSlides over OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES, with the same defaults:
    /// -1 for missing Page and PageSize, and empty strings for GroupBy, OrderBy and FilterText.
    /// </summary>
    public async Task<APIResult> GetLessonQuizzes(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<GetLessonQuizzesModel>();
            var selectSettings = new SelectSettings
            {
                Page = requestData?.Page ?? -1,
                PageSize = requestData?.PageSize ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            return await GetFilteredRecords(
                "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                selectSettings,
                requestData?.FilterText ?? "",
                requestData?.Parameters
            );
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch lesson quizzes: {e.Message}");
        }
    }

    /// <summary>
    /// Returns the stored quiz record as the provider gives it. Nothing is removed here, so
    /// QuizAnswers is included, unlike in GetLessonQuizQuestions.
    /// </summary>
    public async Task<APIResult> GetLessonQuizById(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<GetLessonQuizByIdModel>();
            
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                    Id = requestData.Id
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch quiz: {e.Message}");
        }
    }

    /// <summary>
    /// Returns every quiz whose Lesson equals LessonId, unchanged and with QuizAnswers.
    /// GetLessonQuizQuestions uses the same filter but removes the answers.
    /// </summary>
    public async Task<APIResult> GetLessonQuizzesByLessonId(object obj)
    {
        try
        {
            var requestData = obj.DeserializeSingleValue<GetLessonQuizzesByLessonIdModel>();

            if (requestData == null || requestData.LessonId == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("LessonId");
            }

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new()
                        {
                            Name = "Lesson",
                            Condition = AttributeCondition.Equal,
                            Value = requestData.LessonId
                        }
                    }
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch quiz: {e.Message}");
        }
    }   
}
