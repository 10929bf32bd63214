/*
 * Checks MemoryRequestCoalescer against an in-memory evaluator whose 64 bytes all start as 0xAA.
 * Its reads and writes index that array directly by address.
 */
using System;
using System.Linq;
using BSPEngine;
using Xunit;

public class MemoryRequestCoalescerTests
{
	class Memory : ILiveMemoryEvaluator
	{
		public readonly byte[] Bytes = Enumerable.Repeat((byte)0xAA, 64).ToArray();
		public event LiveMemoryLineHandler LineTransferred { add { } remove { } }
		public int[] SupportedAccessSizes => new[] { 1, 2, 4 };
		public void Start() { }
		public byte[] ReadMemory(ulong address, int size) => Bytes.Skip((int)address).Take(size).ToArray();
		public void WriteMemory(ulong address, byte[] value, int offset, int length) => Array.Copy(value, offset, Bytes, (int)address, length);
		public bool TryCauseBreak() => false;
		public void Dispose() { }
	}

	/// <summary>
	/// Each request writes one 4-byte word at the address, with data as its buffer.
	/// </summary>
	static AlignedIORequest Write(ulong address, params byte[] data)
	{
		return new AlignedIORequest { Direction = LiveMemoryIODirection.Write, Address = address, WordSize = 4, WordCount = 1, Buffer = data };
	}

	// Two writes 4 bytes apart, with gaps allowed: both are written and the bytes between them
	// keep what the memory held.
	[Fact]
	public void WritesWithAGapBetweenThemLeaveTheGapAsItWas()
	{
		var memory = new Memory();
		var requests = new[] { Write(0x10, 1, 2, 3, 4), Write(0x18, 5, 6, 7, 8) };

		// The options allow gaps of up to 16 bytes, more than the 4 between 0x14 and 0x18. Even
		// so, the gap bytes must still read 0xAA afterwards, and each request must report one word
		// done.
		MemoryRequestCoalescer.ExecuteCoalesced(memory, requests, new CoalesceOptions { MaxGapBytes = 16, MaxOverheadPercent = 100 });

		Assert.Equal(new byte[] { 1, 2, 3, 4, 0xAA, 0xAA, 0xAA, 0xAA, 5, 6, 7, 8 }, memory.Bytes.Skip(0x10).Take(12).ToArray());
		Assert.All(requests, r => Assert.Equal(1u, r.WordsDone));
	}
}
