/*
 * Shared folder fields that let code handle any folder-scoped query model the same way.
 */
namespace TalteRex.Provider.Media.Models
{
    public interface IFolderScopedRequest
    {
        Guid? FolderId { get; set; }
        bool ScopeToFolder { get; set; }
    }
}
