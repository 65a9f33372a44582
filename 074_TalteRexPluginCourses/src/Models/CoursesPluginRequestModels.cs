using System;
using System.Collections.Generic;

namespace TalteRex.Plugin.Courses.Models
{
    /// <summary>Paging and the response shape ("complete" by default) of a published-course list.</summary>
    public class GetPublishedCoursesModel
    {
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public string? OrderBy { get; set; }
        public string? OrderDescendingBy { get; set; }
        public string? SearchText { get; set; }
        public string? ResponseType { get; set; }
        // Filters of the published list, by category slug, type name and tag slug.
        public string? Category { get; set; }
        public string? Type { get; set; }
        public string? Tag { get; set; }
    }

    /// <summary>Category is the category's slug.</summary>
    public class GetCoursesByCategoryModel : GetPublishedCoursesModel { }
    /// <summary>Tags are tag slugs.</summary>
    public class GetCoursesByTagsModel : GetPublishedCoursesModel { public List<string>? Tags { get; set; } }
    public class GetCoursesByCountry : GetPublishedCoursesModel { public string? Country { get; set; } }
    /// <summary>CourseType is the type's name.</summary>
    public class GetCoursesByCourseTypeModel : GetPublishedCoursesModel { public string? CourseType { get; set; } }

    /// <summary>A published course by its id or, when no id is given, by its slug.</summary>
    public class GetPublishedCourseByIdModel
    {
        public Guid Id { get; set; }
        public string? Slug { get; set; }
        public string? ResponseType { get; set; }
    }

    public class GetWishlistCoursesModel : GetPublishedCoursesModel { public string? GroupBy { get; set; } }

    public class UpdateCourseTypeModel
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    public class UpdateCourseTagModel
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Slug { get; set; }
    }

    /// <summary>The ids of the records to delete, for the Delete* actions that have no model of their own.</summary>
    public class DeleteRecordsByIdModel
    {
        public List<Guid> Ids { get; set; } = new();
    }

    public class DeleteLessonSlidesModel : DeleteRecordsByIdModel { }
    public class DeleteLessonQuizzesModel : DeleteRecordsByIdModel { }
    public class DeleteLessonsModel : DeleteRecordsByIdModel { }
    public class DeleteLessonResourcesModel : DeleteRecordsByIdModel { }
    public class DeleteUserEnrollmentsModel : DeleteRecordsByIdModel { }
    public class DeleteUserLessonProgressModel : DeleteRecordsByIdModel { }
    public class RemoveCoursesFromWishlistsModel : DeleteRecordsByIdModel { }
}
