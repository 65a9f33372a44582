/*
 * Extends GetMediaByTypesModel with folder scoping from IFolderScopedRequest, plus optional select
 * settings and filter text.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;

namespace TalteRex.Provider.Media.Models
{
    public class GetMediaByTypesInFolderModel : GetMediaByTypesModel, IFolderScopedRequest
    {
        public Guid? FolderId { get; set; }
        public bool ScopeToFolder { get; set; }
        public SelectSettings? SelectSettings { get; set; }
        public string? FilterText { get; set; }
    }
}
