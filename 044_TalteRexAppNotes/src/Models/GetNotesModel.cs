/*
 * Request shape for listing notes; SelectSettings stays null unless the caller supplies one.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Notes.Models
{
    public class GetNotesModel
    {
        public SelectSettings? SelectSettings { get; set; } = null;
    }
}
