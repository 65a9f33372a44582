/*
 * Request payload holding a single SelectSettings value for collection queries.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.WorkspaceManager.Models;

public class GetCollectionModel
{
    public SelectSettings SelectSettings { get; set; }
}
