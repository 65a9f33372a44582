/*
 * Describes an action method for readers and tools: its name, summary, tags and where it runs,
 * and each parameter it reads. The host binds actions from the manifest; these attributes only
 * document them.
 */
namespace TalteRex.App.Nexus;

public enum Source
{
    Server,
    Client,
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class ActionAttribute(string name, string description, string[] tags, Source source) : Attribute
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    public string[] Tags { get; } = tags;
    public Source Source { get; } = source;
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class ActionParameterAttribute(string name, string description, Type type, bool required = false) : Attribute
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    public Type Type { get; } = type;
    public bool Required { get; } = required;
}
