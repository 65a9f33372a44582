/*
 * Request body naming a collection and the id of the record to delete.
 */
namespace TalteRex.App.Portal.Models;

public class DeleteByIdModel
{
    public string Collection { get; set; } = null!;
    public Guid   Id         { get; set; }
}
