using System;
using System.Collections.Generic;

namespace TalteRex.App.Courses.Models
{
    /// <summary>Slug is normalised like a course slug; a category without a parent has no ParentId.</summary>
    public class CreateCourseCategoryModel
    {
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
        public string? Description { get; set; }
        public Guid? ParentId { get; set; }
        public int? SortOrder { get; set; }
        public string? Icon { get; set; }
        public bool? IsActive { get; set; }
    }

    public class CreateCourseTagModel
    {
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
    }

    /// <summary>Ordering of the published catalogue; the list itself is not paged.</summary>
    public class GetPublishedCoursesModel
    {
        public string? OrderBy { get; set; }
        public string? OrderDescendingBy { get; set; }
    }

    /// <summary>Paging and the response shape ("complete" by default) of a published-course list.</summary>
    public class GetPublishedListModel
    {
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public string? OrderBy { get; set; }
        public string? OrderDescendingBy { get; set; }
        public string? ResponseType { get; set; }
    }

    /// <summary>Category is the category's slug.</summary>
    public class GetCoursesByCategoryModel : GetPublishedListModel { public string? Category { get; set; } }
    /// <summary>Tags are tag slugs; a course matches when it carries any of them.</summary>
    public class GetCoursesByTagsModel : GetPublishedListModel { public List<string>? Tags { get; set; } }
    public class GetCoursesByCountryModel : GetPublishedListModel { public string? Country { get; set; } }
    /// <summary>CourseType is the type's name (or id).</summary>
    public class GetCoursesByCourseTypeModel : GetPublishedListModel { public string? CourseType { get; set; } }

    public class GetWishlistCoursesModel
    {
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public string? GroupBy { get; set; }
        public string? OrderBy { get; set; }
        public string? OrderDescendingBy { get; set; }
        public string? SearchText { get; set; }
    }

    /// <summary>The ids of the records to delete, for every Delete* action.</summary>
    public class DeleteRecordsByIdModel
    {
        public List<Guid> Ids { get; set; } = new();
    }

    public class DeleteCourseCategoriesModel : DeleteRecordsByIdModel { }
    public class DeleteCourseTagsModel : DeleteRecordsByIdModel { }
    public class DeleteCourseSkillsModel : DeleteRecordsByIdModel { }
    public class DeleteCourseTypesModel : DeleteRecordsByIdModel { }
    public class DeleteCoursesModel : DeleteRecordsByIdModel { }
    public class DeleteInstructorsModel : DeleteRecordsByIdModel { }
    public class DeleteSectionsModel : DeleteRecordsByIdModel { }
    public class DeleteLessonsModel : DeleteRecordsByIdModel { }
    public class DeleteLessonResourcesModel : DeleteRecordsByIdModel { }
    public class DeleteLessonSlidesModel : DeleteRecordsByIdModel { }
    public class DeleteLessonQuizzesModel : DeleteRecordsByIdModel { }
    public class DeleteUserEnrollmentsModel : DeleteRecordsByIdModel { }
    public class DeleteUserLessonProgressModel : DeleteRecordsByIdModel { }
    public class DeleteCourseReviewsModel : DeleteRecordsByIdModel { }
    public class DeleteCertificatesModel : DeleteRecordsByIdModel { }

    // Column names of the learner collections, read with nameof() by the ownership checks.
    public class UserEnrollments { public Guid User { get; set; } }
    public class UserLessonProgress { public Guid User { get; set; } public Guid Course { get; set; } }
    public class WishLists { public Guid CreatedBy { get; set; } }
    public class Certificates { public Guid User { get; set; } }
}
