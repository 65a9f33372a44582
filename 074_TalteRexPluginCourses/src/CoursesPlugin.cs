/*
 * Runs a courses plugin. It creates and removes the plugin's database collections in install and
 * uninstall phases, steps through published package versions to apply per-version update steps,
 * and serves course lookups by slug, by id or as a page. Every database operation is a
 * TalteRexComponentActionRequest sent through Actions.RunAction on a component context. Each
 * multi-step loop returns the first failing APIResult unchanged. Install and UnInstall share one
 * set of collections, with UnInstall walking them in reverse. The query methods pass the records
 * they fetch to ProcessCourses and then wrap the result in a success code.
 */
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;
using TalteRex.Plugin.Courses.Models;
using System.Collections.Generic;
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Courses
{
    public partial class CoursesPlugin : TalteRexPluginBase
    {
        private readonly IHttpContextAccessor? _contextAccessor;
        /// <summary>
        /// The constructor requires this to be non-null. Install, the definition-file reads and the
        /// three query methods all go through it, while UnInstall and InstallUpdate use the context
        /// passed to them as an argument.
        /// </summary>
        private readonly IComponentContext _componentContext;
        private readonly ITalteRexContext _workspaceContext;
        /// <summary>
        /// Used only on the version-update paths, to record version lookups that fail.
        /// </summary>
        private readonly ILogger<CoursesPlugin> _logger;

        // Implementation of the base class GetCode method
        public override string GetCode()
        {
            // UnInstall also sends this code as the Code on each DeleteCollectionInformation
            // request during its Data phase.
            return "OBROVIK_PLUGIN_COURSES";
        }

        public override string GetProvider()
        {
            return "";
        }

        // Implementation of the base class Load method
        public override void Load()
        {
            // Loading only stores the loaded success result in the base Status; nothing else is
            // set up here.
            base.Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override async Task<APIResult> Install(
            OBROVIKInstallationPhase phase,
            IComponentContext componentContext,
            Dictionary<string, object>? user = null
        )
        {
            try
            {
                // The order of this list sets the order in which collections are created and
                // registered. UnInstall lists the same names in reverse, so the last collection
                // created is the first one removed.
                List<string> definitionFilesName = new List<string>
                {
                    "OBROVIK_PLUGIN_COURSES_CATEGORIES.json",
                    "OBROVIK_PLUGIN_COURSES_TAGS.json",
                    "OBROVIK_PLUGIN_COURSES_SKILLS.json",
                    "OBROVIK_PLUGIN_COURSES_TYPES.json",
                    "OBROVIK_PLUGIN_COURSES_COURSES.json",
                    "OBROVIK_PLUGIN_COURSES_INSTRUCTORS.json",
                    "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS.json",
                    "OBROVIK_PLUGIN_COURSES_SECTIONS.json",
                    "OBROVIK_PLUGIN_COURSES_LESSONS.json",
                    "OBROVIK_PLUGIN_COURSES_LESSON_RESOURCES.json",
                    "OBROVIK_PLUGIN_COURSES_USER_ENROLLMENTS.json",
                    "OBROVIK_PLUGIN_COURSES_USER_LESSON_PROGRESS.json",
                    "OBROVIK_PLUGIN_COURSES_COURSE_REVIEWS.json",
                    "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES.json",
                    "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES.json",
                    "OBROVIK_PLUGIN_COURSES_WISHLISTS.json",
                };
                string code = GetCode();

                // Handle installation in multiple phases
                switch (phase)
                {
                    // PreInstall does no work and reports success.
                    case OBROVIKInstallationPhase.PreInstall:
                        // Pre Phase
                        return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();

                    case OBROVIKInstallationPhase.Schema:
                        // Each file's JSON is read from installation storage and sent as a
                        // collection definition. A failure stops the loop, so collections earlier
                        // in the list stay created and later ones are never attempted.
                        foreach (string fileName in definitionFilesName)
                        {
                            // Create request object for creating collection
                            TalteRexComponentActionRequest request = new()
                            {
                                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                                Data = new CreateCollectionUsingDefinitionFileObjectModel()
                                {
                                    CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName),
                                },
                            };

                            // Execute the action
                            APIResult result = await _componentContext.Actions.RunAction(request);

                            if (!result.Success)
                            {
                                return result;
                            }
                        }

                        // Schema Phase
                        return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();

                    // Reads the same definition files again and registers each collection's
                    // information. Like the Schema phase, it returns the result of the first
                    // action that fails.
                    case OBROVIKInstallationPhase.Data:
                        foreach (string fileName in definitionFilesName)
                        {
                            // Create request object for inserting collection information
                            TalteRexComponentActionRequest request = new()
                            {
                                Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                                Data = new InsertCollectionInformationModel()
                                {
                                    CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName),
                                },
                            };

                            // Execute the action
                            APIResult result = await _componentContext.Actions.RunAction(request);

                            if (!result.Success)
                            {
                                return result;
                            }
                        }

                        // Data Phase
                        return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();

                    // PostInstall, and any phase value not listed above, reports the component as
                    // installed without doing any work.
                    case OBROVIKInstallationPhase.PostInstall:
                    default:
                        // Installation Phase
                        return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                // Any thrown exception, such as one from reading a definition file, is turned into
                // a generic error result carrying the exception message instead of propagating.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // These names match the install definition files without the .json suffix, in
                // reverse install order.
                List<string> collections = new List<string>
                {
                    "OBROVIK_PLUGIN_COURSES_WISHLISTS",
                    "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                    "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES",
                    "OBROVIK_PLUGIN_COURSES_COURSE_REVIEWS",
                    "OBROVIK_PLUGIN_COURSES_USER_LESSON_PROGRESS",
                    "OBROVIK_PLUGIN_COURSES_USER_ENROLLMENTS",
                    "OBROVIK_PLUGIN_COURSES_LESSON_RESOURCES",
                    "OBROVIK_PLUGIN_COURSES_LESSONS",
                    "OBROVIK_PLUGIN_COURSES_SECTIONS",
                    "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS",
                    "OBROVIK_PLUGIN_COURSES_INSTRUCTORS",
                    "OBROVIK_PLUGIN_COURSES_COURSES",
                    "OBROVIK_PLUGIN_COURSES_TYPES",
                    "OBROVIK_PLUGIN_COURSES_SKILLS",
                    "OBROVIK_PLUGIN_COURSES_TAGS",
                    "OBROVIK_PLUGIN_COURSES_CATEGORIES",
                };
                string code = GetCode();

                // Handle uninstallation in multiple phases
                switch (phase)
                {
                    // PreUninstall does no work and reports success.
                    case OBROVIKUnInstallationPhase.PreUninstall:
                        return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();

                    case OBROVIKUnInstallationPhase.Data:
                        // Removes each collection's registered information, keyed by plugin code
                        // and collection name. The first failure is returned, and the collections
                        // after it keep their information.
                        foreach (string collection in collections)
                        {
                            // Create request object for deleting collection information
                            TalteRexComponentActionRequest request = new()
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                                Data = new DeleteCollectionInformationModel() { Code = code, CollectionName = collection },
                            };

                            // Execute the action
                            APIResult result = await componentContext.Actions.RunAction(request);

                            if (!result.Success)
                            {
                                return result;
                            }
                        }
                        // Data Phase
                        return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                    case OBROVIKUnInstallationPhase.Schema:
                        // Drops each collection in the same reverse order. A failure part-way
                        // leaves the collections before it dropped and the rest in place.
                        foreach (string collection in collections)
                        {
                            // Create request object for deleting collection
                            TalteRexComponentActionRequest request = new()
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollection,
                                Data = new DeleteCollectionModel() { Collection = collection },
                            };

                            // Execute the action
                            APIResult result = await componentContext.Actions.RunAction(request);

                            if (!result.Success)
                            {
                                return result;
                            }
                        }

                        // Schema Phase
                        return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                    case OBROVIKUnInstallationPhase.PostUninstall:
                    default:
                        // Uninstallation Phase
                        return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates an HttpClient for this single call and disposes it on return. Fetches the
        /// dev-channel version list for this plugin and deserializes it with case-insensitive
        /// property names.
        /// </summary>
        private static async Task<List<PackageVersion>> GetVersionsAPI()
        {
            using var client = new HttpClient();

            var response = await client.GetAsync(
                "https://registry.example/api/packages/vendor/OBROVIK_PLUGIN_COURSES/versions?channel=dev"
            );

            // Throws HttpRequestException on a non-success status. InstallUpdate has no catch, so
            // that exception reaches its caller.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();

            var result = JsonSerializer.Deserialize<PackageVersionsResponse>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            );

            // A JSON null body or a missing Data property yields an empty list rather than null.
            return result?.Data ?? new List<PackageVersion>();
        }

        public override async Task<APIResult> InstallUpdate(
            IComponentContext componentContext,
            string? currentVersion = null,
            string? targetVersion = null
        )
        {
            List<PackageVersion> versions = await GetVersionsAPI();

            // Sorting by parsed Version puts 0.0.10 after 0.0.9, whereas a string sort would put
            // it right after 0.0.1. A version string that Version.Parse cannot read throws here.
            versions = versions.OrderBy(v => Version.Parse(v.Version)).ToList();

            // Example with versions 0.0.1 to 0.0.9: currentVersion 0.0.3 is found at index 2 and
            // advanced to 3, so updating starts at 0.0.4. A null currentVersion starts at index 0
            // and runs every version.
            var startVersionIndex = currentVersion == null ? 0 : versions.FindIndex(v => v.Version == currentVersion);
            // The index is advanced only when the current version was found, so -1 survives as the
            // not-found marker.
            if (currentVersion != null && startVersionIndex != -1)
            {
                startVersionIndex++;
            }
            // A null targetVersion means the newest version, which is the last index after
            // sorting. With an empty list this is -1, and the check below reports it as
            // VERSION_NOT_FOUND.
            var endVersionIndex = targetVersion == null ? versions.Count - 1 : versions.FindIndex(v => v.Version == targetVersion);

            if (startVersionIndex == -1 || endVersionIndex == -1)
            {
                _logger.LogInformation(
                    "COURSES: Current version: {CurrentVersion}, Target version: {TargetVersion}",
                    currentVersion,
                    targetVersion
                );
                return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult();
            }

            // This happens when currentVersion is already the newest. With nine versions and
            // current 0.0.9, start becomes 9 while end is 8.
            if (startVersionIndex > endVersionIndex)
            {
                return SuccessCodes.Get().Core().ALREADY_ON_TARGET_VERSION.GetAPIResult();
            }

            // Steps run one version at a time in ascending order, including the target itself. The
            // first failing step returns its result, leaving the earlier versions applied.
            for (var i = startVersionIndex; i <= endVersionIndex; i++)
            {
                APIResult result = await RunInstallUpdateScript(componentContext, versions[i].Version);
                if (!result.Success)
                {
                    return result;
                }
            }

            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
        {
            // Versions 0.0.1 through 0.0.9 need no update work and just report success. Any other
            // version, such as 0.0.10, returns VERSION_NOT_FOUND, which stops InstallUpdate at
            // that version.
            switch (version)
            {
                case "0.0.1":
                case "0.0.2":
                case "0.0.3":
                case "0.0.4":
                case "0.0.5":
                case "0.0.6":
                case "0.0.7":
                case "0.0.8":
                case "0.0.9":
                    return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult(); // Return success for no update needed

                default:
                    _logger.LogInformation("COURSES: No update script found for version {Version}", version);
                    return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult(); // No update script found for this version
            }
        }

        public CoursesPlugin(
            IComponentContext componentContext,
            IHttpContextAccessor? contextAccessor,
            ITalteRexContext workspaceContext,
            ILogger<CoursesPlugin> logger
        )
        {
            // A null component context fails construction at once. The other dependencies are
            // stored as given, without null checks.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in CoursesPlugin");
            _contextAccessor = contextAccessor;
            _workspaceContext = workspaceContext;
            _logger = logger;
        }

        public async Task<APIResult> GetCourseBySlug(object? obj)
        {
            try
            {
                // A null obj and a missing Slug both leave the value null or blank, which the
                // check below rejects.
                GetCourseBySlugModel? requestData = ActionHelper.DeserializeSingleValue<GetCourseBySlugModel>(obj);

                if (string.IsNullOrWhiteSpace(requestData?.Slug))
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");
                }

                // Normalizes the slug, so "  Intro-Course " is looked up as "intro-course".
                // ToLower uses the current culture.
                string slug = requestData.Slug.Trim().ToLower();

                var conditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        // This is the only search condition: an exact match against the normalized
                        // value, so the stored Slug must equal it as written.
                        Name = "Slug",
                        Condition = AttributeCondition.Equal,
                        Value = slug,
                    },
                };

                TalteRexComponentActionRequest getRecordsActionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                        Parameters = conditions,
                    },
                };

                APIResult originalResult = await _componentContext.Actions.RunAction(
                    getRecordsActionRequest,
                    null
                );

                // A failed lookup, or a successful one whose Data is not a sequence, is returned
                // unchanged rather than mapped to a plugin error.
                if (!originalResult.Success || originalResult.Data is not IEnumerable<object> records)
                {
                    return originalResult;
                }

                // An empty sequence still reaches this point, so a slug with no match returns
                // COURSE_LOADED holding the processed empty input.
                var processed = await ProcessCourses(records);

                return SuccessCodes.Get().CoursesPlugin().COURSE_LOADED.GetAPIResult(data: processed);
            }
            catch (TalteRexException e)
            {
                // Platform exceptions keep their own error result; all other exceptions fall to
                // the generic error below.
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch course by slug: " + e.Message);
            }
        }

        public async Task<APIResult> GetCourses(object? obj)
        {
            try
            {
                GetCoursesModel? requestData = ActionHelper.DeserializeSingleValue<GetCoursesModel>(obj);
                // A missing request or missing paging value passes -1, and null sort or grouping
                // fields become empty strings. None of these values is validated before it goes
                // into SelectSettings.
                int pageSize = requestData?.PageSize ?? -1;
                int page = requestData?.Page ?? -1;

                SelectSettings selectSettings = new SelectSettings {
                    PageSize = pageSize,
                    Page = page,
                    GroupBy = requestData?.GroupBy ?? "",
                    OrderBy = requestData?.OrderBy ?? "",
                    OrderDescendingBy = requestData?.OrderDescendingBy ?? "",
                };

                // No search parameters are set, so this asks for all courses, shaped only by the
                // paging, grouping and ordering settings.
                TalteRexComponentActionRequest coursesRequest = new ()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                        SelectSettings = selectSettings,
                    },
                };

                APIResult courseResult = await _componentContext.Actions.RunAction(coursesRequest, null);
                if (!courseResult.Success || courseResult.Data is not IEnumerable<object> courseRecords)
                {
                    return courseResult;
                }

                var processedCourses = await ProcessCourses(courseRecords);

                return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(data: processedCourses);
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch courses: " + e.Message);
            }
        }

        public async Task<APIResult> GetCourseById(object? obj)
        {
            try
            {
                GetCourseByIdModel? requestData = ActionHelper.DeserializeSingleValue<GetCourseByIdModel>(obj);

                // A missing request or an empty Guid is rejected before any database call.
                Guid courseId = requestData?.Id ?? Guid.Empty;

                if (requestData == null || courseId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
                }

                TalteRexComponentActionRequest dbRequest = new ()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                        Id = courseId,
                    },
                };

                APIResult dbResult = await _componentContext.Actions.RunAction(dbRequest, null);

                // A failed lookup, or a record that is not a string-keyed dictionary, is reported
                // as COURSE_NOT_FOUND, and the original error details are dropped.
                if (!dbResult.Success || dbResult.Data is not Dictionary<string, object?> courseRecord)
                {
                    return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult();
                }

                // The single record is wrapped in a list so it can go through the same
                // ProcessCourses step as the list queries. Only the first processed entry is
                // returned, and an empty result counts as not found.
                var processedCourses = await ProcessCourses(new List<object> { courseRecord });
                if (processedCourses.Count == 0)
                {
                    return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult();
                }

                return SuccessCodes.Get().CoursesPlugin().COURSE_LOADED.GetAPIResult(data: processedCourses[0]);
            }

            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch course: " + ex.Message);
            }
        }
    }
}
