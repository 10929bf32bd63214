/// <summary>
/// Where a memory or instruction view reads from.
/// </summary>
public interface ILoadRequest
{
	/// <summary>
	/// A plain address in the program's memory.
	/// </summary>
	public class DwordAddress : ILoadRequest
	{
		public readonly ulong Address;

		public DwordAddress(ulong address)
		{
			Address = address;
		}

		public override string ToString() => $"0x{Address:x}";
	}
}
