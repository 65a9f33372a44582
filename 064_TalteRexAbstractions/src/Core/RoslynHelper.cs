/*
 * Reflection helpers: one creates an instance through the parameterless constructor, the other
 * tells whether a method's return type is a task that carries no result.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;

namespace TalteRex.Abstractions.Core;

public class RoslynHelper
{

    public static object CreateInstance(Type type)
    {
        return Activator.CreateInstance(type)!;
    }


    /// <summary>
    /// Task&lt;VoidTaskResult&gt; is matched by full name because that framework type is internal.
    /// </summary>
    public static bool IsVoidTask(Type returnType) => returnType == typeof(Task) ||
        (returnType.IsGenericType &&
        returnType.GetGenericTypeDefinition() == typeof(Task<>) &&
        returnType.GenericTypeArguments[0].FullName == "System.Threading.Tasks.VoidTaskResult");
}
