/*
 * Lists a bucket's objects; Prefix and Plugin start null, and Bucket starts empty.
 */
namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class ListObjectsRequestModel
    {
        public string Prefix { get; set; }
        public string Plugin { get; set; }
        public string Bucket { get; set; } = "";
    }
}
