/*
 * Turns values that may be null or DBNull into strings, integers, dates, booleans and decimals,
 * returning "", 0, DateTime.MinValue, false or 0 instead of throwing, and always parsing with the
 * invariant culture. It also brackets names, URL-escapes text, looks up recordset fields by name
 * and decodes Base64 passwords.
 */
using System;
using System.Globalization;
using System.Text;

namespace MqUtilsNET
{
    /// <summary>
    /// MqCenUtils: conversions of database and query-string values that may be null or DBNull.
    /// </summary>
    public static class MqCenUtils
    {
        private static bool IsNull(object value)
        {
            // DBNull.Value is a single shared instance, so a reference comparison is enough to
            // catch it.
            return value == null || value == DBNull.Value;
        }

        public static string IfNull(this object value)
        {
            return IsNull(value) ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int IfNullL(object value)
        {
            if (IsNull(value))
                return 0;
            // Strings are parsed rather than converted: " 42 " gives 42, "3.9" gives 3 by
            // truncation and "abc" gives 0. A double 3.5 passed to Convert.ToInt32 below rounds to
            // even instead, giving 4.
            if (value is string)
            {
                string text = ((string)value).Trim();
                int number;
                double real;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    return number;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real))
                    return (int)real;
                return 0;
            }
            try
            {
                // Values out of int range make Convert throw OverflowException, which the catch
                // turns into 0.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static DateTime IfNullDate(object value)
        {
            if (IsNull(value))
                return DateTime.MinValue;
            try
            {
                return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        public static bool IfNullBoolean(object value)
        {
            if (IsNull(value))
                return false;
            if (value is bool)
                return (bool)value;
            string text = IfNull(value).Trim();
            bool flag;
            if (bool.TryParse(text, out flag))
                return flag;
            // Text that isn't "true" or "false" counts as true only when it reads as a non-zero
            // integer: "2" is true, while "yes" and "0.5" are false.
            return IfNullL(text) != 0;
        }

        public static decimal IfNullCurrency(object value)
        {
            if (IsNull(value))
                return 0;
            try
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static string BracketString(string name)
        {
            return "[" + name + "]";
        }

        public static string URLEncode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        public static bool FieldExistsInRec(this ADODB.Recordset recordset, string fieldName)
        {
            foreach (ADODB.Field field in recordset.Fields)
            {
                // Field names match ignoring case, so "NID" finds a field named "nID".
                if (String.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Decrypts a stored password. The stored form is the Base64 of the password's UTF-8 bytes.</summary>
        public static string Decrypt(string value)
        {
            // Text that isn't valid Base64 makes FromBase64String throw a FormatException; nothing
            // here catches it.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
