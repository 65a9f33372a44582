/*
 * Defines the JSON-bound shapes of a component package manifest and the records around installing
 * it. The manifest covers identity, permissions, parameters, dependencies, extensions and
 * triggers, and there is an error record. Most properties carry System.Text.Json name attributes,
 * while dependency references get a Newtonsoft converter that reads either a bare code string or
 * an object and writes back the shorter form. Strings start empty and collections or nested
 * objects start as new instances, so a manifest that omits a key still yields a usable default
 * instead of null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace TalteRex.Abstractions.Core;


/// <summary>
/// Round-trips a dependency reference in two JSON shapes: a plain string holding the code, or an
/// object with Code and VersionRange properties.
/// </summary>
internal sealed class TalteRexComponentDependencyReferenceNewtonsoftJsonConverter : Newtonsoft.Json.JsonConverter<TalteRexComponentDependencyReference>
{
    public override TalteRexComponentDependencyReference ReadJson(JsonReader reader, Type objectType, TalteRexComponentDependencyReference? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // A bare string becomes the code with no version range, and a null token value falls back
        // to an empty code.
        if (reader.TokenType == JsonToken.String)
        {
            return new TalteRexComponentDependencyReference
            {
                Code = reader.Value?.ToString() ?? ""
            };
        }

        // Numbers, arrays and JSON null tokens are neither a string nor an object start, so they
        // all end up at this exception.
        if (reader.TokenType != JsonToken.StartObject)
        {
            throw new JsonSerializationException("Expected string or object for dependency reference.");
        }

        // JObject.Load consumes the whole object and leaves the reader past it, so extra
        // properties are skipped without upsetting the outer read. The lookups are exact-case: a
        // missing Code gives "", and a missing VersionRange stays null.
        var obj = JObject.Load(reader);
        return new TalteRexComponentDependencyReference
        {
            Code = obj["Code"]?.ToString() ?? "",
            VersionRange = obj["VersionRange"]?.ToString()
        };
    }

    public override void WriteJson(JsonWriter writer, TalteRexComponentDependencyReference? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        // A blank or whitespace range collapses to the string form; for example Code "a" with
        // VersionRange " " writes "a", which reads back with a null range.
        if (string.IsNullOrWhiteSpace(value.VersionRange))
        {
            writer.WriteValue(value.Code);
            return;
        }

        // Using nameof keeps the written keys identical to the keys ReadJson looks up, so the
        // object form reads back unchanged.
        writer.WriteStartObject();
        writer.WritePropertyName(nameof(TalteRexComponentDependencyReference.Code));
        writer.WriteValue(value.Code);
        writer.WritePropertyName(nameof(TalteRexComponentDependencyReference.VersionRange));
        writer.WriteValue(value.VersionRange);
        writer.WriteEndObject();
    }
}

public class TalteRexComponentExtension
{    
    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";
    
    [JsonPropertyName("ExecutionPhase")]
    public ExecutionPhase ExecutionPhase { get; set; }

    [JsonPropertyName("ExtensionType")]
    public string ExtensionType { get; set; } = "";

    [JsonPropertyName("TargetActions")]
    public List<string> TargetActions { get; set; } = new List<string>();

    [JsonPropertyName("MainFile")]
    public string MainFile { get; set; } = "";

    [JsonPropertyName("Action")]
    public string Action { get; set; } = "";
}

public class TalteRexComponentInstallation
{
    [JsonPropertyName("Actions")]
    public List<TalteRexComponentActionRequest> Actions { get; set; } = new List<TalteRexComponentActionRequest>();
}

/// <summary>
/// Manifest root; each nested object and list is pre-created, so callers can walk Permissions,
/// Dependencies, Info, Backend and Frontend without null checks after deserializing.
/// </summary>
public class TalteRexComponentPackage
{
    [JsonPropertyName("IsProtected")]
    public bool IsProtected { get; set; }

    [JsonPropertyName("Provider")]
    public string? Provider { get; set; }

    [JsonPropertyName("IsRestartRequired")]
    public bool IsRestartRequired { get; set; }
    
    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";
    
    [JsonPropertyName("Code")]
    public string Code { get; set; } = "";
    
    [JsonPropertyName("Version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("AssemblyName")]
    public string AssemblyName { get; set; } = "";

    [JsonPropertyName("MainFile")]
    public string MainFile { get; set; } = "";

    [JsonPropertyName("Permissions")]
    public TalteRexComponentPermissions Permissions { get; set; } = new();

    [JsonPropertyName("SupportedLocales")]
    public List<string> SupportedLocales { get; set; } = new();
    
    [JsonPropertyName("DeploymentModes")]
    public List<string> DeploymentModes { get; set; } = new();
    
    [JsonPropertyName("Dependencies")]
    public TalteRexComponentDependencies Dependencies { get; set; } = new TalteRexComponentDependencies();

    [JsonPropertyName("Parameters")]
    public List<TalteRexComponentParameter> Parameters { get; set; } = new();

    [JsonPropertyName("Info")]
    public TalteRexComponentInfo Info { get; set; } = new();
    [JsonPropertyName("Backend")]
    public TalteRexComponentBackend Backend { get; set; } = new();
    [JsonPropertyName("Frontend")]
    public TalteRexComponentFrontend Frontend { get; set; } = new();
}

/// <summary>
/// Without name attributes, these properties serialize under whatever naming policy the serializer
/// options apply.
/// </summary>
public class TalteRexComponentParameter
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string I18n { get; set; } = "";
    public string Datatype { get; set; } = "";
    public bool IsRequired { get; set; } = false;
    public List<SelectableItemDto>? SelectableData { get; set; }
    public string? OptionsSource { get; set; }
    /// <summary>Secret-style field.</summary>
    public bool IsCredential { get; set; }
}

/// <summary>
/// The lowercase property names are what appear as the JSON keys label, value and i18n under
/// default settings.
/// </summary>
public class SelectableItemDto
{
    public string label { get; set; } = "";
    public string value { get; set; } = "";
    public string i18n { get; set; } = "";
}
/// <summary>
/// Every flag defaults to false and every list or map starts empty, so a manifest omitting this
/// section or any key leaves that permission off.
/// </summary>
public sealed class TalteRexComponentPermissions
{
    [JsonPropertyName("ACTIONS")]
    public Dictionary<string, List<string>> ACTIONS { get; set; } = new();
    [JsonPropertyName("CAN_MANAGE_WORKSPACE")]
    public bool CAN_MANAGE_WORKSPACE { get; set; } = false;
    [JsonPropertyName("CAN_READ_ALL_STORAGE")]
    public bool CAN_READ_ALL_STORAGE { get; set; } = false;
    [JsonPropertyName("CAN_ACCESS_ALL_COMPONENTS")]
    public bool CAN_ACCESS_ALL_COMPONENTS { get; set; } = false;
    [JsonPropertyName("CAN_HTTP")]
    public bool CAN_HTTP { get; set; } = false;
    [JsonPropertyName("ALLOWED_CONFIG_KEYS")]
    public List<string> ALLOWED_CONFIG_KEYS { get; set; } = new List<string>();
    [JsonPropertyName("ALLOWED_HTTP_URLS")]
    public List<string> ALLOWED_HTTP_URLS { get; set; } = new();
    [JsonPropertyName("ALLOWED_ENV_KEYS")]
    public List<string> ALLOWED_ENV_KEYS { get; set; } = new();
    [JsonPropertyName("ALLOW_API_BASE_URL")]
    public bool ALLOW_API_BASE_URL { get; set; }
    [JsonPropertyName("CAN_ACCESS_SYSTEM_BINDING")]
    public bool CAN_ACCESS_SYSTEM_BINDING { get; set; }
    [JsonPropertyName("CAN_ACCESS_USER_BINDINGS")]
    public bool CAN_ACCESS_USER_BINDINGS { get; set; }
}

public class TalteRexComponentTrigger
{
    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("Webhook")]
    public string Webhook { get; set; } = "";
    [JsonPropertyName("Action")]
    public string Action { get; set; } = "";
    [JsonPropertyName("Value")]
    public string? Value { get; set; }
    [JsonPropertyName("Label")]
    public string? Label { get; set; }
    [JsonPropertyName("I18n")]
    public string? I18n { get; set; }
    /// <summary>Stable identifier for the trigger. Prefers <see cref="Name"/>; falls back to <see cref="Webhook"/> when Name is empty.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ResolvedName => string.IsNullOrWhiteSpace(Name) ? Webhook.Trim() : Name.Trim();
}

public class RunInstallationModel
{
    public Guid SessionId { get; set; }
    public WorkspaceComponentDownloadRequest Request { get; set; } = new();
}

public class ErrorCode
{
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? AdditionalErrorInformation { get; set; }
    public string? Type { get; set; }

    /// <summary>
    /// Every argument is optional, so new ErrorCode() yields a record with all four fields null.
    /// </summary>
    public ErrorCode(string? code = null, string? message = null, string? additionalInfo = null, string? type = null)
    {
        Code = code;
        Message = message;
        AdditionalErrorInformation = additionalInfo;
        Type = type;
    }
}
