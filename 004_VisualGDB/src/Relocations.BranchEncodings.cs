using System;

/// <summary>
/// The branch and PC-relative encoders that the tracepoint builder places in its code.
/// </summary>
internal partial class Relocations
{
	public class BranchOutOfRangeException : Exception
	{
		public BranchOutOfRangeException(string type, ulong from, ulong to, int delta) : base(string.Format("Cannot do a {0} from 0x{1:x8} to 0x{2:x8}: the delta of {3} is out of range", type, from, to, delta)) { }
	}

	public static class BranchEncodings
	{
		public const ulong Bit32Boundary = 4294967296UL;

		public static byte GetConditionalBranchImmediate8(ulong from, ulong to)
		{
			int? b = ShortConditionalEncoder.TryComputeOffset(from, to);
			if (!b.HasValue)
				throw new BranchOutOfRangeException("Relocated BCC", from, to, (int)(to - from - 4ul) / 2);
			return (byte)b.Value;
		}

		public static ushort GetConditionalBranchImmediate16(ulong from, ulong to)
		{
			return (ushort)ShortBranchEncoder.ComputeBranchOffset(from, to);
		}

		public static IBranchEncoder CreateConditionalBranch(uint cc)
		{
			return new ShortConditionalEncoder(string.Format("bcc|cc={0:x}", cc), (byte)(208u | cc));
		}

		public static ulong CombineOpcode(uint h, byte l)
		{
			return h << 8 | l;
		}

		public static IBranchEncoder LoadLiteral = new PcRelativeLoadEncoder();
		public static IBranchEncoder JumpLiteral = new PcRelativeJumpEncoder();
		public static IBranchEncoder AddressLiteral = new AdrEncoder();
		public static IBranchEncoder AddressSubtract = new AdrSubtractEncoder();
		public static IBranchRange BranchIfLowUnsigned = new ShortConditionalEncoder("blo", 211);
		public static IBranchRange BranchIfLowOrSame = new ShortConditionalEncoder("blo", 217);
		public static IBranchRange BranchIfHigher = new ShortConditionalEncoder("bhi", 216);
		public static IBranchRange BranchIfPositive = new ShortConditionalEncoder("bpl", 213);
		public static IBranchRange BranchIfNotEqual = new ShortConditionalEncoder("bne", 209);
		public static IBranchRange BranchIfEqual = new ShortConditionalEncoder("beq", 208);
		public static IBranchRange BranchIfNegative = new ShortConditionalEncoder("bmi", 212);
		public static IBranchEncoder WideBranchIfEqual = new WideConditionalEncoder("beq.w", 0);
		public static IBranchEncoder WideBranchIfNotEqual = new WideConditionalEncoder("bne.w", 1);
		public static IBranchEncoder SimulatedBranchIfEqual = new SimulatedConditionalEncoder("beq.w.simulated", 1);
		public static IBranchEncoder SimulatedBranchIfNotEqual = new SimulatedConditionalEncoder("bne.w.simulated", 0);
		public static IBranchEncoder UnconditionalBranch = new ShortBranchEncoder();
		public static IBranchEncoder BranchWithLink = new LongBranchEncoder();

		private class PcRelativeLoadEncoder : IBranchEncoder
		{
			public static uint ComputeLiteralOffset(ulong sourceStartAddress, ulong _targetAddress)
			{
				if ((_targetAddress & 3) != 0)
					throw new Exception(string.Format("PC-relative load slot at 0x{0:x8} is not aligned to 4 bytes", _targetAddress));
				uint w = (uint)(_targetAddress - (sourceStartAddress & ~3UL) - 4) / 4;
				if (w > 255)
					throw new BranchOutOfRangeException("PC-relative load", sourceStartAddress, _targetAddress, (int)w);
				return w;
			}

			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				ulong address = bufferStartAddress + offsetWithinArray;
				ulong targetAddress = CodeReferenceExtensions2.GetAddress(input.Target);
				ThumbEncodings.LdrLiteral LDR_PC = new ThumbEncodings.LdrLiteral { Rt = ComputeLiteralOffset(address, targetAddress), Register = (uint)input.Argument };
				return LDR_PC.Emit(buffer, (int)offsetWithinArray);
			}

			public void Validate(UInt64Pair input)
			{
				ComputeLiteralOffset(input.First, input.Second);
			}

			public string Describe(EncodingContext input)
			{
				return string.Format("ldr r{0}, [pc, #]", input.Argument);
			}

			public int GetSize(EncodingContext input)
			{
				return 2;
			}
		}

		private class PcRelativeJumpEncoder : IBranchEncoder
		{
			public static int ComputeJumpOffset(ulong sourceStartAddress, ulong _targetAddress)
			{
				if ((_targetAddress & 3) != 0)
					throw new Exception(string.Format("PC-relative load slot at 0x{0:x8} is not aligned to 4 bytes", _targetAddress));
				int w = (int)(_targetAddress - (sourceStartAddress & ~3UL) - 4);
				if (Math.Abs(w) >= 4096)
					throw new BranchOutOfRangeException("PC-relative jump", sourceStartAddress, _targetAddress, w);
				return w;
			}

			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				ulong address = bufferStartAddress + offsetWithinArray;
				ulong targetAddress = CodeReferenceExtensions2.GetAddress(input.Target);
				ThumbEncodings.WideLdrLiteral LDR_PC = new ThumbEncodings.WideLdrLiteral
				{
					Offset = EncodingHelpers.EncodeSignedOffset(ComputeJumpOffset(address, targetAddress), false),
					Register = 15u
				};
				return LDR_PC.Emit(buffer, (int)offsetWithinArray);
			}

			public void Validate(UInt64Pair input)
			{
				ComputeJumpOffset(input.First, input.Second);
			}

			public string Describe(EncodingContext input)
			{
				return "ldr pc, [pc, #]";
			}

			public int GetSize(EncodingContext input)
			{
				return 4;
			}
		}

		private class AdrEncoder : IBranchEncoder
		{
			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				ulong address = bufferStartAddress + offsetWithinArray;
				ulong targetAddress = CodeReferenceExtensions2.GetAddress(input.Target);
				uint distance = PcRelativeLoadEncoder.ComputeLiteralOffset(address, targetAddress);
				ThumbEncodings.AdrLiteral adr = new ThumbEncodings.AdrLiteral { Imm8 = distance, Rd = (uint)input.Argument };
				return adr.Emit(buffer, (int)offsetWithinArray);
			}

			public void Validate(UInt64Pair input)
			{
				PcRelativeLoadEncoder.ComputeLiteralOffset(input.First, input.Second);
			}

			public string Describe(EncodingContext input)
			{
				return string.Format("adr r{0}, [pc, #]", input.Argument);
			}

			public int GetSize(EncodingContext input)
			{
				return 2;
			}
		}

		private class AdrSubtractEncoder : IBranchEncoder
		{
			private static uint ComputePCDistance(ulong sourceStartAddress, ulong _targetAddress)
			{
				uint distance = (uint)(-(uint)(_targetAddress - (sourceStartAddress & ~3UL) - 4));
				if (distance > 255)
					throw new BranchOutOfRangeException("adr+sub", sourceStartAddress, _targetAddress, (int)distance);
				return distance;
			}

			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				ulong address = bufferStartAddress + offsetWithinArray;
				ulong targetAddress = CodeReferenceExtensions2.GetAddress(input.Target);
				var d = ComputePCDistance(address, targetAddress);
				if ((input.Argument & Bit32Boundary) != 0ul)
					d--;

				var adr = new ThumbEncodings.AdrLiteral { Imm8 = 0u, Rd = (uint)input.Argument };
				var sub = new ThumbEncodings.SubImmediate8 { Imm8 = (uint)input.Argument, Rdn = d };
				return adr.Emit(buffer, (int)offsetWithinArray) + sub.Emit(buffer, (int)offsetWithinArray + 2);
			}

			public void Validate(UInt64Pair input)
			{
				ComputePCDistance(input.First, input.Second);
			}

			public string Describe(EncodingContext input)
			{
				return string.Format("adr r{0}, [pc, #0] + sub r{1}, #", (uint)input.Argument, (uint)input.Argument);
			}

			public int GetSize(EncodingContext input)
			{
				return 4;
			}
		}

		private class SimulatedConditionalEncoder : IBranchEncoder
		{
			private readonly string Name;
			private readonly byte Condition;

			public SimulatedConditionalEncoder(string name, byte condition)
			{
				Name = name;
				Condition = condition;
			}

			public uint ComputeTarget(ulong from, ulong to)
			{
				return ShortBranchEncoder.ComputeBranchOffset(from + 2ul, to);
			}

			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				var skip = new ThumbEncodings.ConditionalBranch { Condition = Condition, Imm8 = 0u };
				var b = new ThumbEncodings.UnconditionalBranch { Imm11 = ComputeTarget(bufferStartAddress + offsetWithinArray, CodeReferenceExtensions2.GetAddress(input.Target)) };
				return skip.Emit(buffer, (int)offsetWithinArray) + b.Emit(buffer, (int)offsetWithinArray + 2);
			}

			public void Validate(UInt64Pair input)
			{
				ComputeTarget(input.First, input.Second);
			}

			public string Describe(EncodingContext input)
			{
				return string.Format("{0} {1}", Name, input.Target);
			}

			public int GetSize(EncodingContext input)
			{
				return 4;
			}
		}

		private class WideConditionalEncoder : IBranchEncoder
		{
			private readonly string Name;
			private readonly byte Condition;

			public WideConditionalEncoder(string name, byte condition)
			{
				Name = name;
				Condition = condition;
			}

			public int? TryComputeOffset(ulong from, ulong to)
			{
				int rel = (int)(to - from - 4) / 2;
				if (Math.Abs(rel) >= 1048576)
					return default(int?);
				return rel;
			}

			public int ComputeOffset(ulong from, ulong to)
			{
				var r = TryComputeOffset(from, to);
				if (r == null)
					throw new BranchOutOfRangeException(Name, from, to, (int)(to - from - 4) / 2);
				return r.Value;
			}

			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				ThumbEncodings.WideConditionalBranch b = new ThumbEncodings.WideConditionalBranch
				{
					Condition = Condition,
					Offset = (uint)ComputeOffset(bufferStartAddress + offsetWithinArray, CodeReferenceExtensions2.GetAddress(input.Target))
				};
				return b.Emit(buffer, (int)offsetWithinArray);
			}

			public void Validate(UInt64Pair input)
			{
				ComputeOffset(input.First, input.Second);
			}

			public string Describe(EncodingContext input)
			{
				return string.Format("{0} {1}", Name, input.Target);
			}

			public int GetSize(EncodingContext input)
			{
				return 4;
			}
		}

		private class ShortConditionalEncoder : IBranchRange, IBranchEncoder
		{
			private readonly string Name;
			private readonly byte Opcode;

			public ShortConditionalEncoder(string name, byte opcode)
			{
				Name = name;
				Opcode = opcode;
			}

			public bool CanEncode(BranchTarget target)
			{
				return TryComputeOffset(target.From, target.To).HasValue;
			}

			public static int? TryComputeOffset(ulong from, ulong to)
			{
				int rel = (int)(to - from - 4) / 2;
				if (rel > 127 || rel < -128)
					return default(int?);
				return rel;
			}

			public int ComputeOffset(ulong from, ulong to)
			{
				var r = TryComputeOffset(from, to);
				if (r == null)
					throw new BranchOutOfRangeException(Name, from, to, (int)(to - from - 4) / 2);
				return r.Value;
			}

			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				buffer[(int)offsetWithinArray] = (byte)ComputeOffset(bufferStartAddress + offsetWithinArray, CodeReferenceExtensions2.GetAddress(input.Target));
				buffer[(int)offsetWithinArray + 1] = Opcode;
				return 2;
			}

			public void Validate(UInt64Pair input)
			{
				ComputeOffset(input.First, input.Second);
			}

			public string Describe(EncodingContext input)
			{
				return string.Format("{0} {1}", Name, input.Target);
			}

			public int GetSize(EncodingContext input)
			{
				return 2;
			}
		}

		private class ShortBranchEncoder : IBranchEncoder
		{
			public static uint ComputeBranchOffset(ulong from, ulong to)
			{
				int rel = (int)(to - from - 4) / 2;
				if (rel > 1023 || rel < -1024)
					throw new BranchOutOfRangeException("branch", from, to, rel);
				return (uint)rel;
			}

			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				uint rel = ComputeBranchOffset(bufferStartAddress + offsetWithinArray, CodeReferenceExtensions2.GetAddress(input.Target));
				ThumbEncodings.UnconditionalBranch b = new ThumbEncodings.UnconditionalBranch
				{
					Imm11 = rel
				};
				return b.Emit(buffer, (int)offsetWithinArray);
			}

			public string Describe(EncodingContext input)
			{
				return string.Format("B {0}", input.Target);
			}

			public void Validate(UInt64Pair input)
			{
				ComputeBranchOffset(input.First, input.Second);
			}

			public int GetSize(EncodingContext input)
			{
				return 2;
			}
		}

		private class LongBranchEncoder : IBranchEncoder
		{
			public uint ComputeBranchOffset(ulong from, ulong to)
			{
				int rel = (int)(to - from - 4) / 2;
				if (Math.Abs(rel) >= 2097151)
					throw new BranchOutOfRangeException("branch", from, to, rel);

				return (uint)rel;
			}

			public int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray)
			{
				uint rel = ComputeBranchOffset(bufferStartAddress + offsetWithinArray, CodeReferenceExtensions2.GetAddress(input.Target));
				// The BL field holds J1 and J2 where the offset has I1 and I2 (J = NOT I XOR S).
				ThumbEncodings.BranchLink BY = new ThumbEncodings.BranchLink { Offset = (rel & 0x800000u) != 0 ? rel : rel ^ 0x600000u };
				return BY.Emit(buffer, (int)offsetWithinArray);
			}

			public string Describe(EncodingContext input)
			{
				return string.Format("BL {0}", input.Target);
			}

			public void Validate(UInt64Pair input)
			{
				ComputeBranchOffset(input.First, input.Second);
			}

			public int GetSize(EncodingContext input)
			{
				return 4;
			}
		}
	}
}
