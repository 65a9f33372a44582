/*
 * Names the bucket to create and the plugin to use; Bucket starts empty.
 */
namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class CreateBucketRequestModel
    {
        public string Plugin { get; set; }
        public string Bucket { get; set; } = "";
    }
}
