/*
 * Renders target addresses as zero-padded hex and reads target memory. Reads that would wrap past
 * the top of the pointer-sized address space are trimmed first, then an optional reader is tried
 * before the examine, byte-level or MI fallbacks chosen by settings.
 */
using System;

public partial class GdbSession : GdbDebugger
{
	public override string FormatAddress(ulong address, int minDigits = 0)
	{
                int pointerSize = this.PrimitiveTypeSizes?.h ?? 8;
                int digits = pointerSize * 2;
                ulong mask = (pointerSize == 8) ? 0xFFFFFFFFFFFFFFFFUL : (1UL << (pointerSize * 8)) - 1UL;
                // Sign-extended addresses are cut to pointer width, so with 4-byte pointers
                // 0xFFFFFFFF80000000 prints as 0x80000000.
                if ((address & ~mask) == ~mask)
                        address &= mask;
                return "0x" + address.ToString("x" + Math.Max(digits, minDigits));
	}

	public byte[] ReadMemory(ulong address, int size, out uint error)
	{
		error = 0u;
		ulong mask = ulong.MaxValue;
		if (this.PrimitiveTypeSizes.h != 8)
			mask = (1ul << this.PrimitiveTypeSizes.h * 8) - 1ul;

		// A masked end below the start means the range wraps, so with 4-byte pointers address
		// 0xFFFFFFF0 and size 32 trim to 16 bytes.
		if ((address + (uint)size & mask) < address)
		{
			int available = (int)(mask - address) + 1;
			if (available < 0 || available > size)
			{
				this.v6("Invalid trimmed memory read size: " + available.ToString());
				return null;
			}
			size = available;
		}

		MemoryReader reader = c1;
		byte[] data = reader != null ? reader.a(this, address, size) : null;
		if (data != null)
			return data;

		if (this.settings.ExamineMemoryWithXCommand)
			return ReadMemoryViaExamine(address, size);

		if (this.settings.Features.ByteLevelMemoryCommandsAvailable)
			return ReadMemoryBytes(address, size, out error);

		return this.ReadMemoryViaMi(address, size);
	}
}
