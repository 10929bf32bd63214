using System;
using System.Collections.Generic;

/// <summary>
/// The relocation types whose field is a plain little-endian address, per machine: for these the
/// relocated value can be written, or moved by a changed symbol value, without decoding an
/// instruction. Any other type has a writer of zero width.
/// </summary>
public static class RelocationWriters
{
	const int EM_386 = 3, EM_ARM = 40, EM_X86_64 = 62, EM_AARCH64 = 183, EM_RISCV = 243;

	static readonly Dictionary<int, Dictionary<int, PatchWriter>> _Writers = new Dictionary<int, Dictionary<int, PatchWriter>>
	{
		[EM_386] = new Dictionary<int, PatchWriter>
		{
			[1] = new PatchWriter(32, null, "R_386_32"),
		},
		[EM_ARM] = new Dictionary<int, PatchWriter>
		{
			[2] = new PatchWriter(32, null, "R_ARM_ABS32"),
			[38] = new PatchWriter(32, null, "R_ARM_TARGET1"),
		},
		[EM_X86_64] = new Dictionary<int, PatchWriter>
		{
			[1] = new PatchWriter(64, null, "R_X86_64_64"),
			[10] = new PatchWriter(32, false, "R_X86_64_32"),
			[11] = new PatchWriter(32, true, "R_X86_64_32S"),
		},
		[EM_AARCH64] = new Dictionary<int, PatchWriter>
		{
			[257] = new PatchWriter(64, null, "R_AARCH64_ABS64"),
			[258] = new PatchWriter(32, null, "R_AARCH64_ABS32"),
		},
		[EM_RISCV] = new Dictionary<int, PatchWriter>
		{
			[1] = new PatchWriter(32, null, "R_RISCV_32"),
			[2] = new PatchWriter(64, null, "R_RISCV_64"),
		},
	};

	public static PatchWriter GetWriter(int machine, int relocationType)
	{
		if (_Writers.TryGetValue(machine, out var writers) && writers.TryGetValue(relocationType, out var writer))
			return writer;
		return default(PatchWriter);
	}

	/// <summary>
	/// Moves relocated fields of a linked file that still holds its relocations: the field already
	/// holds the old symbol value plus the addend, so the difference to the new value is added.
	/// </summary>
	public class Relocator : IDisposable
	{
		readonly RelocationEngine _Engine;

		public Relocator(RelocationEngine engine)
		{
			_Engine = engine;
		}

		public void Relocate(ulong address, int relocationType, ulong oldSymbolValue, ulong newSymbolValue, byte[] data, int offset)
		{
			var writer = GetWriter(_Engine.Machine, relocationType);
			if (!writer.HasWidth)
				throw new NotSupportedException(string.Format("Unsupported relocation type {0} at 0x{1:x}", relocationType, address));
			if (offset < 0 || offset + writer.width / 8 > data.Length)
				throw new Exception(string.Format("Relocation at 0x{0:x} is outside its section", address));
			writer.WriteAddend(data, offset, newSymbolValue - oldSymbolValue, 0, true);
		}

		public void Dispose()
		{
		}
	}
}
