using ZalmeZa.Debugging.Tracing;
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using System.Linq;
using ZalmeZa.FileFormats;
using System.IO;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public static class TraceFileWriter
{
    public struct TraceFileHeader
    {

        public long DataOffset;

        public long Size;

        public long EndOffset => DataOffset + Size;
    }

    /// <summary>
    /// Writes the header and data from offset 0, then the titled compressed view state; returns
    /// where the data block lies.
    /// </summary>
    public static TraceFileHeader Save(System.IO.Stream stream, TraceFileViewState state, TraceSerializationContext context)
    {

        var bw = new BinaryWriter(stream);

        TraceFileHeader result = TraceFileWriter.WriteHeader(state, context, bw);

        byte[] bytes;

        using (var mem = new MemoryStream())
        {
            // leaveOpen is true so that disposing the gzip stream flushes its trailer without
            // closing mem, which is still read afterwards.
            using (var gzip = new System.IO.Compression.GZipStream(mem, System.IO.Compression.CompressionMode.Compress, true))
            {
                BSPEngine.XmlTools.SaveObjectToStream(state, gzip, new Type[0]);
            }

            bytes = mem.ToArray();
        }

        var enc = System.Text.Encoding.UTF8;

        // After the data block come two int lengths (title bytes, compressed bytes), then the
        // UTF-8 title, then the gzip view state.
        var nameBytes = enc.GetBytes(state?.Title ?? "");
        bw.Write(nameBytes.Length);
        bw.Write(bytes.Length);
        bw.Write(nameBytes);

        StreamSocketExtensions.WriteBytes(stream, bytes);

        // Truncates anything left over from a longer earlier save of the same stream.
        stream.SetLength(stream.Position);

        return result;
    }

    static TraceFileHeader WriteHeader(TraceFileViewState state, TraceSerializationContext context, BinaryWriter writer)
    {

        var stream = writer.BaseStream;
        // The first 8 bytes hold the data size as a long; an existing value is read back,
        // otherwise a zero placeholder is written.
        stream.Position = 0;

        long size = 0;
        if (stream.Length >= 8)
            size = new BinaryReader(stream).ReadInt64();
        else
            writer.Write(0L);

        TraceFileHeader result = new TraceFileHeader
        {

            DataOffset = stream.Position,
            Size = size
        };

        // The context may write data after the header and grow size; if it changed, the size at
        // offset 0 is rewritten below.
        if (context != null)
            context.WriteIndexData(stream, ref size, ref state.DataViews, ref state.SearchIndexes, ref state.IndexedFieldTable);

        if (result.Size != size)
        {
            result.Size = size;

            stream.Position = 0;
            writer.Write(size);
        }

        // Leaves the stream at the end of the data block so that the caller appends the title and
        // view state after it.
        stream.Position = result.EndOffset;
        return result;

    }
}
