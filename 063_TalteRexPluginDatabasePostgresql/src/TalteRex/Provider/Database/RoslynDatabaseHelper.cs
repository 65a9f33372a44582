/*
 * Generates C# source for a class with one auto-property per attribute or field, compiles it in
 * memory with Roslyn and loads it as a new assembly. It returns the Type from that assembly, or
 * null after printing the compiler errors. Each call compiles and loads a separate assembly, even
 * when the class name was used before. FormatUsingRoslyn only re-indents source text and has no
 * effect on what is compiled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace TalteRex.Provider.Database;

/// <summary>
/// Builds model classes at runtime from attribute or field definitions and
/// compiles them with Roslyn.
/// </summary>
public class RoslynDatabaseHelper
{
    private const string DynamicModelsNamespace = "TalteRex.Core.DynamicModels";

    public static Type? CreateClass(IDatabaseDataHandler dataTypeHandler, string newClassName,
        List<AttributeInfo> AttributesDefinitions, List<Field>? fields = null)
    {
        // AttributesDefinitions takes precedence. Fields are used only when it is null, and then
        // fields must be non-null. Field types go in as the text in FieldType, without any
        // mapping.
        var properties = AttributesDefinitions != null
            ? string.Join(Environment.NewLine, AttributesDefinitions.Select(field =>
            {
                // The attribute's data type goes through two handler lookups, to a database type
                // string and then to a CLR type name, and that name is written into the source.
                var typeName = dataTypeHandler.GetSystemDataTypeString(dataTypeHandler.GetDataTypeString(field.Datatype));
                var nullableSuffix = !field.IsRequired &&
                                     (field.Datatype != AttributeDataType.ShortText || field.Datatype != AttributeDataType.Json)
                    ? "?"
                    : "";
                // A property line looks like "public int? Age  {get; set;}". Names are inserted
                // verbatim, so they must be valid C# identifiers, or compilation fails.
                return $"public {typeName}{nullableSuffix} {field.Name}  {{get; set;}}";
            }).ToList())
            : string.Join(Environment.NewLine, fields!.Select(field =>
                $"public {field.FieldType} {field.FieldName} {{get; set;}}").ToList());

        var code = $@"
                using System;

                namespace {DynamicModelsNamespace}
                {{
                    public class {newClassName}
                    {{
                        public {newClassName}()
                        {{
                        }}

                        {properties}
                    }}
                }}
            ".Trim();

        // Whitespace normalization only changes layout, such as indentation and line breaks. The
        // text is parsed again below, so compilation does not depend on this step.
        code = FormatUsingRoslyn(code);

        // The only reference is the assembly that defines object, so every property type must
        // resolve from it, or Emit fails and null is returned.
        var references = new[]
        {
            MetadataReference.CreateFromFile(typeof(object).Assembly.Location)
        };

        var syntaxTree = CSharpSyntaxTree.ParseText(code);

        var compilation = CSharpCompilation.Create("TalteRex.DynamicModels")
            .AddSyntaxTrees(syntaxTree)
            .AddReferences(references)
            .WithOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        using var stream = new MemoryStream();
        var result = compilation.Emit(stream);

        if (result.Success)
        {
            stream.Seek(0, SeekOrigin.Begin);
            // The emitted bytes are loaded as a new assembly. The lookup uses the fixed namespace
            // plus the class name, which matches the declaration built above.
            var assembly = Assembly.Load(stream.ToArray());
            var typeName = DynamicModelsNamespace + "." + newClassName;
            return assembly.GetType(typeName);
        }

        // Only errors and warnings treated as errors are printed, each as its id and message, to
        // standard error.
        foreach (var diagnostic in result.Diagnostics.Where(diagnostic =>
                     diagnostic.IsWarningAsError || diagnostic.Severity == DiagnosticSeverity.Error))
        {
            Console.Error.WriteLine("{0}: {1}", diagnostic.Id, diagnostic.GetMessage());
        }

        return null;
    }

    public static string FormatUsingRoslyn(string csCode)
    {
        return CSharpSyntaxTree.ParseText(csCode)
            .GetRoot()
            .NormalizeWhitespace("    ", "\r\n", false)
            .ToFullString();
    }
}
