/*
 * Request body carrying only the selection settings for a record query.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Portal.Models;

public class GetRecordsModel
{
    public SelectSettings SelectSettings { get; set; } = null!;
}
