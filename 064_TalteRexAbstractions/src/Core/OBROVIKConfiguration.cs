/*
 * String helpers for blank-to-null conversion, PascalCase spacing and Latin-1 Base64 encoding,
 * plus an App() extension that returns a new, empty holder on each call.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalteRex.Abstractions.Core
{
    public class AppOBROVIKConfiguration
    {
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
        public static string? MakeNullIfEmpty(string? data)
        {
            // Whitespace-only text also counts as empty, so "   " returns null just as "" does.
            if (string.IsNullOrWhiteSpace(data))
            {
                return null;
            }
            return data;
        }

        public static string SpacifyPascalCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            // \B[A-Z] matches capitals that do not start a word, so "PascalCase" becomes "Pascal
            // Case" and "HTTPServer" becomes "H T T P Server".
            return Regex.Replace(text, @"(\B[A-Z])", " $1");
        }

        public static string btoa(string? toEncode)
        {
            // Code page 28591 is ISO-8859-1, which gives one byte per char: "Hi" becomes the bytes
            // 72 and 105, which encode to "SGk=".
            byte[] toEncodeAsBytes = System.Text.Encoding.GetEncoding(28591).GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        public static string UintArrayToBase64(uint[] uintArr)
        {
            // Each uint is converted to one char, the chars are joined in order, and the result is
            // encoded by btoa, so [72, 105] yields "SGk=".
            return DataHelper.btoa(uintArr.Select(x =>
            {
                return Convert.ToChar(x).ToString();
            }).ToList().Aggregate("", (data, b) =>
            {
                return data + b;
            }));
        }
    }
}
