using System;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// VNIniMgr: reads values of an INI file ([section] then key=value lines).
    /// </summary>
    public class VNIniMgr
    {
        private readonly string _path;

        public VNIniMgr(string path)
        {
            _path = path;
        }

        /// <summary>The value of key in section, or "" when either is missing</summary>
        public string Read(string key, string section)
        {
            string current = null;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (String.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    if (String.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(equals + 1).Trim();
                }
            }
            return "";
        }
    }
}
