/*
 * Mirrors the XML object-type schema that NodeSource deserializes, with global settings and one
 * definition per RTX object type. ID and constant values are read and written as strings, while
 * their byte forms are kept out of serialization. Strings are turned into bytes through
 * ParseNumber, so writing a value back out always gives two-digit hex.
 */
using System;
using System.Xml.Serialization;

namespace RTXThreadPlugin.LiveWatch
{
    public class RTXObjectSchema
    {
        public int MaxObjectNameSize = 32;
        public ObjectTypeDefinition[] ObjectTypes;

        public struct ObjectTypeDefinition
        {
            /// <summary>
            /// XML form of IDValue: setting "0x1F" stores 31, and reading gives back "0x1f".
            /// </summary>
            public string ID
            {
                get
                {
                    return string.Format("0x{0:x2}", IDValue);
                }
                set
                {
                    IDValue = ParseNumber(value);
                }
            }
            [XmlIgnore]
            public byte IDValue;
            public string StructName;
            public string ListName;
            public VisualGDBExtensibility.LiveWatch.LiveWatchNodeIcon Icon;
            public NamedConstant[] States;
            public NamedConstant[] Flags;
            public NamedConstant[] Attributes;
            public PromotedField[] PromotedFields;
            public string SummaryFormat;
        }

        public struct NamedConstant
        {
            public string Name;
            public string Value
            {
                get
                {
                    return string.Format("0x{0:x2}", ByteValue);
                }
                set
                {
                    ByteValue = ParseNumber(value);
                }
            }
            [XmlIgnore]
            public byte ByteValue;
        }

        /// <summary>
        /// Takes only the text before the first space, so "0x1F ready" parses as 31. A null string,
        /// bad digits or a value above 255 (such as "300") yield 0.
        /// </summary>
        public static byte ParseNumber(string str)
        {
            if (str == null)
                return 0;
            int spaceIndex = str.IndexOf(' ');
            if (spaceIndex != -1)
                str = str.Substring(0, spaceIndex);
            byte result;
            if (str.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
                return byte.TryParse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out result) ? result : (byte)0;
            else
                return byte.TryParse(str, out result) ? result : (byte)0;
        }
    }
}
