/*
 * Generic delete request naming a single record by its nullable Id.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class DeleteByIdModel
{
    public Guid? Id { get; set; }
}
