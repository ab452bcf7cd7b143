using System;
using System.Security;
using System.Web.Script.Serialization;

namespace MqUtilsNET
{
    /// <summary>
    /// VNString: quoting and encoding of strings for SQL, record strings, XML and JSON.
    /// </summary>
    public class VNString
    {
        public static string SurroundSingleQuote(string value)
        {
            return "'" + value + "'";
        }

        public static string SurroundQuote(string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>Encodes a value for the "id=value;id=value" record string (URL encoding)</summary>
        public static string PropStringEncode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        public static string XMLAttributeEncode(string value)
        {
            return SecurityElement.Escape(value ?? "");
        }

        /// <summary>True when every character is a letter or digit; else false and badChar is the first other one</summary>
        public static bool IsAlphaNum(string value, ref char badChar)
        {
            foreach (char c in value)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                {
                    badChar = c;
                    return false;
                }
            }
            return true;
        }

        public static string JSON_Serialize(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }
    }

    /// <summary>
    /// VNStringExtensions: the VNString helpers in extension form.
    /// </summary>
    public static class VNStringExtensions
    {
        public static string SurroundSingleQuote(this string value)
        {
            return VNString.SurroundSingleQuote(value);
        }

        public static string SurroundQuote(this string value)
        {
            return VNString.SurroundQuote(value);
        }

        public static string AddParentheses(this string value)
        {
            return "(" + value + ")";
        }

        /// <summary>Wraps a CSV value in wrapChar, doubling any wrapChar inside it</summary>
        public static string QuoteValue(this string value, string wrapChar)
        {
            if (String.IsNullOrEmpty(wrapChar))
                return value;
            return wrapChar + value.Replace(wrapChar, wrapChar + wrapChar) + wrapChar;
        }
    }
}
