public abstract partial class TraceOperand
{
	/// <summary>
	/// Count elements, Stride bytes apart, from the parent's address.
	/// </summary>
	public class ArrayOperand : TraceOperand
	{
		public readonly uint Count;
		public readonly uint Stride;

		public ArrayOperand(uint count, uint stride)
		{
			Count = count;
			Stride = stride;
		}

		public override string ToString() => string.Format("[{0}] x {1}", Count, Stride);
	}

	/// <summary>
	/// Offset bytes after the parent's address.
	/// </summary>
	public class OffsetOperand : TraceOperand
	{
		public readonly ulong Offset;

		public OffsetOperand(ulong offset)
		{
			Offset = offset;
		}

		public override string ToString() => string.Format("+{0}", Offset);
	}
}
