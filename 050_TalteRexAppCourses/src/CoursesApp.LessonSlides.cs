/*
 * Handles lesson slide requests on the OBROVIK_APP_COURSES_LESSON_SLIDES collection. Each public
 * method deserialises its argument into a request model, rejects an empty identifier or an empty
 * id list with DATA_NOT_VALID, and sends one database provider action through
 * _componentContext.Actions.RunAction. The fetch methods and DeleteLessonSlidesByLessonId return
 * the provider's result unchanged. UpdateLessonSlide and DeleteLessonSlides map it to LESSON_SLIDE
 * success or failure codes. UpdateLessonSlide builds a partial update and first confirms that any
 * referenced lesson or lesson resource exists. An exception in any method is returned as a GENERIC
 * error that carries its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp
    {
        /// <summary>
        /// Get a single lesson slide by its ID
        /// </summary>
        public async Task<APIResult> GetLessonSlideById(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonSlideByIdModel>(obj);
                // Guid.Empty is treated as no id, so the provider is never asked for the empty
                // Guid.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_SLIDES",
                        Id = requestData.Id
                    }
                };
                // The provider result passes through as is, so a success here says nothing about
                // whether the slide was found.
                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lesson slide: " + exception.Message);
            }
        }

        /// <summary>
        /// Get all lesson slides for a lesson
        /// </summary>
        public async Task<APIResult> GetLessonSlidesByLessonId(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonSlidesByLessonIdModel>(obj);
                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonId");
                }

                // All slides linked to the lesson are requested with no paging or ordering, so
                // they come back in whatever order the provider uses.
                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_SLIDES",
                        Parameters = new List<DatabaseQuerySearchItem>()
                        {
                            new()
                            {
                                // Matches on the same Lesson field that UpdateLessonSlide writes
                                // the lesson id into.
                                Name = "Lesson",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.LessonId
                            }
                        }
                    }
                };

                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lesson slides: " + exception.Message);
            }
        }

        /// <summary>
        /// Delete all lesson slides for a lesson
        /// </summary>
        public async Task<APIResult> DeleteLessonSlidesByLessonId(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<DeleteLessonSlidesByLessonIdModel>(obj);
                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonId");
                }

                // Removes every slide whose Lesson field matches, without first checking that the
                // lesson exists. A lesson id that has no slides still reaches the provider.
                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_SLIDES",
                        Parameters = new List<DatabaseQuerySearchItem>()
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

                // The result is returned unwrapped, unlike DeleteLessonSlides, which maps it to
                // LESSON_SLIDE_DELETED or LESSON_SLIDE_DELETION_FAILED.
                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete lesson slides: " + exception.Message);
            }
        }

        /// <summary>
        /// Update a lesson slide
        /// </summary>
        public async Task<APIResult> UpdateLessonSlide(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<UpdateLessonSlideModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                // Only the fields supplied in the request go into this dictionary. With none
                // supplied, it stays empty and the update is still sent.
                Dictionary<string, object?> slideData = new();

                // Lesson is nullable, and both null and Guid.Empty mean no change, so this method
                // cannot clear a slide's lesson.
                if (requestData.Lesson.HasValue && requestData.Lesson.Value != Guid.Empty)
                {
                    // Validate lesson exists
                    TalteRexComponentActionRequest checkLessonRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel()
                        {
                            Collection = "OBROVIK_APP_COURSES_LESSONS",
                            Id = requestData.Lesson.Value
                        }
                    };
                    APIResult lessonCheckResult = await _componentContext.Actions.RunAction(checkLessonRequest);
                    // The lesson counts as found only when the lookup succeeds and returns a
                    // Dictionary<string, object>, and the method returns before the resource is
                    // checked or anything is written.
                    if (!lessonCheckResult.Success || lessonCheckResult.Data is not Dictionary<string, object>)
                    {
                        return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                    }
                    slideData["Lesson"] = requestData.Lesson;
                }

                // This is checked after the lesson, so when both ids are bad only Lesson is
                // reported and the resource lookup never runs. As with Lesson, null or Guid.Empty
                // leaves the field unchanged.
                if (requestData.LessonResource.HasValue && requestData.LessonResource.Value != Guid.Empty)
                {
                    // Validate lesson resource exists
                    TalteRexComponentActionRequest checkResourceRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel()
                        {
                            Collection = "OBROVIK_APP_COURSES_LESSON_RESOURCES",
                            Id = requestData.LessonResource.Value
                        }
                    };
                    APIResult resourceCheckResult = await _componentContext.Actions.RunAction(checkResourceRequest);
                    if (!resourceCheckResult.Success || resourceCheckResult.Data is not Dictionary<string, object>)
                    {
                        return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonResource");
                    }
                    slideData["LessonResource"] = requestData.LessonResource;
                }

                // Any value is written, including 0 or a negative number. Only null leaves Order
                // out of the update.
                if (requestData.Order.HasValue)
                {
                    slideData["Order"] = requestData.Order;
                }

                // An empty string is sent and replaces the stored text. Only null leaves HtmlText
                // out of the update.
                if (requestData.HtmlText != null)
                {
                    slideData["HtmlText"] = requestData.HtmlText;
                }

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_SLIDES",
                        Id = requestData.Id,
                        Data = slideData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(actionRequest);
                // On success the provider's data is returned under LESSON_SLIDE_UPDATED. Otherwise
                // the provider's message is carried into LESSON_SLIDE_UPDATION_FAILED.
                if (result.Success)
                {
                    return SuccessCodes.Get().CoursesApp().LESSON_SLIDE_UPDATED.GetAPIResult(result.Data);
                }
                else
                {
                    return ErrorCodes.Get().CoursesApp().LESSON_SLIDE_UPDATION_FAILED.GetAPIResult(result.Message);
                }
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update lesson slide: " + exception.Message);
            }
        }

        /// <summary>
        /// Delete lesson slides
        /// </summary>
        public async Task<APIResult> DeleteLessonSlides(object obj)
        {
            try
            {
                // A null request or a null Ids list both become an empty list, which is rejected
                // below, so the provider is never sent an empty delete.
                List<Guid> ids = ActionHelper.DeserializeSingleValue<DeleteLessonSlidesModel>(obj)?.Ids ?? new List<Guid>();
                if (!ids.Any())
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
                }

                // Ids are passed exactly as given, so duplicates or ids that match no slide are
                // left for the provider to handle.
                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_SLIDES",
                        Ids = ids
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(actionRequest);
                if (result.Success)
                {
                    // The success result carries no data, unlike UpdateLessonSlide, which returns
                    // the provider's data.
                    return SuccessCodes.Get().CoursesApp().LESSON_SLIDE_DELETED.GetAPIResult();
                }
                else
                {
                    // The provider's failure message is kept so the caller can see why the
                    // deletion was refused.
                    return ErrorCodes.Get().CoursesApp().LESSON_SLIDE_DELETION_FAILED.GetAPIResult(result.Message);
                }
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete lesson slides: " + exception.Message);
            }
        }
    }
}
