// Replacement for the IniFile library, which no registry serves: reads the [sections] and
// key=value lines of an ini file once, dropping the text after the comment delimiter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace IniFile
{
    public class IniFile
    {
        /// <summary>
        /// Keyed by section and key, without regard to case.
        /// </summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing file leaves every value at its default.
        /// </summary>
        public IniFile(string path, string commentDelimiter)
        {
            if (!File.Exists(path)) return;

            string section = "";
            foreach (string fileLine in File.ReadAllLines(path))
            {
                int comment = fileLine.IndexOf(commentDelimiter, StringComparison.Ordinal);
                string line = (comment >= 0 ? fileLine.Substring(0, comment) : fileLine).Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (equals > 0)
                {
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string GetValue(string section, string key, string defaultValue)
        {
            return values.TryGetValue(section + "\n" + key, out string value) ? value : defaultValue;
        }

        /// <summary>
        /// The default stands for a value that is missing or not a whole number within [min, max].
        /// </summary>
        public int GetInteger(string section, string key, int defaultValue, int min, int max)
        {
            bool isNumber = int.TryParse(GetValue(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
            return isNumber && value >= min && value <= max ? value : defaultValue;
        }
    }
}
