namespace TalteRex.Abstractions.Core;

/// <summary>Marks an app method as the function behind one of its actions.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class TalteRexAppFunctionAttribute(string ref_code, string? name = null, string? description = null) : Attribute;
