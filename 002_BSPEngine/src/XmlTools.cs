using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace BSPEngine
{
    /// <summary>
    /// Reads and writes objects as XML with XmlSerializer. extraTypes lists the derived types that
    /// may stand in fields of a base type.
    /// </summary>
    public static class XmlTools
    {
        public delegate void FileExceptionHandler(string fileName, Exception exception);

        /// <summary>
        /// An object stored in its own file; the path it was loaded from or saved to is kept out of
        /// the XML.
        /// </summary>
        public class SerializableObjectWithFileNameTracking
        {
            [XmlIgnore]
            public string SavedFileName;
        }

        public struct ObjectWithTimestamp<_Ty>
        {
            public readonly _Ty Object;
            public readonly DateTime Timestamp;

            public ObjectWithTimestamp(_Ty obj, DateTime timestamp)
            {
                Object = obj;
                Timestamp = timestamp;
            }
        }

        static XmlSerializer CreateSerializer(Type type, Type[] extraTypes)
        {
            return extraTypes == null ? new XmlSerializer(type) : new XmlSerializer(type, extraTypes);
        }

        public static _Ty LoadObject<_Ty>(string fileName, Type[] extraTypes = null)
        {
            using (var fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return (_Ty)CreateSerializer(typeof(_Ty), extraTypes).Deserialize(fs);
        }

        /// <summary>
        /// Reads an object from an element (such as a debug method's configuration), the element's
        /// own name taken as the root name, as LoadObject(element, type) does.
        /// </summary>
        public static _Ty LoadObject<_Ty>(XmlElement element, Type[] extraTypes = null)
        {
            if (element == null)
                return default(_Ty);
            var ser = new XmlSerializer(typeof(_Ty), null, extraTypes ?? new Type[0], new XmlRootAttribute(element.LocalName) { Namespace = element.NamespaceURI }, null);
            using (var reader = new XmlNodeReader(element))
                return (_Ty)ser.Deserialize(reader);
        }

        /// <summary>
        /// Reads an object of the given type from an element written by SaveObjectToNode; the
        /// element's own name is taken as the root name.
        /// </summary>
        public static object LoadObject(XmlElement element, Type type, Type[] extraTypes = null)
        {
            if (element == null)
                return null;
            var ser = new XmlSerializer(type, null, extraTypes ?? new Type[0], new XmlRootAttribute(element.LocalName) { Namespace = element.NamespaceURI }, null);
            using (var reader = new XmlNodeReader(element))
                return ser.Deserialize(reader);
        }

        public static _Ty LoadObjectFromStream<_Ty>(Stream stream, Type[] extraTypes = null)
        {
            return (_Ty)CreateSerializer(typeof(_Ty), extraTypes).Deserialize(stream);
        }

        public static _Ty LoadObjectFromString<_Ty>(string text, Type[] extraTypes = null)
        {
            using (var reader = new StringReader(text))
                return (_Ty)CreateSerializer(typeof(_Ty), extraTypes).Deserialize(reader);
        }

        /// <summary>
        /// Writes the whole file anew; the folder must exist.
        /// </summary>
        public static void SaveObject(object obj, string fileName, Type[] extraTypes = null)
        {
            using (var fs = File.Create(fileName))
                SaveObjectToStream(obj, fs, extraTypes);
        }

        public static void SaveObjectToStream(object obj, Stream stream, Type[] extraTypes = null)
        {
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(stream, settings))
                CreateSerializer(obj.GetType(), extraTypes).Serialize(writer, obj);
        }

        public static string SaveObjectToString(object obj, Type[] extraTypes = null)
        {
            using (var writer = new StringWriter())
            {
                CreateSerializer(obj.GetType(), extraTypes).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static byte[] SaveObjectToByteArray(object obj, Type[] extraTypes = null)
        {
            using (var ms = new MemoryStream())
            {
                SaveObjectToStream(obj, ms, extraTypes);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Serializes obj into a detached element named elementName, for storing inside another
        /// serialized object. A null object gives null. Without keepNamespaceDeclarations the
        /// xsi/xsd declarations that XmlSerializer adds are dropped.
        /// </summary>
        public static XmlElement SaveObjectToNode(object obj, string elementName, bool keepNamespaceDeclarations)
        {
            if (obj == null)
                return null;
            var doc = new XmlDocument();
            var ser = new XmlSerializer(obj.GetType(), new XmlRootAttribute(elementName));
            using (var writer = doc.CreateNavigator().AppendChild())
            {
                if (keepNamespaceDeclarations)
                    ser.Serialize(writer, obj);
                else
                {
                    var ns = new XmlSerializerNamespaces();
                    ns.Add("", "");
                    ser.Serialize(writer, obj, ns);
                }
            }
            return doc.DocumentElement;
        }
    }
}
