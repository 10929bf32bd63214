/*
 * Defines trace operands that serialize to a tagged binary form and compile into chain nodes.
 * Write puts a one-byte tag before each operand's fields. The static Read methods read only the
 * fields, so the caller must consume the tag first. For the constant, context and context-pointer
 * operands, the caller must also pass in the variant that the tag selected. Kind tells whether an
 * operand yields an address or a plain value, and Compile turns it into the matching ChainNode.
 */
using System;

public abstract partial class TraceOperand
{
	public class RegisterTraceOperand : ValueOperand
	{
		readonly uint size;
		readonly uint register;
		readonly uint count;
		readonly uint extra;

		/// <summary>
		/// Arguments are reinterpreted as unsigned, so -1 becomes 0xFFFFFFFF. Read reads them back
		/// as signed ints, so the bits round-trip.
		/// </summary>
		public RegisterTraceOperand(int size, int register, int count, int extra)
		{
			this.size = (uint)size;
			this.register = (uint)register;
			this.count = (uint)count;
			this.extra = (uint)extra;
		}

		internal override void Write(BinaryTagWriter writer)
		{
			writer.WriteByte(10);
			writer.WriteUInt32(size);
			writer.WriteUInt32(register);
			writer.WriteUInt32(count);
			writer.WriteUInt32(extra);
		}

		internal static RegisterTraceOperand Read(ref ByteStream stream)
		{
			int size = stream.ReadInt32();
			int register = stream.ReadInt32();
			int count = stream.ReadInt32();
			int extra = stream.ReadInt32();
			return new RegisterTraceOperand(size, register, count, extra);
		}

		public override string ToString()
		{
			// The extra field is not shown. For example, register 3, count 2 and size 4 give
			// "<traceReg3>x2x4".
			return string.Format("<traceReg{0}>x{1}x{2}", register, count, size);
		}

		public override OperandKind Kind
		{
			get { return OperandKind.Register; }
		}

		internal override ChainNode Compile(uint offset, TraceContext context)
		{
			return new ChainNode.RegisterTraceNode(offset, context, size, register, count, extra);
		}

		/// <summary>
		/// Ignores all fields and just ends the chain with a register terminator.
		/// </summary>
		internal override ChainNode CompileBare()
		{
			return new ChainNode.EndNode(ChainNode.EndNode.Terminator.Register);
		}
	}

	public class PointerOperand : ValueOperand
	{
		public override string ToString()
		{
			return "*ptr";
		}

		internal override void Write(BinaryTagWriter writer)
		{
			// The tag is the whole encoding, so Read consumes nothing.
			writer.WriteByte(4);
		}

		internal static PointerOperand Read(ref ByteStream stream)
		{
			return new PointerOperand();
		}

		internal override ChainNode Compile(uint offset, TraceContext context)
		{
			return new ChainNode.PointerNode(offset, context);
		}

		public override OperandKind Kind
		{
			get { return OperandKind.Address; }
		}

		public PointerOperand()
		{
		}
	}

	public class ConstantOperand : ValueOperand
	{
		readonly ulong value;
		readonly bool asValue;

		public ulong Value => value;

		public ConstantOperand(ulong value, bool asValue = false)
		{
			this.value = value;
			this.asValue = asValue;
		}

		internal override void Write(BinaryTagWriter writer)
		{
			// Tag 14 marks a value and tag 5 an address. The same flag drives Kind and Compile.
			if (asValue)
				writer.WriteByte(14);
			else
				writer.WriteByte(5);
			writer.WriteUInt64(value);
		}

		internal static ConstantOperand Read(bool asValue, ref ByteStream stream)
		{
			return new ConstantOperand(stream.ReadUInt64(), asValue);
		}

		public override string ToString()
		{
			// Pads to at least 8 hex digits, so 0x1F prints as "0x0000001f"; wider values print in
			// full.
			return string.Format("0x{0:x8}", value);
		}

		public override OperandKind Kind
		{
			get
			{
				if (!asValue)
					return OperandKind.Address;
				return OperandKind.Value;
			}
		}

		internal override ChainNode Compile(uint offset, TraceContext context)
		{
			// The chain offset is ignored; the constant itself is passed with the context.
			return new ChainNode.OffsetNode(value, context, asValue);
		}
	}

	public class StringTableOperand : ValueOperand
	{
		readonly SymbolInfo2 info;

		public StringTableOperand(SymbolInfo2 info)
		{
			this.info = info;
		}

		internal override void Write(BinaryTagWriter writer)
		{
			writer.WriteByte(11);
			writer.WriteString(info.Name);
			writer.WriteString(info.Module);
			writer.WriteString(info.File);
			writer.WriteUInt64(info.Address);
			// A null tag array is written as a count of 0 and comes back from Read as an empty
			// array, not null.
			writer.WriteInt32(info.Tags?.Length ?? 0);
			foreach (string tag in info.Tags ?? new string[0])
				writer.WriteString(tag);
		}

		internal static StringTableOperand Read(ref ByteStream stream)
		{
			string name = stream.ReadString();
			string module = stream.ReadString();
			string file = stream.ReadString();
			ulong address = stream.ReadUInt64();
			// Fields are read in the same order that Write emits them.
			string[] tags = new string[stream.ReadInt32()];
			for (int i = 0; i < tags.Length; i++)
				tags[i] = stream.ReadString();
			return new StringTableOperand(new SymbolInfo2(name, module, file, address, tags));
		}

		public override string ToString()
		{
			return info.ToString();
		}

		public override OperandKind Kind
		{
			get { return OperandKind.Address; }
		}

		internal override ChainNode Compile(uint offset, TraceContext context)
		{
			return new ChainNode.SymbolNode(info, context);
		}
	}

	public class ImmediateOperand : ValueOperand
	{
		readonly int value;

		public ImmediateOperand(int value)
		{
			this.value = value;
		}

		public override string ToString()
		{
			return string.Format("#{0}", value);
		}

		internal override void Write(BinaryTagWriter writer)
		{
			writer.WriteByte(6);
			// Only the low 8 bits are written, so 300 is written as 44.
			writer.WriteByte((byte)value);
		}

		internal static ImmediateOperand Read(ref ByteStream stream)
		{
			return new ImmediateOperand(stream.ReadByte());
		}

		public override OperandKind Kind
		{
			get { return OperandKind.Value; }
		}

		internal override ChainNode Compile(uint offset, TraceContext context)
		{
			return new ChainNode.ImmediateNode(value);
		}
	}

	public class ContextOperand : ValueOperand
	{
		readonly int offset;
		readonly int addend;

		public ContextOperand(int offset, int addend)
		{
			this.offset = offset;
			this.addend = addend;
		}

		public override string ToString()
		{
			if (addend != 0)
				return string.Format("context+{0} + {1}", offset, addend);
			return string.Format("context+{0}", offset);
		}

		internal override void Write(BinaryTagWriter writer)
		{
			// A zero addend uses the shorter tag 7 form without the addend. Any other addend uses
			// tag 12 with both ints.
			if (addend != 0)
			{
				writer.WriteByte(12);
				writer.WriteInt32(offset);
				writer.WriteInt32(addend);
				return;
			}
			writer.WriteByte(7);
			writer.WriteInt32(offset);
		}

		internal static ContextOperand Read(bool hasAddend, ref ByteStream stream)
		{
			int offset = stream.ReadInt32();
			if (hasAddend)
				return new ContextOperand(offset, stream.ReadInt32());
			return new ContextOperand(offset, 0);
		}

		public override OperandKind Kind
		{
			get { return OperandKind.Value; }
		}

		internal override ChainNode Compile(uint offset, TraceContext context)
		{
			// Uses this.offset, the operand's own field, because the offset parameter shadows it.
			// The chain position is not used here.
			return new ChainNode.ContextNode(this.offset, addend);
		}
	}

	public class ContextPointerOperand : ValueOperand
	{
		readonly int offset;
		readonly int addend;
		readonly bool asValue;

		public ContextPointerOperand(int offset, int addend, bool asValue)
		{
			this.offset = offset;
			this.addend = addend;
			this.asValue = asValue;
		}

		public override string ToString()
		{
			// Always shows the addend, so offset 8 and addend 0 give "*(context+8) + 0".
			return string.Format("*(context+{0}) + {1}", offset, addend);
		}

		internal override void Write(BinaryTagWriter writer)
		{
			// Unlike ContextOperand, both ints are always written. Tag 13 marks a value and tag 8
			// an address.
			if (asValue)
				writer.WriteByte(13);
			else
				writer.WriteByte(8);
			writer.WriteInt32(offset);
			writer.WriteInt32(addend);
		}

		internal static ContextPointerOperand Read(bool asValue, ref ByteStream stream)
		{
			int offset = stream.ReadInt32();
			int addend = stream.ReadInt32();
			return new ContextPointerOperand(offset, addend, asValue);
		}

		public override OperandKind Kind
		{
			get
			{
				if (!asValue)
					return OperandKind.Address;
				return OperandKind.Value;
			}
		}

		internal override ChainNode Compile(uint offset, TraceContext context)
		{
			return new ChainNode.ContextPointerNode(this.offset, addend, context, asValue);
		}
	}

	public class AbstractLocalOperand : ValueOperand
	{
		readonly int index;

		public AbstractLocalOperand(int index)
		{
			this.index = index;
		}

		public override string ToString()
		{
			// Prints like ImmediateOperand, so index 3 gives "#3" and the two cannot be told apart
			// as text.
			return string.Format("#{0}", index);
		}

		internal override void Write(BinaryTagWriter writer)
		{
			writer.WriteByte(9);
			writer.WriteByte((byte)index);
		}

		internal static AbstractLocalOperand Read(ref ByteStream stream)
		{
			return new AbstractLocalOperand(stream.ReadByte());
		}

		public override OperandKind Kind
		{
			get { return OperandKind.Value; }
		}

		internal override ChainNode Compile(uint offset, TraceContext context)
		{
			// Always throws, so an abstract local can be serialized but never compiled into a
			// chain.
			throw new NotSupportedException("Abstract local variables cannot be traced");
		}
	}
}
