/*
 * Names the bucket to delete and the plugin to use; Bucket starts empty.
 */
namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class DeleteBucketRequestModel
    {
        public string Plugin { get; set; }
        public string Bucket { get; set; } = "";
    }
}
