/*
 * Checks the tag-first binary form of trace operands. Write serializes an operand into bytes, and
 * each Read is then handed a stream that starts after the tag byte.
 */
using System.IO;
using Xunit;

public class TraceOperandTests
{
    /// <summary>
    /// Returns every byte the operand wrote, with its tag byte first.
    /// </summary>
    static byte[] Write(ValueOperand operand)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryTagWriter(stream))
            operand.Write(writer);
        return stream.ToArray();
    }

    [Fact]
    public void OperandsAreStoredTagFirstAndReadBackIntoTheSameOperand()
    {
        // A zero addend takes the short tag 7 without the second Int32.
        Assert.Equal(new byte[] { 7, 3, 0, 0, 0 }, Write(new TraceOperand.ContextOperand(3, 0)));

        byte[] data = Write(new TraceOperand.ContextPointerOperand(-4, 8, true));
        Assert.Equal(13, data[0]);
        // Starting the stream at offset 1 skips the tag byte (13), because Read expects to be
        // positioned on the operand's body.
        var stream = new ByteStream(data, 1, -1);
        var read = TraceOperand.ContextPointerOperand.Read(true, ref stream);
        Assert.Equal("*(context+-4) + 8", read.ToString());
        Assert.Equal(OperandKind.Value, read.Kind);

        var symbol = new TraceOperand.StringTableOperand(new SymbolInfo2("counter", "app.elf", null, 0x20000010, null));
        stream = new ByteStream(Write(symbol), 1, -1);
        // Compiling the read-back string-table operand yields a symbol node. The assertions show
        // that the name and address survive the round trip, while the file and tags are not kept.
        var node = (ChainNode.SymbolNode)TraceOperand.StringTableOperand.Read(ref stream).Compile(0, new TraceContext(0, 4));
        Assert.Equal("counter", node.Symbol.Name);
        Assert.Null(node.Symbol.File);
        Assert.Empty(node.Symbol.Tags);
        Assert.Equal(0x20000010UL, node.Symbol.Address);
    }
}
