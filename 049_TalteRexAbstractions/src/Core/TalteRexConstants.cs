/*
 * Holds the configuration entry point and small data helpers. OBROVIKConfiguration.Get returns one
 * shared instance, and the App, Generic, Plugin and Provider extension methods each return a
 * section object for it. These methods ignore the instance they extend, so every call builds a new
 * section object. Only GenericOBROVIKConfiguration carries values, which are a directory name and a
 * file name. DataHelper normalises and encodes strings, and ObjectExtensions copies values between
 * objects and string-keyed dictionaries by reflection.
 */
using System;
using System.Linq;

namespace TalteRex.Abstractions.Core
{
  public class AppOBROVIKConfiguration
  {
    public AppOBROVIKConfiguration()
    {
    }
  }

  public static class AppOBROVIKConfigurationExtension
  {
    public static AppOBROVIKConfiguration App(this OBROVIKConfiguration ev)
    {
      return new AppOBROVIKConfiguration();
    }
  }

  public static class DataHelper
  {
    /// <summary>
    /// Null, empty and whitespace-only input all return null; any other input comes back unchanged
    /// and untrimmed.
    /// </summary>
    public static string MakeNullIfEmpty(string data)
    {
      if (string.IsNullOrWhiteSpace(data))
      {
        return null;
      }

      return data;
    }

    /// <summary>
    /// \B[A-Z] matches an uppercase letter that is not at a word boundary, so a space goes before
    /// every inner capital. For example, "MaxItemCount" becomes "Max Item Count" and "HTTPServer"
    /// becomes "H T T P Server". Blank input gives an empty string, not null.
    /// </summary>
    public static string SpacifyPascalCase(string text)
    {
      if (string.IsNullOrWhiteSpace(text))
      {
        return "";
      }

      return System.Text.RegularExpressions.Regex.Replace(text, @"(\B[A-Z])", " $1");
    }

    /// <summary>
    /// Code page 28591 is Latin-1, which maps each character from U+0000 to U+00FF to one byte, as
    /// the browser btoa does. The bytes are then Base64-encoded, so "Hi" (0x48 0x69) gives "SGk=".
    /// </summary>
    public static string btoa(string toEncode)
    {
      byte[] toEncodeAsBytes = System.Text.Encoding.GetEncoding(28591).GetBytes(toEncode);

      string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);

      return returnValue;
    }

    /// <summary>
    /// Convert.ToChar turns each uint into one char and throws OverflowException above 0xFFFF. The
    /// chars are joined in order and passed to btoa, so {72, 105} gives "SGk=". An empty array
    /// gives an empty string.
    /// </summary>
    public static string UintArrayToBase64(uint[] uintArr)
    {
      System.Collections.Generic.List<System.String> charArr = System.Linq.Enumerable.Select(uintArr, x => Convert.ToChar(x).ToString()).ToList();

      string data = System.Linq.Enumerable.Aggregate(charArr, "", (string data, string b) => data + b);

      return btoa(data);
    }
  }

  public class GenericOBROVIKConfiguration
  {
    /// <summary>
    /// These are public mutable fields, so each new instance starts from these defaults and callers
    /// may change them.
    /// </summary>
    public string ConfigurationDirectory = "Configurations";
    public string CollectionsJson = "Collections.json";
    public GenericOBROVIKConfiguration()
    {
    }
  }

  public static class GenericOBROVIKConfigurationExtension
  {
    public static GenericOBROVIKConfiguration Generic(this OBROVIKConfiguration ev)
    {
      return new GenericOBROVIKConfiguration();
    }
  }

  public class OBROVIKConfiguration
  {
    /// <summary>
    /// Created once when the type is initialised. The public constructor can still create other
    /// instances, but Get never returns them.
    /// </summary>
    private static readonly OBROVIKConfiguration instance = new OBROVIKConfiguration();
    public static OBROVIKConfiguration Get()
    {
      return instance;
    }

    public OBROVIKConfiguration()
    {
    }
  }

  public static class ObjectExtensions
  {
    public static T DeserializeSingleValue<T>(this object obj) => ActionHelper.DeserializeSingleValue<T>(obj);
    public static List<T> DeserializeListValue<T>(this object obj) => ActionHelper.DeserializeListValue<T>(obj);

    /// <summary>
    /// Each key must name a public instance property of T, and the match is case-sensitive. A key
    /// with no such property makes GetProperty return null, so the chained SetValue throws
    /// NullReferenceException. A value of the wrong type makes SetValue throw ArgumentException.
    /// </summary>
    public static T ToObject<T>(System.Collections.Generic.IDictionary<String, object> source)
        where T : class, new()
    {
      T someObject = new();
      System.Type someObjectType = someObject.GetType();

      foreach (System.Collections.Generic.KeyValuePair<string, object> item in source)
      {
        someObjectType
            .GetProperty(item.Key)
            .SetValue(someObject, item.Value, null);
      }

      return someObject;
    }

    /// <summary>
    /// The default flags read only public instance properties declared on the runtime type itself.
    /// Inherited properties are left out, so a derived object yields only the properties it adds.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> AsDictionary(
        this object source,
        System.Reflection.BindingFlags bindingAttr = System.Reflection.BindingFlags.DeclaredOnly
             | System.Reflection.BindingFlags.Public
             | System.Reflection.BindingFlags.Instance)
    {
      return source.GetType().GetProperties(bindingAttr).ToDictionary
      (
          propInfo => propInfo.Name,
          propInfo => propInfo.GetValue(source, null)
      );
    }

    /// <summary>
    /// Properties come from the type argument through GetProperties with bindingAttr, not from
    /// each item's runtime type. Each item yields one dictionary, in source order.
    /// </summary>
    public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> AsDictionaryList(
        this System.Collections.Generic.List<object> source,
        System.Type type,
        System.Reflection.BindingFlags bindingAttr = System.Reflection.BindingFlags.DeclaredOnly
             | System.Reflection.BindingFlags.Public
             | System.Reflection.BindingFlags.Instance)
    {
      System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> list = [];
      foreach (object? data in source)
      {
        System.Reflection.PropertyInfo[] properties = type.GetProperties(bindingAttr);
        list.Add(properties.ToDictionary
        (
            propInfo => propInfo.Name,
            propInfo => propInfo.GetValue(data, null)
        ));
      }
      return list;
    }
  }

  public class PluginOBROVIKConfiguration
  {
    public PluginOBROVIKConfiguration()
    {
    }
  }

  public static class PluginOBROVIKConfigurationExtension
  {
    public static PluginOBROVIKConfiguration Plugin(this OBROVIKConfiguration ev)
    {
      return new PluginOBROVIKConfiguration();
    }
  }

  public class ProviderOBROVIKConfiguration
  {
    public ProviderOBROVIKConfiguration()
    {
    }
  }

  public static class ProviderOBROVIKConfigurationExtension
  {
    public static ProviderOBROVIKConfiguration Provider(this OBROVIKConfiguration ev)
    {
      return new ProviderOBROVIKConfiguration();
    }
  }
}
