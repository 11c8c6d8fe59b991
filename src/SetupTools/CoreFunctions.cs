using System;
using System.IO;

namespace SetupTools
{
    public class CoreFunctions
    {
        /// <summary>
        /// Returns the trimmed value of key under [section] of an INI file, matching both without
        /// regard to case, or defaultValue when the file, the section or the key is missing.
        /// </summary>
        public static string IniReadValue(string section, string key, string filePath, string defaultValue)
        {
            if (!File.Exists(filePath))
                return defaultValue;

            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(filePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                int equals = line.IndexOf('=');
                if (inSection && equals > 0 && String.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(equals + 1).Trim();
            }

            return defaultValue;
        }
    }
}
