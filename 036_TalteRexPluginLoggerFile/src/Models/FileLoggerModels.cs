/*
 * Request bodies of the file logger's actions: list log files, read one file, delete one file.
 */
namespace TalteRex.Plugin.Logger.File.Models
{
    public class GetFileLogsModel
    {
        public string? FilterText { get; set; }
    }

    public class GetFileLogContentModel
    {
        public string? FileName { get; set; }
        public string? FilterText { get; set; }
    }

    public class DeleteFileLogModel
    {
        public string? FileName { get; set; }
    }
}
