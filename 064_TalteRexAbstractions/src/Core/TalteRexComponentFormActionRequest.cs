/*
 * Nullable annotations are off for this request, which carries an action name and order, metadata
 * text and uploaded files. Data is excluded from JSON, so it is set only in code.
 */
#nullable disable
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core
{
    public class TalteRexComponentFormActionRequest
    {
        [JsonPropertyName("Order")]
        public int Order { get; set; }
        [JsonPropertyName("Action")]
        public string Action { get; set; }
        [JsonIgnore]
        public object Data { get; set; }
        public string MetaData { get; set; }
        public IFormFile FormFile { get; set; }
        public List<IFormFile> FormFiles { get; set; }
    }
}
