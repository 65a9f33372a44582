/*
 * Request data for listing folders, with an optional parent and an All flag.
 */
namespace TalteRex.Provider.Media.Models
{
    public class GetFoldersModel
    {
        public Guid? ParentId { get; set; }
        public bool All { get; set; }
    }
}
