/*
 * Each install or uninstall phase is a separate call carrying a phase value. Schema and Data
 * phases walk the collection list and run one database provider action per collection. Each loop
 * returns at the first failed action, so collections handled before it keep what was already done.
 * Phases without a case of their own return a success code and do nothing. Any exception becomes a
 * GENERIC result carrying the exception message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Constants;
using TalteRex.App.Courses.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Courses;

/// <summary>
/// The component side of the courses app: how the host builds it, its code, and the install
/// phases that create its collections from the definition files shipped beside the assembly.
/// </summary>
public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    private readonly IHttpContextAccessor? _contextAccessor;

    /// <summary>
    /// The collections in install order: lookups first, then courses and their content, then the
    /// learner records that point at them. Uninstall runs the list backwards.
    /// </summary>
    private static readonly string[] Collections =
    {
        CoursesAppConstants.Categories,
        CoursesAppConstants.Tags,
        CoursesAppConstants.Skills,
        CoursesAppConstants.Types,
        CoursesAppConstants.Courses,
        CoursesAppConstants.Instructors,
        CoursesAppConstants.CourseInstructors,
        CoursesAppConstants.Sections,
        CoursesAppConstants.Lessons,
        CoursesAppConstants.LessonResources,
        CoursesAppConstants.LessonSlides,
        CoursesAppConstants.LessonQuizzes,
        CoursesAppConstants.UserEnrollments,
        CoursesAppConstants.UserLessonProgress,
        CoursesAppConstants.CourseReviews,
        CoursesAppConstants.Certificates,
        CoursesAppConstants.CoursesWishlists,
    };

    public CoursesApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<CoursesApp> logger)
    {
        // A null context stops construction with InvalidOperationException; the accessor and
        // logger are stored without checks.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in CoursesApp");
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// This code also initializes the PDF environment in GetCertificatePdf and identifies the app
    /// when collection information is deleted at uninstall.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_APP_COURSES";
    }

    /// <summary>
    /// Only sets Status; no collections or files are touched.
    /// </summary>
    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            switch (phase)
            {
                case OBROVIKInstallationPhase.PreInstall:
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();

                case OBROVIKInstallationPhase.Schema:
                    foreach (string collection in Collections)
                    {
                        // The definition file, named after the collection plus ".json", is read
                        // through the context given to the constructor, while the action runs
                        // through the context passed to this call.
                        APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection + ".json"),
                            },
                        }, null);
                        // No rollback follows a failure, so a retry starts again from the first
                        // collection.
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();

                case OBROVIKInstallationPhase.Data:
                    // Reads the same definition files again, so each file must still be present
                    // for this phase.
                    foreach (string collection in Collections)
                    {
                        APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection + ".json"),
                            },
                        }, null);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();

                // Any other phase returns COMPONENT_INSTALLED without running an action.
                default:
                    return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("App install failed: " + ex.Message);
        }
    }

    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            switch (phase)
            {
                case OBROVIKUnInstallationPhase.PreUninstall:
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();

                case OBROVIKUnInstallationPhase.Data:
                    // Collection information is removed by app code and collection name, so this
                    // phase reads no definition files.
                    foreach (string collection in Collections.Reverse())
                    {
                        APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel { Code = GetCode(), CollectionName = collection },
                        }, null);
                        // Stops at the first failure; information for later-installed collections
                        // that were already handled stays removed.
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();

                case OBROVIKUnInstallationPhase.Schema:
                    // Drops each collection by name, again from last to first, and ends at the
                    // first failure.
                    foreach (string collection in Collections.Reverse())
                    {
                        APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel { Collection = collection },
                        }, null);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();

                default:
                    // Any other phase returns COMPONENT_UNINSTALLED without running an action.
                    return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("App uninstall failed: " + ex.Message);
        }
    }
}
