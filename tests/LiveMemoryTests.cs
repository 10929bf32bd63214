using System;
using System.Collections.Generic;
using BSPEngine;
using Xunit;

/// <summary>
/// Reading target memory for live watches: neighbouring requests are read as one.
/// </summary>
public class LiveMemoryTests
{
    /// <summary>
    /// Target memory in an array; a negative access size means any size can be read at once.
    /// </summary>
    class ArrayMemory : ILiveMemoryEvaluator
    {
        public readonly byte[] Memory = new byte[256];
        public readonly List<string> Reads = new List<string>();

        public ArrayMemory()
        {
            for (int i = 0; i < Memory.Length; i++)
                Memory[i] = (byte)i;
        }

        public int[] SupportedAccessSizes => new[] { 1, 2, 4, -1 };

        public byte[] ReadMemory(ulong address, int size)
        {
            Reads.Add(string.Format("0x{0:x}+{1}", address, size));
            var result = new byte[size];
            Array.Copy(Memory, (int)address, result, 0, size);
            return result;
        }

        public event LiveMemoryLineHandler LineTransferred { add { } remove { } }
        public void Start() { }
        public void WriteMemory(ulong address, byte[] value, int offset, int length) => Array.Copy(value, offset, Memory, (int)address, length);
        public bool TryCauseBreak() => false;
        public void Dispose() { }
    }

    static AlignedIORequest Read(ulong address) => new AlignedIORequest { Address = address, WordSize = 4, WordCount = 1, Buffer = new byte[4], Direction = LiveMemoryIODirection.Read };

    [Fact]
    public void NeighbouringReadsAreIssuedAsOne()
    {
        var memory = new ArrayMemory();
        var requests = new[] { Read(0x14), Read(0x40), Read(0x10) };

        var totals = MemoryRequestCoalescer.ExecuteCoalesced(memory, requests, CoalesceOptions.Default);

        Assert.Equal(new[] { "0x10+8", "0x40+4" }, memory.Reads);
        Assert.Equal(2, totals.RequestCount);
        Assert.Equal(12, totals.ByteCount);
        Assert.Equal(new byte[] { 0x14, 0x15, 0x16, 0x17 }, requests[0].Buffer);
        Assert.Equal(new byte[] { 0x40, 0x41, 0x42, 0x43 }, requests[1].Buffer);
        Assert.Equal(new byte[] { 0x10, 0x11, 0x12, 0x13 }, requests[2].Buffer);
        Assert.All(requests, r => Assert.Equal(1u, r.WordsDone));
    }
}
