/*
 * Carries S3 credentials with a region, and a folder upload request with a key, a folder and a
 * flag for deleting the source folder after upload.
 */
namespace TalteRex.Abstractions.Providers.S3;
public class S3Request {
    public string? AccessKeyId { get; set; }
    public string? SecretAccessKey { get; set; }
    public string? Region { get; set; }
}

public class S3UploadFolderRequest {
    public string? Key { get; set; }
    public string? Folder { get; set; }
    public bool DeleteSourceFolderAfterUpload { get; set; }
}
