/*
 * Identifies one object to delete by bucket and object key; both start empty, and Plugin starts
 * null.
 */
namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class DeleteObjectRequestModel
    {
        public string Plugin { get; set; }
        public string Bucket { get; set; } = "";
        public string ObjectKey { get; set; } = "";
    }
}
