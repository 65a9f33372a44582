/*
 * Wraps only optional select settings, which stay null when not supplied.
 */
using TalteRex.Abstractions.Core;
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class GetRecordsModel
{
    public SelectSettings? SelectSettings { get; set; }
}
