/*
 * Extends GetMediaCountModel with the folder-scoping fields of IFolderScopedRequest.
 */
using TalteRex.Abstractions.Providers.Media;

namespace TalteRex.Provider.Media.Models
{
    public class GetMediaCountInFolderModel : GetMediaCountModel, IFolderScopedRequest
    {
        public Guid? FolderId { get; set; }
        public bool ScopeToFolder { get; set; }
    }
}
