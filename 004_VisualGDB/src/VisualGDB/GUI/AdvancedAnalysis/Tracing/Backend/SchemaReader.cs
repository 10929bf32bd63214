/*
 * Writes a DumpNode tree depth-first as a tagged binary stream and parses it back. Each node's
 * fields are written in a fixed order, followed by its child count and its children. ReadNodes
 * must consume them in that exact order. Strings are stored as the int that IHashProvider gives,
 * and resolved on read through IStringTable, so the reader's table must match the one that hashed
 * the strings. An unknown layout or disposition tag throws on read; a layout or operand type with
 * no tag throws on write.
 */
using System;
using System.IO;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// Stores a trace schema (the DumpNode tree of the traced items) and reads it back. Strings go
    /// to a string table (their hash is their index there); each node holds its name, ID, type and
    /// view, its declaration, its layout, its disposition and its children.
    /// </summary>
    public static class SchemaReader
    {
        /// <summary>
        /// Each tag except LayoutNone is followed by one Int32: the fixed size, or the string's
        /// maximum length.
        /// </summary>
        const byte LayoutNone = 0, LayoutFixed = 1, LayoutString = 2;
        /// <summary>
        /// Offset and Array payloads are written here. Tags 4, 5 and 14 are only decoded here, so
        /// the output of ValueOperand.Write has to begin with one of them for ReadDisposition to
        /// accept it.
        /// </summary>
        const byte DispositionNone = 0, DispositionPointer = 4, DispositionAddress = 5, DispositionValue = 14, DispositionOffset = 0x40, DispositionArray = 0x41;

        public static byte[] WriteSchema(IHashProvider strings, DumpNode[] nodes)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryTagWriter(stream))
                WriteNodes(writer, strings, nodes);
            // MemoryStream.ToArray still works after the stream is closed, so the bytes can be
            // taken once the writer has been disposed.
            return stream.ToArray();
        }

        public static DumpNode[] ReadSchema(ref ByteStream stream, ISettingsSource views, IStringTable strings)
        {
            // The stream is passed by ref, so the caller's position moves past the whole schema.
            return ReadNodes(ref stream, views, strings);
        }

        static void WriteNodes(BinaryTagWriter writer, IHashProvider strings, DumpNode[] nodes)
        {
            // A null array is written as count 0 and reads back as an empty array, not as null.
            writer.WriteInt32(nodes?.Length ?? 0);
            foreach (var node in nodes ?? new DumpNode[0])
            {
                // A node without a TracedValue writes -1 for its ID, type, view and file, and 0
                // for its line.
                var value = node.Node;
                WriteString(writer, strings, node.Name);
                WriteString(writer, strings, value?.UniqueID);
                WriteString(writer, strings, value?.TypeName);
                WriteString(writer, strings, value?.ValueView?.ID);
                WriteString(writer, strings, value?.Location.FileName);
                writer.WriteInt32(value?.Location.Line ?? 0);
                WriteLayout(writer, node.Descriptor?.Layout);
                WriteDisposition(writer, node.Descriptor?.Disposition);
                WriteNodes(writer, strings, node.Children);
            }
        }

        static DumpNode[] ReadNodes(ref ByteStream stream, ISettingsSource views, IStringTable strings)
        {
            // The array is sized from the count first. Each child list is read right after its
            // parent's own fields, mirroring WriteNodes.
            var nodes = new DumpNode[stream.ReadInt32()];
            for (int i = 0; i < nodes.Length; i++)
            {
                string name = ReadString(ref stream, strings);
                string id = ReadString(ref stream, strings);
                string typeName = ReadString(ref stream, strings);
                string viewID = ReadString(ref stream, strings);
                string file = ReadString(ref stream, strings);
                int line = stream.ReadInt32();
                // The same TraceDetails object becomes both the node's Descriptor and the details
                // of its TracedValue.
                var details = new TraceDetails { Layout = ReadLayout(ref stream), Disposition = ReadDisposition(ref stream) };
                // A missing file name gives a default SourceLocation, so the stored line is
                // dropped. An unknown or null view ID leaves the view null.
                var value = new TracedValue(name, id, typeName, details, file == null ? default(SourceLocation) : new SourceLocation(file, line), views.FindView(viewID));
                nodes[i] = new DumpNode { Name = name, Descriptor = details, Node = value, Children = ReadNodes(ref stream, views, strings) };
            }
            return nodes;
        }

        /// <summary>
        /// A null string is stored as -1.
        /// </summary>
        static void WriteString(BinaryTagWriter writer, IHashProvider strings, string value)
        {
            // ReadString maps any negative index to null, so -1 is the only marker for a null
            // string.
            writer.WriteInt32(value == null ? -1 : strings.ComputeHash(value));
        }

        static string ReadString(ref ByteStream stream, IStringTable strings)
        {
            int index = stream.ReadInt32();
            return index < 0 ? null : strings.GetString(index);
        }

        static void WriteLayout(BinaryTagWriter writer, DataLayout layout)
        {
            if (layout == null)
                writer.WriteByte(LayoutNone);
            else if (layout is DataLayout.FixedSizeLayout fixedSize)
            {
                writer.WriteByte(LayoutFixed);
                writer.WriteInt32(fixedSize.Size);
            }
            else if (layout is DataLayout.NullTerminatedLayout str)
            {
                writer.WriteByte(LayoutString);
                // A null-terminated layout keeps its maximum length, which ReadLayout passes back
                // to the constructor.
                writer.WriteInt32(str.MaxLength);
            }
            else
                throw new NotSupportedException("Unsupported data layout: " + layout);
        }

        static DataLayout ReadLayout(ref ByteStream stream)
        {
            byte tag = stream.ReadByte();
            switch (tag)
            {
                case LayoutNone:
                    // Tag 0 returns null, mirroring a null layout on write.
                    return null;
                case LayoutFixed:
                    return new DataLayout.FixedSizeLayout(stream.ReadInt32());
                case LayoutString:
                    return new DataLayout.NullTerminatedLayout(stream.ReadInt32());
                default:
                    throw new Exception("Unknown data layout tag " + tag);
            }
        }

        /// <summary>
        /// Pointer and constant dispositions are written in their own tagged form.
        /// </summary>
        static void WriteDisposition(BinaryTagWriter writer, TraceOperand disposition)
        {
            if (disposition == null)
                writer.WriteByte(DispositionNone);
            else if (disposition is TraceOperand.PointerOperand || disposition is TraceOperand.ConstantOperand)
                ((ValueOperand)disposition).Write(writer);
            else if (disposition is TraceOperand.OffsetOperand offset)
            {
                writer.WriteByte(DispositionOffset);
                writer.WriteUInt64(offset.Offset);
            }
            else if (disposition is TraceOperand.ArrayOperand array)
            {
                writer.WriteByte(DispositionArray);
                // Count comes before stride. The reader takes both as Int32 and casts them back to
                // uint.
                writer.WriteUInt32(array.Count);
                writer.WriteUInt32(array.Stride);
            }
            else
                throw new NotSupportedException("A trace schema cannot hold the disposition " + disposition);
        }

        static TraceOperand ReadDisposition(ref ByteStream stream)
        {
            byte tag = stream.ReadByte();
            switch (tag)
            {
                case DispositionNone:
                    return null;
                case DispositionPointer:
                    // A pointer tag carries no payload on the read side.
                    return new TraceOperand.PointerOperand();
                case DispositionAddress:
                case DispositionValue:
                    // Address and value constants share one reader; the flag tells which tag was
                    // seen.
                    return TraceOperand.ConstantOperand.Read(tag == DispositionValue, ref stream);
                case DispositionOffset:
                    return new TraceOperand.OffsetOperand(stream.ReadUInt64());
                case DispositionArray:
                    // Count is read into a local first, so it is taken from the stream before the
                    // stride, matching the write order.
                    uint count = (uint)stream.ReadInt32();
                    return new TraceOperand.ArrayOperand(count, (uint)stream.ReadInt32());
                default:
                    throw new Exception("Unknown disposition tag " + tag);
            }
        }
    }
}
