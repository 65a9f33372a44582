/*
 * Request body for saving an entry in a named lookup collection, with an optional id, name and
 * description.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Portal.Models;

public class SaveLookupModel
{
    public string  Collection  { get; set; } = null!;
    public Guid?   Id          { get; set; }
    public string? Name        { get; set; }
    public string? Description { get; set; }

}
