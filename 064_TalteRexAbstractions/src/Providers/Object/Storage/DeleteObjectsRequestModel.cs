/*
 * Targets a group of objects by bucket and key prefix; both start empty, and Plugin starts null.
 */
namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class DeleteObjectsRequestModel
    {
        public string Plugin { get; set; }
        public string Bucket { get; set; } = "";
        public string Prefix { get; set; } = "";
    }
}
