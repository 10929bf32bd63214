/// <summary>
/// How much data a dump node reads at its address.
/// </summary>
public abstract class DataLayout
{
	/// <summary>
	/// Exactly Size bytes.
	/// </summary>
	public class FixedSizeLayout : DataLayout
	{
		public readonly int Size;

		public FixedSizeLayout(int size)
		{
			Size = size;
		}

		public override string ToString() => Size + " bytes";
	}

	/// <summary>
	/// A zero-terminated string of at most MaxLength bytes; a negative MaxLength takes
	/// ReadSettings.MaxStringLength.
	/// </summary>
	public class NullTerminatedLayout : DataLayout
	{
		public readonly int MaxLength;

		public NullTerminatedLayout(int maxLength = -1)
		{
			MaxLength = maxLength;
		}

		public override string ToString() => "string";
	}
}
