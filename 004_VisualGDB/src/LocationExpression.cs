public abstract partial class LocationExpression
{
	/// <summary>
	/// Serialized as tag 10 followed by the four values in constructor order. ReadFrom reads only
	/// the four values, not the tag, in that same order, so WriteTo and ReadFrom must change
	/// together.
	/// </summary>
	public class TraceRegisterLocation : LocationOperation
	{
		private readonly uint first;
		private readonly uint second;
		private readonly uint third;
		private readonly uint fourth;

		public TraceRegisterLocation(int first, int second, int third, int fourth)
		{
			this.first = (uint)first;
			this.second = (uint)second;
			this.third = (uint)third;
			this.fourth = (uint)fourth;
		}

		internal override void WriteTo(ExpressionWriter writer)
		{
			writer.i(10);
			writer.g(first);
			writer.g(second);
			writer.g(third);
			writer.g(fourth);
		}

		internal static TraceRegisterLocation ReadFrom(ref ByteReader reader)
		{
			int first = reader.k();
			int second = reader.k();
			int third = reader.k();
			int fourth = reader.k();
			return new TraceRegisterLocation(first, second, third, fourth);
		}

		public override string ToString()
		{
			// Shows second, third, then first, and leaves out the fourth; values (1,2,3,4) print
			// as <traceReg2>x3x1.
			return string.Format("<traceReg{0}>x{1}x{2}", second, third, first);
		}

		public override LocationKind Kind
		{
			get { return LocationKind.c; }
		}

		internal override Operation ToOperation(uint value, LocationContext context)
		{
			return new Operation.RegisterOffsetOperation(value, context, first, second, third, fourth);
		}

		internal override Operation ToSimpleOperation()
		{
			return new Operation.SimpleOperation(Operation.SimpleOperation.SimpleOperationKind.b);
		}
	}

	/// <summary>
	/// Carries no data: it serializes as the single tag 4, and ReadFrom consumes nothing from the
	/// reader.
	/// </summary>
	public class IndirectPointerLocation : LocationOperation
	{
		public override string ToString()
		{
			return "*ptr";
		}

		internal override void WriteTo(ExpressionWriter writer)
		{
			writer.i(4);
		}

		internal static IndirectPointerLocation ReadFrom(ref ByteReader reader)
		{
			return new IndirectPointerLocation();
		}

		internal override Operation ToOperation(uint value, LocationContext context)
		{
			return new Operation.PointerOperation(value, context);
		}

		public override LocationKind Kind
		{
			get { return LocationKind.a; }
		}
	}

	public class AddressLocation : LocationOperation
	{
		private readonly ulong address;
		private readonly bool isAlternate;

		public AddressLocation(ulong address, bool isAlternate = false)
		{
			this.address = address;
			this.isAlternate = isAlternate;
		}

		/// <summary>
		/// The alternate flag only changes the tag, 14 instead of 5, before the same address.
		/// ReadFrom gets the flag from its caller, so the tag that was read decides which form is
		/// rebuilt.
		/// </summary>
		internal override void WriteTo(ExpressionWriter writer)
		{
			if (isAlternate)
				writer.i(14);
			else
				writer.i(5);
			writer.l(address);
		}

		internal static AddressLocation ReadFrom(bool isAlternate, ref ByteReader reader)
		{
			return new AddressLocation(reader.j(), isAlternate);
		}

		public override string ToString()
		{
			// Pads to at least eight hex digits, so 0x1f prints as 0x0000001f, while wider
			// addresses print in full.
			return string.Format("0x{0:x8}", address);
		}

		public override LocationKind Kind
		{
			get
			{
				if (!isAlternate)
					return LocationKind.a;
				return LocationKind.b;
			}
		}

		/// <summary>
		/// The value argument is not used; the operation is built from the stored address and flag.
		/// </summary>
		internal override Operation ToOperation(uint value, LocationContext context)
		{
			return new Operation.AddressOperation(address, context, isAlternate);
		}
	}

	public class NamedValueLocation : LocationOperation
	{
		private readonly NamedDescriptor descriptor;

		public NamedValueLocation(NamedDescriptor descriptor)
		{
			this.descriptor = descriptor;
		}

		/// <summary>
		/// Writes tag 11, three strings, a 64-bit value, then a count and that many strings.
		/// ReadFrom must read these in the same order. A null list is written as count 0, so it
		/// reads back as an empty array.
		/// </summary>
		internal override void WriteTo(ExpressionWriter writer)
		{
			writer.i(11);
			writer.c(descriptor.a);
			writer.c(descriptor.b);
			writer.c(descriptor.e);
			writer.l(descriptor.c);
			writer.p(descriptor.d?.Length ?? 0);
			foreach (string item in descriptor.d ?? new string[0])
				writer.c(item);
		}

		internal static NamedValueLocation ReadFrom(ref ByteReader reader)
		{
			string first = reader.t();
			string second = reader.t();
			string third = reader.t();
			ulong value = reader.j();
			// A negative count in the data makes this array allocation throw.
			string[] items = new string[reader.k()];
			for (int i = 0; i < items.Length; i++)
				items[i] = reader.t();
			return new NamedValueLocation(new NamedDescriptor(first, second, third, value, items));
		}

		public override string ToString()
		{
			return descriptor.ToString();
		}

		public override LocationKind Kind
		{
			get { return LocationKind.a; }
		}

		internal override Operation ToOperation(uint value, LocationContext context)
		{
			return new Operation.NamedValueOperation(descriptor, context);
		}
	}

	public class ContextOffsetLocation : LocationOperation
	{
		private readonly int offset;
		private readonly int extraOffset;

		public ContextOffsetLocation(int offset, int extraOffset)
		{
			this.offset = offset;
			this.extraOffset = extraOffset;
		}

		public override string ToString()
		{
			if (extraOffset != 0)
				return string.Format("context+{0} + {1}", offset, extraOffset);
			return string.Format("context+{0}", offset);
		}

		/// <summary>
		/// A zero extra offset uses the short form, tag 7 with one value. Any other value uses tag
		/// 12 with both values, so (8,0) writes 7,8 and (8,4) writes 12,8,4. ReadFrom's flag has to
		/// match the tag that was read.
		/// </summary>
		internal override void WriteTo(ExpressionWriter writer)
		{
			if (extraOffset != 0)
			{
				writer.i(12);
				writer.p(offset);
				writer.p(extraOffset);
				return;
			}
			writer.i(7);
			writer.p(offset);
		}

		internal static ContextOffsetLocation ReadFrom(bool hasExtraOffset, ref ByteReader reader)
		{
			int offset = reader.k();
			if (hasExtraOffset)
				return new ContextOffsetLocation(offset, reader.k());
			return new ContextOffsetLocation(offset, 0);
		}

		public override LocationKind Kind
		{
			get { return LocationKind.b; }
		}

		internal override Operation ToOperation(uint value, LocationContext context)
		{
			// Only the two offsets are passed on; value and context are not used.
			return new Operation.ContextOffsetOperation(offset, extraOffset);
		}
	}

	public class ContextIndirectLocation : LocationOperation
	{
		private readonly int offset;
		private readonly int addend;
		private readonly bool isAlternate;

		public ContextIndirectLocation(int offset, int addend, bool isAlternate)
		{
			this.offset = offset;
			this.addend = addend;
			this.isAlternate = isAlternate;
		}

		public override string ToString()
		{
			return string.Format("*(context+{0}) + {1}", offset, addend);
		}

		/// <summary>
		/// Tag 13 marks the alternate form and tag 8 the plain one, each followed by offset then
		/// addend. ToString does not show the flag.
		/// </summary>
		internal override void WriteTo(ExpressionWriter writer)
		{
			if (isAlternate)
				writer.i(13);
			else
				writer.i(8);
			writer.p(offset);
			writer.p(addend);
		}

		internal static ContextIndirectLocation ReadFrom(bool isAlternate, ref ByteReader reader)
		{
			int offset = reader.k();
			int addend = reader.k();
			return new ContextIndirectLocation(offset, addend, isAlternate);
		}

		public override LocationKind Kind
		{
			get
			{
				if (!isAlternate)
					return LocationKind.a;
				return LocationKind.b;
			}
		}

		internal override Operation ToOperation(uint value, LocationContext context)
		{
			return new Operation.ContextIndirectOperation(offset, addend, context, isAlternate);
		}
	}
}
