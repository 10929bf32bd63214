namespace BSPEngine
{
    /// <summary>
    /// A list of key/value pairs that XmlSerializer can store.
    /// </summary>
    public class PropertyDictionary2
    {
        public struct KeyValue
        {
            public string Key;
            public string Value;
        }

        public KeyValue[] Entries;
    }
}
