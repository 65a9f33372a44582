/*
 * Same shape as GetRecordsModel: one nullable select settings value.
 */
using TalteRex.Abstractions.Core;
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class GetRecordsRequestModel
{
    public SelectSettings? SelectSettings { get; set; }
}
