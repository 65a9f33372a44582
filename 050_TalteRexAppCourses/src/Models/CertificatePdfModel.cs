/*
 * Holds a certificate file as Base64 text with a file name and, by default, a PDF content type.
 */
namespace TalteRex.App.Courses.Models
{
    public class CertificatePdfModel
    {
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = "application/pdf";
        public string Base64 { get; set; } = string.Empty;
    }
}
