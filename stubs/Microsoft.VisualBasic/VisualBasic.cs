// Stand-in for the Visual Basic runtime, Microsoft.VisualBasic.dll: the .NET Framework's is not in Mono 6.8 as Debian
// ships it (it came with mono-basic), and the NuGet package's builds have no Strings.Len nor Information. The members
// that SOLDAREN (code converted from VB) calls, with VB's results.
using System;
using System.Globalization;

namespace Microsoft.VisualBasic
{
    public static class Strings
    {
        /// <summary>The length of the string, 0 for Nothing</summary>
        public static int Len(string expression)
        {
            return expression == null ? 0 : expression.Length;
        }
    }

    public static class Information
    {
        public static int UBound(Array array, int rank = 1)
        {
            return array.GetUpperBound(rank - 1);
        }
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    public static class Conversions
    {
        /// <summary>The value as an Integer, numbers rounded to even as VB's CInt does</summary>
        public static int ToInteger(object value)
        {
            return value is string ? (int)Math.Round(double.Parse((string)value, CultureInfo.CurrentCulture)) : Convert.ToInt32(value, CultureInfo.CurrentCulture);
        }

        /// <summary>The value as a String, "" for Nothing</summary>
        public static string ToString(object value)
        {
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
        }
    }
}
