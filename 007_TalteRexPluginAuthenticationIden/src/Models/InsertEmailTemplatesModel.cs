/*
 * Ordered batch of email-template records to insert; JsonPropertyName pins the serialized names
 * for System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalteRex.Plugin.Authentication.Identity.Models;

public class InsertEmailTemplatesModel
{
    [JsonPropertyName("Order")]
    public int Order { get; set; }

    [JsonPropertyName("Records")]
    public List<Dictionary<string, object>>? Records { get; set; }
}
