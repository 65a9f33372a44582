/*
 * Models one dependency edge as a component code plus an optional version range, and lets
 * System.Text.Json read it in either a short form, a bare string, or a full form, an object. The
 * converter writes the short form whenever no range is set, so simple dependencies round-trip as
 * plain strings and only ranged ones are written as objects.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace TalteRex.Abstractions.Core;

[System.Text.Json.Serialization.JsonConverter(typeof(TalteRexComponentDependencyReferenceSystemTextJsonConverter))]
[Newtonsoft.Json.JsonConverter(typeof(TalteRexComponentDependencyReferenceNewtonsoftJsonConverter))]
public class TalteRexComponentDependencyReference
{
    [JsonPropertyName("Code")]
    [Newtonsoft.Json.JsonPropertyAttribute("Code")]
    public string Code { get; set; } = "";

    /// <summary>
    /// Optional NuGet-style version range per declared dependency edge.
    /// Null means any version is acceptable.
    /// </summary>
    [JsonPropertyName("VersionRange")]
    [Newtonsoft.Json.JsonPropertyAttribute("VersionRange")]
    public string? VersionRange { get; set; }
}

internal sealed class TalteRexComponentDependencyReferenceSystemTextJsonConverter : System.Text.Json.Serialization.JsonConverter<TalteRexComponentDependencyReference>
{
    public override TalteRexComponentDependencyReference? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Short form: "PLUGIN_A" becomes Code PLUGIN_A with VersionRange null.
        if (reader.TokenType == JsonTokenType.String)
        {
            return new TalteRexComponentDependencyReference
            {
                Code = reader.GetString() ?? "",
            };
        }

        // Numbers, arrays and other tokens are rejected with a JsonException.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new System.Text.Json.JsonException("Expected string or object for dependency reference.");
        }

        string code = "";
        string? versionRange = null;

        // Reads tokens until this object's EndObject; unknown nested values are skipped whole
        // below, so the first EndObject seen belongs to this object.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                var propertyName = reader.GetString() ?? "";
                reader.Read();

                // Property names match case-insensitively, so "code" and "CODE" both fill Code.
                if (propertyName.Equals(nameof(TalteRexComponentDependencyReference.Code), StringComparison.OrdinalIgnoreCase))
                {
                    code = reader.GetString() ?? "";
                }
                else if (propertyName.Equals(nameof(TalteRexComponentDependencyReference.VersionRange), StringComparison.OrdinalIgnoreCase))
                {
                    versionRange = reader.GetString();
                }
                else
                {
                    // Skip moves past an unknown value, including a whole nested object or array.
                    reader.Skip();
                }
            }
        }

        return new TalteRexComponentDependencyReference
        {
            Code = code,
            VersionRange = versionRange,
        };
    }

    public override void Write(Utf8JsonWriter writer, TalteRexComponentDependencyReference value, JsonSerializerOptions options)
    {
        // A null, empty or whitespace range falls back to the bare code string, e.g. Code A with
        // range "  " writes "A" and reads back with a null range.
        if (string.IsNullOrWhiteSpace(value.VersionRange))
        {
            writer.WriteStringValue(value.Code);
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(nameof(TalteRexComponentDependencyReference.Code), value.Code);
        writer.WriteString(nameof(TalteRexComponentDependencyReference.VersionRange), value.VersionRange);
        writer.WriteEndObject();
    }
}
