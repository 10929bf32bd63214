/*
 * Extension methods that write TypeId and EntityId values as their raw Value, to a BinaryWriter or
 * a BufferWriter, and read them back as 32-bit unsigned integers from a BinaryReader or a
 * BinaryTagReader.
 */
using System.IO;

static class BinaryExtensions
{
    public static void WriteTypeId(this BinaryWriter w, TypeId idx)
    {
        w.Write(idx.Value);
    }

    public static void WriteEntityId(this BinaryWriter w, EntityId addr)
    {
        w.Write(addr.Value);
    }

    public static void WriteTypeIdToBuffer(this ref BufferWriter w, TypeId idx)
    {
        w.write(idx.Value);
    }

    public static void WriteEntityIdToBuffer(this ref BufferWriter w, EntityId addr)
    {
        w.write(addr.Value);
    }

    public static TypeId ReadTypeId(this BinaryReader r)
    {
        return TypeId.fromUInt(r.ReadUInt32());
    }

    /// <summary>
    /// FromRaw keeps all 32 bits, the global bit included, so an id written by WriteEntityId reads
    /// back unchanged.
    /// </summary>
    public static EntityId ReadEntityId(this BinaryReader r)
    {
        return EntityId.FromRaw(r.ReadUInt32());
    }

    public static TypeId ReadTypeIdFromBuffer(this ref BinaryTagReader r)
    {
        return TypeId.fromUInt(r.readUInt32());
    }

    public static EntityId ReadEntityIdFromBuffer(this ref BinaryTagReader r)
    {
        return EntityId.FromRaw(r.readUInt32());
    }
}
