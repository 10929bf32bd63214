/*
 * Defines the operand fields of trace definitions. Each field writes itself as a one-byte tag plus
 * a fixed payload, is rebuilt by a matching static Decode that reads only the payload, reports a
 * category, and builds the TraceStep that evaluates it. Three types write one of two tags and take
 * a flag in Decode that selects the variant: constants (5 or 14), context (7 or 12) and context
 * pointers (8 or 13).
 */
using System;
using BSPEngine.Tracing;
using MeldeTia.Tools;

public abstract partial class TraceOperand
{
	/// <summary>
	/// Uses tag 10 with four 32-bit values. The int/uint casts keep the bit pattern, so -1 is
	/// stored as 0xFFFFFFFF.
	/// </summary>
	public class TraceRegisterOperand : TraceOperand.Field
	{
		readonly uint FirstValue;
		readonly uint SecondValue;
		readonly uint ThirdValue;
		readonly uint FourthValue;

		public TraceRegisterOperand(int first, int second, int third, int fourth)
		{
			FirstValue = (uint)first;
			SecondValue = (uint)second;
			ThirdValue = (uint)third;
			FourthValue = (uint)fourth;
		}

		internal override void Encode(OperandWriter writer)
		{
			writer.WriteByte(10);
			writer.WriteUInt32(FirstValue);
			writer.WriteUInt32(SecondValue);
			writer.WriteUInt32(ThirdValue);
			writer.WriteUInt32(FourthValue);
		}

		internal static TraceRegisterOperand Decode(ref OperandReader reader)
		{
			var first   = reader.ReadInt32();
			var second  = reader.ReadInt32();
			var third   = reader.ReadInt32();
			var fourth  = reader.ReadInt32();

			return new TraceRegisterOperand(first, second, third, fourth);

		}

		public override string ToString()
		{
			// The text shows the second, third and first values; the fourth is not shown.
			return string.Format("<traceReg{0}>x{1}x{2}", SecondValue, ThirdValue, FirstValue);
		}

		public override OperandCategory Kind
		{
			get { return OperandCategory.Register; }
		}

		internal override TraceStep CreateStep(uint address, IMemoryRangeValue range)
		{
			return new TraceStep.RegisterStep(address, range, FirstValue, SecondValue, ThirdValue, FourthValue);
		}

		internal override TraceStep CreateStorageStep()
		{
			return new TraceStep.StorageStep(TraceStep.StorageStep.Mode.RemapToCanonical);
		}
	}

	/// <summary>
	/// Uses tag 4 with no payload.
	/// </summary>
	public class PointerOperand : Field
	{
		public override string ToString()
		{
			return "*ptr";
		}

		internal override void Encode(OperandWriter writer)
		{
			writer.WriteByte(4);
		}

		internal static PointerOperand Decode(ref OperandReader reader)
		{
			return new PointerOperand();
		}

		internal override TraceStep CreateStep(uint address, IMemoryRangeValue range)
		{
			return new TraceStep.PointerStep(address, range);
		}

		public override OperandCategory Kind
		{
			get { return OperandCategory.Static; }
		}
	}

	public class ConstantOperand : Field
	{
		readonly ulong Value;
		readonly bool IsWide;

		public ConstantOperand(ulong value, bool isWide = false)
		{
			Value = value;
			IsWide  = isWide;
		}

		/// <summary>
		/// A wide constant is written with tag 14 and reports Computed; otherwise tag 5 and Static.
		/// Both write the full 8-byte value.
		/// </summary>
		internal override void Encode(OperandWriter writer)
		{
			if (IsWide)
			{
				writer.WriteByte(14);
			}
			else
			{
				writer.WriteByte(5);
			}
			writer.WriteUInt64(Value);
		}

		internal static ConstantOperand Decode(bool isWide, ref OperandReader reader)
		{
			var value = reader.ReadUInt64();
			return new ConstantOperand(value, isWide);
		}

		public override string ToString()
		{
			// x8 pads to at least 8 hex digits, so 0x1234 prints as 0x00001234; larger values
			// print longer.
			return string.Format("0x{0:x8}", Value);
		}

		public override OperandCategory Kind
		{
			get
			{
				if (!IsWide)
					return OperandCategory.Static;
				return OperandCategory.Computed;
			}
		}

		internal override TraceStep CreateStep(uint address, IMemoryRangeValue range)
		{
			return new TraceStep.ConstantStep(Value, range, IsWide);
		}
	}

	public class ObjectOperand : Field
	{
		readonly ObjectSymbol Info;

		public ObjectOperand(ObjectSymbol info)
		{
			Info = info;
		}

		/// <summary>
		/// Uses tag 11, followed by three strings, the offset, the argument count and the
		/// arguments. Null Args is written as count 0, so it decodes as an empty array.
		/// </summary>
		internal override void Encode(OperandWriter writer)
		{
			writer.WriteByte(11);
			writer.WriteString(Info.ModuleName);
			writer.WriteString(Info.SourceFileName);
			writer.WriteString(Info.Name);
			writer.WriteUInt64(Info.Offset);
			writer.WriteInt32(Info.Args?.Length ?? 0);

			foreach (var arg in Info.Args ?? new string[0])
				writer.WriteString(arg);
		}

		internal static ObjectOperand Decode(ref OperandReader reader)
		{
			var modName = reader.ReadString();
			var sfile = reader.ReadString();
			var name = reader.ReadString();
			var offset        = reader.ReadUInt64();
			var argCount      = reader.ReadInt32();
			// A negative decoded count makes the array creation throw.
			var args          = new string[argCount];
			for (int i = 0; i < args.Length; i++)
				args[i] = reader.ReadString();
			return new ObjectOperand(new ObjectSymbol(modName, sfile, name, offset, args));
		}

		public override string ToString()
		{
			return Info.ToString();
		}


		public override OperandCategory Kind
		{
			get { return OperandCategory.Static; }
		}

		internal override TraceStep CreateStep(uint address, IMemoryRangeValue range)
		{
			return new TraceStep.ObjectStep(Info, range);
		}
	}

	public class SignedImmediateOperand : Field
	{
		readonly int Amount;

		public SignedImmediateOperand(int value)
		{
			Amount = value;
		}

		public override string ToString()
		{
			return string.Format("#{0}", Amount);
		}


		internal override void Encode(OperandWriter writer)
		{
			writer.WriteByte(6);
			// Only the low 8 bits of Amount are written, so 300 is stored as 44.
			writer.WriteByte((byte)Amount);
		}

		internal static SignedImmediateOperand Decode(ref OperandReader reader)
		{
			var amount = reader.ReadByte();
			return new SignedImmediateOperand(amount);
		}


		public override OperandCategory Kind
		{
			get { return OperandCategory.Computed; }
		}

		internal override TraceStep CreateStep(uint address, IMemoryRangeValue range)
		{
			// The step carries only Amount; address and range are not used.
			return new TraceStep.ImmediateStep(Amount);
		}
	}

	public class ContextOperand : Field
	{
		readonly int Offset;
		readonly int Addend;

		public ContextOperand(int first, int second)
		{
			Offset = first;
			Addend   = second;
		}

		public override string ToString()
		{
			if (Addend != 0)
				return string.Format("context+{0} + {1}", Offset, Addend);
			return string.Format("context+{0}", Offset);
		}

		internal override void Encode(OperandWriter writer)
		{
			// A zero Addend selects the shorter tag 7 with Offset only. Decoding with second=false
			// restores the Addend as 0.
			if (Addend != 0)
			{
				writer.WriteByte(12);
				writer.WriteInt32(Offset);
				writer.WriteInt32(Addend);
			}
			else
			{
				writer.WriteByte(7);
				writer.WriteInt32(Offset);
			}
		}

		internal static ContextOperand Decode(bool second, ref OperandReader reader)
		{
			var firstOffset = reader.ReadInt32();
			if(second)
				return new ContextOperand(firstOffset, reader.ReadInt32());
			else
				return new ContextOperand(firstOffset, 0);
		}


		public override OperandCategory Kind
		{
			get
			{
				return OperandCategory.Computed;
			}
		}

		internal override TraceStep CreateStep(uint address, IMemoryRangeValue range)
		{
			return new TraceStep.ContextStep(Offset, Addend);
		}
	}

	public class ContextPointerOperand : Field
	{
		readonly int Offset;
		readonly int Addend;
		readonly bool IsIndirect;

		public ContextPointerOperand(int first, int second, bool isIndirect)
		{
			Offset = first;
			Addend  = second;
			IsIndirect  = isIndirect;
		}

		public override string ToString()
		{
			// The text always shows the addend and looks the same for direct and indirect forms.
			return string.Format("*(context+{0}) + {1}", Offset, Addend);
		}


		internal override void Encode(OperandWriter writer)
		{
			if (IsIndirect)
			{
				writer.WriteByte(13);
			}
			else
			{
				// Tag 8 marks the direct form and tag 13 the indirect one. Both write Offset and
				// Addend, and only the indirect form reports Computed.
				writer.WriteByte(8);
			}
			writer.WriteInt32(Offset);
			writer.WriteInt32(Addend);
		}

		internal static ContextPointerOperand Decode(bool isIndirect, ref OperandReader reader)
		{
			var firstOffset = reader.ReadInt32();
			var secondOffset  = reader.ReadInt32();
			return new ContextPointerOperand(firstOffset, secondOffset, isIndirect);
		}


		public override OperandCategory Kind
		{
			get
			{
				if (!IsIndirect)
					return OperandCategory.Static;
				return OperandCategory.Computed;
			}
		}

		internal override TraceStep CreateStep(uint address, IMemoryRangeValue range)
		{
			return new TraceStep.ContextPointerStep(Offset, Addend, range, IsIndirect);
		}
	}

	public class LocalVariableOperand : Field
	{
		readonly int Index;

		public LocalVariableOperand(int index)
		{
			Index = index;
		}

		public override string ToString()
		{
			return string.Format("#{0}", Index);
		}


		internal override void Encode(OperandWriter writer)
		{
			writer.WriteByte(9);
			// Like SignedImmediateOperand, only the low 8 bits of Index are written.
			writer.WriteByte((byte)Index);
		}

		internal static LocalVariableOperand Decode(ref OperandReader reader)
		{
			var index = reader.ReadByte();
			return new LocalVariableOperand(index);
		}


		public override OperandCategory Kind
		{
			get
			{
				return OperandCategory.Computed;
			}
		}

		internal override TraceStep CreateStep(uint address, IMemoryRangeValue range)
		{
			// Local variables can be encoded and decoded, but building a step always throws.
			throw new NotSupportedException("Abstract local variables cannot be traced");
		}
	}
}
