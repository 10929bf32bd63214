using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;

/// <summary>
/// Reads objects that are kept on disk as gzip-compressed XML.
/// </summary>
public static class SerializedType
{
    public const string GZipExtension = ".gz";

    /// <summary>
    /// Reads baseName.gz: the XML of one T, compressed with gzip.
    /// </summary>
    public static T LoadAndDeserializeFromGZipFile<T>(string baseName)
    {
        using (var fs = File.OpenRead(baseName + GZipExtension))
        using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            return (T)new XmlSerializer(typeof(T)).Deserialize(gz);
    }
}
