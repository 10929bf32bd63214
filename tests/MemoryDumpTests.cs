/*
 * Checks MemoryDumpSerializer and FlatWalker against ImageMemory, a 64-byte image mapped at Base
 * that returns zero bytes for reads outside it. The serializer takes a tree of DumpNode
 * descriptors, each pairing an operand that picks an address with a layout that sets how many
 * bytes to copy. The walker takes a flat chain of ChainNode items, with each nested scope closed
 * by an EndNode. Both append the bytes they copy to one array in visiting order, and the second
 * ReadSettings value limits strings that have no limit of their own.
 */
using System;
using System.Text;
using Xunit;

/// <summary>
/// The memory dumps of traced data, read from a made memory image: the dump serializer walks a
/// tree of dump nodes, the flat walker a compiled trace chain.
/// </summary>
public class MemoryDumpTests
{
    internal const ulong Base = 0x20000000;

    /// <summary>
    /// A RAM image at Base: a word, a pointer to a string, three halfwords 4 bytes apart and a
    /// pointer into unmapped memory.
    /// </summary>
    internal class ImageMemory : MemoryReader
    {
        readonly byte[] _Image = new byte[0x40];

        public ImageMemory()
        {
            // Offset 0 holds 0x11223344 in host byte order, which on a little-endian host starts
            // the dump with 44 33 22 11.
            BitConverter.GetBytes(0x11223344u).CopyTo(_Image, 0);
            // Offset 4 points to Base + 0x10, where "hello" and its terminating zero are stored.
            BitConverter.GetBytes((uint)Base + 0x10).CopyTo(_Image, 4);
            // Offset 8 points to 0xDEAD0000, outside the image, so following that pointer reads
            // nothing.
            BitConverter.GetBytes(0xDEAD0000u).CopyTo(_Image, 8);
            Encoding.ASCII.GetBytes("hello\0").CopyTo(_Image, 0x10);
            // Halfwords 1, 2 and 3 go to offsets 0x20, 0x24 and 0x28: 2 bytes of data every 4
            // bytes.
            for (int i = 0; i < 3; i++)
                BitConverter.GetBytes((ushort)(i + 1)).CopyTo(_Image, 0x20 + i * 4);
        }

        public override int ReadMemory(ulong address, byte[] buffer, int offset, int count)
        {
            // An address outside the image gives a count of 0 rather than an exception, and
            // callers must treat that as a failed read.
            if (address < Base || address >= Base + (ulong)_Image.Length)
                return 0;
            // A read running past the end is cut short, so 8 bytes asked at Base + 0x3C copy only
            // 4.
            int done = Math.Min(count, _Image.Length - (int)(address - Base));
            Array.Copy(_Image, (int)(address - Base), buffer, offset, done);
            return done;
        }
    }

    static DumpNode Node(TraceOperand disposition, DataLayout layout, params DumpNode[] children)
    {
        return new DumpNode { Descriptor = new TraceDetails { Disposition = disposition, Layout = layout }, Children = children };
    }

    [Fact]
    public void DumpHoldsTheWordTheStringBehindThePointerAndTheArray()
    {
        // The first tree copies the word at Base, then follows the pointer at offset 4 and copies
        // the string; the second copies three 2-byte elements from Base + 0x20. Nodes with a null
        // layout add no bytes, which gives 4 + 6 + 6 = 16 bytes.
        var nodes = new[]
        {
            Node(new TraceOperand.ConstantOperand(Base), new DataLayout.FixedSizeLayout(4),
                Node(new TraceOperand.OffsetOperand(4), null,
                    Node(new TraceOperand.PointerOperand(), new DataLayout.NullTerminatedLayout()))),
            Node(new TraceOperand.ConstantOperand(Base + 0x20), null,
                Node(new TraceOperand.ArrayOperand(3, 4), new DataLayout.FixedSizeLayout(2))),
        };

        byte[] dump = new MemoryDumpSerializer(new ImageMemory(), new ReadSettings(4, 1024)).Serialize(nodes);

        Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11, (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o', 0, 1, 0, 2, 0, 3, 0 }, dump);
    }

    [Fact]
    public void StringWithoutItsOwnLimitStopsAtTheSettingsLimitWithAZero()
    {
        var nodes = new[] { Node(new TraceOperand.ConstantOperand(Base + 0x10), new DataLayout.NullTerminatedLayout()) };

        // A limit of 3 cuts "hello" to "hel", and a zero is appended, four bytes in all.
        byte[] dump = new MemoryDumpSerializer(new ImageMemory(), new ReadSettings(4, 3)).Serialize(nodes);

        Assert.Equal(new byte[] { (byte)'h', (byte)'e', (byte)'l', 0 }, dump);
    }

    [Fact]
    public void UnreadableDataFailsTheDump()
    {
        // The pointer at Base + 8 leads to 0xDEAD0000, where ImageMemory returns no bytes, so the
        // 4-byte read fails.
        var nodes = new[] { Node(new TraceOperand.ConstantOperand(Base + 8), null, Node(new TraceOperand.PointerOperand(), new DataLayout.FixedSizeLayout(4))) };

        var ex = Assert.Throws<Exception>(() => new MemoryDumpSerializer(new ImageMemory(), new ReadSettings(4, 1024)).Serialize(nodes));
        Assert.Equal("Failed to read memory at 0xdead0000", ex.Message);
    }

    [Fact]
    public void WalkedChainFlagsReadablePointersAndSkipsWhatUnreadableOnesLeadTo()
    {
        // Unlike the serializer, each PointerNode here emits one byte before its target: 1 for the
        // readable pointer at offset 4, and 0 for the one at offset 8, whose CopyNode is then
        // skipped. The repeat copies the halfwords at 0x20, 0x24 and 0x28.
        var chain = new ChainNode[]
        {
            new ChainNode.OffsetNode(Base, null, false),
                new ChainNode.CopyNode(4),
                new ChainNode.PointerNode(4, new TraceContext(0, 6)),
                    new ChainNode.StringNode(0, -1),
                new ChainNode.EndNode(),
                new ChainNode.PointerNode(8, new TraceContext(0, 4)),
                    new ChainNode.CopyNode(4),
                new ChainNode.EndNode(),
                new ChainNode.RepeatNode(4, 0x20, 3),
                    new ChainNode.CopyNode(2),
                new ChainNode.EndNode(),
            new ChainNode.EndNode(),
        };

        byte[] data = new FlatWalker(new ImageMemory(), new ReadSettings(4, 1024), chain).Flatten();

        Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11, 1, (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o', 0, 0, 1, 0, 2, 0, 3, 0 }, data);
    }

    [Fact]
    public void WalkedChainSkipsTheBodyOfAnEmptyRepeat()
    {
        // A count of zero skips both CopyNodes up to the matching EndNode, and walking resumes
        // after it, so only the word at Base is copied.
        var chain = new ChainNode[]
        {
            new ChainNode.OffsetNode(Base, null, false),
                new ChainNode.RepeatNode(4, 0x20, 0),
                    new ChainNode.CopyNode(2),
                    new ChainNode.CopyNode(2),
                new ChainNode.EndNode(),
                new ChainNode.CopyNode(4),
            new ChainNode.EndNode(),
        };

        byte[] data = new FlatWalker(new ImageMemory(), new ReadSettings(4, 1024), chain).Flatten();

        Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11 }, data);
    }
}
