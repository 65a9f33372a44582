/*
 * Request body naming a lookup collection together with the selection settings to read it with.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Portal.Models;

public class GetLookupModel
{
    public string         Collection     { get; set; } = null!;
    public SelectSettings SelectSettings { get; set; } = null!;
}
