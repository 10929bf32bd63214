/// <summary>
/// Serializes target memory into one flat byte array by running a linear list of ChainNode
/// instructions against a MemoryReader. Walk recurses once per nested scope (each repeat element,
/// dereferenced pointer or fixed offset), and each scope has its own Frame of base address and
/// running offset. All recursion levels share the position cursor, the output list and the scratch
/// buffer. Scopes close at an EndNode. SkipSubtree moves the cursor past a scope without emitting
/// anything, which happens for unreadable pointers and empty repeats.
/// </summary>
internal class FlatWalker
{
    /// <summary>
    /// An Address of ulong.MaxValue means there is no base address, as at the top level. Copy and
    /// skip nodes throw in that case.
    /// </summary>
    private struct Frame
    {
        public ulong Address;

        public uint Offset;

        public bool HasAddress => this.Address != ulong.MaxValue;
    }

    private MemoryReader reader;

    private ReadSettings settings;

    private readonly ChainNode[] nodes;

    /// <summary>
    /// Index into nodes shared by every recursive Walk call. A nested Walk returns with it resting
    /// on that scope's EndNode.
    /// </summary>
    private int position;

    private System.Collections.Generic.List<byte> output;

    /// <summary>
    /// Starts at 8 bytes so pointer reads and ToUInt64 fit. GetBuffer only ever grows it.
    /// </summary>
    private byte[] buffer = new byte[8];

    public FlatWalker(MemoryReader reader, ReadSettings settings, ChainNode[] nodes)
    {
        this.reader = reader;
        this.settings = settings;
        this.nodes = nodes;
    }

    public byte[] Flatten()
    {
        this.position = 0;
        this.output = new System.Collections.Generic.List<byte>();
        this.Walk(new Frame
        {
            Address = ulong.MaxValue
        });
        return this.output.ToArray();
    }

    private byte[] GetBuffer(int size)
    {
        if (this.buffer.Length < size)
        {
            this.buffer = new byte[size];
        }
        return this.buffer;
    }

    private void Walk(Frame frame)
    {
        while (this.position < this.nodes.Length)
        {
            ChainNode node = this.nodes[this.position];
            if (node is ChainNode.CopyNode copy)
            {
                if (!frame.HasAddress)
                {
                    throw new System.Exception("Invalid context");
                }
                // Only the bytes actually read are appended, but Offset still advances by the full
                // Size.
                int count = this.reader.ReadMemory(frame.Address + frame.Offset, this.GetBuffer((int)copy.Size), 0, (int)copy.Size);
                for (int k = 0; k < count; k++)
                {
                    this.output.Add(this.buffer[k]);
                }
                frame.Offset += copy.Size;
            }
            else if (node is ChainNode.SkipNode skip)
            {
                if (!frame.HasAddress)
                {
                    throw new System.Exception("Invalid context");
                }
                frame.Offset += skip.Size;
            }
            else if (node is ChainNode.RepeatNode repeat)
            {
                // Each pass rewinds to the first body node, so the body is walked once per
                // element. After the last pass, the position is on the body's EndNode, and the
                // step at the loop's end moves past it. With no elements the body is skipped to
                // that EndNode.
                int nextInstruction = ++this.position;
                uint j;
                for (j = 0u; j < repeat.Count; j++)
                {
                    this.position = nextInstruction;
                    Frame child = frame;
                    // For example, with Offset 0x10, Stride 8 and j = 2, the element starts at
                    // Address + 0x20. Each element's own offset restarts at zero.
                    child.Address = frame.Address + repeat.Offset + repeat.Stride * j;
                    child.Offset = 0u;
                    this.Walk(child);
                }
                if (j == 0u)
                {
                    this.SkipSubtree();
                }
            }
            else if (node is ChainNode.PointerNode pointer)
            {
                this.position++;
                this.reader.ReadMemory(frame.Address + pointer.Offset, this.buffer, 0, this.settings.PointerSize);
                // Zeroes the high bytes so a narrower pointer is zero-extended. With a PointerSize
                // of 4, bytes 4 to 7 become zero.
                for (int i = this.settings.PointerSize; i < 8; i++)
                {
                    this.buffer[i] = 0;
                }
                ulong num = System.BitConverter.ToUInt64(this.buffer, 0);
                // A flag byte of 1 or 0 precedes the pointee data, so a reader of the output knows
                // whether the nested block follows.
                if (this.reader.IsReadable(num + (uint)pointer.Context.Start, pointer.Context.End - pointer.Context.Start))
                {
                    this.output.Add(1);
                    this.Walk(new Frame
                    {
                        Address = num
                    });
                }
                else
                {
                    this.output.Add(0);
                    this.SkipSubtree();
                }
            }
            else if (node is ChainNode.OffsetNode offset)
            {
                this.position++;
                // The new scope starts at an absolute address and ignores the current frame.
                this.Walk(new Frame
                {
                    Address = offset.Address
                });
            }
            else if (node is ChainNode.StringNode str)
            {
                uint num2 = 0u;
                bool terminated = false;
                // A negative MaxLength falls back to the settings limit. The terminator is emitted
                // too, and if the limit is reached first, a 0 is appended. For example, limit 3
                // over "abcd" outputs a, b, c, 0.
                while (num2 != ((str.MaxLength < 0) ? this.settings.MaxStringLength : str.MaxLength))
                {
                    if (this.reader.ReadMemory(frame.Address + str.Offset + num2, this.buffer, 0, 1) != 1)
                    {
                        throw new System.Exception(string.Format("Failed to read memory at 0x{0:x8}", frame.Address + str.Offset + num2));
                    }
                    this.output.Add(this.buffer[0]);
                    if (this.buffer[0] == 0)
                    {
                        terminated = true;
                        break;
                    }
                    num2++;
                }
                if (!terminated)
                {
                    this.buffer[0] = 0;
                    this.output.Add(0);
                }
            }
            else if (node is ChainNode.EndNode)
            {
                // Leaves position on the EndNode; the caller's increment steps past it.
                break;
            }
            this.position++;
        }
    }

    /// <summary>
    /// Starts on a scope's first node and counts depth, where scope openers add one and EndNodes
    /// remove one. It stops on the matching EndNode. For Repeat, Copy, End, End, the inner Repeat
    /// raises depth to 1, the first End returns it to 0, and the second End stops.
    /// </summary>
    private void SkipSubtree()
    {
        int num = 0;
        while (this.position < this.nodes.Length)
        {
            ChainNode node = this.nodes[this.position];
            if (!(node is ChainNode.RepeatNode) && !(node is ChainNode.PointerNode) && !(node is ChainNode.OffsetNode))
            {
                if (node is ChainNode.EndNode)
                {
                    if (num-- == 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                num++;
            }
            this.position++;
        }
    }
}
