using System;
using System.Linq;
using System.IO;
using Type = System.Type;

/// <summary>
/// Loads a data chunk from a file that is updated by different applications 
/// </summary>
/// <typeparam name="TDataType">Type of the stored data</typeparam>
[PersistentStore]
public class SerializedFileStore<TDataType> : FileDataStore<TDataType>, IValueHolder<TDataType> where TDataType : new()
{
    public SerializedFileStore(string fileName, ReadOptions options = ReadOptions.None2) : base(fileName,options)
    {
    }

    /// <summary>
    /// Reads go through Data, so caching and reload rules apply.
    /// </summary>
    TDataType IValueHolder<TDataType>.Value
    {
        get
        {
            return Data;
        }
    }

    protected override TDataType ReadData(Stream ixviro)
    {
        return BSPEngine.XmlTools.LoadObjectFromStream<TDataType>(ixviro, new Type[0]);
    }

    protected override void WriteData(Stream ixviro, TDataType chunk)
    {
        BSPEngine.XmlTools.SaveObjectToStream(chunk, ixviro, new Type[0]);
    }
}
