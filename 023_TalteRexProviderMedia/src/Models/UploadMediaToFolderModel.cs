/*
 * Extends UploadMediaModel with an optional target folder id and a nullable visibility string.
 */
using TalteRex.Abstractions.Providers.Media;

namespace TalteRex.Provider.Media.Models;

public class UploadMediaToFolderModel : UploadMediaModel
{
    public Guid? FolderId { get; set; }
    public string? Visibility { get; set; }
}
