/*
 * Holds a work item reference as nullable text rather than a Guid.
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class GetWorkItemRelatedModel
{
    public string? WorkItem { get; set; }
}
