namespace LanlaLix.Logic
{
	/// <summary>
	/// Turns the address that an RTOS object's handle holds into the address of the object that
	/// the analyzer tracks: Offset (possibly negative) is added to it.
	/// </summary>
	public class AddressTransformation
	{
		public long Offset;

		public void Apply(ref ulong address)
		{
			address = unchecked((ulong)((long)address + Offset));
		}
	}
}
