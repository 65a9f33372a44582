/*
 * Names the bucket whose existence is checked and the plugin to use; Bucket starts empty.
 */
namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class BucketExistsRequestModel
    {
        public string Plugin { get; set; }
        public string Bucket { get; set; } = "";
    }
}
