/*
 * Holds the action name string for running the scheduled-publish job.
 */
namespace TalteRex.App.Blogs
{
    public class BlogsAppActions
    {
        public string RunPublishScheduledJob = "OBROVIK_APP_BLOGS_RUN_PUBLISH_SCHEDULED_JOB";
    }
}
