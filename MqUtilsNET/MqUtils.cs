using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;

namespace MqUtilsNET
{
    public static class CenUtilsNETConstants
    {
        // The longest full path a saved file may have (Windows MAX_PATH)
        public const int PATH_MAX_CHARACTER_LIMIT = 260;
    }

    /// <summary>
    /// MqUtils: file names for files written from outside data (mail attachments).
    /// </summary>
    public static class MqUtils
    {
        private static readonly char[] _invalidFileNameChars = "\\/:*?\"<>|".ToCharArray();

        /// <summary>Replaces each character that a file name can't hold with "_"</summary>
        public static string GetValidFileName(string fileName)
        {
            StringBuilder valid = new StringBuilder();
            foreach (char c in fileName ?? "")
                valid.Append(c < ' ' || _invalidFileNameChars.Contains(c) ? '_' : c);
            return valid.ToString();
        }

        /// <summary>Returns fullPath, or "name (n).ext" beside it when that file already exists</summary>
        public static string GetUniqueFileName(string fullPath)
        {
            string folder = Path.GetDirectoryName(fullPath);
            string name = Path.GetFileNameWithoutExtension(fullPath);
            string extension = Path.GetExtension(fullPath);
            string unique = fullPath;
            for (int n = 1; File.Exists(unique); n++)
                unique = Path.Combine(folder, name + " (" + n + ")" + extension);
            return unique;
        }

        /// <summary>Shortens the name (keeping its extension) to at most maxChars characters and to a name not in reservedNames</summary>
        public static string ShortenFilenameToCharLimit(int maxChars, string fileName, ArrayList reservedNames)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            string suffix = "";
            string shortName;
            int n = 0;
            do
            {
                int length = Math.Max(1, Math.Min(name.Length, maxChars - extension.Length - suffix.Length));
                shortName = name.Substring(0, length) + suffix + extension;
                suffix = "_" + (++n);
            }
            while (reservedNames != null && reservedNames.Contains(shortName));
            return shortName;
        }
    }

    public static class MqFileUtils
    {
        public static void DeleteFiles(string folder, string searchPattern, SearchOption searchOption)
        {
            foreach (string file in Directory.GetFiles(folder, searchPattern, searchOption))
                File.Delete(file);
        }
    }

    public static class MqHexDecode
    {
        /// <summary>Decodes a hex string of UTF-8 bytes ("41424344" gives "ABCD")</summary>
        public static string Decode(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    public static class DataConversion
    {
        /// <summary>Converts an RFC 3339 UTC time ("2020-01-31T10:20:30.000Z") to local time</summary>
        public static DateTime DateTimeTZuluToDateTime(string value)
        {
            return System.Xml.XmlConvert.ToDateTime(value, System.Xml.XmlDateTimeSerializationMode.Local);
        }
    }
}
