/*
 * Carries one upload: a content stream, a path, the plugin name and the content type, all starting
 * null, plus Bucket and ObjectKey, which start empty.
 */
using System.IO;

namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class UploadObjectRequestModel
    {
        public System.IO.Stream Stream { get; set; }
        public string Path { get; set; }
        public string Plugin { get; set; }
        public string ContentType { get; set; }
        public string Bucket { get; set; } = "";
        public string ObjectKey { get; set; } = "";
    }
}
