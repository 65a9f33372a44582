/*
 * Pairs optional select settings with a user given as nullable text rather than a Guid.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Hourglass.Models;

public class GetHrTimesheetsRequestModel
{
    public SelectSettings? SelectSettings { get; set; }
    public string? User { get; set; }
}
