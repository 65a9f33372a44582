/*
 * Request body holding selection settings, with the same single member as GetRecordsModel.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Portal.Models;

public class GetRecordsRequestModel
{
    public SelectSettings SelectSettings { get; set; } = null!;
}
