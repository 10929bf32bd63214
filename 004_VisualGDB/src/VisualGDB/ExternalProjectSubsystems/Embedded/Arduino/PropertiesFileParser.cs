using System.Collections.Generic;
using System.IO;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    /// <summary>
    /// Reads an Arduino library.properties file: one "key=value" a line, with blank lines and
    /// lines starting with '#' skipped.
    /// </summary>
    public static class PropertiesFileParser
    {
        /// <summary>
        /// A key that appears more than once takes its last value, as the build tool reads it.
        /// </summary>
        public static Dictionary<string, string> Parse(string path)
        {
            var properties = new Dictionary<string, string>();
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                KeyValuePair<string, string> property = KeyValueSplitter.SplitAtNearestSeparator(line, '=', null, null);
                if (property.Key != null && property.Value != null)
                    properties[property.Key.Trim()] = property.Value.Trim();
            }
            return properties;
        }
    }
}
