/*
 * Request body for listing task records, with optional selection settings.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Tasks.Models;

public class GetTasksModel
{
    public SelectSettings? SelectSettings { get; set; }
}
