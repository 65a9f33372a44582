/*
 * Carries only the plugin name, because listing buckets needs no bucket.
 */
namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class ListBucketsRequestModel
    {
        public string Plugin { get; set; }
    }
}
