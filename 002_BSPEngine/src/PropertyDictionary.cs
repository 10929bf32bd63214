using System.Collections.Generic;
using System.Linq;

namespace BSPEngine
{
    /// <summary>
    /// A string-to-string map kept as an array of entries, so that it serializes to XML.
    /// </summary>
    public class PropertyDictionary
    {
        public KeyValue[] Entries;

        public struct KeyValue
        {
            public string Key;
            public string Value;

            /// <summary>
            /// "NAME=VALUE" gives Key "NAME" and Value "VALUE"; text without '=' is a key with an
            /// empty value.
            /// </summary>
            public static KeyValue FromString(string text)
            {
                int idx = text.IndexOf('=');
                if (idx < 0)
                    return new KeyValue { Key = text, Value = "" };
                return new KeyValue { Key = text.Substring(0, idx), Value = text.Substring(idx + 1) };
            }

            public override string ToString() => Key + "=" + Value;
        }

        /// <summary>
        /// A later entry with the same key replaces an earlier one. A null dictionary gives an
        /// empty map.
        /// </summary>
        public static Dictionary<string, string> ReadPropertyDictionary(PropertyDictionary dict)
        {
            var result = new Dictionary<string, string>();
            if (dict?.Entries != null)
                foreach (var kv in dict.Entries)
                    if (kv.Key != null)
                        result[kv.Key] = kv.Value;
            return result;
        }

        /// <summary>
        /// The entries as a map (keys compared by the comparer; null: ordinal); a later entry with
        /// the same key replaces an earlier one.
        /// </summary>
        public Dictionary<string, string> ToDictionary(IEqualityComparer<string> comparer = null)
        {
            var result = new Dictionary<string, string>(comparer);
            foreach (var kv in Entries ?? new KeyValue[0])
                if (kv.Key != null)
                    result[kv.Key] = kv.Value;
            return result;
        }

        public static PropertyDictionary MakePropertyDictionary(IDictionary<string, string> dict)
        {
            return new PropertyDictionary
            {
                Entries = dict?.Select(kv => new KeyValue { Key = kv.Key, Value = kv.Value }).ToArray() ?? new KeyValue[0]
            };
        }
    }
}
