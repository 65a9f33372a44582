/*
 * Asks for a presigned URL to one object. Bucket and ObjectKey start empty, and Expiry defaults to
 * 900 unless the caller sets it.
 */
namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class GetPresignedUrlRequestModel
    {
        public string Plugin { get; set; }
        public string Bucket { get; set; } = "";
        public string ObjectKey { get; set; } = "";
        public int Expiry { get; set; } = 900;
    }
}
