/*
 * Reflection helpers that create an object through its public parameterless constructor and tell
 * whether a return type is a task that yields no value.
 */
using System;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
  public class RoslynHelper
  {
    public static object? CreateInstance(Type type)
    {
      return Activator.CreateInstance(type);
    }


    /// <summary>
    /// Task&lt;VoidTaskResult&gt; is matched by full name because that runtime type is internal;
    /// Task&lt;int&gt; gives false.
    /// </summary>
    public static bool IsVoidTask(Type returnType)
    {
      return returnType == typeof(Task) ||
             (returnType.IsGenericType &&
              returnType.GetGenericTypeDefinition() == typeof(Task<>) &&
              returnType.GenericTypeArguments[0].FullName == "System.Threading.Tasks.VoidTaskResult");
    }
  }
}
