/*
 * Holds a folder id and an IsFavorite flag, which defaults to false.
 */
namespace TalteRex.Provider.Media.Models;

public class SetFolderFavoriteModel
{
    public Guid Id { get; set; }
    public bool IsFavorite { get; set; }
}
