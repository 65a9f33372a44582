namespace TalteRex.App.Blogs.Models
{
    /// <summary>
    /// The app's settings, stored as JSON under the key "Settings".
    /// </summary>
    public class BlogsSettings
    {
        public BlogSeo? ListingSeo { get; set; }
    }

    public class UpdateBlogsSettingsModel
    {
        public BlogSeo? ListingSeo { get; set; }
    }
}
