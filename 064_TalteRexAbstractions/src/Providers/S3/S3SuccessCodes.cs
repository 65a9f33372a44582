/*
 * Lists the S3 provider's success codes, each with Code and Message set to the same string and
 * with Type S3. The S3 extension on SuccessCodes returns a new S3SuccessCodes on every call
 * without using its receiver.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.S3;
public class S3SuccessCodes {
    public readonly SuccessCode FILE_UPLOADED = new SuccessCode {
        Code = "FILE_UPLOADED",
        Message = "FILE_UPLOADED",
        Type = "S3"
    };

    public readonly SuccessCode LIST_LOADED_SUCCESSFULLY = new SuccessCode {
        Code = "LIST_LOADED_SUCCESSFULLY",
        Message = "LIST_LOADED_SUCCESSFULLY",
        Type = "S3"
    };

    public readonly SuccessCode FOLDER_UPLOADED = new SuccessCode {
        Code = "FOLDER_UPLOADED",
        Message = "FOLDER_UPLOADED",
        Type = "S3"
    };

    public readonly SuccessCode FILE_DELETED = new SuccessCode {
        Code = "FILE_DELETED",
        Message = "FILE_DELETED",
        Type = "S3"
    };
}

public static class S3SuccessCodesExtentions {
    public static S3SuccessCodes S3(this SuccessCodes ec){
        return new S3SuccessCodes();
    }
}
